/*
 * Reads and writes per-user settings and inspects Windows machines through the registry and WMI.
 * checkRemoteRegistryService starts the RemoteRegistry service on a host over WMI, which remote
 * registry reads such as getLoggedOnUsersFromComputer need on that host.
 * getLoggedOnUsersFromComputer opens the host's HKLM, sorts each profile under ProfileList into a
 * type, and uses ADService group lookups to decide whether a user name is stored in clear or
 * passed through Functions.anonymizeString. getCheckedHostsList and setCheckedHostsList share one
 * semicolon-separated lastHosts value under the current user's key and create the key path when it
 * is missing. getEnvReplacedString expands %NAME% tokens through getLocalEnvironmentVariable,
 * which reads the machine-wide environment.
 */
using System;
using System.Security.Principal;
using System.DirectoryServices;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;
using CatChecker.Library;
using CatChecker.Library.Log;

namespace CatChecker.ServicesLibrary
{
    public class RegistryService
    {
        /// <summary>
        /// Both paths are opened under HKEY_CURRENT_USER by the host-list methods, and the second
        /// path extends the first.
        /// </summary>
        public const string registryBase = "SOFTWARE\\IxdeFen GmbH";
        public const string registryCatCheckerBase = "SOFTWARE\\IxdeFen GmbH\\CAT-Checker";
        private static ILogger logger = LoggerFactory.getInstance(typeof(RegistryService));

        /// <summary>
        /// Returns an empty string when nothing needs reporting or when the service is running,
        /// otherwise a German error text with the last start result or the WMI connection error.
        /// With b_connectRemote false it returns at once and never touches WMI.
        /// </summary>
        public static string checkRemoteRegistryService(string s_host, LoginItem m_loginItem, bool b_connectRemote = false)
        {
            if (!b_connectRemote)
            {
                return "";
            }
            else
            {
                string s_retVal = "";

                WMIService service = new WMIService(s_host);
                service.loginItem = m_loginItem;
                if (b_connectRemote)
                {
                    service.connectLocal = false;
                }
                else
                {
                    service.connectLocal = true;
                }
                service.connect();
                // If the WMI connection fails, the result is the connection error.
                if (service.isConnected)
                {
                    // Polls up to 50 times. A pass that finds the service Running clears the
                    // result and stops. Otherwise the pass asks WMI to start the service and, on
                    // any return other than Success, records that return value. A later pass that
                    // sees Running still clears an earlier error, so the result keeps a start
                    // error only when no pass saw Running.
                    for (int i = 0; i < 50; i++)
                    {
                        if (service.getServiceState("RemoteRegistry") == WMIService.serviceState.Running)
                        {
                            s_retVal = "";
                            break;
                        }
                        else
                        {
                            WMIService.returnValue startResult = service.startService("RemoteRegistry");
                            if (startResult != WMIService.returnValue.Success)
                            {
                                s_retVal = "RemoteRegistry Dienst konnte nicht gestartet werden - " + startResult.ToString();
                            }
                        }
                    }
                }
                else
                {
                    s_retVal = "RemoteRegistry Dienst konnte nicht geprüft werden - " + service.connectionError;
                }
                return s_retVal;
            }
        }

        /// <summary>
        /// Returns a machine-wide environment variable, or an empty string when reading fails. A
        /// missing key or value makes the next call throw on null, and the catch turns that into an
        /// empty string. GetValue without options returns REG_EXPAND_SZ data already expanded.
        /// </summary>
        public static string getLocalEnvironmentVariable(string s_name)
        {
            string s_retVal = "";
            try
            {
                // The comparison is case-sensitive. getEnvReplacedString upper-cases names first,
                // so "%SystemRoot%" reaches this branch and is read from the current process
                // environment instead of the registry.
                if (s_name.Equals("SYSTEMROOT"))
                {
                    s_retVal = Environment.GetEnvironmentVariable("SystemRoot");
                }
                else
                {
                    using (RegistryKey groupKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment\\", false))
                    {
                        s_retVal = groupKey.GetValue(s_name).ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                s_retVal = "";
            }
            return s_retVal;
        }

        /// <summary>
        /// Replaces each %NAME% token with the machine value of NAME, looked up upper-cased, and a
        /// name with no value becomes an empty string. Example: "%windir%\Temp" matches "%windir%",
        /// looks up "WINDIR" and becomes the stored windir value followed by "\Temp".
        /// </summary>
        public static string getEnvReplacedString(string strValue)
        {
            string retVal = strValue;
            System.Text.RegularExpressions.MatchCollection mcMatch = null;
            // A name holds no blanks or percent signs, so "50% and 60%" is left as it is.
            System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex("%([^%\\s]+)%");
            mcMatch = r.Matches(strValue);
            foreach (System.Text.RegularExpressions.Match match in mcMatch)
            {
                string sname = match.Value;
                sname = sname.Replace("%", "");
                string envvar = RegistryService.getLocalEnvironmentVariable(sname.ToUpper());
                // Replace swaps every copy of the token in retVal at once. A token that appears
                // twice is fully replaced on its first match, and the second match finds nothing
                // left to replace.
                retVal = retVal.Replace(match.Value, envvar);
            }
            return retVal;
        }
        /// <summary>
        /// Loads the remembered host list from lastHosts and first writes this machine's name there
        /// when the value is absent, so a fresh profile yields one entry. Entries are split on ';'
        /// and blank ones dropped, but kept entries are not trimmed: "PC1;;PC2 ;" gives "PC1" and
        /// "PC2 ". On any error the method logs it, shows a message box and returns what it had
        /// collected so far.
        /// </summary>
        public static ArrayList getCheckedHostsList()
        {
            ArrayList retVal = new ArrayList();
            try
            {
                RegistryKey AccessCatKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryService.registryBase);
                ///Check the key if exists and create if not
                if (AccessCatKey == null)
                {
                    // CreateSubKey returns an open key, which is closed at once and then reopened
                    // read-only.
                    Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryService.registryBase).Close();
                    AccessCatKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryService.registryBase);
                }
                // Opened writable because the default lastHosts value may be written below.
                RegistryKey ContextKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryService.registryCatCheckerBase, true);
                ///Check the key if exists and create if not
                if (ContextKey == null)
                {
                    Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryService.registryCatCheckerBase).Close();
                    ContextKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryService.registryCatCheckerBase, true);
                }
                if (ContextKey != null)
                {
                    if (ContextKey.GetValue("lastHosts") == null)
                    {
                        ContextKey.SetValue("lastHosts", Environment.MachineName);
                    }
                    string s_Hosts = ContextKey.GetValue("lastHosts").ToString();
                    string[] allHosts = s_Hosts.Split(';');
                    foreach (string s_host in allHosts)
                    {
                        if (!String.IsNullOrEmpty(s_host.Trim()))
                        {
                            retVal.Add(s_host);
                        }
                    }
                    ContextKey.Close();
                }
                AccessCatKey.Close();

                return retVal;
            }
            catch (System.Exception ex)
            {
                logger.error(ex.ToString());
                System.Windows.Forms.MessageBox.Show(ex.Message, "Fehler", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return retVal;
            }
        }

        /// <summary>
        /// Writes the list as one ';'-joined lastHosts string, the format getCheckedHostsList
        /// splits. Returns true only after the value was set, and false when the key could not be
        /// opened or an error was logged and shown.
        /// </summary>
        public static bool setCheckedHostsList(ArrayList list)
        {
            try
            {
                RegistryKey AccessCatKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryService.registryBase);
                ///Check the key if exists and create if not
                if (AccessCatKey == null)
                {
                    Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryService.registryBase).Close();
                    AccessCatKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryService.registryBase);
                }
                RegistryKey ContextKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryService.registryCatCheckerBase, true);
                ///Check the key if exists and create if not
                if (ContextKey == null)
                {
                    Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryService.registryCatCheckerBase).Close();
                    ContextKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryService.registryCatCheckerBase, true);
                }
                if (ContextKey != null)
                {
                    string s_Hosts = Functions.implodeArray(list, ";");
                    ContextKey.SetValue("lastHosts", s_Hosts);
                    ContextKey.Close();
                    AccessCatKey.Close();
                    return true;
                }
                return false;
            }
            catch (System.Exception ex)
            {
                logger.error(ex.ToString());
                System.Windows.Forms.MessageBox.Show(ex.Message, "Fehler", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            return false;
        }
        /// <summary>
        /// Returns one Hashtable per ProfileList subkey that has a ProfileImagePath, each holding
        /// "name" and "profileType". OpenRemoteBaseKey sits outside the try, so a failure to reach
        /// the host is thrown to the caller. A failure to open ProfileList is only logged, and the
        /// method then returns an empty list.
        /// </summary>
        public static List<Hashtable> getLoggedOnUsersFromComputer(string host)
        {
            List<Hashtable> list = new List<Hashtable>();
            RegistryKey remoteBaseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, host);
            RegistryKey profileListKey = null;
            try
            {
                profileListKey = remoteBaseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\", false);

            }
            catch (Exception ex)
            {
                logger.error(ex.ToString());

            }
            ADService adService = new ADService();
            if (profileListKey != null)
            {
                foreach (string userKeyname in profileListKey.GetSubKeyNames())
                {
                    RegistryKey userKey = profileListKey.OpenSubKey(userKeyname, false);
                    // A profile key without ProfileImagePath, such as a leftover one, is skipped.
                    if (userKey != null && userKey.GetValue("ProfileImagePath") != null)
                    {
                        Hashtable userHashtable = new Hashtable();
                        string s_ImagePath = userKey.GetValue("ProfileImagePath").ToString();

                        string[] allImagePathSplitted = s_ImagePath.Split(new string[] { "\\" }, StringSplitOptions.None);
                        // The user name is the last path segment: "C:\Users\jdoe" gives "jdoe". A
                        // trailing backslash would give an empty name.
                        string s_name = allImagePathSplitted[allImagePathSplitted.Length - 1];
                        string s_profileType = "";

                        // Subkey names are SIDs. A length over 10 separates account SIDs such as
                        // S-1-5-21-... from short well-known ones such as S-1-5-18 (8 characters),
                        // which fall to the system-profile branch. An account name containing
                        // "adm" in any letter case keeps its clear name.
                        if (userKeyname.Length > 10 & s_name.ToLower().Contains("adm"))
                        {
                            s_profileType = "CAT ADM User Profile";
                            userHashtable.Add("name", s_name);
                        }
                        else if (userKeyname.Length > 10 & !s_name.ToLower().Contains("adm"))
                        {
                            // Other accounts are looked up in AD. Membership in either group named
                            // below keeps the clear name and records the matching group. No match,
                            // or an empty group list, stores the name through anonymizeString.
                            List<string> groups = adService.getGroupsFromUser(s_name);
                            if (groups.Count > 0)
                            {
                                bool stop = false;
                                foreach (string admGr in groups)
                                {
                                    // Matching is by lower-cased substring, and the first group
                                    // that matches wins.
                                    if (admGr.ToLower().Contains("valvivia in et-83 beschaffung ma (cat)") | admGr.ToLower().Contains("u-valvivia_te-cat_support"))
                                    {
                                        s_profileType = "CAT User Profile (Member in an ADM Group - " + admGr + ")";
                                        stop = true;
                                        break;
                                    }
                                }
                                if (!stop)
                                {
                                    s_profileType = "CAT Standard User Profile";
                                    userHashtable.Add("name",Functions.anonymizeString(s_name,2,16,"*"));
                                }
                                else
                                {
                                    userHashtable.Add("name", s_name);
                                }
                                
                            }
                            else
                            {
                                s_profileType = "CAT Standard User oder lokales Profil";
                                userHashtable.Add("name",Functions.anonymizeString(s_name,2,16,"*"));
                            }
                           
                        }
                        else
                        {
                            userHashtable.Add("name", s_name);
                            s_profileType = "Windows System Profile";
                        }

                         // NextLogonCacheable is read only when present. A value of 1 appends a
                         // note to the type, and the cast expects the value to be stored as a
                         // DWORD.
                         List<string> lstUserKeyNames = new List<string>(userKey.GetValueNames());
                         if (lstUserKeyNames.Contains("NextLogonCacheable"))
                         {
                             if ((int)userKey.GetValue("NextLogonCacheable") == 1)
                             {
                                 s_profileType += " (Nächster Logon aus dem Cache)";
                             }
                         }

                        userHashtable.Add("profileType", s_profileType);
                        list.Add(userHashtable);
                    }
                    // Every subkey that was opened is closed, including ones skipped for lacking
                    // ProfileImagePath.
                    if (userKey != null)
                    {
                        userKey.Close();
                    }
                }
                profileListKey.Close();
            }
            remoteBaseKey.Close();
            return list;
        }
    }
}
