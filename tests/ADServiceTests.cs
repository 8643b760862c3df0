/*
 * Tests ADService against the LDAP test directory. The tests cover group lookups for a computer
 * and for a user, and the host-ID wildcard search with and without a prefix. They also cover
 * reading entry attributes into Hashtables, and the empty result and error status when no
 * directory answers. All expected names and values come from the directory's test data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Xunit;

namespace CatChecker.ServicesLibrary.Tests
{
    /// <summary>Run under stubs/with-hosts: slapd on 127.0.0.1:389 with stubs/ldap/data.ldif.</summary>
    public class ADServiceTests
    {
        [Fact]
        public void getGroupsFromComputerTakesTheShortName()
        {
            ADService ad = new ADService();
            // A lower-case fully qualified name is expected to find the same entry as the short
            // name PC0001C01.
            Assert.Equal(new List<string> { "G-Clients", "G-SCCM-Clients" }, ad.getGroupsFromComputer("pc0001c01.example.local"));
            Assert.True(ad.lastQueryOK);
            // An unknown computer gives an empty list but still counts as a successful query,
            // which is how lastQueryOK tells "no groups" from "query failed".
            Assert.Empty(ad.getGroupsFromComputer("PC9999C99"));
            Assert.True(ad.lastQueryOK);
        }

        [Fact]
        public void getGroupsFromUser()
        {
            Assert.Equal(new List<string> { "G-Staff", "U-Valvivia_TE-CAT_Support" }, new ADService().getGroupsFromUser("mmuster"));
        }

        [Fact]
        public void wildcardSearchByHostIDWithAndWithoutPrefix()
        {
            ADService ad = new ADService();
            // With prefix "PC" only the PC host with ID 42 matches; without a prefix the NB host
            // matches too, and its order is not fixed, hence the Sort.
            Assert.Equal(new List<string> { "PC0007C42" }, ad.wildcardSearchByHostID(42, "PC"));
            List<string> all = ad.wildcardSearchByHostID(42);
            all.Sort();
            Assert.Equal(new List<string> { "NB0003L42", "PC0007C42" }, all);
        }

        [Fact]
        public void getNameDefinitionsListsTheServicePrincipalNames()
        {
            Hashtable names = new ADService().getNameDefinitions("PC0001C01");
            Assert.Equal("pc0001c01.example.local", names["dnshostname"]);
            Assert.Equal("PC0001C01$", names["samaccountname"]);
            // A multi-valued attribute is expected as a List of strings and a single-valued one as
            // a plain string, both under lower-case keys.
            Assert.Equal(new List<string> { "HOST/PC0001C01", "HOST/pc0001c01.example.local", "TERMSRV/pc0001c01.example.local" },
                names["serviceprincipalname"]);
        }

        [Fact]
        public void getUserStateReadsTheLogonTimes()
        {
            Hashtable state = new ADService().getUserState("PC0001C01");
            // The time attributes are expected as the raw integer strings from the directory, not
            // converted to dates.
            Assert.Equal("132235434000000000", state["pwdlastset"]);
            Assert.Equal("132236298000000000", state["lastlogon"]);
            Assert.Equal("132236112000000000", state["lastlogontimestamp"]);
        }

        [Fact]
        public void noDirectoryGivesAnEmptyResultAndTheError()
        {
            // The test expects port 1 under this AppDomain key to leave the directory unreachable;
            // the finally block clears the key so later tests reach the directory again.
            AppDomain.CurrentDomain.SetData("System.DirectoryServices.DefaultLdapPort", "1");
            try
            {
                ADService ad = new ADService();
                Assert.Empty(ad.getGroupsFromComputer("PC0001C01"));
                Assert.False(ad.lastQueryOK);
                // A failed query leaves a status text starting with this prefix, followed by the
                // error.
                Assert.StartsWith("ADService: Fehler - ", ad.lastQueryStatus);
            }
            finally
            {
                AppDomain.CurrentDomain.SetData("System.DirectoryServices.DefaultLdapPort", null);
            }
        }
    }
}
