/*
 * Tests the licence stores and the machine key. A saved record must come back from the registry or
 * from the file beside the assembly, and the newest record that decrypts wins. The machine key is
 * made of six groups, each zeroed when its flag is off. MatchesKey counts groups that differ
 * against a tolerance, and it accepts another adapter or drive of this machine for groups three
 * and five.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Licensing;
using Microsoft.Win32;
using Xunit;
using Provider = Licensing.ActivationLicenseProvider;

namespace BELTENIA.Tests
{
    public class LicenseStoreTests : IDisposable
    {
        public LicenseStoreTests() { Stores.Clear(); }

        public void Dispose() { Stores.Clear(); }

        [Fact]
        public void SavedLicenceTextComesBackThroughTheStoresWithItsReplacementPairAppliedBothWays()
        {
            LicenseModel.LicenseContext context = ApplicationEvents.Instance();
            // The text at index 1156 is stored as the text at index 1520 and turned back on load,
            // so the saved record differs from the text while LoadLicenseData returns the
            // original.
            string text = "key=" + Utilities.GetString(1156) + "\nname=BELTENIA";
            context.SaveLicenseData(text);

            Provider.LicenseData stored = null;
            Provider.ReadLicense(ref stored, null, true);
            Assert.Equal("key=" + Utilities.GetString(1520) + "\nname=BELTENIA", stored.od);
            Assert.True(File.Exists(Path.Combine(Stores.AssemblyFolder, Provider.DefaultLicenseName)));
            Assert.Equal(text, context.LoadLicenseData());
        }

        [Fact]
        public void TheNewestRecordWinsAndOneThatDoesNotDecryptIsPassedOver()
        {
            // The pause gives the two records distinct creation times, which is what the loader
            // compares.
            string older = Record("older");
            Thread.Sleep(20);
            string newer = Record("newer");
            LicenseModel.LicenseContext context = ApplicationEvents.Instance();

            // The newer record wins whether it is in the file or in the registry.
            WriteRegistry(older);
            WriteFile(newer);
            Assert.Equal("newer", context.LoadLicenseData());

            WriteRegistry(newer);
            WriteFile(older);
            Assert.Equal("newer", context.LoadLicenseData());

            // Neither 48 zero bytes in Base64 nor plain text decrypts, so the file is passed over
            // and the registry record stands.
            WriteFile(Convert.ToBase64String(new byte[48]));
            Assert.Equal("newer", context.LoadLicenseData());
            WriteFile("not a record");
            Assert.Equal("newer", context.LoadLicenseData());
        }

        [Fact]
        public void TheMachineKeyHasSixGroupsWithZerosWhereAFlagIsOffAndIsTheSameOnEveryCall()
        {
            Provider.Refresh(true);
            // The key is six groups of four hex digits and is the same on every call. km gives a
            // different key. The last argument makes no difference to ks.
            string key = Provider.ks(true, true, true, true, true, true, false);
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){5}$", key);
            Assert.Equal(key, Provider.ks(true, true, true, true, true, true, false));
            Assert.NotEqual(key, Provider.km(true, true, true, true, true, true, false));
            Assert.Equal(key, Provider.ks(true, true, true, true, true, true, true));

            // Groups 1 to 6 follow ph, pf, pg, pn, pe, pi.
            for (int group = 0; group < 6; group++)
            {
                // Switching one flag off zeroes only its group. For example, when group is 0,
                // on[0] is false and goes in as the fifth argument, so the first four digits
                // become 0000 and the other five groups are unchanged.
                bool[] on = Enumerable.Range(0, 6).Select(i => i != group).ToArray();
                string partial = Provider.ks(on[1], on[2], on[3], on[4], on[0], on[5], false);
                for (int i = 0; i < 6; i++)
                    Assert.Equal(i == group ? "0000" : key.Substring(i * 5, 4), partial.Substring(i * 5, 4));
            }
        }

        [Fact]
        public void StoredGivesTheKeptKeyWhereItHasTheFullLength()
        {
            FieldInfo kept = typeof(Provider).GetField("keyPrefix", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                // A kept key of full length is returned as it is, except that the group whose flag
                // is off is zeroed. Here that is the second group, because the first argument is
                // false.
                kept.SetValue(null, "AAAA-BBBB-CCCC-DDDD-EEEE-FFFF");
                Assert.Equal("AAAA-0000-CCCC-DDDD-EEEE-FFFF", Provider.km(false, true, true, true, true, true, true));
                // A kept key that is too short is ignored, so passing true gives the same key as
                // passing false.
                kept.SetValue(null, "AAAA");
                Assert.Equal(Provider.km(true, true, true, true, true, true, false), Provider.km(true, true, true, true, true, true, true));
            }
            finally
            {
                Provider.Refresh(true);
            }
        }

        [Fact]
        public void MatchesKeyCountsADifferingGroupAgainstTheToleranceOnlyWhereItsFlagIsOn()
        {
            Provider.Refresh(true);
            // A request carrying this machine's own key with every flag on matches with no
            // tolerance.
            Provider.LicenseRequest request = AllFlags(Provider.ks(true, true, true, true, true, true, false));
            Assert.True(Matches(0, request));

            // With one group changed and pw at 1, the request fails at tolerance 0 and matches at
            // tolerance 1.
            request.pu = WithGroup(request.pu, 0, "XXXX");
            request.pw = 1;
            Assert.False(Matches(0, request));
            Assert.True(Matches(1, request));
            // With pw below the count, the other versions of the key are tried and their count stands.
            request.pw = 0;
            Assert.False(Matches(1, request));

            // Once ph is off, the changed first group is no longer counted, so tolerance 0 is
            // enough again.
            request.ph = false;
            Assert.True(Matches(0, request));
        }

        [Fact]
        public void GroupsThreeAndFiveAlsoMatchAnotherAdapterOrDriveOfThisMachine()
        {
            Provider.Refresh(true);
            string key = Provider.ks(true, true, true, true, true, true, false);
            // Takes the last adapter that is not loopback and has a hardware address, and the last
            // fixed drive that is ready, so the value need not be the one the key was built from.
            string adapter = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().ToString().Length > 0)
                .Select(n => n.GetPhysicalAddress().ToString()).Last();
            string drive = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                .Select(d => d.Name + d.TotalSize).Last();

            Assert.True(Matches(0, AllFlags(WithGroup(key, 2, Group(adapter)))));
            Assert.True(Matches(0, AllFlags(WithGroup(key, 4, Group(drive)))));
            Assert.False(Matches(0, AllFlags(WithGroup(key, 2, "XXXX"))));
            Assert.False(Matches(0, AllFlags(WithGroup(key, 4, "XXXX"))));
        }

        private static string Record(string text)
        {
            Provider.LicenseData record = new Provider.LicenseData();
            record.od = text;
            return record.op(Provider.SecretKey, Provider.SecretIv);
        }

        private static void WriteRegistry(string record)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Provider.StorePaths.mg + Provider.DefaultLicenseName + Utilities.GetString(172)))
                key.SetValue(Utilities.GetString(752), record);
        }

        private static void WriteFile(string record)
        {
            File.WriteAllText(Path.Combine(Stores.AssemblyFolder, Provider.DefaultLicenseName), record);
        }

        private static Provider.LicenseRequest AllFlags(string key)
        {
            Provider.LicenseRequest request = new Provider.LicenseRequest();
            request.pe = request.pf = request.pg = request.ph = request.pi = request.pn = true;
            request.pu = key;
            return request;
        }

        /// <summary>
        /// The six ref flags are required by MatchesKey, but this helper discards what they come
        /// back with.
        /// </summary>
        private static bool Matches(int tolerance, Provider.LicenseRequest request)
        {
            bool s1 = false, s2 = false, s3 = false, s4 = false, s5 = false, s6 = false;
            return Provider.MatchesKey(tolerance, request, ref s2, ref s3, ref s4, ref s5, ref s1, ref s6);
        }

        /// <summary>
        /// Groups sit five characters apart. Group 2, for example, takes characters 10 to 13, and
        /// the dash after it is kept.
        /// </summary>
        private static string WithGroup(string key, int group, string value)
        {
            return key.Substring(0, group * 5) + value + key.Substring(group * 5 + 4);
        }

        /// <summary>
        /// Four hex digits from the first two MD5 bytes of "3" followed by the property. Bytes 0xAB
        /// and 0x0C, for example, give "AB0C".
        /// </summary>
        private static string Group(string property)
        {
            byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("3" + property));
            return hash[0].ToString("X2") + hash[1].ToString("X2");
        }
    }
}
