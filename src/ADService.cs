/*
 * Looks up a computer or user in Active Directory by its cn and returns its group names, the cn
 * values that match a wildcard, or selected attribute values. Each query method builds its own
 * DirectorySearcher on the shared search root and catches any exception. Each one then records its
 * outcome in the two fields behind lastQueryStatus and lastQueryOK. A failed query still returns
 * an empty or partly filled collection, so callers must check lastQueryOK after each call. Host
 * names pass through Functions.getDomainlessHost before they go into the filter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using CatChecker.Library;

namespace CatChecker.ServicesLibrary
{
    public class ADService
    {
        /// <summary>
        /// Created with no path and shared by every query as the searcher root, so every search
        /// starts from the same entry.
        /// </summary>
        private DirectoryEntry searchRoot;


        /// <summary>
        /// This status text and the flag below describe only the most recent call of any query
        /// method. Each method resets them to empty and true on success, or sets them in its catch
        /// block.
        /// </summary>
        private string s_queryStatus = "";
        private bool b_lastQueryOk = true;
        public string lastQueryStatus
        {
            get { return s_queryStatus; }
        }
        public bool lastQueryOK
        {
            get { return b_lastQueryOk; }
        }

        public ADService()
        {
            searchRoot = new DirectoryEntry();
        }//end constructor

        /// <summary>
        /// Finds the object whose cn equals the host name and returns the short names of the groups
        /// in its memberOf attribute. A host that is not found gives an empty list, and lastQueryOK
        /// stays true.
        /// </summary>
        public List<string> getGroupsFromComputer(string hostName)
        {
            List<string> ret = new List<string>();
            try
            {
                DirectorySearcher ds = new DirectorySearcher(searchRoot);
                ds.Filter = String.Format("(cn={0})", Functions.getDomainlessHost(hostName));
                ds.PropertiesToLoad.Add("cn");
                ds.PropertiesToLoad.Add("name");
                ds.PropertiesToLoad.Add("memberOf");
                ds.PropertiesToLoad.Add("distinguishedName");

                // FindOne returns null when nothing matches. The list then stays empty, and the
                // query still counts as successful.
                SearchResult sr = ds.FindOne();
                if (sr != null)
                {
                    foreach (DictionaryEntry item in sr.Properties)
                    {
                        // Property names in SearchResult.Properties come back in lower case, so
                        // the key is compared with "memberof" rather than "memberOf".
                        if (((string)item.Key).Equals("memberof"))
                        {
                            ResultPropertyValueCollection rpvc = (ResultPropertyValueCollection)item.Value;
                            foreach (object o in rpvc)
                            {
                                String grp = Convert.ToString(o);
                                String grpname = null;

                                // Each value is a distinguished name. The text from index 3 up to
                                // the first comma is kept, so "CN=Admins,OU=Groups,DC=corp" gives
                                // start 3 and length 9 - 3 = 6, which is "Admins".
                                grpname = grp.Substring(3, grp.IndexOf(",") - 3);
                                ret.Add(grpname);
                            }//End For Each Dim Memberof
                        }
                    }//End For Each Dim Propert
                }//End if result <>  Nothing
                s_queryStatus = "";
                b_lastQueryOk = true;
            }
            catch (Exception e)
            {
                // Any exception ends the loop at once. The names collected before it are still
                // returned, with lastQueryOK false.
                s_queryStatus = "ADService: Fehler - " + e.Message;
                b_lastQueryOk = false;
            }
            return ret;
        }//end getGroupsFromComputer

        /// <summary>
        /// Follows the same steps as getGroupsFromComputer, but the user string goes into the cn
        /// filter unchanged.
        /// </summary>
        public List<string> getGroupsFromUser(string user)
        {
            List<string> ret = new List<string>();
            try
            {
                DirectorySearcher ds = new DirectorySearcher(searchRoot);
                ds.Filter = String.Format("(cn={0})", user);
                ds.PropertiesToLoad.Add("cn");
                ds.PropertiesToLoad.Add("name");
                ds.PropertiesToLoad.Add("memberOf");
                ds.PropertiesToLoad.Add("distinguishedName");

                SearchResult sr = ds.FindOne();
                if (sr != null)
                {
                    foreach (DictionaryEntry item in sr.Properties)
                    {
                        if (((string)item.Key).Equals("memberof"))
                        {
                            ResultPropertyValueCollection rpvc = (ResultPropertyValueCollection)item.Value;
                            foreach (object o in rpvc)
                            {
                                String grp = Convert.ToString(o);
                                String grpname = null;

                                grpname = grp.Substring(3, grp.IndexOf(",") - 3);
                                ret.Add(grpname);
                            }//End For Each Dim Memberof
                        }
                    }//End For Each Dim Propert
                }//End if result <>  Nothing
                s_queryStatus = "";
                b_lastQueryOk = true;
            }
            catch (Exception e)
            {
                s_queryStatus = "ADService: Fehler - " + e.Message;
                b_lastQueryOk = false;
            }
            return ret;
        }//end getGroupsFromUser

        /// <summary>
        /// Returns the cn of every object whose cn starts with prefix and ends with the decimal
        /// hostID. For example, prefix "PC" and hostID 42 give (cn=PC*42), which matches both PC42
        /// and PC0042. An empty prefix gives (cn=*42).
        /// </summary>
        public List<string> wildcardSearchByHostID(int hostID, string prefix = "")
        {
            List<string> ret = new List<string>();
            try
            {
                DirectorySearcher ds = new DirectorySearcher(searchRoot);
                ds.Filter = String.Format("(cn={0}*{1})", prefix, hostID);
                ds.PropertiesToLoad.Add("cn");

                // Each result also carries the adspath property, which the searcher always
                // returns. The key check in the inner loop therefore keeps only cn values.
                SearchResultCollection src = ds.FindAll();
                if (src != null)
                {
                    foreach (SearchResult sr in src)
                    {
                        foreach (DictionaryEntry item in sr.Properties)
                        {
                            ResultPropertyValueCollection rpvc = (ResultPropertyValueCollection)item.Value;
                            foreach (object o in rpvc)
                            {
                                if (((string)item.Key).Equals("cn"))
                                {
                                    ret.Add(o.ToString());
                                }//end if Value = cn
                            }//End For Each Dim Memberof
                        }//End For Each Dim Property
                    }//End For Each Dim Search Result in Result Collection
                    src.Dispose();
                }//End if result <>  Nothing
                ds.Dispose();
                s_queryStatus = "";
                b_lastQueryOk = true;
            }
            catch (Exception e)
            {
                s_queryStatus = "ADService: Fehler - " + e.Message;
                b_lastQueryOk = false;
            }
            return ret;
        }

        /// <summary>
        /// liefert Hashtable mit Objekt-Werten
        /// </summary>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public Hashtable getNameDefinitions(string hostName)
        {
            // Keys are the lower-cased attribute names that the object actually has, for example
            // "dnshostname", and each holds the first value. The exception is
            // "serviceprincipalname", which holds a List<string> of all its values. An unknown
            // host gives an empty table.
            Hashtable ht = new Hashtable();
            try
            {
                DirectorySearcher ds = new DirectorySearcher(searchRoot);
                ds.Filter = String.Format("(cn={0})", Functions.getDomainlessHost(hostName));
                ds.PropertiesToLoad.Add("cn");
                ds.PropertiesToLoad.Add("name");
                ds.PropertiesToLoad.Add("distinguishedName");
                ds.PropertiesToLoad.Add("sAMAccountName");
                ds.PropertiesToLoad.Add("dNSHostName");
                ds.PropertiesToLoad.Add("servicePrincipalName");

                SearchResult sr = ds.FindOne();
                if (sr != null)
                {
                    foreach (DictionaryEntry item in sr.Properties)
                    {
                        ResultPropertyValueCollection rpvc = (ResultPropertyValueCollection)item.Value;
                        if (((string)item.Key).Equals("serviceprincipalname"))
                        {
                            List<string> spnames = new List<string>();
                            foreach(object o in rpvc)
                            {
                                spnames.Add(Convert.ToString(o));
                            }
                            // Hashtable.Add throws on a duplicate key, but each property name
                            // occurs only once in a SearchResult.
                            ht.Add(item.Key, spnames);
                        }
                        else { ht.Add(item.Key, rpvc[0]); }
                    }//End For Each Dim Propert
                }//End if result <>  Nothing
                s_queryStatus = "";
                b_lastQueryOk = true;
            }
            catch (Exception e)
            {
                s_queryStatus = "ADService: Fehler - " + e.Message;
                b_lastQueryOk = false;
            }
            return ht;
        }//end getNameDefinitions

        /// <summary>
        /// liefert eine Hashtable mit den Benutzerstati
        /// </summary>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public Hashtable getUserState(string hostName)
        {
            // Stores the first raw value of each returned attribute under its lower-cased name,
            // including cn and adspath. The searcher returns pwdLastSet, lastLogon and
            // lastLogonTimestamp as Int64 file-time numbers, so callers must convert them
            // themselves.
            Hashtable ret = new Hashtable();
            try
            {
                DirectorySearcher ds = new DirectorySearcher(searchRoot);
                ds.Filter = String.Format("(cn={0})", Functions.getDomainlessHost(hostName));
                ds.PropertiesToLoad.Add("cn");
                ds.PropertiesToLoad.Add("pwdLastSet");
                ds.PropertiesToLoad.Add("lastLogon");
                ds.PropertiesToLoad.Add("lastLogonTimestamp");

                SearchResult sr = ds.FindOne();
                if (sr != null)
                {
                    foreach (DictionaryEntry item in sr.Properties)
                    {
                        ResultPropertyValueCollection rpvc = (ResultPropertyValueCollection)item.Value;
                    
                        ret.Add(item.Key, rpvc[0]);
                    }//End For Each Dim Property
                }//End if result <>  Nothing
                s_queryStatus = "";
                b_lastQueryOk = true;
            }
            catch (Exception e)
            {
                s_queryStatus = "ADService: Fehler - " + e.Message;
                b_lastQueryOk = false;
            }
            return ret;
        }//end getUserState
    }//end class ADService
}//end namespace CatChecker.ServicesLibrary
