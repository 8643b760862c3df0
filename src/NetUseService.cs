/*
 * Connects to a network share with explicit credentials through the Win32 NetUseAdd function, and
 * also declares NetUseDel for removing a connection. USE_INFO_2 mirrors the level-2 structure that
 * NetUseAdd expects, with its strings marshalled as wide-character pointers. NetUseWithCredentials
 * reports only true or false and writes each failure to the console.
 */
using System;
using System.Runtime.InteropServices;

namespace CatChecker.ServicesLibrary
{
    public class NetUseService
    {
        /// <summary>
        /// Field order and types must match the native USE_INFO_2 layout, because the struct is
        /// passed by reference as level 2.
        /// </summary>
        public struct USE_INFO_2 
        {
          [MarshalAs(UnmanagedType.LPWStr)]  public string ui2_local;
          [MarshalAs(UnmanagedType.LPWStr)]  public string ui2_remote;
          [MarshalAs(UnmanagedType.LPWStr)]  public string ui2_password;
                        public uint   ui2_status;
                        public uint   ui2_asg_type;
                        public uint   ui2_refcount;
                        public uint   ui2_usecount;
          [MarshalAs(UnmanagedType.LPWStr)]  public string ui2_username;
          [MarshalAs(UnmanagedType.LPWStr)]  public string ui2_domainname;
        }

        /// <summary>
        /// Tells NetUseDel how to remove a connection that is still in use. Higher values close it
        /// more forcibly.
        /// </summary>
        public enum ForceCond
        {
            USE_NOFORCE   = 0,
            USE_FORCE     = 1,
            USE_LOTS_OF_FORCE = 2
        }

        /// <summary>
        /// The DLL is loaded from a fixed system32 path on drive C.
        /// </summary>
        [DllImport("C:\\windows\\system32\\netapi32.dll", EntryPoint="NetUseAdd", CharSet = CharSet.Unicode)]
        public static extern uint NetUseAdd(
            string UncServerName,
            uint Level, ref USE_INFO_2 Buf,
            ref uint ParmError
        );
        [DllImport("C:\\windows\\system32\\netapi32.dll", EntryPoint = "NetUseDel", CharSet = CharSet.Unicode)]
        public static extern uint NetUseDel(string UncServerName, string UseName, NetUseService.ForceCond ForceCond);
        public static Boolean NetUseWithCredentials(
            string strUNCPath, 
            string strUser, 
            string strDomain , 
            string strPass 
        )
        {
            // A path or user name shorter than two characters is rejected and logged, and
            // NetUseAdd is not called.
            if (strUNCPath.Length < 2 | strUser.Length< 2)
            {
                System.Console.WriteLine("Remote_Logon." + new System.Diagnostics.StackFrame().GetMethod().Name + " Invalid path or user: " +strUNCPath + " | " + strUser);
                return false;
            }//end if check unc path length is < 2 or user is less than 2

            try
            {
                USE_INFO_2 useinfo = new USE_INFO_2();

                uint errorDetail = 0;
                uint retOut = 0;

                useinfo.ui2_remote = strUNCPath;
                useinfo.ui2_username = strUser;
                useinfo.ui2_domainname = strDomain;
                useinfo.ui2_password = strPass;
                // Type 0 is the disk-device type, so the connection is requested as a disk share.
                useinfo.ui2_asg_type = 0;
                useinfo.ui2_usecount = 1;
                // No local device is set, so this makes a deviceless connection to the share, and
                // the null server name runs the call on this computer. Zero means success. Other
                // values are NET_API or Win32 error codes, and ParmError points to the bad field.
                retOut = NetUseAdd(null, 2, ref useinfo, ref errorDetail);
                if (retOut == 0)
                {
                    return true;
                }
                else
                {
                    // The numeric error code only goes to the console, so callers get false with
                    // no reason.
                    System.Console.WriteLine("Remote_Logon." + new System.Diagnostics.StackFrame().GetMethod().Name + " Unable to logon: " + strUNCPath + " | " + strUser + " | " + retOut);
                    return false;
                }//end if retOut = 0 else
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Remote_Logon." + new System.Diagnostics.StackFrame().GetMethod().Name + " " + ex.ToString());
                return false;
            }
        }
    }
}
