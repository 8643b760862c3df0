using System.Net.NetworkInformation;
using Xunit;

namespace CatChecker.ServicesLibrary.Tests
{
    /// <summary>Run under stubs/with-hosts: the stand-in DNS and the listeners on 127.0.0.1:135 and :139.</summary>
    public class NetworkTests
    {
        [Fact]
        public void dnsLookupRoutesNamesForwardAndAddressesBackward()
        {
            DNSLookup byName = new DNSLookup("PC0001C01");
            Assert.True(byName.resolveSuccessfull);
            Assert.Equal("Lookup erfolgreich", byName.resolveState);
            Assert.Equal("127.0.0.1", byName.resolvedIP.ToString());
            // Asked in upper case, the short name comes back as the lower-case fully qualified
            // name.
            Assert.Equal("pc0001c01.example.local", byName.resolvedHost);

            // An address is looked up in reverse and gives the host name.
            DNSLookup byAddress = new DNSLookup("127.0.0.2");
            Assert.True(byAddress.resolveSuccessfull);
            Assert.Equal("pc0002c01.example.local", byAddress.resolvedHost);

            // answered with "Addresses:", the first of them counts
            DNSLookup multiHomed = new DNSLookup("PC0003C01");
            Assert.True(multiHomed.resolveSuccessfull);
            Assert.Equal("127.0.0.3", multiHomed.resolvedIP.ToString());

            DNSLookup local = new DNSLookup("localhost");
            Assert.Equal("127.0.0.1", local.resolvedIP.ToString());
            // localhost resolves without a nameserver entry, so nameserver stays null.
            Assert.Null(local.resolvedDNSEntry.nameserver);
        }

        [Fact]
        public void dnsLookupReportsWhatItCannotResolve()
        {
            DNSLookup unknown = new DNSLookup("nowhere.invalid");
            Assert.False(unknown.resolveSuccessfull);
            Assert.Equal("Lookup Fehler", unknown.resolveState);

            // An empty host gives its own state text rather than "Lookup Fehler".
            Assert.Equal("Kein Hostname vorhanden", new DNSLookup("").resolveState);

            DNSLookup lookup = new DNSLookup();
            // processLookupHostname expects an address: a name like "abc" gives a state naming it
            // as no valid IP address.
            lookup.processLookupHostname("abc");
            Assert.False(lookup.resolveSuccessfull);
            Assert.Equal("abc ist keine gültige IP-Adresse", lookup.resolveState);
        }

        [Fact]
        public void runPingReachesTheLoopbackAndNotAnUnknownName()
        {
            Ping ping = new Ping();
            Assert.Equal(IPStatus.Success, ping.runPing("127.0.0.1"));
            Assert.Equal("127.0.0.1", ping.resolvedAddress);
            // An unknown name, like a Ping with no address at all, is expected to give
            // DestinationHostUnreachable rather than an exception.
            Assert.Equal(IPStatus.DestinationHostUnreachable, ping.runPing("nowhere.invalid"));
            Assert.Equal(IPStatus.DestinationHostUnreachable, new Ping().runPing());
        }

        [Fact]
        public void runSCFindsTheNetBiosPortOnlyWhereOneListens()
        {
            SocketConnect sc = new SocketConnect();
            Assert.True(sc.runSC("127.0.0.1"));
            // With the listener on 139, the reached port is reported as 139.
            Assert.Equal(139, sc.reachedPort);
            Assert.False(new SocketConnect("127.0.0.2").runSC());
            Assert.False(new SocketConnect().runSC());
            // Given as a name rather than an address, the host is expected to be unreachable,
            // although trySocket below reaches the same name.
            Assert.False(new SocketConnect("PC0001C01").runSC());
        }

        [Fact]
        public void trySocketResolvesTheHostAndTriesThePort()
        {
            Assert.True(SocketConnect.trySocket("PC0001C01", 135));
            // 135 has a listener and 137 has none, so only the first connection succeeds.
            Assert.False(SocketConnect.trySocket("PC0001C01", 137));
        }
    }
}
