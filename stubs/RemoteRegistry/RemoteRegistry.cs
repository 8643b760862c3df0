// Stand-in for the remote registry service of a Windows host under Mono, whose
// RegistryKey.OpenRemoteBaseKey throws NotImplementedException: patched with Harmony so that a host
// that resolves through the stand-in DNS (DNSLookup, stubs/bin/nslookup.exe) answers with this
// machine's own registry hive, and any other host fails as on Windows.
using System.IO;
using CatChecker.ServicesLibrary;
using HarmonyLib;
using Microsoft.Win32;

namespace CatChecker.Stubs
{
    public static class RemoteRegistry
    {
        private static Harmony s_harmony;

        /// <summary>Redirects RegistryKey.OpenRemoteBaseKey(hive, host) to this machine's registry.</summary>
        public static void redirectToLocalRegistry()
        {
            lock (typeof(RemoteRegistry))
            {
                if (s_harmony != null) return;
                s_harmony = new Harmony("CatChecker.Stubs.RemoteRegistry");
                s_harmony.Patch(AccessTools.Method(typeof(RegistryKey), "OpenRemoteBaseKey", new[] { typeof(RegistryHive), typeof(string) }),
                    prefix: new HarmonyMethod(typeof(RemoteRegistry), "openRemoteBaseKey"));
            }
        }//end method redirectToLocalRegistry

        private static bool openRemoteBaseKey(RegistryHive __0, string __1, ref RegistryKey __result)
        {
            if (!new DNSLookup(__1).resolveSuccessfull)
                throw new IOException("The network path was not found.");
            __result = RegistryKey.OpenBaseKey(__0, RegistryView.Default);
            return false;
        }//end method openRemoteBaseKey
    }//end class RemoteRegistry
}//end namespace CatChecker.Stubs
