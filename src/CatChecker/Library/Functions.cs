using System;
using System.Collections;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace CatChecker.Library
{
    /// <summary>
    /// Allgemeine Hilfsfunktionen der CatChecker.Library.
    /// </summary>
    public static class Functions
    {
        /// <summary>
        /// Prüft ob das Array den Wert enthält
        /// </summary>
        public static bool arrayContains(string[] values, string value)
        {
            return Array.IndexOf(values, value) >= 0;
        }//end method arrayContains

        /// <summary>
        /// liefert den Hostnamen ohne Domäne, e.g. "pc01.corp.local" gives "pc01"
        /// </summary>
        public static string getDomainlessHost(string hostName)
        {
            return hostName.Split('.')[0];
        }//end method getDomainlessHost

        /// <summary>
        /// true for an IPv4 dotted quad or an IPv6 literal, false for a host name, null or ""
        /// </summary>
        public static bool isIPAddress(string value)
        {
            IPAddress address;
            if (String.IsNullOrEmpty(value) || !IPAddress.TryParse(value, out address))
            {
                return false;
            }
            return address.AddressFamily == AddressFamily.InterNetworkV6 || value.Split('.').Length == 4;
        }//end method isIPAddress

        /// <summary>
        /// verbindet die Einträge der Liste mit dem Trennzeichen
        /// </summary>
        public static string implodeArray(ArrayList list, string separator)
        {
            return String.Join(separator, list.ToArray());
        }//end method implodeArray

        /// <summary>
        /// keeps the first visibleChars characters and fills up to totalLength characters with fill,
        /// so neither the rest of the value nor its length shows
        /// </summary>
        public static string anonymizeString(string value, int visibleChars, int totalLength, string fill)
        {
            string ret = value.Substring(0, Math.Min(visibleChars, value.Length));
            while (ret.Length < totalLength)
            {
                ret += fill;
            }
            return ret;
        }//end method anonymizeString

        /// <summary>
        /// wandelt ein WMI-Datum (yyyyMMddHHmmss.ffffff+UUU, UUU = Minuten zu UTC) in die lokale Zeit um
        /// </summary>
        public static DateTime WMIDateStringToDate(string wmiDate)
        {
            DateTime dt = DateTime.ParseExact(wmiDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int i_offset = Int32.Parse(wmiDate.Substring(21), CultureInfo.InvariantCulture);
            return new DateTimeOffset(dt, TimeSpan.FromMinutes(i_offset)).LocalDateTime;
        }//end method WMIDateStringToDate
    }//end class Functions
}//end namespace CatChecker.Library
