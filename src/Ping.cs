using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Net.Sockets;
using CatChecker.Library;

namespace CatChecker.ServicesLibrary
{
    /// <summary>
    /// Kapselt die Ping-Funktionalitäten für die CatChecker.Library
    /// public property: host, resolvedAddress
    /// public method: runPing(string);
    /// </summary>
    public class Ping
    {
        #region constants
        /// <summary>
        /// Timeout in milliseconds for Send. PING_TTL and pOpt are never passed to Send, so
        /// DontFragment has no effect.
        /// </summary>
        public const int   PING_TIMEOUT = 120;
        public const int   PING_TTL     = 128;
        #endregion constants
	
        #region internal Variables
        private string hostValue;
        private string resolvedAddressValue;
        #endregion internal Variables
	
        #region public Properties
        /// <summary>
        /// setzen des Zielobjektes
        /// </summary>
        public string host
	    {
            get { return hostValue; }
            set { hostValue = value ; }
	    }//End Property host

        /// <summary>
        /// verwendete IP-Adresse bei einem ping (wird in runPing gesetzt)
        /// </summary>
        public string resolvedAddress
	    {
            get { return resolvedAddressValue; }
	    }//End Property resolvedAddress
        #endregion public Properties

        #region public constructors
        /// <summary>new "default" instance</summary>
        public Ping() {}
        
	    /// <summary>new ping instance, sets a host</summary>
	    /// <param name="addr">host address/ip</param>
	    public Ping(string addr)
	    {
		    host = addr;
	    }//End Sub New(addr)
	    #endregion public constructors

        /// <summary>
        /// führt den Ping auf Host oder IP-Adresse aus.
        /// </summary>
        /// <param name="addr">optionales Argument zum überschreiben der Eigenschaft "host"</param>
        /// <returns>wurde die Adresse erreicht?</returns>
        public IPStatus runPing(string addr = "")
        {
            System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
            PingOptions pOpt = new PingOptions();
            PingReply pReply = null;

            // The IPv6 loopback is replaced with the IPv4 one. An empty addr keeps the previously
            // set host.
            if (addr == "::1")
            {
                hostValue = "127.0.0.1";
            }
            //wenn addr ungleich null ist, dann das globale Ziel überschreiben
            else if (!String.IsNullOrEmpty(addr))
            {
                hostValue = addr;
            }

            try
            {
                pOpt.DontFragment = true;
                pReply = ping.Send(hostValue, Ping.PING_TIMEOUT);

                // Address can be null on failure. resolvedAddress then keeps its earlier value.
                if (pReply.Address != null)
                {
                    resolvedAddressValue = pReply.Address.ToString();
                }

                return pReply.Status;
            }
            catch (Exception ex) when (ex is SocketException || ex is PingException || ex is ArgumentNullException)
            {
                resolvedAddressValue = "";
                return IPStatus.DestinationHostUnreachable;
            }
            finally
            {
                ping.Dispose();
            }
        }//End Method runPing
    }//End Class Ping
}//End Namespace CatChecker.ServicesLibrary
