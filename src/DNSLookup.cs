using System;
using System.Net;

using CatChecker.Library;

namespace CatChecker.ServicesLibrary
{
    public class DNSLookup
    {
        /// <summary>
        /// One parsed nslookup answer: the answering server and its address, and the resolved name
        /// and its address. All four are strings copied from the output text.
        /// </summary>
        public struct DNSEntry
        {
            public string nameserver;
            public string nameserverIP;
            public string hostName;
            public string hostIP;
        }//end struct DNSEntry

        /// <summary>
        /// Hold the result of the last lookup. The localhost shortcuts set the host and IP but
        /// leave resolvedDNSEntryValue unchanged.
        /// </summary>
        private string resolvedHostValue;
        private IPAddress resolvedIPValue;
        private DNSEntry resolvedDNSEntryValue;
        private bool resolveSuccessfullValue;
        private string resolveStateValue;

        public DNSEntry resolvedDNSEntry
        {
            get { return resolvedDNSEntryValue; }
        }

        public string resolvedHost
        {
            get { return this.resolvedHostValue; }
        }

        public IPAddress resolvedIP
        {
            get { return this.resolvedIPValue; }
        }

        public bool resolveSuccessfull
        {
            get { return this.resolveSuccessfullValue; }
        }

        public string resolveState
        {
            get { return this.resolveStateValue; }
        }

        public DNSLookup() { }

        /// <summary>
        /// An IP address goes to processLookupHostname for a reverse lookup, and a name goes to
        /// processLookupIP.
        /// </summary>
        public DNSLookup(string addressValue)
        {
            if (Functions.isIPAddress(addressValue))
            {
                processLookupHostname(addressValue);
            }
            else
            {
                processLookupIP(addressValue);
            }
        }

        /// <summary>
        /// Resolves a name to an address. Only the exact lower-case string "localhost" takes the
        /// shortcut, so "LOCALHOST" still goes to nslookup.
        /// </summary>
        public void processLookupIP(string hostname)
        {
            if (!String.IsNullOrEmpty(hostname))
            {
                try
                {
                    DNSEntry dnsEntry = new DNSEntry();
                    if (hostname == "localhost")
                    {
                        resolvedIPValue = IPAddress.Parse("127.0.0.1");
                        resolvedHostValue = "localhost";

                        resolveSuccessfullValue = true;
                        resolveStateValue = "Kein Lookup nötig -> localhost/127.0.0.1";
                    }
                    else
                    {
                        dnsEntry = processLookup(hostname);
                        // The non-short-circuit & evaluates both tests. An entry that lacks either
                        // field counts as a failed lookup, and this is the case for the empty
                        // entry that processLookup returns on a timeout or exception.
                        if (!String.IsNullOrEmpty(dnsEntry.hostName) & !String.IsNullOrEmpty(dnsEntry.hostIP))
                        {
                            // If Parse throws a FormatException here, the general catch below
                            // marks the lookup as failed.
                            resolvedIPValue = IPAddress.Parse(dnsEntry.hostIP);
                            resolvedHostValue = dnsEntry.hostName;
                            resolvedDNSEntryValue = dnsEntry;

                            resolveSuccessfullValue = true;
                            resolveStateValue = "Lookup erfolgreich";
                        }
                        else
                        {
                            resolveSuccessfullValue = false;
                            resolveStateValue = "Lookup Fehler";
                        }
                    }
                }
                catch (Exception e)
                {
                    resolveSuccessfullValue = false;
                    resolveStateValue = "Lookup: Es ist ein Fehler aufgetreten";
                }
            }
            else
            {
                resolveSuccessfullValue = false;
                resolveStateValue = "Kein Hostname vorhanden";
            }
        }

        public void processLookupHostname(string address)
        {
            if(!String.IsNullOrEmpty(address))
            {
                try
                {
                    DNSEntry dnsEntry = new DNSEntry();
                    if (address == "127.0.0.1")
                    {
                        resolvedIPValue = IPAddress.Parse("127.0.0.1");
                        resolvedHostValue = "localhost";

                        resolveSuccessfullValue = true;
                        resolveStateValue = "Kein Lookup nötig -> localhost/127.0.0.1";
                    }
                    else
                    {
                        IPAddress searchip = IPAddress.Parse(address);
                        dnsEntry = this.processLookup(searchip.ToString());
                        if (!String.IsNullOrEmpty(dnsEntry.hostName) & !String.IsNullOrEmpty(dnsEntry.hostIP))
                        {
                            resolvedIPValue = IPAddress.Parse(dnsEntry.hostIP);
                            resolvedHostValue = dnsEntry.hostName;
                            resolvedDNSEntryValue = dnsEntry;

                            resolveSuccessfullValue = true;
                            resolveStateValue = "Lookup erfolgreich";
                        }
                        else
                        {
                            resolveSuccessfullValue = false;
                            resolveStateValue = "Lookup Fehler";
                        }
                    }
                }
                catch (ArgumentNullException)
                {
                    resolveSuccessfullValue = false;
                    resolveStateValue = "Keine IP-Adresse vorhanden";
                }
                catch (FormatException)
                {
                    resolveSuccessfullValue = false;
                    resolveStateValue = address + " ist keine gültige IP-Adresse";
                }    
            }
            else
            {
                resolveSuccessfullValue = false;
                resolveStateValue = "Keine IP-Adresse vorhanden";
            }
        }//end method processLookupHostname

        /// <summary>
        /// Runs nslookup with one argument and copies the answer lines into a DNSEntry. On a
        /// timeout, an exception, or a "***" marker in the output, the fields stay null, and
        /// callers treat that as a failed lookup.
        /// </summary>
        private DNSEntry processLookup(string arg)
        {
            DNSEntry dnsEntry = new DNSEntry();

            //only plain host names or addresses are passed on to nslookup
            if (String.IsNullOrEmpty(arg) || arg.StartsWith("-") || arg.IndexOfAny(new char[] { ' ', '\t', '"' }) >= 0)
            {
                return dnsEntry;
            }
            
            try
            {

                System.Diagnostics.Process p = new System.Diagnostics.Process();
                string[] ar_output = new string[21];
                string s_stdOutline = null;

                System.Diagnostics.ProcessStartInfo startInfo = p.StartInfo;
                startInfo.FileName = "nslookup.exe";
                startInfo.Arguments = arg;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                // Standard error is redirected but never read, so only standard output is parsed.
                startInfo.RedirectStandardError = true;
                startInfo.UseShellExecute = false;

                p.Start();
                // Output is only read after the process exits. Output large enough to fill the
                // pipe could block nslookup until the timeout, and a timeout kills it and yields an
                // empty entry.
                if (p.WaitForExit(5000) == true)    //wait up to 5 seconds for the process to exit
                {
                    int positionCounter = 1;
                    bool isEmpty = false;

                    while (p.StandardOutput.EndOfStream == false)
                    {
                        s_stdOutline = p.StandardOutput.ReadLine();
                        ar_output.SetValue(s_stdOutline, positionCounter);
                        if (ar_output[positionCounter].Contains("***"))
                        {
                            isEmpty = true;
                        }
                        positionCounter++;
                    }

                    if (!isEmpty)
                    {
                        // Assumes the fixed layout Server, Address, blank line, Name, Address.
                        // Lines 4 and 5 are therefore the answer, and any other layout gives wrong
                        // fields or a null reference. A name with several addresses gets
                        // "Addresses:" on line 5, and its first address is taken.
                        dnsEntry.nameserver = ar_output[1].Replace(" ", "").Replace("Server:", "").Trim();
                        dnsEntry.nameserverIP = ar_output[2].Replace(" ", "").Replace("Address:", "").Trim();
                        dnsEntry.hostName = ar_output[4].Replace(" ", "").Replace("Name:", "").Trim();
                        dnsEntry.hostIP = ar_output[5].Replace(" ", "").Replace("Addresses:", "").Replace("Address:", "").Trim();
                    }
                }
                else
                {
                    // On timeout the process is killed and none of its output is read, so the
                    // entry stays empty.
                    p.Kill();
                }
                p.Dispose();
            }
            catch (Exception e)
            {
            }

            // Fields that were not set above are still null.
            return dnsEntry;
        }//end private method processLookup
    }//end class DNSLookup
}//end namespace CatChecker.ServicesLibrary
