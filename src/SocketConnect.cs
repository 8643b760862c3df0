/*
 * Checks whether hosts accept TCP connections. An instance holds a target address, and runSC tries
 * ports 137, 138 and 139 in turn, recording the parsed address and the first port that accepted.
 * trySocket is a static check of one port that first resolves a name through DNSLookup.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using CatChecker.Library;
using CatChecker.Library.Log;

namespace CatChecker.ServicesLibrary
{
    public class SocketConnect
	{
        private string hostValue;
        private string resolvedAddressValue;
        /// <summary>
        /// Stays 0 until a runSC call succeeds. A later failed call does not reset it.
        /// </summary>
        private int reachedPortValue;

        public string host
        {
            get { return hostValue; }
            set { hostValue = value; }
        }
        public string resolvedAddress
        {
            get { return resolvedAddressValue; }
        }
        public int reachedPort
        {
            get { return reachedPortValue; }
        }

        public SocketConnect()
        {
            host = null;
        }
        public SocketConnect(string addr)
        {
            host = addr;
        }
        /// <summary>
        /// Server IP , Port : 137, 138, 139
        /// </summary>		
        /// <returns>true if connected, else false</returns>
		public bool runSC(string ipaddr = "")
		{
			try
            {
                IPAddress ipadd = null;
                IPEndPoint remoteEP = null;
                Socket sock = null;

                bool connectedToPort = false;
                // ipaddr replaces host only when it is an IP literal. Otherwise host is parsed as
                // given with no name resolution: a null host throws ArgumentNullException and a
                // host name throws FormatException, and both are caught below as false.
                if (!String.IsNullOrEmpty(ipaddr) && Functions.isIPAddress(ipaddr))
                {
                    hostValue = ipaddr;
                }

				ipadd = IPAddress.Parse(hostValue);
                // Set before any connect, so it is filled even when every port fails.
                resolvedAddressValue = ipadd.ToString();

				remoteEP = new IPEndPoint(ipadd,137);

                try
                {
                    sock = new Socket(remoteEP.AddressFamily,SocketType.Stream,ProtocolType.Tcp);
                    sock.Connect(remoteEP);
                }
                catch (SocketException se)
                {
                    // The closed socket is swapped for a new unconnected one, so the Connected
                    // test below reads false and the Close in the else branch acts on a live
                    // object.
                    sock.Close();
                    sock = new Socket(remoteEP.AddressFamily,SocketType.Stream,ProtocolType.Tcp);
                }

                // Each port is tried only after the previous one failed. The first success records
                // its port and the method returns true.
                if ((sock != null) && sock.Connected)
                {
                    connectedToPort = true;
                    reachedPortValue = 137;
                    sock.Close();
                }
                else
                {
                    sock.Close();
                    remoteEP = new IPEndPoint(ipadd,138);

                    try
                    {
                        sock = new Socket(remoteEP.AddressFamily,SocketType.Stream,ProtocolType.Tcp);
                        sock.Connect(remoteEP);
                    }
                    catch (SocketException se)
                    {
                        sock.Close();
                        sock = new Socket(remoteEP.AddressFamily,SocketType.Stream,ProtocolType.Tcp);
                    }

                    if ((sock != null) && sock.Connected)
                    {
                        connectedToPort = true;
                        reachedPortValue = 138;
                        sock.Close();
                    }
                    else
                    {
                        sock.Close();
                        remoteEP = new IPEndPoint(ipadd,139);

                        try
                        {
                            sock = new Socket(remoteEP.AddressFamily,SocketType.Stream,ProtocolType.Tcp);
                            sock.Connect(remoteEP);
                        }
                        catch (SocketException se)
                        {
                            sock.Close();
                            sock = new Socket(remoteEP.AddressFamily,SocketType.Stream,ProtocolType.Tcp);
                        }

                        if ((sock != null) && sock.Connected)
                        {
                            connectedToPort = true;
                            reachedPortValue = 139;
                            sock.Close();
                        }
                        else
                        {
                            sock.Close();
                            return false;
                        }
                    }
                }
			}
			catch (Exception ex) when (ex is NullReferenceException || ex is ArgumentNullException || ex is FormatException)
			{
				System.Console.WriteLine(ex.Message);
				return false;
			}
			return true;
		}
        /// <summary>
        /// Returns false when the name does not resolve or the connect fails. Connect blocks for
        /// the system TCP timeout, and the socket is closed before it returns.
        /// </summary>
        public static bool trySocket(string host, int port)
        {
            IPAddress ipadd = null;
            IPEndPoint remoteEP = null;
            Socket sock = null;
            // A host that is not an IP literal goes through DNSLookup. If resolvedIP stays null,
            // the method returns false without connecting.
            if (!Functions.isIPAddress(host))
            {
                DNSLookup dlookup = new DNSLookup();
                dlookup.processLookupIP(host);

                if (dlookup.resolvedIP != null)
                {
                    ipadd = dlookup.resolvedIP;
                }
            }
            else
            {
                ipadd = IPAddress.Parse(host);
            }

            if (ipadd != null)
            {
                // The port is not checked here, and IPEndPoint throws ArgumentOutOfRangeException
                // for values outside 0 to 65535.
                remoteEP = new IPEndPoint(ipadd, port);

                try
                {
                    sock = new Socket(remoteEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    sock.Connect(remoteEP);
                }
                catch (SocketException se)
                {
                    // A fresh unconnected socket replaces the failed one, so Connected reads false
                    // below.
                    sock.Close();
                    sock = new Socket(remoteEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                }

                bool connected = sock.Connected;
                sock.Close();
                return connected;
            }

            return false;
        }
	}
}
