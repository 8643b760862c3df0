using System;
using System.Linq;
using Microsoft.Win32;
using CatChecker.Library;

namespace CatChecker.ServicesLibrary
{
    /// <summary>
    /// Works out a client version string from a remote machine's registry, e.g. "acb3_c" or
    /// "ac2_64_l".
    /// </summary>
    public class ACClientVersionService
    {
        public enum clientVersions
        {
            AC2_32_C = 1, AC2_32_L = 2, AC2_64_C = 3, AC2_64_L = 4,
            ACB3_C = 5, ACB3_L = 6 
        }//end enum clientVersion

        /// <summary>
        /// Prüft ob die übergebene Version eine bekannte Version ist
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static bool isClientVersionKnown(string version)
        {
            // Uses non-short-circuit "|", so every comparison runs. A null version throws.
            // Matching is case-sensitive, so callers must pass the lower-case form that getVersion
            // returns.
            if (version.Equals("ac2_32_c") | version.Equals("ac2_32_l") | version.Equals("ac2_64_c") | version.Equals("ac2_64_l") 
                | version.Equals("acb3_c") | version.Equals("acb3_l"))
            {
                return true;
            }
            else { return false; }
        }//end method isClientVersionKnown

        /// <summary>
        /// ermittelt anhand einer Registrywerte die Version des AC-Clients
        /// </summary>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public static string getVersion(string hostName)
        {
            string s_version = "";
            string s_ESVER = "";
            string s_ProArch = "";
            string s_PCType = "";


            try
            {
                // Needs remote registry access on the target. Failures surface through the catch
                // below as a new Exception that wraps the original one.
                RegistryKey hKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, hostName);

                if (hKey != null)
                {
                    RegistryKey subKey = hKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment\");
                    if (subKey == null)
                        throw new Exception("cannot read from remote registry - host: " + hostName);

                    // Each value is read only if present. A missing value leaves an empty string,
                    // which the later branches treat as unknown.
                    if (Functions.arrayContains(subKey.GetValueNames(), "ASAPVER"))
                    {
                        s_ESVER = subKey.GetValue("ASAPVER").ToString();
                    }
                    else { s_ESVER = ""; }
                    if (Functions.arrayContains(subKey.GetValueNames(), "PROCESSOR_ARCHITECTURE"))
                    {
                        s_ProArch = subKey.GetValue("PROCESSOR_ARCHITECTURE").ToString();
                    }
                    else { s_ProArch = ""; }
                    if (Functions.arrayContains(subKey.GetValueNames(), "PCType"))
                    {
                        s_PCType = subKey.GetValue("PCType").ToString();
                    }
                    else { s_PCType = ""; }
                    subKey.Close();
                    hKey.Close();


                    //ES-Version ermitteln
                    if (s_ESVER.Contains("AC-B"))
                    {
                        // For example "Version: AC-B3.1" becomes "acb3.1", and then Substring up
                        // to and including the dot gives "acb3." and the dot is dropped,
                        // giving "acb3". With no dot, IndexOf returns -1 and the length is 0,
                        // giving "".
                        s_version = s_ESVER;
                        s_version = s_version.Replace("-", "");
                        s_version = s_version.Replace("Version: ", "").ToLower();
                        s_version = s_version.Substring(0, s_version.IndexOf(".") + 1).Replace(".", "");
                    }
                    else if (s_ESVER.Contains("AC2-64"))
                    {
                        s_version = "ac2";
                    }
                    else
                    {
                        if (!String.IsNullOrEmpty(s_ESVER))
                        {
                            // Keeps everything before the first dot. A non-empty value without a
                            // dot makes IndexOf return -1 and Substring throw.
                            s_version = s_ESVER.Substring(0, s_ESVER.IndexOf("."));
                        }
                        else { s_version = "na"; }
                    }

                    // AC-B values carry no bitness suffix. Every other version, including "na",
                    // gets "_32" only for x86 and "_64" otherwise, even when the architecture is
                    // empty.
                    if (!s_ESVER.Contains("AC-B"))
                    {
                        if (s_ProArch == "x86")
                        {
                            s_version += "_32";
                        }
                        else { s_version += "_64"; }
                    }

                    //PC-Type ermitteln n-> Notebooks (AC3, AC2)
                    //d-> Desktop (Diplomaten, AC3, AC2
                    if (s_PCType == "Desktop")
                    {
                        s_version += "_c";
                    }
                    else if (s_PCType == "Notebook")
                    {
                        s_version += "_l";
                    }
                    else { s_version += "_o"; }
                    return s_version.ToLower();
                }
                // Only reached if OpenRemoteBaseKey returns null.
                return "";
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e);
            }
        }//end method getVersion
    }//end class ACClientVersionService
}//end namespace CatChecker.ServicesLibrary
