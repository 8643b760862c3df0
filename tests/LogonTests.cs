/*
 * Tests logon and impersonation against two throwaway local accounts. LocalAccount is the class
 * fixture and creates both accounts before the tests, then deletes them on Dispose. Each test
 * checks that impersonation changes WindowsIdentity.GetCurrent, and that undoing it restores the
 * identity captured when the test object was built. Failed logons must leave the identity
 * unchanged and report an error code, 1326 with "Logon failure" for a wrong password.
 * NetUseWithCredentials is checked through the lines it prints to the console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using CatChecker.Library;
using Xunit;

namespace CatChecker.ServicesLibrary.Tests
{
    /// <summary>two throwaway local accounts with known passwords (the tests run as root)</summary>
    public sealed class LocalAccount : IDisposable
    {
        public const string user = "catchk01", password = "Kennwort-01", otherUser = "catchk02", otherPassword = "Kennwort-02";

        public LocalAccount()
        {
            // Accounts left by an earlier run are removed first, so each run starts with accounts
            // that have the passwords above; run ignores exit codes, so deleting a missing account
            // does no harm.
            Dispose();
            // -M creates no home directory and the nologin shell allows no interactive login: the
            // accounts exist only to be logged on to.
            run("useradd", "-M -s /usr/sbin/nologin " + user, null);
            run("useradd", "-M -s /usr/sbin/nologin " + otherUser, null);
            // chpasswd reads "user:password" lines from standard input, one line per account.
            run("chpasswd", "", user + ":" + password + "\n" + otherUser + ":" + otherPassword);
        }

        public void Dispose()
        {
            run("userdel", user, null);
            run("userdel", otherUser, null);
        }

        private static void run(string command, string arguments, string input)
        {
            // Standard input is always redirected and then closed after writing, so a command that
            // reads it sees end of input instead of waiting for more.
            ProcessStartInfo start = new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true };
            using (Process p = Process.Start(start))
            {
                p.StandardInput.Write(input ?? "");
                p.StandardInput.Close();
                p.WaitForExit();
            }
        }
    }

    /// <summary>Run under stubs/with-hosts: the native shim that stands in for advapi32, kernel32 and netapi32.</summary>
    public class LogonTests : IClassFixture<LocalAccount>
    {
        /// <summary>
        /// Captured when xUnit builds the test object for each test, before any impersonation
        /// starts.
        /// </summary>
        private readonly string m_originalUser = WindowsIdentity.GetCurrent().Name;

        [Fact]
        public void impersonateToUserSwitchesTheUserUntilUndone()
        {
            // The name is tried with and without a domain prefix; both are expected to give the
            // bare account name as the current identity.
            foreach (string name in new[] { @"EXAMPLE\" + LocalAccount.user, LocalAccount.user })
            {
                ImpersonationService service = new ImpersonationService();
                string user = name, pass = LocalAccount.password;
                Assert.True(service.impersonateToUser(ref user, ref pass));
                try
                {
                    Assert.Equal(LocalAccount.user, WindowsIdentity.GetCurrent().Name);
                    // The status text has two spaces after the colon.
                    Assert.Equal("Impersonation-Status:  ok", service.ToString());

                    // the second logon happens while still acting as the first account
                    string other = LocalAccount.otherUser, otherPass = LocalAccount.otherPassword;
                    Assert.True(service.impersonateToUser(ref other, ref otherPass));
                    Assert.Equal(LocalAccount.otherUser, WindowsIdentity.GetCurrent().Name);
                }
                finally
                {
                    // In finally so that a failed assertion does not leave the thread running as
                    // the test account for the tests that follow.
                    service.undoImpersonation();
                }
                // One undo after two logons in a row is expected to bring back the original
                // identity, not the first account.
                Assert.Equal(m_originalUser, WindowsIdentity.GetCurrent().Name);
            }

            ImpersonationService byItem = new ImpersonationService();
            // impersonateToLoginItem takes its credentials from loginItem, so the field is set
            // before the call.
            byItem.loginItem = new LoginItem { user = LocalAccount.user, domain = "EXAMPLE", pass = LocalAccount.password };
            Assert.True(byItem.impersonateToLoginItem());
            byItem.undoImpersonation();
            Assert.Equal(m_originalUser, WindowsIdentity.GetCurrent().Name);
        }

        [Fact]
        public void impersonateToUserReportsWhyItFailed()
        {
            ImpersonationService service = new ImpersonationService();
            string user = LocalAccount.user, pass = "falsch", empty = "";
            Assert.False(service.impersonateToUser(ref user, ref pass));
            Assert.Equal(1326, service.lastErrorCode);
            Assert.Equal("Logon failure", service.lastError);
            Assert.Equal("Impersonation-Status:  not ok; error: Logon failure", service.ToString());
            Assert.Equal(m_originalUser, WindowsIdentity.GetCurrent().Name);

            // An empty password is expected to be refused with 999, a code distinct from the
            // wrong-password 1326.
            Assert.False(service.impersonateToUser(ref user, ref empty));
            Assert.Equal(999, service.lastErrorCode);
        }

        [Fact]
        public void checkPasswordNeverImpersonates()
        {
            ImpersonationService service = new ImpersonationService();
            // checkPassword validates the credentials but leaves the current identity as it was.
            Assert.True(service.checkPassword(@"EXAMPLE\" + LocalAccount.user, LocalAccount.password));
            Assert.Equal(m_originalUser, WindowsIdentity.GetCurrent().Name);
            Assert.False(service.checkPassword(LocalAccount.user, "falsch"));
            Assert.Equal(1326, service.lastErrorCode);
        }

        [Fact]
        public void getLoggedInTokenForUserIsTheAccountOrZero()
        {
            // The returned token is expected to belong to the account and can build a
            // WindowsIdentity; a wrong password gives IntPtr.Zero rather than an exception.
            IntPtr token = ImpersonationService.getLoggedInTokenForUser(LocalAccount.user, "EXAMPLE", LocalAccount.password);
            Assert.Equal(LocalAccount.user, new WindowsIdentity(token).Name);
            Assert.Equal(IntPtr.Zero, ImpersonationService.getLoggedInTokenForUser(LocalAccount.user, "EXAMPLE", "falsch"));
        }

        [Fact]
        public void netUseWithCredentialsNeedsAServerAndTheRightPassword()
        {
            Assert.True(NetUseService.NetUseWithCredentials(@"\\PC0001C01\c$", LocalAccount.user, "EXAMPLE", LocalAccount.password));
            // Console.Out is swapped for a StringWriter to capture the lines that the failing
            // calls print, and restored in finally.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.False(NetUseService.NetUseWithCredentials(@"\\PC0001C01\c$", LocalAccount.user, "EXAMPLE", "falsch"));
                Assert.False(NetUseService.NetUseWithCredentials(@"\\nowhere.invalid\c$", LocalAccount.user, "EXAMPLE", LocalAccount.password));
            }
            finally
            {
                Console.SetOut(console);
            }
            // Each failing call is expected to print one line ending in "| " and its code: 1326
            // for the wrong password, 53 for the unknown server.
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.EndsWith("| 1326", lines[0]);
            Assert.EndsWith("| 53", lines[1]);
            // A bare "\" is expected to fail; it runs after the console was restored, so its
            // output is not checked.
            Assert.False(NetUseService.NetUseWithCredentials(@"\", LocalAccount.user, "EXAMPLE", LocalAccount.password));
        }
    }
}
