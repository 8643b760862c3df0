using System.Collections;
using CatChecker.Library;
using CatChecker.ServicesLibrary;
using Microsoft.Win32;
using Xunit;

// the tests share the registry, the stand-in hosts and the WMI stand-in's memory
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CatChecker.ServicesLibrary.Tests
{
    public class LocalRegistryTests
    {
        // the path as the library opens it: under Mono another spelling of it would be another cached key
        internal const string environmentKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment\";

        /// <summary>writes the values and closes the key, which Mono needs before the library reads it</summary>
        internal static void setValues(string keyPath, params object[] namesAndValues)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                // Arguments come as name/value pairs, e.g. ("A", 1, "B", null) sets A to 1 and
                // deletes B; the false passed to DeleteValue makes a missing value no error.
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    if (namesAndValues[i + 1] == null) key.DeleteValue((string)namesAndValues[i], false);
                    else key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
                }
            }
        }

        [Fact]
        public void isClientVersionKnownTakesOnlyKnownLowerCaseVersions()
        {
            // Only the exact lower-case spelling is known; upper case or a longer name is
            // rejected.
            Assert.True(ACClientVersionService.isClientVersionKnown("acb3_c"));
            Assert.False(ACClientVersionService.isClientVersionKnown("ACB3_C"));
            Assert.False(ACClientVersionService.isClientVersionKnown("acb31_c"));
        }

        [Fact]
        public void checkedHostsRoundTripWithoutBlankEntries()
        {
            try
            {
                Assert.True(RegistryService.setCheckedHostsList(new ArrayList { "PC0001C01", "PC0002C01" }));
                Assert.Equal(new ArrayList { "PC0001C01", "PC0002C01" }, RegistryService.getCheckedHostsList());

                // Blank entries are dropped, so the list reads back as just "a" and "b".
                RegistryService.setCheckedHostsList(new ArrayList { "a", "", "b", "" });
                Assert.Equal(new ArrayList { "a", "b" }, RegistryService.getCheckedHostsList());
            }
            finally
            {
                // Removes the whole checked hosts key under the current user; false makes an
                // already missing key no error.
                Registry.CurrentUser.DeleteSubKeyTree(RegistryService.registryBase, false);
            }
        }

        [Fact]
        public void getEnvReplacedStringUsesTheMachineEnvironment()
        {
            setValues(environmentKey, "CATCHECKER_TOOLS", @"C:\Tools");
            try
            {
                // The variable matches regardless of case, and an unknown %NAME% is replaced by
                // nothing, so only "bin;" follows the tools path.
                Assert.Equal(@"C:\Tools\bin;", RegistryService.getEnvReplacedString(@"%catchecker_tools%\bin;%CATCHECKER_UNKNOWN%"));
            }
            finally
            {
                // A null value deletes the variable again so it does not linger into other tests.
                setValues(environmentKey, "CATCHECKER_TOOLS", null);
            }
        }

        [Fact]
        public void getLoginItemSplitsTheDomainOrTakesTheCurrentUser()
        {
            LoginItem item = new ImpersonationService().getLoginItem(@"EXAMPLE\mmuster", "geheim");
            Assert.Equal("EXAMPLE", item.domain);
            Assert.Equal("mmuster", item.user);
            Assert.Equal("geheim", item.pass);

            // The one-argument call is expected to give the current user's name, not the name
            // passed in.
            Assert.Equal(System.Environment.UserName, new ImpersonationService().getLoginItem("mmuster").user);
        }
    }
}
