/*
 * Checks one host named on the command line the way a caller of the library would. A DNS lookup
 * runs first. Its resolved address feeds the ping, or the name as given is used when the lookup
 * fails, and the NetBIOS port probe runs only after a successful lookup. WMI queries run once
 * connect() has set isConnected, and the host's Active Directory groups come last. Each check
 * prints a line and none of them stops the run.
 */
using System;
using System.Collections.Generic;
using CatChecker.ServicesLibrary;

namespace CatChecker.Example
{
    /// <summary>
    /// Beispiel: prüft einen Host wie ein Aufrufer der Bibliothek (DNS, Ping, NetBIOS, WMI, Active Directory).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly one argument, the host, is taken; any other count prints the usage line and
            // exits with 2.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Aufruf: CatChecker.Example.exe HOST");
                return 2;
            }
            string host = args[0];

            DNSLookup dns = new DNSLookup(host);
            Console.WriteLine("DNS: " + dns.resolveState + " - " + dns.resolvedHost + " " + dns.resolvedIP);
            // Ping and NetBIOS get the resolved address after a successful lookup and otherwise
            // the name as typed, e.g. an unresolved "pc01" is pinged as "pc01".
            string address = dns.resolveSuccessfull ? dns.resolvedIP.ToString() : host;

            Ping ping = new Ping();
            Console.WriteLine("Ping: " + ping.runPing(address) + " " + ping.resolvedAddress);

            if (dns.resolveSuccessfull)
            {
                SocketConnect sc = new SocketConnect();
                Console.WriteLine("NetBIOS: " + (sc.runSC(address) ? "Port " + sc.reachedPort + " offen" : "kein Port offen"));
            }

            // WMI and AD are given the host as typed, not the resolved address; connect() has to
            // run before isConnected is read.
            WMIService wmi = new WMIService(host);
            wmi.connect();
            if (wmi.isConnected)
            {
                foreach (KeyValuePair<string, object> item in wmi.getComputerSystemSet())
                {
                    Console.WriteLine("WMI " + item.Key + ": " + item.Value);
                }
                Console.WriteLine("WMI freier Speicher C: " + wmi.getFreeSystemPartitionSpace());
                Console.WriteLine("WMI Dienst RemoteRegistry: " + wmi.getServiceState("RemoteRegistry"));
            }
            else
            {
                Console.WriteLine("WMI: " + wmi.connectionError);
            }

            ADService ad = new ADService();
            List<string> groups = ad.getGroupsFromComputer(host);
            // lastQueryOK chooses between the group list and the status text, so a failed query is
            // not shown as an empty group list.
            Console.WriteLine("AD Gruppen: " + (ad.lastQueryOK ? String.Join(", ", groups) : ad.lastQueryStatus));
            // Returns 0 whatever the checks found; only a wrong argument count gives a nonzero
            // exit code.
            return 0;
        }//end method Main
    }//end class Program
}//end namespace CatChecker.Example
