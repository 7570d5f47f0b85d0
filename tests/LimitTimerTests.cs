/*
 * Tests the three limit timers: expiration date, day limit and use count. Each one is built
 * through reflection the way GetLicense builds it and run for a single tick. Tick resets the
 * shared context, gives the timer a trigger counter and runs one tick method. It then checks that
 * the effective type and the tertiary type agree. Stored reads the record back to check the counts
 * that were saved.
 */
using System;
using System.Reflection;
using System.Threading;
using Storage;
using Xunit;
using Provider = Licensing.ActivationLicenseProvider;

namespace BELTENIA.Tests
{
    public class LimitTimerTests : IDisposable
    {
        private const BindingFlags Member = BindingFlags.Instance | BindingFlags.NonPublic;

        public LimitTimerTests() { Stores.Clear(); }

        public void Dispose() { Stores.Clear(); }

        [Fact]
        public void ALimitTimerExpiresTheLicenceOnlyOnceItsLimitIsReachedAndSavesWhatItCounted()
        {
            // Within its limit each timer leaves the type as it was.
            Assert.Equal(ValidationStatus.z5Q, Tick("ExpirationDateTimer", new Provider.LicenseRequest { ExpirationDate = DateTime.Now.AddDays(1) }, new Provider.LicenseData()));
            // Three days counted against a limit of 10 leaves the type as it was.
            Assert.Equal(ValidationStatus.z5Q, Tick("ExpirationDayTimer", new Provider.LicenseRequest { DayLimit = 10 }, new Provider.LicenseData { LastDay = DateTime.Today.AddDays(-3) }));
            Assert.Equal(ValidationStatus.z5Q, Tick("UsageCountTimer", new Provider.LicenseRequest { UseLimit = 10 }, new Provider.LicenseData()));

            // A reached limit expires it, and the record in the stores carries the new count.
            Assert.Equal(ValidationStatus.Expired, Tick("ExpirationDateTimer", new Provider.LicenseRequest { ExpirationDate = DateTime.Now.AddDays(-1) }, new Provider.LicenseData()));
            // Three days counted against a limit of 2 expires the licence, and the saved record
            // holds those 3 days.
            Assert.Equal(ValidationStatus.Expired, Tick("ExpirationDayTimer", new Provider.LicenseRequest { DayLimit = 2 }, new Provider.LicenseData { LastDay = DateTime.Today.AddDays(-3) }));
            Assert.Equal(3, Stored().DaysUsed);
            Assert.Equal(ValidationStatus.Expired, Tick("UsageCountTimer", new Provider.LicenseRequest { UseLimit = 1 }, new Provider.LicenseData()));
            Assert.Equal(1, Stored().UseCount);
            // The same reached use limit gives EvaluationExpired instead of Expired when the
            // licence is an evaluation.
            Assert.Equal(ValidationStatus.EvaluationExpired, Tick("UsageCountTimer", new Provider.LicenseRequest { UseLimit = 1, IsEvaluation = true }, new Provider.LicenseData()));

            // With the trigger threshold, one reached limit of two does not expire it.
            Assert.Equal(ValidationStatus.z5Q, Tick("UsageCountTimer", new Provider.LicenseRequest { UseLimit = 1, DayLimit = 10, UseTriggerThreshold = true }, new Provider.LicenseData()));
        }

        /// <summary>
        /// Makes the timer as GetLicense does, with a counter whose threshold is the number of
        /// limits set, runs one tick and gives the type it leaves as product and tertiary type.
        /// </summary>
        private static ValidationStatus Tick(string timerName, Provider.LicenseRequest request, Provider.LicenseData record)
        {
            LicenseModel.LicenseContext context = ApplicationEvents.Instance();
            // The storage kind and both types are reset before each tick, so an expiry from an
            // earlier call does not carry into this one.
            context.WriteStorageKind(StorageKind.HardDisk);
            context.WriteProductType(ValidationStatus.z5Q);
            context.WriteTertiaryType(ValidationStatus.z5Q);

            Type counterType = typeof(Provider).GetNestedType("TriggerCounter", BindingFlags.NonPublic);
            object counter = Activator.CreateInstance(counterType);
            // The threshold is the number of limits that are set. UseLimit 1 with DayLimit 10
            // gives 2, for example, so one reached limit leaves the counter below it and nothing
            // expires.
            counterType.GetField("threshold", Member).SetValue(counter, (request.ExpirationDate != default(DateTime) ? 1 : 0) + (request.DayLimit > 0 ? 1 : 0) + (request.UseLimit > 0 ? 1 : 0));
            Type timerType = typeof(Provider).GetNestedType(timerName, BindingFlags.NonPublic);
            object timer = Activator.CreateInstance(timerType, request, record, typeof(ConfigFile), Provider.SecretKey, Provider.SecretIv);
            timerType.GetField("counter", Member).SetValue(timer, counter);
            // CheckTimer gets a real Timer whose callback does nothing, so only the explicit call
            // below runs a check.
            timerType.GetField("CheckTimer", Member).SetValue(timer, new Timer(state => { }));
            // UsageCountTimer counts on OnUseTick, while the date and day timers check on
            // OnCheckTick. Both are called with a null state.
            timerType.GetMethod(timerName == "UsageCountTimer" ? "OnUseTick" : "OnCheckTick", Member).Invoke(timer, new object[] { null });

            Assert.Equal(context.ReadEffectiveType(), context.ReadTertiaryType());
            return context.ReadEffectiveType();
        }

        private static Provider.LicenseData Stored()
        {
            Provider.LicenseData stored = null;
            Provider.ReadLicense(ref stored, null, true);
            return stored;
        }
    }
}
