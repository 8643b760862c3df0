/*
 * Tests the services that read a host's registry remotely. The constructor sends remote registry
 * access to this machine's registry. Each test then writes the values it needs under local machine
 * keys, calls a service with the host name PC0001C01, and checks the parsed result. Because all
 * tests share the machine registry, each one removes or resets what it wrote in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CatChecker.Stubs;
using Microsoft.Win32;
using Xunit;

namespace CatChecker.ServicesLibrary.Tests
{
    /// <summary>
    /// Run under stubs/with-hosts. The tests do the remote host's part: they redirect the remote
    /// registry of every host the stand-in DNS knows to this machine's registry and write its values there.
    /// </summary>
    public class RemoteRegistryTests
    {
        /// <summary>
        /// Each subkey is named by a profile SID and holds that profile's values; the profile test
        /// creates and deletes them.
        /// </summary>
        private const string profileListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
        /// <summary>
        /// The last path segment is expected back as the PackageID of the joined item, so renaming
        /// it changes the asserted result.
        /// </summary>
        private const string historyKey = @"SOFTWARE\Microsoft\SMS\Mobile Client\Software Distribution\Execution History\System\EXA00010";
        private const string otherHistoryKey = @"SOFTWARE\Microsoft\SMS\Mobile Client\Software Distribution\Execution History\System\EXA00011";
        /// <summary>
        /// Incomplete SID; the profile test appends relative ids 1101 to 1105 to build the user
        /// SIDs.
        /// </summary>
        private const string userSid = "S-1-5-21-1004336348-1177238915-682003330-";

        public RemoteRegistryTests()
        {
            // xUnit builds a new instance for every test, so the redirect is set up again before
            // each one.
            RemoteRegistry.redirectToLocalRegistry();
        }

        /// <summary>
        /// Writes the three environment values the version is derived from and reads them back
        /// through the service, so each assertion checks one combination.
        /// </summary>
        private static string versionFor(string asapVer, string architecture, string pcType)
        {
            LocalRegistryTests.setValues(LocalRegistryTests.environmentKey, "ASAPVER", asapVer, "PROCESSOR_ARCHITECTURE", architecture, "PCType", pcType);
            return ACClientVersionService.getVersion("PC0001C01");
        }

        [Fact]
        public void getVersionCombinesVersionArchitectureAndType()
        {
            try
            {
                Assert.Equal("acb3_l", versionFor("Version: AC-B3.1", "AMD64", "Notebook"));
                Assert.Equal("ac2_64_c", versionFor("AC2-64 2.4", "AMD64", "Desktop"));
                Assert.Equal("5_32_o", versionFor("5.2.1", "x86", "Tower"));
                // With no version and no type, the result is "na_64_o": na for the missing
                // version, 64 from AMD64, and o, the same suffix the Tower case gets.
                Assert.Equal("na_64_o", versionFor(null, "AMD64", null));
                // An unreachable host makes getVersion throw a plain Exception that carries the
                // network error text.
                Exception e = Assert.Throws<Exception>(() => ACClientVersionService.getVersion("nowhere.invalid"));
                Assert.Equal("The network path was not found.", e.Message);
            }
            finally
            {
                // The environment key is shared with LocalRegistryTests, so the values are cleared
                // even when an assertion fails.
                LocalRegistryTests.setValues(LocalRegistryTests.environmentKey, "ASAPVER", null, "PROCESSOR_ARCHITECTURE", null, "PCType", null);
            }
        }

        [Fact]
        public void getLoggedOnUsersFromComputerClassifiesTheProfiles()
        {
            // Six profiles: the system SID plus five user SIDs. The last one gets only a State
            // value and no ProfileImagePath, and the expected result has five entries, so it is
            // left out.
            string[] profiles = { "S-1-5-18", userSid + "1101", userSid + "1102", userSid + "1103", userSid + "1104", userSid + "1105" };
            LocalRegistryTests.setValues(profileListKey + @"\" + profiles[0], "ProfileImagePath", @"%systemroot%\system32\config\systemprofile");
            LocalRegistryTests.setValues(profileListKey + @"\" + profiles[1], "ProfileImagePath", @"C:\Users\admmeier");
            LocalRegistryTests.setValues(profileListKey + @"\" + profiles[2], "ProfileImagePath", @"C:\Users\mmuster");
            // NextLogonCacheable set to 1 is what adds the cache note to this profile's type; the
            // name comes back masked.
            LocalRegistryTests.setValues(profileListKey + @"\" + profiles[3], "ProfileImagePath", @"C:\Users\hhuber", "NextLogonCacheable", 1);
            LocalRegistryTests.setValues(profileListKey + @"\" + profiles[4], "ProfileImagePath", @"C:\Users\lokal01");
            LocalRegistryTests.setValues(profileListKey + @"\" + profiles[5], "State", 0);
            try
            {
                // ToDictionary throws on a duplicate key, so every profile returned must have a
                // distinct name.
                Dictionary<object, object> types = RegistryService.getLoggedOnUsersFromComputer("PC0001C01")
                    .ToDictionary(h => h["name"], h => h["profileType"]);
                Assert.Equal(new Dictionary<object, object>
                {
                    { "systemprofile", "Windows System Profile" },
                    { "admmeier", "CAT ADM User Profile" },
                    { "mmuster", "CAT User Profile (Member in an ADM Group - U-Valvivia_TE-CAT_Support)" },
                    { "hh**************", "CAT Standard User Profile (Nächster Logon aus dem Cache)" },
                    { "lo**************", "CAT Standard User oder lokales Profil" },
                }, types);
            }
            finally
            {
                foreach (string sid in profiles)
                {
                    // Removes every SID subkey, including the one that holds only State.
                    Registry.LocalMachine.DeleteSubKeyTree(profileListKey + @"\" + sid);
                }
            }
        }

        [Fact]
        public void getSCCMScheduledItemsListJoinsMessagesHistoryAndPackages()
        {
            // One completed run with a state, under the EXA00010 history key.
            LocalRegistryTests.setValues(historyKey + @"\{8E2C1F4A-6A43-4B5B-9F0E-1D2C3B4A5F60}", "_RunStartTime", "2020-12-01 10:00:00",
                "SuccessOrFailureCode", "0", "SuccessOrFailureReason", "", "_State", "Success");
            try
            {
                List<Hashtable> items = new WMIService("PC0001C01").getSCCMScheduledItemsList();
                // Two items come back: the package with its run history, and an advertisement
                // EXA20002 that has no matching package and no run, so it gets the unknown-name
                // text and an empty start time.
                Assert.Equal(2, items.Count);
                Assert.Equal("EXA00010", items[0]["PackageID"]);
                Assert.Equal("Acrobat Reader DC", items[0]["PackageName"]);
                // The stored start time is returned with a Z appended.
                Assert.Equal("2020-12-01 10:00:00Z", items[0]["StartTime"]);
                Assert.Equal("Success", items[0]["Success"]);
                Assert.Equal("EXA20002", items[1]["AdvertisementID"]);
                Assert.Equal("--nicht bekannt--", items[1]["PackageName"]);
                Assert.Equal("", items[1]["StartTime"]);

                // a run without its state: that message is skipped, the others stay
                LocalRegistryTests.setValues(otherHistoryKey + @"\{0B1C2D3E-4F50-6172-8394-A5B6C7D8E9F0}", "_RunStartTime", "2020-12-02 10:00:00");
                // After the stateless run is added, only the EXA00010 item is expected.
                Assert.Equal("EXA00010", Assert.Single(new WMIService("PC0001C01").getSCCMScheduledItemsList())["PackageID"]);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(historyKey);
                // Passing false means no exception if this key was never created, for example when
                // an earlier assertion failed.
                Registry.LocalMachine.DeleteSubKeyTree(otherHistoryKey, false);
            }
        }
    }
}
