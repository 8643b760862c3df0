/*
 * Tests WMIService against two hosts. PC0001C01 is reachable and has a WMI repository. PC0002C01
 * has RPC port 135 closed. The tests cover the connection state and its error text, single
 * configuration values, disk, SCCM, event log and inventory lists, and starting and stopping
 * services. Unreachable hosts are expected to give empty strings, error codes or messages rather
 * than exceptions. The service tests change service state on the host, so they put it back before
 * they finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CatChecker.Library;
using Xunit;

namespace CatChecker.ServicesLibrary.Tests
{
    /// <summary>Run under stubs/with-hosts: PC0001C01's port 135 and its WMI repository in stubs/wmi.</summary>
    public class WMIServiceTests
    {
        /// <summary>
        /// Placeholder text the service is expected to put in for a WMI property that has no value.
        /// </summary>
        private const string WERT_NA = "<Wert nicht verfügbar>";

        [Fact]
        public void connectReachesTheHostOrSaysWhy()
        {
            WMIService wmi = new WMIService("PC0001C01");
            wmi.connect();
            Assert.True(wmi.isConnected);
            // A successful connect leaves connectionError empty, not null.
            Assert.Equal("", wmi.connectionError);

            WMIService closed = new WMIService("PC0002C01");
            closed.connect();
            Assert.False(closed.isConnected);
            // A closed port does not throw; connect records the reason and leaves isConnected
            // false.
            Assert.Equal("RPC Port 135 ist nicht auf PC0002C01 verfügbar", closed.connectionError);

            // rootClass selects the namespace. Setting a missing one and connecting again on the
            // same object turns a connected instance into a failed one.
            wmi.rootClass = "nonexistent";
            wmi.connect();
            Assert.False(wmi.isConnected);
            Assert.Equal("Invalid namespace", wmi.connectionError);
        }

        [Fact]
        public void computerSystemValues()
        {
            WMIService wmi = new WMIService("PC0001C01");
            Assert.Equal("OptiPlex 7090", wmi.getConfigurationValue("Model", WMIService.objectClass.ComputerSystem));
            // An unreachable host gives an empty string here, not an exception.
            Assert.Equal("", new WMIService("PC0002C01").getConfigurationValue("Model", WMIService.objectClass.ComputerSystem));
            Assert.Equal("Desktop", wmi.getComputerSystemType());
            // The stored UTC install time is converted to local time and formatted with the
            // current culture, so the expected text is built the same way.
            DateTime installed = new DateTime(2020, 1, 15, 8, 30, 0, DateTimeKind.Utc).ToLocalTime();
            Assert.Equal(installed.ToString(), wmi.getComputerInstallDate());
            // Concatenating 238.37 uses the current culture's decimal separator, which matches how
            // the service formats the total size.
            Assert.Equal("100 GB (" + 238.37 + " GB gesamt)", wmi.getFreeSystemPartitionSpace());

            SortedList<string, object> set = wmi.getComputerSystemSet();
            Assert.Equal("PC0001C01", set["Host Name"]);
            Assert.Equal("Client Workstation", set["PC System Typ"]);
            Assert.Equal("16 GB", set["Arbeitsspeicher"]);
            // The set stores the install date as a DateTime, while getComputerInstallDate returns
            // it as a string.
            Assert.Equal(installed, set["Installationsdatum"]);
            Assert.Equal("unbekannt", set["BS ServicePack"]);
            Assert.Equal("10.20.30.40", set["IP Adresse 1"]);
            Assert.Equal("fe80::1a2b:3c4d:5e6f:7a8b", set["IP Adresse 2"]);
            // IP addresses are numbered from 1 with one key per address, so with two addresses
            // there is no third key.
            Assert.False(set.ContainsKey("IP Adresse 3"));
            Assert.Equal("00:1A:2B:3C:4D:5E", set["MAC Addresse"]);
        }

        [Fact]
        public void getHardDiskSetListsDisksThenPartitions()
        {
            List<DictionaryEntry> disks = new WMIService("PC0001C01").getHardDiskSet();
            // Five disk entries, then seven per partition. Partition 1 therefore runs from index 5
            // to 11 and partition 2 from 12 to 18, which puts each partition's ChkDsk entry at 5+6
            // and 12+6.
            Assert.Equal(5 + 2 * 7, disks.Count);
            Assert.Equal(new DictionaryEntry("HD 1 Anzahl Partitionen", "3"), disks[4]);
            Assert.Equal(new DictionaryEntry("Partition 1 Laufwerk", "C:"), disks[5]);
            Assert.Equal(new DictionaryEntry("Partition 1 Laufwerkstyp", "Local hard disk."), disks[7]);
            Assert.Equal(new DictionaryEntry("Partition 1 ChkDsk nötig", "Nein"), disks[11]);
            Assert.Equal(new DictionaryEntry("Partition 2 ChkDsk nötig", "Ja"), disks[18]);
        }

        [Fact]
        public void sccmListsComeFromTheirNamespaces()
        {
            List<Hashtable> programs = new WMIService("PC0001C01").getSCCMAddRemProgrammsList();
            Assert.Equal(new[] { "7-Zip 19.00 (x64)", "Mozilla Firefox 78.6.0 ESR (x64 de)" }, programs.Select(p => p["DisplayName"]));

            WMIService wmi = new WMIService("PC0001C01");
            Hashtable advertisement = Assert.Single(wmi.getSCCMSoftwareAdvertisementsList());
            Assert.Equal("Acrobat Reader DC", advertisement["PKG_Name"]);
            Assert.Equal("msiexec /i AcroRead.msi /qn", advertisement["PRG_CommandLine"]);

            List<Hashtable> updates = wmi.getSCCMInstalledUpdates();
            Assert.Equal(new[] { "Installed", "Missing" }, updates.Select(u => u["Status"]));
            // Fetching updates leaves rootClass set to the updates namespace, so later calls on
            // this instance query there.
            Assert.Equal(@"ccm\SoftwareUpdates\UpdatesStore", wmi.rootClass);
        }

        [Fact]
        public void getEventLogFiltersByLogAndType()
        {
            WMIService wmi = new WMIService("PC0001C01");
            // With the defaults, System gives records 1001 and 1002; the flags false, false, true
            // select 1003 instead.
            Assert.Equal(new[] { "1001", "1002" }, wmi.getEventLog(WMIService.eventLogType.System).Select(e => e["RecordNumber"]));
            Assert.Equal(new[] { "1003" }, wmi.getEventLog(WMIService.eventLogType.System, false, false, true).Select(e => e["RecordNumber"]));
            List<Hashtable> application = wmi.getEventLog(WMIService.eventLogType.Application, false, false, false);
            Assert.Equal(new[] { "2001", "2002" }, application.Select(e => e["RecordNumber"]));
            Assert.Equal("Application Error", application[0]["SourceName"]);
            // TimeGenerated stays in WMI's raw datetime text and is not converted.
            Assert.Equal("20201202090000.000000-000", application[0]["TimeGenerated"]);
        }

        [Fact]
        public void inventoryLists()
        {
            WMIService wmi = new WMIService("PC0001C01");
            List<Hashtable> environment = wmi.getEnvironmentSet();
            Assert.Equal("Version: AC-B3.1", environment[0]["VariableValue"]);
            Assert.Equal(WERT_NA, environment[0]["InstallDate"]);
            Assert.Equal(@"EXAMPLE\mmuster", environment[1]["UserName"]);

            Assert.Equal(new[] { "RemoteRegistry", "Spooler", "Fax" }, wmi.getServicesSet().Select(s => s["Name"]));
            Hashtable spooler = wmi.getService("Spooler");
            Assert.Equal("Print Spooler", spooler["DisplayName"]);
            Assert.Equal("Auto", spooler["StartMode"]);
            // An unknown service gives an empty Hashtable, not null.
            Assert.Empty(wmi.getService("NoSuchService"));

            Assert.Equal("usbccgp", Assert.Single(wmi.getUSBDevices())["Service"]);

            Hashtable nic = Assert.Single(wmi.getNICs());
            Assert.Equal("10.20.30.40", nic["IP Adresse 1"]);
            // The NIC entry holds only the two keys present for this adapter.
            Assert.Equal(2, nic.Count);
        }

        [Fact]
        public void serviceControlFollowsTheServiceState()
        {
            WMIService wmi = new WMIService("PC0001C01");
            // The order matters. A second stop must report ServiceCannotAcceptControl and a second
            // start ServiceAlreadyRunning, and the test leaves Spooler running.
            Assert.Equal(WMIService.returnValue.Success, wmi.stopService("Spooler"));
            Assert.Equal(WMIService.serviceState.Stopped, wmi.getServiceState("Spooler"));
            Assert.Equal(WMIService.returnValue.ServiceCannotAcceptControl, wmi.stopService("Spooler"));
            Assert.Equal(WMIService.returnValue.Success, wmi.startService("Spooler"));
            Assert.Equal(WMIService.serviceState.Running, wmi.getServiceState("Spooler"));
            Assert.Equal(WMIService.returnValue.ServiceAlreadyRunning, wmi.startService("Spooler"));

            Assert.Equal(WMIService.returnValue.ServiceDisabled, wmi.startService("Fax"));
            Assert.Equal(WMIService.returnValue.ServiceNotFound, wmi.startService("NoSuchService"));
            Assert.Equal(WMIService.serviceState.NotFound, wmi.getServiceState("NoSuchService"));
            // The WMI connection failure comes back as a return code rather than an exception.
            Assert.Equal(WMIService.returnValue.WmiConnectionError, new WMIService("PC0002C01").stopService("Spooler"));
        }

        [Fact]
        public void checkRemoteRegistryServiceStartsTheServiceOnlyWhenAsked()
        {
            WMIService wmi = new WMIService("PC0001C01");
            // Without the start flag, the check returns an empty message and leaves RemoteRegistry
            // stopped, as the assertion after it shows.
            Assert.Equal("", RegistryService.checkRemoteRegistryService("PC0001C01", new LoginItem()));
            // The connection error is passed through behind a fixed prefix.
            Assert.Equal("RemoteRegistry Dienst konnte nicht geprüft werden - RPC Port 135 ist nicht auf PC0002C01 verfügbar",
                RegistryService.checkRemoteRegistryService("PC0002C01", new LoginItem(), true));
            Assert.Equal(WMIService.serviceState.Stopped, wmi.getServiceState("RemoteRegistry"));
            try
            {
                // With the flag set, the check starts the stopped service and still returns an
                // empty message.
                Assert.Equal("", RegistryService.checkRemoteRegistryService("PC0001C01", new LoginItem(), true));
                Assert.Equal(WMIService.serviceState.Running, wmi.getServiceState("RemoteRegistry"));
            }
            finally
            {
                // Stops the service again so the next run starts from the Stopped state this test
                // expects.
                wmi.stopService("RemoteRegistry");
            }
        }
    }
}
