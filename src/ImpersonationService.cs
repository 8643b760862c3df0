using System;
using System.Linq;
using CatChecker.Library;
using System.Collections;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace CatChecker.ServicesLibrary
{
    public class ImpersonationService
    {
        //global vars
        public static Hashtable loggedInUserTokens = new Hashtable();
        
        public const int LOGON32_PROVIDER_DEFAULT = 0; //This parameter causes LogonUser to try all the standard providers

        public const int LOGON32_LOGON_INTERACTIVE = 2; //This logon type is intended for users who will be interactively using the computer, such as a user being logged on by a terminal server, remote shell, or similar process.

        private LoginItem m_loginItem;
        private WindowsIdentity m_originalUser;
        private WindowsImpersonationContext m_impersonatedUser;
        
        /// <summary>
        /// gibt den letzten Fehlercode wieder
        /// siehe: http://msdn.microsoft.com/en-us/library/aa378184(VS.85).aspx
        /// </summary>
        public int lastErrorCode
        {
            get { return this.i_lastErrorCode; }
        }
        /// <summary>
        /// gibt den letzten Fehler wieder
        /// </summary>
        public string lastError
        {
            get { return this.s_lastError; }
        }

        /// <summary>
        /// setzt den loginItem 
        /// </summary>
        public LoginItem loginItem
        {
            set 
            {
                this.m_loginItem = value;
            } //end setter

        }//end loginItem

        /// <summary>
        /// gibt das verwendete loginitem wieder
        /// </summary>
        public LoginItem usedLoginItem { get { return this.m_loginItem; } }

        //private Handles
        IntPtr tokenHandle = new IntPtr(0);
        /// <summary>
        /// Not used. Only tokenHandle is closed, in the finalizer.
        /// </summary>
        IntPtr dupeTokenHandle = new IntPtr(0);
        
        //internal vars
        int i_lastErrorCode = 0;
        string s_lastError = "";

        //externals
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword,
            int dwLogonType, int dwLogonProvider, ref IntPtr phToken);
        [DllImport("kernel32.dll")]
        public static extern Int32 FormatMessage(Int32 dwFlags, ref IntPtr lpSource, Int32 dwMessageId,
            Int32 dwLanguageId, ref String lpBuffer, Int32 nSize, ref IntPtr Arguments);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, ExactSpelling = true)]
        public static extern bool CloseHandle(IntPtr handle);
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool DuplicateToken(IntPtr ExistingTokenHandle,
            int SECURITY_IMPERSONATION_LEVEL, ref IntPtr DuplicateTokenHandle);


        //constructor
        public ImpersonationService() { }

        public ImpersonationService(LoginItem lItem)
        {
            this.m_loginItem = lItem;
        }//end constructor

        //destructor
        ~ImpersonationService()
        {
            if (tokenHandle != IntPtr.Zero)
                CloseHandle(tokenHandle);
        }//end destructor

        //public method impersonateToUser
        public bool impersonateToUser(ref string s_user, ref string s_pass)
        {
            if (!String.IsNullOrEmpty(s_user) & !String.IsNullOrEmpty(s_pass))
            {
                string s_impersonationUser = "";
                string s_impersonationDomain = "";

                if (s_user.Contains(Convert.ToChar("\\")))
                {
                    string[] s = s_user.Split(Convert.ToChar("\\"));
                    s_impersonationUser = s.GetValue(1).ToString();
                    
                    s_impersonationDomain = s.GetValue(0).ToString();
                }
                else
                {
                    s_impersonationUser = s_user;
                    s_impersonationDomain =  Environment.UserDomainName;
                }



                m_loginItem = new LoginItem();
                m_loginItem.user = s_impersonationUser;
                m_loginItem.domain = s_impersonationDomain;
                m_loginItem.pass = s_pass;

                return this.impersonateToLoginItem();
            }
            else
            {
                this.s_lastError = "Kein Benutzername und/oder Passwort angegeben!";
                this.i_lastErrorCode = 999;
                return false;
            }//end else if check is user or pass is not null
        }//end public method impersonateToUser


        /// <summary>
        /// Returns the raw token whatever LogonUser returned, so zero means failure. The caller
        /// owns the handle and must close it.
        /// </summary>
        public static IntPtr getLoggedInTokenForUser(string user, string domain, string pass)
        {
            IntPtr token = new IntPtr();
            
            //first try to logon with user
            LogonUser(
                            user,
                            domain,
                            pass,
                            LOGON32_LOGON_INTERACTIVE,
                            LOGON32_PROVIDER_DEFAULT,
                            ref token
                            );
            
            return token;
        }

        public bool impersonateToLoginItem()
        {
            bool b_logonUser = false;

            // The token of an earlier call is closed before LogonUser stores the new one.
            if (tokenHandle != IntPtr.Zero)
                CloseHandle(tokenHandle);
            tokenHandle = IntPtr.Zero;
            b_logonUser = LogonUser(
                            m_loginItem.user,
                            m_loginItem.domain,
                            m_loginItem.pass,
                            LOGON32_LOGON_INTERACTIVE,
                            LOGON32_PROVIDER_DEFAULT,
                            ref tokenHandle
                            );
            if (b_logonUser)
            {
                //undo impersonation (throw impersonated context away)
                if (m_impersonatedUser != null)
                {
                    this.undoImpersonation();
                }

                // Save the current identity & impersonate
                m_originalUser = System.Security.Principal.WindowsIdentity.GetCurrent();
                WindowsIdentity tempWindowsIdentity = new WindowsIdentity(tokenHandle);
                m_impersonatedUser = tempWindowsIdentity.Impersonate();
                tempWindowsIdentity.Dispose();
                s_lastError = "";
                i_lastErrorCode = 0;
            }
            else
            {
                // Must be read right after LogonUser, before other calls overwrite the thread's
                // last error. This relies on SetLastError = true.
                i_lastErrorCode = Marshal.GetLastWin32Error();
                s_lastError = new Win32Exception(i_lastErrorCode).Message;
            }

            return b_logonUser;
        }//end public method impersonateToLoginItem

        public bool checkPassword(string s_user, string s_password)
        {
            if (!String.IsNullOrEmpty(s_user) & !String.IsNullOrEmpty(s_password))
            {
                string s_domain = "";
                string user = "";
                if (s_user.Contains(Convert.ToChar("\\")))
                {
                    string[] s = s_user.Split(Convert.ToChar("\\"));
                    user = s.GetValue(1).ToString();
                    s_domain = s.GetValue(0).ToString();
                }
                else
                {
                    user = s_user;
                    s_domain = Environment.UserDomainName;
                }


                #region test implem
                IntPtr tokenHandle = new IntPtr(0);
                bool ret = false;
                if (LogonUser(user, s_domain, s_password, LOGON32_LOGON_INTERACTIVE,
                    LOGON32_PROVIDER_DEFAULT, ref tokenHandle))
                {
                    s_lastError = "";
                    i_lastErrorCode = 0;

                    ret = true;
                }
                else
                {
                    i_lastErrorCode = Marshal.GetLastWin32Error();
                    s_lastError = new Win32Exception(i_lastErrorCode).Message;
                    ret = false;
                }
                // The token is closed on both paths, and this check never impersonates.
                CloseHandle(tokenHandle);
                return ret;
                #endregion
            }
            else
            {
                this.s_lastError = "Kein Benutzername und/oder Passwort angegeben!";
                this.i_lastErrorCode = 999;
                return false;
            }//end else if check is user or pass is not null
        }//end method checkPassword

        public LoginItem getLoginItem(string s_user = "", string s_password = "")
        {
            LoginItem m_loginItem = new LoginItem();
            string s_impersonationUser = "";
            string s_impersonationDomain = "";

            if (!String.IsNullOrEmpty(s_user) & !String.IsNullOrEmpty(s_password))
            {
                if (s_user.Contains(Convert.ToChar("\\")))
                {
                    string[] s = s_user.Split(Convert.ToChar("\\"));
                    s_impersonationUser = s.GetValue(1).ToString();

                    s_impersonationDomain = s.GetValue(0).ToString();
                }
                else
                {
                    s_impersonationUser = s_user;
                    s_impersonationDomain = Environment.UserDomainName;
                }//end else if check Environment User contains domain
            }
            else
            {
                // Without both a user and a password, the current process user is returned, and
                // its pass keeps the given password value, possibly null or empty.
                s_impersonationUser = Environment.UserName;
                s_impersonationDomain = Environment.UserDomainName;
            }//end else if check that user or password is null or empty

            m_loginItem.user = s_impersonationUser;
            m_loginItem.domain = s_impersonationDomain;
            m_loginItem.pass = s_password;

            return m_loginItem;
        }//end public method getLoginItem
        /// <summary>
        /// führt die ursprüngliche Anmeldung zurück
        /// </summary>
        /// <returns></returns>
        public bool undoImpersonation()
        {
            //Stop impersonating the user
            m_impersonatedUser.Undo();
            return true;
        }//end method undoImpersonation

        public override string ToString()
        {
            string ret = "Impersonation-Status: ";
            if (this.i_lastErrorCode != 0)
            {
                ret += " not ok; error: " + this.s_lastError;
            }
            else { ret += " ok"; }
            return ret;
        }//end override method ToString
    }// end public class ImpersonationService
}//end namespace CatChecker.ServicesLibrary
