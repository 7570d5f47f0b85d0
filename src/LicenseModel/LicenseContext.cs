/*
 * Holds the state of one license check in plain fields, reached through properties and Read/Write
 * method pairs that mostly just return or assign a field. ReadEffectiveType is the exception among
 * the readers: it lets an override replace the stored product type, but only for four specific
 * ValidationStatus values. LoadLicenseData and SaveLicenseData take ActivationLicenseProvider's
 * SyncRoot lock and run the same three provider reads. Load returns the record's od text and Save
 * rewrites that text, with each applying the reverse of the other's string substitution.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading;
using Licensing;
using Storage;

namespace LicenseModel
{
    /// <summary>
    /// The internal constructor is empty, so every field starts from its initializer or type
    /// default. Nothing resets the fields, and each Write method overwrites its field with no range
    /// or null check.
    /// </summary>
    internal class LicenseContext
    {
        // Fields
        private bool expired;
        private bool trial;
        private int expirationDays;
        private int remainingDays;
        private int executions;
        private int retryCount;
        private int executionLimit;
        private bool online;
        private bool offline;
        private int runtime;
        private bool timeTampered;
        private int globalTime;
        private int globalTimeLimit;
        private int instances;
        private bool instanceLimited;
        private bool networked;
        private bool hardwareBound;
        /// <summary>
        /// Written only by WriteProductType and read only through ReadEffectiveType, so a caller
        /// may receive overrideType in its place.
        /// </summary>
        private ValidationStatus productType;
        private ValidationStatus secondaryType;
        private ValidationStatus tertiaryType;
        private StorageKind storageKind;
        private bool activated;
        private bool floatingLicense;
        private bool valid;
        private bool debugMode;
        private bool tamperDetected;
        private bool cached;
        private bool serverVerified;
        private bool blocked;
        private bool renewable;
        /// <summary>
        /// These have no setter here and are assigned directly by other code in the assembly;
        /// ReadEffectiveType checks them on every call instead of caching a result.
        /// </summary>
        internal bool hasOverride;
        internal ValidationStatus overrideType;
        /// <summary>
        /// Starts at the local time when the context is built, not at DateTime.MinValue, so a date
        /// that is never written reads as the creation moment.
        /// </summary>
        private DateTime expirationDate = DateTime.Now;
        /// <summary>
        /// Copies the provider's static value once, at construction; a later reassignment of that
        /// static does not reach contexts that already exist.
        /// </summary>
        private string hardwareId = ActivationLicenseProvider.StorePaths.mu;
        /// <summary>
        /// Each context gets its own list, but ReadCustomValues hands out the live instance, so a
        /// caller's edits change this context's state directly.
        /// </summary>
        private SortedList customValues = new SortedList();
        /// <summary>
        /// licenseServer and serverText start from the same GetString(804) result but are separate
        /// fields: LicenseServer uses the first and Read/WriteServerText the second, so writing one
        /// leaves the other unchanged.
        /// </summary>
        private string licenseServer = Utilities.GetString(804);
        private string serverText = Utilities.GetString(804);

        internal LicenseContext()
        {
        }

        // Properties
        public bool FloatingLicense { [SpecialName]get => floatingLicense; [SpecialName]set => floatingLicense = value; }
        public string LicenseServer { [SpecialName]get => licenseServer; [SpecialName]set => licenseServer = value; }
        public DateTime ExpirationDate { [SpecialName]get => expirationDate; [SpecialName]set => expirationDate = value; }
        public int ExpirationDays { [SpecialName]get => expirationDays; [SpecialName]set => expirationDays = value; }
        public int Executions { [SpecialName]get => executions; [SpecialName]set => executions = value; }
        public int Runtime { [SpecialName]get => runtime; [SpecialName]set => runtime = value; }
        public int GlobalTime { [SpecialName]get => globalTime; [SpecialName]set => globalTime = value; }
        public int Instances { [SpecialName]get => instances; [SpecialName]set => instances = value; }
        public string HardwareID { [SpecialName]get => hardwareId; [SpecialName]set => hardwareId = value; }

        /// <summary>
        /// Goes through the FloatingLicense property rather than the field, so it always agrees
        /// with that getter.
        /// </summary>
        [SpecialName]
        public bool ReadFloatingFlag()
        {
            return FloatingLicense;
        }

        [SpecialName]
        public void WriteFloatingFlag(bool value)
        {
            FloatingLicense = value;
        }

        [SpecialName]
        public string ReadServerText()
        {
            return serverText;
        }

        [SpecialName]
        public void WriteServerText(string value)
        {
            serverText = value;
        }

        [SpecialName]
        public ValidationStatus ReadEffectiveType()
        {
            // Example: with hasOverride true and overrideType D8p, the method returns D8p. With
            // any other overrideType, or with hasOverride false, it returns productType even when
            // overrideType holds a value.
            if (hasOverride)
            {
                if (overrideType == ValidationStatus.z5Q || overrideType == ValidationStatus.Dw7 ||
                    overrideType == ValidationStatus.a8V || overrideType == ValidationStatus.D8p)
                    return overrideType;
            }
            return productType;
        }

        [SpecialName]
        public void WriteProductType(ValidationStatus value)
        {
            productType = value;
        }

        [SpecialName]
        public ValidationStatus ReadSecondaryType()
        {
            return secondaryType;
        }

        [SpecialName]
        public void WriteSecondaryType(ValidationStatus value)
        {
            secondaryType = value;
        }

        [SpecialName]
        public ValidationStatus ReadTertiaryType()
        {
            return tertiaryType;
        }

        [SpecialName]
        public void WriteTertiaryType(ValidationStatus value)
        {
            tertiaryType = value;
        }

        [SpecialName]
        public StorageKind ReadStorageKind()
        {
            return storageKind;
        }

        [SpecialName]
        public void WriteStorageKind(StorageKind value)
        {
            storageKind = value;
        }

        [SpecialName]
        public bool ReadActivated()
        {
            return activated;
        }

        [SpecialName]
        public void WriteActivated(bool value)
        {
            activated = value;
        }

        /// <summary>
        /// Returns expired exactly as it was last written; nothing in this class derives it from
        /// expirationDate or remainingDays.
        /// </summary>
        [SpecialName]
        public bool ReadExpired()
        {
            return expired;
        }

        [SpecialName]
        public void WriteExpired(bool value)
        {
            expired = value;
        }

        [SpecialName]
        public bool ReadTrial()
        {
            return trial;
        }

        [SpecialName]
        public void WriteTrial(bool value)
        {
            trial = value;
        }

        [SpecialName]
        public int ReadRemainingDays()
        {
            return remainingDays;
        }

        [SpecialName]
        public void WriteRemainingDays(int value)
        {
            remainingDays = value;
        }

        /// <summary>
        /// executionLimit is stored beside Executions, but no member of this class compares the
        /// two.
        /// </summary>
        [SpecialName]
        public int ReadExecutionLimit()
        {
            return executionLimit;
        }

        [SpecialName]
        public void WriteExecutionLimit(int value)
        {
            executionLimit = value;
        }

        [SpecialName]
        public bool ReadOnline()
        {
            return online;
        }

        [SpecialName]
        public void WriteOnline(bool value)
        {
            online = value;
        }

        [SpecialName]
        public bool ReadOffline()
        {
            return offline;
        }

        [SpecialName]
        public void WriteOffline(bool value)
        {
            offline = value;
        }

        [SpecialName]
        public bool ReadTimeTampered()
        {
            return timeTampered;
        }

        [SpecialName]
        public void WriteTimeTampered(bool value)
        {
            timeTampered = value;
        }

        [SpecialName]
        public int ReadGlobalTimeLimit()
        {
            return globalTimeLimit;
        }

        [SpecialName]
        public void WriteGlobalTimeLimit(int value)
        {
            globalTimeLimit = value;
        }

        [SpecialName]
        public bool ReadInstanceLimited()
        {
            return instanceLimited;
        }

        [SpecialName]
        public void WriteInstanceLimited(bool value)
        {
            instanceLimited = value;
        }

        [SpecialName]
        public bool ReadNetworked()
        {
            return networked;
        }

        [SpecialName]
        public void WriteNetworked(bool value)
        {
            networked = value;
        }

        /// <summary>
        /// Returns the od text of the stored license record, or an empty string if any step throws.
        /// </summary>
        [SpecialName]
        public string LoadLicenseData()
        {
            object syncRoot = null;
            ActivationLicenseProvider.LicenseData data;
            bool flag = false;
            try
            {
                syncRoot = ActivationLicenseProvider.SyncRoot;
                flag = false;
                // The overload sets flag only once the lock is actually taken, so the finally
                // block releases it only if it was acquired.
                Monitor.Enter(syncRoot, ref flag);
                ActivationLicenseProvider.ku(true);
                data = null;
                // Each of the three calls takes data by ref, starting from null, and may fill it
                // in or replace it. SaveLicenseData repeats the same calls in the same order.
                ActivationLicenseProvider.ReadLicense(ref data, null, true);
                ActivationLicenseProvider.ReadAssemblyLicense(ref data, GetType(), null);
                ActivationLicenseProvider.LoadLicense(ref data, null, true);
                // If no call produced a record, an empty LicenseData is used so that od can still
                // be read.
                if (ReferenceEquals(data, null))
                    data = new ActivationLicenseProvider.LicenseData();
                // Replaces every occurrence of string 1520 with string 1156. SaveLicenseData maps
                // 1156 back to 1520, so any 1156 text that was already in the stored value also
                // turns into 1520 after a load-then-save.
                return data.od.Replace(Utilities.GetString(1520), Utilities.GetString(1156));
            }
            catch { }
            finally
            {
                if (flag) Monitor.Exit(syncRoot);
            }
            // Reached only when a step above threw, for example when od is null and Replace fails.
            // Every exception is swallowed, so the caller cannot tell this case from a record
            // whose text is empty.
            return "";
        }

        [SpecialName]
        public void SaveLicenseData(string value)
        {
            // Unless Utilities.eo(184) returns true, the whole save is skipped without any signal
            // to the caller.
            if (Utilities.eo(184))
            {
                object syncRoot = null;
                ActivationLicenseProvider.LicenseData data;
                bool flag = false;
                try
                {
                    syncRoot = ActivationLicenseProvider.SyncRoot;
                    flag = false;
                    Monitor.Enter(syncRoot, ref flag);
                    ActivationLicenseProvider.ku(true);
                    data = null;
                    ActivationLicenseProvider.ReadLicense(ref data, null, true);
                    ActivationLicenseProvider.ReadAssemblyLicense(ref data, GetType(), null);
                    // The existing record is loaded first so that only od changes; its other
                    // fields are passed to SaveLicense exactly as they were loaded.
                    ActivationLicenseProvider.LoadLicense(ref data, null, true);
                    if (ReferenceEquals(data, null))
                        data = new ActivationLicenseProvider.LicenseData();
                    // A null value makes Replace throw. The catch block swallows that exception,
                    // so nothing is saved and no error reaches the caller.
                    data.od = value.Replace(Utilities.GetString(1156), Utilities.GetString(1520));
                    ActivationLicenseProvider.SaveLicense(ref data, GetType(), true, null);
                }
                catch { }
                finally
                {
                    if (flag) Monitor.Exit(syncRoot);
                }
            }
        }

        [SpecialName]
        public bool ReadHardwareBound()
        {
            return hardwareBound;
        }

        [SpecialName]
        public void WriteHardwareBound(bool value)
        {
            hardwareBound = value;
        }

        [SpecialName]
        public SortedList ReadCustomValues()
        {
            return customValues;
        }

        [SpecialName]
        public void WriteCustomValues(SortedList value)
        {
            customValues = value;
        }

        [SpecialName]
        public bool ReadValid()
        {
            return valid;
        }

        [SpecialName]
        public void WriteValid(bool value)
        {
            valid = value;
        }

        [SpecialName]
        public bool ReadDebugMode()
        {
            return debugMode;
        }

        [SpecialName]
        public void WriteDebugMode(bool value)
        {
            debugMode = value;
        }

        [SpecialName]
        public bool ReadTamperDetected()
        {
            return tamperDetected;
        }

        [SpecialName]
        public void WriteTamperDetected(bool value)
        {
            tamperDetected = value;
        }

        [SpecialName]
        public bool ReadCached()
        {
            return cached;
        }

        [SpecialName]
        public void WriteCached(bool value)
        {
            cached = value;
        }

        [SpecialName]
        public bool ReadServerVerified()
        {
            return serverVerified;
        }

        [SpecialName]
        public void WriteServerVerified(bool value)
        {
            serverVerified = value;
        }

        [SpecialName]
        public bool ReadBlocked()
        {
            return blocked;
        }

        [SpecialName]
        public void WriteBlocked(bool value)
        {
            blocked = value;
        }

        [SpecialName]
        public bool ReadRenewable()
        {
            return renewable;
        }

        [SpecialName]
        public void WriteRenewable(bool value)
        {
            renewable = value;
        }

        [SpecialName]
        public int ReadRetryCount()
        {
            return retryCount;
        }

        [SpecialName]
        public void WriteRetryCount(int value)
        {
            retryCount = value;
        }
    }
}
