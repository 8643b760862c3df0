/*
 * Gathers hardware, operating system, network, event log, service and client-agent data from a
 * local or remote Windows machine over WMI. Results come back as strings, sorted lists, hashtables
 * or lists of dictionary entries with mostly German labels. A constructor fixes the target host.
 * connect builds a ManagementScope for \\host\root\<rootClass>, using either impersonation or the
 * LoginItem credentials, and stores it in m_wmiScope, which every query method then searches with
 * a WQL SELECT. Most query methods call connect only when isConnected is false, while three
 * client-agent methods set rootClass and reconnect every time, so the shared scope stays on that
 * namespace for later calls. Failed property reads mostly become the WERT_NA placeholder, while
 * failures building a query are shown in a message box and usually logged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Windows.Forms;

using System.Management;
using System.Security.Principal;
using System.Xml;
using Microsoft.Win32;
using CatChecker.Library.Log;
using CatChecker.Library;

namespace CatChecker.ServicesLibrary
{
    /// <summary>
    /// One instance holds one target host, one set of connection options and one scope, so all its
    /// query methods share whatever namespace the most recent connect bound.
    /// </summary>
    public class WMIService
    {
        #region values

        // Konstanten -------
        private const string WERT_NA = "<Wert nicht verfügbar>";
        /// <summary>
        /// Receives the full exception text from connect and from most query methods, while the
        /// user is shown only the message.
        /// </summary>
        private ILogger logger = LoggerFactory.getInstance(typeof(WMIService));

        // Variablen -------
        private ConnectionOptions m_connectionOptions;
        /// <summary>
        /// Scope searched by every query method. The constructor leaves it as an unconnected
        /// default, and each connect replaces it with one bound to \\host\root\rootClass.
        /// </summary>
        private ManagementScope m_wmiScope;
        private ManagementBaseObject m_wmiBaseObject;
        /// <summary>
        /// Credentials read by connect when connectLocal is false. It has to be assigned through
        /// loginItem before such a connect, because connect reads its user, pass and domain fields
        /// directly.
        /// </summary>
        private LoginItem m_loginItem;
        /// <summary>
        /// Written only by connect. Query methods test it to decide whether to connect first, so
        /// once true it stays true until a later connect fails.
        /// </summary>
        private bool isConnectedValue = false;
        /// <summary>
        /// null before the first connect, "" after a successful one, otherwise a German message or
        /// the exception message from the last failed attempt.
        /// </summary>
        private string connectionErrorValue = null;
        /// <summary>
        /// Namespace below root that connect puts into the scope path. The default "cimv2" gives
        /// root\cimv2, and the client-agent methods overwrite it with deeper paths such as
        /// ccm\Policy\Machine.
        /// </summary>
        private string _rootClass = "cimv2";

        #endregion values

        #region public

        /// <summary>
        /// Reflects only the outcome of the last connect; the scope is not checked again when this
        /// is read.
        /// </summary>
        public bool isConnected
        {
            get { return isConnectedValue; }
        }

        public string connectionError
        {
            get { return connectionErrorValue; }
        }

        /// <summary>
        /// Write-only; the new credentials take effect at the next connect, not on a scope that is
        /// already connected.
        /// </summary>
        public LoginItem loginItem
        {
            set { m_loginItem = value; }
        }

        /// <summary>
        /// Setting it does not reconnect; the value is read only when connect builds the scope
        /// path.
        /// </summary>
        public string rootClass
        {
            set { _rootClass = value; }
            get { return _rootClass; }
        }

        #endregion public

        #region private

        private bool b_remote = false;
        private bool b_connectLocal = false;
        /// <summary>
        /// Host name used in the scope path, in the port probe and, in _decodeSCCMScheduledItem,
        /// for the remote registry.
        /// </summary>
        private string s_connectHost = "";

        #endregion private

        #region public enumerations

        /// <summary>
        /// Mapped by getEventLogFileString to the Logfile value that getEventLog filters on.
        /// </summary>
        public enum eventLogType
        {
            Application,
            Security,
            System
        }

        /// <summary>
        /// Numbered from 1, so no member has the value 0. getObjectClassString turns each member
        /// into a WMI class name.
        /// </summary>
        public enum objectClass
        {
            ComputerSystem = 1,
            NetworkAdapterConfiguration,
            OperatingSystem,
            Environment,
            LogicalDisk,
            DiskDrive,
            Service,
            Registry,
            USBDevice,
            ScheduledJob,
            AddRemovePrograms,
            CCMUpdateStatus,
            CCMSoftwareDistribution,
            CCMSchedulerScheduledMessage,
            NTLogEvent
        }

        /// <summary>
        /// startService and stopService convert the numeric ReturnValue into this enum by value, so
        /// each member's position is its code: 0 is Success, 10 is ServiceAlreadyRunning, 24 is
        /// ServiceAlreadyPaused. Inserting or reordering members changes that mapping.
        /// ServiceNotFound and WmiConnectionError are produced only by this class.
        /// </summary>
        public enum returnValue
        {
            Success,
            NotSupported,
            AccessDenied,
            DependentServicesRunning,
            InvalidServiceControl,
            ServiceCannotAcceptControl,
            ServiceNotActive,
            ServiceRequestTimeout,
            UnknownFailure,
            PathNotFound,
            ServiceAlreadyRunning,
            ServiceDatabaseLocked,
            ServiceDependencyDeleted,
            ServiceDependencyFailure,
            ServiceDisabled,
            ServiceLogonFailure,
            ServiceMarkedForDeletion,
            ServiceNoThread,
            StatusCircularDependency,
            StatusDuplicateName,
            StatusInvalidName,
            StatusInvalidParameter,
            StatusInvalidServiceAccount,
            StatusServiceExists,
            ServiceAlreadyPaused,
            ServiceNotFound,
            WmiConnectionError
        }

        /// <summary>
        /// Running to ContinuePending are matched from the service's State text in getServiceState.
        /// ConnectionError and NotFound are set by that method itself.
        /// </summary>
        public enum serviceState
        {
            Running,
            Stopped,
            Paused,
            StartPending,
            StopPending,
            PausePending,
            ContinuePending,
            ConnectionError,
            NotFound
        }

        #endregion public enumerations

        #region constructors / destructor

        /// <summary>
        /// Targets the local computer by the name SystemInformation reports. No connection is made
        /// until connect or a query method runs.
        /// </summary>
        public WMIService()
        {
            // Local
            m_connectionOptions = new ConnectionOptions();
            // Gives m_wmiScope a non-null value before the first connect replaces it.
            m_wmiScope = new ManagementScope();
            // set defaults
            connectHost = SystemInformation.ComputerName;
            b_remote = false;
        }

        /// <summary>
        /// Runs the local constructor first, then replaces the host. The name is placed verbatim
        /// into the UNC scope path and the port probe.
        /// </summary>
        public WMIService(String rHost)
            : this()
        {
            // Remote
            connectHost = rHost;
            b_remote = true;
        }

        #endregion constructors / destructor

        #region public Set/Get

        /// <summary>
        /// When true, connect ignores loginItem and impersonates the calling user, also for a
        /// remote host. The value is read at each connect.
        /// </summary>
        public bool connectLocal
        {
            get
            {
                return b_connectLocal;
            }
            set
            {
                b_connectLocal = value;
            }
        }

        private string connectHost
        {
            get
            {
                return s_connectHost;
            }
            set
            {
                s_connectHost = value;
            }
        }

        #endregion public Set/Get

        #region public

        /// <summary>
        /// Rebuilds the options and the scope on every call, so a changed rootClass, loginItem or
        /// connectLocal takes effect. It does not throw to the caller; the outcome is reported only
        /// through isConnected and connectionError.
        /// </summary>
        public void connect()
        {
            // ManagementScope init
            try
            {
                // New options object, so credentials from an earlier call do not carry over when
                // this call falls back to impersonation.
                m_connectionOptions = new ConnectionOptions();
                if (connectLocal)
                {
                    m_connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
                }
                else
                {
                    // UserName & Password vorhanden?
                    if (!String.IsNullOrEmpty(m_loginItem.user) &
                        !String.IsNullOrEmpty(m_loginItem.pass))
                    {
                        m_connectionOptions.Username = m_loginItem.domain + "\\" + m_loginItem.user;
                        m_connectionOptions.Password = m_loginItem.pass;
                    }
                    else
                    {
                        // no Username or passwort -> use local credentials
                        m_connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
                    }
                }

                // Port 135 is probed through SocketConnect.trySocket first. A host that does not
                // answer there is reported with a message, and no WMI connection is attempted.
                if (SocketConnect.trySocket(connectHost, 135))
                {
                    // For example, host PC01 with rootClass cimv2 gives \\PC01\root\cimv2. The
                    // same options object carries either the credentials or the impersonation
                    // level.
                    m_wmiScope = new ManagementScope("\\\\" + connectHost + "\\root\\" + rootClass, m_connectionOptions);
                    // A refused login or a missing namespace makes Connect throw. The catch below
                    // turns that into connectionError.
                    m_wmiScope.Connect();

                    if (m_wmiScope.IsConnected)
                    {
                        isConnectedValue = true;
                        // An empty string, not null, marks a successful connect.
                        connectionErrorValue = "";
                    }
                    else
                    {
                        // connect failure
                        isConnectedValue = false;
                        // Reached when Connect returned without throwing but the scope still
                        // reports it is not connected.
                        connectionErrorValue = "Keine Berechtigung den WMI Services auf " + connectHost + " zu nutzen";
                    }
                }
                else
                {
                    // RPC Port 135 geschlossen
                    isConnectedValue = false;
                    connectionErrorValue = "RPC Port 135 ist nicht auf " + connectHost + " verfügbar";
                }
            }
            catch (Exception ex)
            {
                // Any exception here leaves isConnected false with the exception message as
                // connectionError. That includes reading user or pass while no loginItem was
                // assigned, and failures inside Connect.
                connectionErrorValue = ex.Message;
                logger.error(ex.ToString());
                // fail
                isConnectedValue = false;
            }
        }

        /// <summary>
        /// sKey is inserted into the query unescaped and must be a single property name of the
        /// chosen class. If several instances match, the value from the last one is returned. With
        /// no match or no connection the result is "".
        /// </summary>
        public string getConfigurationValue(string sKey, objectClass oClass)
        {
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;
            string sResult = "";

            // Connects lazily; the next line gives up with "" if that attempt also failed.
            if (!isConnected) connect();
            if (!isConnected) return sResult;

            try
            {
                // The class name comes from getObjectClassString. For example, sKey "Caption" with
                // OperatingSystem gives SELECT Caption FROM Win32_OperatingSystem.
                objWMIquery = new ObjectQuery("SELECT " + sKey + " FROM " + getObjectClassString(oClass));
                objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);

                foreach (ManagementObject sObject in objWMIobject.Get())
                {
                    // A null property value makes ToString throw. The catch then reports it, and
                    // the value from an earlier instance, or "", is returned.
                    sResult = sObject[sKey].ToString();
                }
            }
            catch (Exception ex)
            {
                logger.error(ex.ToString());
                MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            return sResult;
        }

        /// <summary>
        /// Returns the PCSystemType text of the first Win32_ComputerSystem instance. The result is
        /// "" when no connection can be made and WERT_NA when the query or the conversion fails.
        /// </summary>
        public string getComputerSystemType()
        {
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;
            string sResult = "";

            if (!isConnected) connect();
            if (isConnected)
            {
                try
                {
                    objWMIquery = new ObjectQuery("SELECT PCSystemType FROM " + getObjectClassString(objectClass.ComputerSystem));
                    objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                    foreach (ManagementObject objMachine in objWMIobject.Get())
                    {
                        // For example, PCSystemType 2 gives "Mobile". A null value converts to 0
                        // and gives "Unspezifiziert".
                        sResult = getPCSystemTypeText(Convert.ToUInt32(objMachine["PCSystemType"]));
                        // Only the first instance is read.
                        break;
                    }
                }
                catch
                {
                    sResult = WERT_NA;
                    objWMIobject = null;
                }
            }
            return sResult;
        }

        /// <summary>
        /// Unlike the methods around it, this returns null both when no connection can be made and
        /// on failure, so callers must test for null rather than for "" or WERT_NA.
        /// </summary>
        public string getComputerInstallDate()
        {
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;
            string sResult = null;

            if (!isConnected) connect();
            if (isConnected)
            {
                try
                {
                    objWMIquery = new ObjectQuery("SELECT InstallDate FROM " + getObjectClassString(objectClass.OperatingSystem));
                    objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                    foreach (ManagementObject objMachine in objWMIobject.Get())
                    {
                        // The raw WMI datetime is converted by Functions.WMIDateStringToDate and
                        // the result is formatted in the current culture.
                        sResult = Functions.WMIDateStringToDate(objMachine["InstallDate"].ToString()).ToString();
                        break;
                    }
                }
                catch
                {
                    sResult = null;
                    objWMIobject = null;
                }
            }
            return sResult;
        }
        /// <summary>
        /// Reads only the volume whose Name is C:. If none matches, the loop does not run and "" is
        /// returned.
        /// </summary>
        public string getFreeSystemPartitionSpace()
        {
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;
            string sResult = "";

            if (!isConnected) connect();
            if (isConnected)
            {
                try
                {
                    objWMIquery = new ObjectQuery("SELECT Size, FreeSpace FROM " + getObjectClassString(objectClass.LogicalDisk) + " WHERE Name = \"C:\"");
                    objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                    foreach (ManagementObject objDisk in objWMIobject.Get())
                    {
                        // Bytes are divided by 1073741824 (1024 cubed) and rounded to two places.
                        // For example, FreeSpace 53687091200 and Size 107374182400 give "50 GB
                        // (100 GB gesamt)". The decimal separator follows the current culture.
                        sResult = Math.Round((Convert.ToDouble(Convert.ToUInt64(objDisk["FreeSpace"])) / 1073741824), 2) + " GB (" + Math.Round((Convert.ToDouble(Convert.ToUInt64(objDisk["Size"])) / 1073741824), 2) + " GB gesamt)";
                        break;
                    }
                }
                catch
                {
                    sResult = WERT_NA;
                    objWMIobject = null;
                }
            }
            return sResult;
        }

        /// <summary>
        /// Merges computer, operating system and IP address details into one list keyed by German
        /// labels. SortedList orders entries by key rather than insertion and rejects a key that is
        /// already present, so a repeated Add throws ArgumentException. The result is empty when no
        /// connection can be made.
        /// </summary>
        public SortedList<string, object> getComputerSystemSet()
        {
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;
            SortedList<string, object> modelData = new SortedList<string, object>();

            if (!isConnected) connect();
            if (isConnected)
            {
                try
                {
                    try
                    {
                        objWMIquery = new ObjectQuery("SELECT * FROM " + getObjectClassString(objectClass.ComputerSystem));
                        objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                    }
                    catch (Exception ex)
                    {
                        logger.error(ex.ToString());
                        MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        objWMIobject = null;
                    }

                    // Each property below has its own try, so one unreadable value becomes WERT_NA
                    // without losing the others.
                    foreach (ManagementObject objMachine in objWMIobject.Get())
                    {
                        try
                        {
                            // The indexer yields null for a property that exists but has no value,
                            // and Add stores that null. An unknown property name throws, and the
                            // catch stores WERT_NA instead.
                            modelData.Add("Host Name", objMachine["DNSHostName"]);
                        }
                        catch
                        {
                            modelData.Add("Host Name", WERT_NA);
                        }
                        try
                        {
                            modelData.Add("PC Modell", objMachine["Model"]);
                        }
                        catch
                        {
                            modelData.Add("PC Modell", WERT_NA);
                        }
                        try
                        {
                            // The type label depends on the seventh character (index 6) of the
                            // host name: "XXXXXXC01" gives Client Workstation, "XXXXXXL01" gives
                            // Client Laptop, and anything else gives the PCSystemType text. A name
                            // shorter than seven characters makes Substring throw and yields
                            // WERT_NA. A null or empty host name adds no type entry at all.
                            if (!String.IsNullOrEmpty(Convert.ToString(modelData["Host Name"])))
                            {
                                if (Convert.ToString(modelData["Host Name"]).Substring(6, 1) == "C")
                                {
                                    modelData.Add("PC System Typ", "Client Workstation");
                                }
                                else if (Convert.ToString(modelData["Host Name"]).Substring(6, 1) == "L")
                                {
                                    modelData.Add("PC System Typ", "Client Laptop");
                                }
                                else
                                {
                                    modelData.Add("PC System Typ", getPCSystemTypeText(Convert.ToUInt32(objMachine["PCSystemType"])));
                                }
                            }
                        }
                        catch
                        {
                            modelData.Add("PC System Typ", WERT_NA);
                        }
                        try
                        {
                            // Bytes divided by 1024 three times and rounded to two places. For
                            // example, 17179869184 gives "16 GB".
                            modelData.Add("Arbeitsspeicher", Math.Round((Convert.ToDouble(objMachine["TotalPhysicalMemory"]) / 1024 / 1024 / 1024), 2) + " GB");
                        }
                        catch
                        {
                            modelData.Add("Arbeitsspeicher", WERT_NA);
                        }
                        try
                        {
                            modelData.Add("Aktueller Benutzer", objMachine["UserName"]);
                        }
                        catch
                        {
                            modelData.Add("Aktueller Benutzer", WERT_NA);
                        }
                    }

                    try
                    {
                        // Second query on the same scope, reusing the same query and searcher
                        // variables.
                        objWMIquery = new ObjectQuery("SELECT * FROM " + getObjectClassString(objectClass.OperatingSystem));
                        objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                    }
                    catch (Exception ex)
                    {
                        logger.error(ex.ToString());
                        MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    foreach (ManagementObject objMachine in objWMIobject.Get())
                    {
                        try
                        {
                            // Stores the DateTime object itself, unlike getComputerInstallDate,
                            // which returns it formatted as text. On failure, the placeholder is
                            // followed by the exception message and its full text.
                            modelData.Add("Installationsdatum", Functions.WMIDateStringToDate(objMachine["InstallDate"].ToString()));
                        }
                        catch (Exception ex)
                        {
                            modelData.Add("Installationsdatum", WERT_NA + ex.Message + "; " + ex.ToString());
                        }
                        try
                        {
                            modelData.Add("Betriebssystem", objMachine["Caption"]);
                        }
                        catch
                        {
                            modelData.Add("Betriebssystem", WERT_NA);
                        }
                        try
                        {
                            modelData.Add("BS Architektur", objMachine["OSArchitecture"]);
                        }
                        catch
                        {
                            modelData.Add("BS Architektur", WERT_NA);
                        }
                        try
                        {
                            // Convert.ToString turns a null CSDVersion into "", which is then
                            // reported as "unbekannt".
                            String cSDVersion = Convert.ToString(objMachine["CSDVersion"]);
                            if (cSDVersion.Length > 0)
                            {
                                modelData.Add("BS ServicePack", objMachine["CSDVersion"]);
                            }
                            else
                            {
                                modelData.Add("BS ServicePack", "unbekannt");
                            }
                        }
                        catch
                        {
                            modelData.Add("BS ServicePack", WERT_NA);
                        }
                    }

                    try
                    {
                        // Only adapters with IPEnabled true are returned.
                        objWMIquery = new ObjectQuery("SELECT * FROM " + getObjectClassString(objectClass.NetworkAdapterConfiguration) + " WHERE IPEnabled = True");
                        objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                    }
                    catch (Exception ex)
                    {
                        logger.error(ex.ToString());
                        MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    // i numbers addresses across all adapters together. For example, two addresses
                    // on the first adapter and one on the second give IP Adresse 1, 2 and 3.
                    int i = 1;
                    foreach (ManagementObject objMachine in objWMIobject.Get())
                    {
                        try
                        {
                            // A null address list adds one entry under the key spelled "IP
                            // Addresse" with a null value, whereas real addresses use "IP
                            // Adresse". Readers of the list see both spellings.
                            if (objMachine["IPAddress"] == null)
                            {
                                modelData.Add("IP Addresse " + i, objMachine["IPAddress"]);
                                i++;
                            }
                            else
                            {
                                String[] IPAddress = (String[])objMachine["IPAddress"];
                                foreach (String s in IPAddress)
                                {
                                    modelData.Add("IP Adresse " + i, s);
                                    i++;
                                }
                            }
                            // The MAC key has no number, so only the first adapter's Add succeeds.
                            // For each later adapter, this line throws after that adapter's
                            // addresses were already added, and the catch below swallows the
                            // exception.
                            modelData.Add("MAC Addresse", objMachine["MACAddress"].ToString());
                        }
                        catch (Exception ex)
                        {
                            ex.GetType();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures outside the per-property tries; whatever entries were
                    // gathered so far are still returned.
                    MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            return modelData;
        }

        /// <summary>
        /// Lists physical disks, then logical volumes, as label/value pairs. A List of
        /// DictionaryEntry keeps insertion order and allows repeated keys, unlike the SortedList in
        /// getComputerSystemSet. The result is empty when no connection can be made.
        /// </summary>
        public List<DictionaryEntry> getHardDiskSet()
        {
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = new ManagementObjectSearcher();
            int i = 0;
            List<DictionaryEntry> modelData = new List<DictionaryEntry>();

            if (!isConnected) connect();
            if (isConnected)
            {
                try
                {
                    try
                    {
                        objWMIquery = new ObjectQuery("SELECT * FROM " + getObjectClassString(objectClass.DiskDrive));
                        objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }

                    // Disks are numbered from 1, giving keys such as "HD 1 Name" and "HD 1
                    // Modell". The counter restarts at 1 for the partitions below.
                    i = 1;
                    if (objWMIobject != null)
                    {
                        foreach (ManagementObject objHardDisk in objWMIobject.Get())
                        {
                            try
                            {
                                modelData.Add(new DictionaryEntry("HD " + i + " Name", objHardDisk["Name"]));
                            }
                            catch (Exception ex)
                            {
                                modelData.Add(new DictionaryEntry("HD " + i + " Name", WERT_NA));
                            }
                            try
                            {
                                modelData.Add(new DictionaryEntry("HD " + i + " Modell", objHardDisk["Model"]));
                            }
                            catch (Exception ex)
                            {
                                modelData.Add(new DictionaryEntry("HD " + i + " Modell", WERT_NA));
                            }
                            try
                            {
                                modelData.Add(new DictionaryEntry("HD " + i + " Hersteller", objHardDisk["Manufacturer"]));
                            }
                            catch (Exception ex)
                            {
                                modelData.Add(new DictionaryEntry("HD " + i + " Hersteller", WERT_NA));
                            }
                            try
                            {
                                // Bytes divided by 1073741824 and rounded to two places. For
                                // example, 500107862016 gives 465.76 followed by " GB", with a
                                // culture-dependent separator.
                                modelData.Add(new DictionaryEntry("HD " + i + " Grösse", Math.Round((Convert.ToDouble(Convert.ToUInt64(objHardDisk["Size"])) / 1073741824), 2) + " GB"));
                            }
                            catch (Exception ex)
                            {
                                modelData.Add(new DictionaryEntry("HD " + i + " Grösse", WERT_NA));
                            }
                            try
                            {
                                modelData.Add(new DictionaryEntry("HD " + i + " Anzahl Partitionen", objHardDisk["Partitions"]));
                            }
                            catch (Exception ex)
                            {
                                modelData.Add(new DictionaryEntry("HD " + i + " Anzahl Partitionen", WERT_NA));
                            }
                            // Incremented once per disk, after all five entries for that disk are
                            // added, so every key of one disk shares the same number.
                            i++;
                        }
                    }
                    // logical Disk
                    try
                    {
                        // Second query on the same scope, listing every logical volume including
                        // removable and network drives.
                        objWMIquery = new ObjectQuery("SELECT * FROM " + getObjectClassString(objectClass.LogicalDisk));
                        objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                    }
                    catch (Exception ex)
                    {
                        logger.error(ex.ToString());
                        MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    i = 1;
                    if (objWMIobject != null)
                    {
                        foreach (ManagementObject objDisk in objWMIobject.Get())
                        {
                            try
                            {
                                modelData.Add(new DictionaryEntry("Partition " + i + " Laufwerk", objDisk["Name"]));
                            }
                            catch (Exception ex)
                            {
                                modelData.Add(new DictionaryEntry("Partition " + i + " Laufwerk", WERT_NA));
                            }
                            try
                            {
                                modelData.Add(new DictionaryEntry("Partition " + i + " Name", objDisk["VolumeName"]));
                            }
                            catch (Exception ex)
                            {
                                modelData.Add(new DictionaryEntry("Partition " + i + " Name", WERT_NA));
                            }
                            try
                            {
                                // The DriveType code is turned into English text by getDriveType.
                                // For example, 3 gives "Local hard disk.".
                                modelData.Add(new DictionaryEntry("Partition " + i + " Laufwerkstyp", getDriveType(Convert.ToInt32(objDisk["DriveType"]))));
                            }
                            catch (Exception ex)
                            {
                                modelData.Add(new DictionaryEntry("Partition " + i + " Laufwerkstyp", WERT_NA));
                            }
                            try
                            {
                                modelData.Add(new DictionaryEntry("Partition " + i + " Grösse", Math.Round((Convert.ToDouble(Convert.ToUInt64(objDisk["Size"])) / 1073741824), 2) + " GB"));
                            }
                            catch (Exception ex)
                            {
                                modelData.Add(new DictionaryEntry("Partition " + i + " Grösse", WERT_NA));
                            }
                            try
                            {
                                // Convert.ToUInt64 turns a null FreeSpace into 0, which gives "0
                                // GB" rather than WERT_NA; the Size entry above works the same
                                // way.
                                modelData.Add(new DictionaryEntry("Partition " + i + " freier Speicher", Math.Round((Convert.ToDouble(Convert.ToUInt64(objDisk["FreeSpace"])) / 1073741824), 2) + " GB"));
                            }
                            catch (Exception ex)
                            {
                                modelData.Add(new DictionaryEntry("Partition " + i + " freier Speicher", WERT_NA));
                            }
                            try
                            {
                                modelData.Add(new DictionaryEntry("Partition " + i + " Status", objDisk["Status"]));
                            }
                            catch (Exception ex)
                            {
                                modelData.Add(new DictionaryEntry("Partition " + i + " Status", WERT_NA));
                            }
                            try
                            {
                                String s = null;
                                // VolumeDirty true gives "Ja". False or null gives "Nein", since
                                // Convert.ToBoolean of null is false.
                                if (Convert.ToBoolean(objDisk["VolumeDirty"]))
                                {
                                    s = "Ja";
                                }
                                else
                                {
                                    s = "Nein";
                                }
                                modelData.Add(new DictionaryEntry("Partition " + i + " ChkDsk nötig", s));
                            }
                            catch (Exception ex)
                            {
                                modelData.Add(new DictionaryEntry("Partition " + i + " ChkDsk nötig", WERT_NA));
                            }
                            i++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.error(ex.ToString());
                    MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            return modelData;
        }

        /// <summary>
        /// Reads scheduled messages from the machine policy namespace, decodes each one with
        /// _decodeSCCMScheduledItem, and returns only those with a non-empty AdvertisementID. Each
        /// returned item gains a PackageName entry.
        /// </summary>
        public List<Hashtable> getSCCMScheduledItemsList()
        {
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;
            ObjectQuery objWMIquery2 = null;
            ManagementObjectSearcher objWMIobject2 = null;
            List<Hashtable> modelData = new List<Hashtable>();

            // rootClass stays on this namespace after the call. Methods that connect only when
            // disconnected therefore keep querying ccm\Policy\Machine until rootClass is reset and
            // connect runs again.
            this.rootClass = @"ccm\Policy\Machine";
            // Called unconditionally, so the new rootClass takes effect even when a connection
            // already exists.
            this.connect();
            if (isConnected)
            {
                try
                {
                    // Skips instances whose ActiveMessage is empty. The message text holds the XML
                    // that _decodeSCCMScheduledItem parses.
                    objWMIquery = new ObjectQuery("SELECT ActiveMessage FROM " + getObjectClassString(objectClass.CCMSchedulerScheduledMessage) + " WHERE ActiveMessage <> \"\"");
                    objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                }
                catch (Exception ex)
                {
                    logger.error(ex.ToString());
                    MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    objWMIobject = null;
                }
            }
            // Returns an empty list when no connection could be made or the searcher could not be
            // created.
            if (objWMIobject == null) return modelData;

            foreach (ManagementObject objItems in objWMIobject.Get())
            {
                // A message that cannot be decoded or whose history cannot be read is skipped.
                Hashtable item = null;
                try
                {
                    item = _decodeSCCMScheduledItem(objItems);
                }
                catch (Exception ex)
                {
                    logger.error(ex.ToString());
                }
                if (item != null)
                {
                    // An item decoded from a null ActiveMessage is an empty table and is dropped
                    // here. So is one whose AdvertisementID is empty, because the inner test
                    // fails.
                    if (item.ContainsKey("AdvertisementID"))
                    {
                        // search the PackageName
                        if (!String.IsNullOrEmpty(item["AdvertisementID"].ToString()))
                        {
                            try
                            {
                                // Looks up the package in the same policy namespace by
                                // advertisement ID. The ID is escaped because it sits inside a
                                // double-quoted WQL literal.
                                objWMIquery2 = new ObjectQuery("SELECT PKG_Name "
                                    + " FROM " + getObjectClassString(objectClass.CCMSoftwareDistribution)
                                    + " WHERE ADV_AdvertisementID = \"" + escapeWqlString(item["AdvertisementID"].ToString()) + "\"");
                                objWMIobject2 = new ManagementObjectSearcher(m_wmiScope, objWMIquery2);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                objWMIobject2 = null;
                            }
                            // Kept when no distribution record matches or its PKG_Name cannot be
                            // read. The break below means only the first match is used.
                            String s_packageName = "--nicht bekannt--";
                            foreach (ManagementObject objInstalledItems in objWMIobject2.Get())
                            {
                                try
                                {
                                    s_packageName = objInstalledItems["PKG_Name"].ToString();
                                }
                                catch (Exception ex)
                                {
                                    ex.GetType();
                                }
                                break;
                            }
                            item.Add("PackageName", s_packageName);
                            modelData.Add(item);
                        }
                    }
                }
            }
            return modelData;
        }

        /// <summary>
        /// Parses the XML in ActiveMessage for the advertisement, package and program IDs, then
        /// reads the last run of that package from the registry of connectHost. Returns an empty
        /// table when ActiveMessage is null. A missing element makes SelectSingleNode return null
        /// and the InnerText access throw, which the caller logs before skipping the item.
        /// </summary>
        private Hashtable _decodeSCCMScheduledItem(ManagementObject item)
        {
            Hashtable ret = new Hashtable();

            if (item["ActiveMessage"] != null)
            {
                String activeItem = item["ActiveMessage"].ToString();
                XmlDataDocument xmlDataDocument = new XmlDataDocument();
                // With no resolver, no external resource referenced by the message XML is fetched
                // while it loads.
                xmlDataDocument.XmlResolver = null;
                xmlDataDocument.LoadXml(activeItem);
                String sAdvertisementID = xmlDataDocument.SelectSingleNode("/SoftwareDeploymentMessage/AdvertisementID").InnerText;
                String sPackageID = xmlDataDocument.SelectSingleNode("/SoftwareDeploymentMessage/PackageID").InnerText;
                String sProgramID = xmlDataDocument.SelectSingleNode("/SoftwareDeploymentMessage/ProgramID").InnerText;

                // standard infos from package
                String success = "";
                String failureCode = "";
                String failureReason = "";
                String startTime = "";

                // infos from execution history
                RegistryKey HKLMMachine = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, this.connectHost);
                RegistryKey historyKey;
                try
                {
                    // Looks for a subkey named after the PackageID, first under the native
                    // SOFTWARE path and then under Wow6432Node. Each run is expected to be one
                    // subkey below it.
                    historyKey = HKLMMachine.OpenSubKey("SOFTWARE\\Microsoft\\SMS\\Mobile Client\\Software Distribution\\Execution History\\System\\" + sPackageID + "\\");
                }
                catch
                {
                    historyKey = null;
                }
                if (historyKey == null)
                {
                    try
                    {
                        historyKey = HKLMMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Microsoft\\SMS\\Mobile Client\\Software Distribution\\Execution History\\System\\" + sPackageID + "\\");
                    }
                    catch
                    {
                        historyKey = null;
                    }
                }
                // Startzeit der letzen Installation
                if (historyKey != null)
                {
                    // Run details are read only when exactly one run subkey exists. With none or
                    // several, StartTime, FailureCode, FailureReason and Success stay "".
                    if (historyKey.SubKeyCount == 1)
                    {
                        RegistryKey runKey = historyKey.OpenSubKey(historyKey.GetSubKeyNames().GetValue(0).ToString());
                        // The "u" format writes the parsed time as yyyy-MM-dd HH:mm:ssZ without
                        // converting it to UTC. For example, a run at 14:05 ends in "14:05:00Z".
                        startTime = DateTime.Parse(runKey.GetValue("_RunStartTime").ToString()).ToString("u");
                        failureCode = runKey.GetValue("SuccessOrFailureCode").ToString();
                        failureReason = runKey.GetValue("SuccessOrFailureReason").ToString();
                        success = runKey.GetValue("_State").ToString();
                        runKey.Close();
                    }
                    historyKey.Close();
                }
                HKLMMachine.Close();

                // All seven keys are added together, so any non-empty table from this method can
                // be indexed by these keys without ContainsKey.
                ret.Add("AdvertisementID", sAdvertisementID);
                ret.Add("PackageID", sPackageID);
                ret.Add("ProgramID", sProgramID);
                ret.Add("StartTime", startTime);
                ret.Add("FailureCode", failureCode);
                ret.Add("FailureReason", failureReason);
                ret.Add("Success", success);
            }
            return ret;
        }

        /// <summary>
        /// Reconnects to the machine policy namespace and returns one table of ten string fields
        /// per CCM_SoftwareDistribution record. ToString on a null value throws, so null and
        /// missing properties both become WERT_NA.
        /// </summary>
        public List<Hashtable> getSCCMSoftwareAdvertisementsList()
        {
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;
            List<Hashtable> modelData = new List<Hashtable>();

            // Like getSCCMScheduledItemsList, this leaves the shared scope on ccm\Policy\Machine
            // for later calls.
            this.rootClass = @"ccm\Policy\Machine";
            this.connect();
            if (isConnected)
            {
                try
                {
                    objWMIquery = new ObjectQuery("SELECT * FROM " + getObjectClassString(objectClass.CCMSoftwareDistribution));
                    objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    objWMIobject = null;
                }
                foreach (ManagementObject objSoftware in objWMIobject.Get())
                {
                    Hashtable dataSet = new Hashtable();
                    try
                    {
                        dataSet.Add("ADV_AdvertisementID", objSoftware["ADV_AdvertisementID"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("ADV_AdvertisementID", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("PKG_PackageID", objSoftware["PKG_PackageID"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("PKG_PackageID", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("PKG_Name", objSoftware["PKG_Name"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("PKG_Name", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("PKG_MIFPublisher", objSoftware["PKG_MIFPublisher"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("PKG_MIFPublisher", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("PKG_version", objSoftware["PKG_version"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("PKG_version", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("PKG_SourceVersion", objSoftware["PKG_SourceVersion"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("PKG_SourceVersion", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("PKG_Language", objSoftware["PKG_Language"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("PKG_Language", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("PRG_ProgramName", objSoftware["PRG_ProgramName"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("PRG_ProgramName", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("PRG_Comment", objSoftware["PRG_Comment"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("PRG_Comment", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("PRG_CommandLine", objSoftware["PRG_CommandLine"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("PRG_CommandLine", WERT_NA);
                    }
                    modelData.Add(dataSet);
                }
            }
            return modelData;
        }

        /// <summary>
        /// Does not set rootClass, so it queries whichever namespace the last connect used. That is
        /// root\cimv2 unless a client-agent method ran before.
        /// </summary>
        public List<Hashtable> getSCCMAddRemProgrammsList()
        {
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;
            List<Hashtable> modelData = new List<Hashtable>();

            if (!isConnected) connect();
            if (isConnected)
            {
                try
                {
                    objWMIquery = new ObjectQuery("SELECT DisplayName, InstallDate, ProdID, Publisher, Version FROM " + getObjectClassString(objectClass.AddRemovePrograms));
                    objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                }
                catch (Exception ex)
                {
                    logger.error(ex.ToString());
                    MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    objWMIobject = null;
                }
                foreach (ManagementObject objSoftware in objWMIobject.Get())
                {
                    Hashtable dataSet = new Hashtable();
                    try
                    {
                        dataSet.Add("DisplayName", objSoftware["DisplayName"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("DisplayName", WERT_NA);
                    }
                    try
                    {
                        // InstallDate is kept as the raw string from the class, with no date
                        // conversion.
                        dataSet.Add("InstallDate", objSoftware["InstallDate"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("InstallDate", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("ProdID", objSoftware["ProdID"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("ProdID", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Publisher", objSoftware["Publisher"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("Publisher", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Version", objSoftware["Version"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("Version", WERT_NA);
                    }
                    modelData.Add(dataSet);
                }
            }
            return modelData;
        }

        /// <summary>
        /// Reconnects to the updates store namespace and returns one table per update status
        /// record, with five string fields each.
        /// </summary>
        public List<Hashtable> getSCCMInstalledUpdates()
        {
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;
            List<Hashtable> modelData = new List<Hashtable>();

            // After this call the shared scope stays on ccm\SoftwareUpdates\UpdatesStore until
            // rootClass is reset and connect runs again.
            this.rootClass = @"ccm\SoftwareUpdates\UpdatesStore";
            this.connect();
            if (isConnected)
            {
                try
                {
                    objWMIquery = new ObjectQuery("SELECT Article, Bulletin, RevisionNumber, Status, Title FROM " + getObjectClassString(objectClass.CCMUpdateStatus));
                    objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                }
                catch (Exception ex)
                {
                    logger.error(ex.ToString());
                    MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    objWMIobject = null;
                }
                foreach (ManagementObject objSCCM in objWMIobject.Get())
                {
                    Hashtable dataSet = new Hashtable();
                    try
                    {
                        dataSet.Add("Article", objSCCM["Article"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("Article", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Bulletin", objSCCM["Bulletin"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("Bulletin", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("RevisionNumber", objSCCM["RevisionNumber"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("RevisionNumber", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Status", objSCCM["Status"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("Status", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Title", objSCCM["Title"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("Title", WERT_NA);
                    }
                    modelData.Add(dataSet);
                }
            }
            return modelData;
        }

        /// <summary>
        /// Returns every matching record of the chosen log, with no limit on the count. By default
        /// warnings and errors are included and information entries are not.
        /// </summary>
        public List<Hashtable> getEventLog(eventLogType logType, bool bShowWarning = true, bool bShowError = true, bool bShowInformation = false)
        {
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;
            List<Hashtable> modelData = new List<Hashtable>();

            if (!isConnected) connect();
            if (isConnected)
            {
                try
                {
                    String sFields = null;
                    String queryString;
                    sFields = "RecordNumber, EventType, EventCode, EventIdentifier, SourceName, Type, Message, CategoryString, TimeGenerated";

                    queryString = "SELECT " + sFields + " FROM " + getObjectClassString(objectClass.NTLogEvent);
                    // The Logfile value comes from getEventLogFileString. For example,
                    // eventLogType.System gives Logfile = "System".
                    queryString += " WHERE Logfile = \"" + getEventLogFileString(logType) + "\"";
                    // bWhereClause records whether an earlier type term was added, so OR appears
                    // only between terms. With the defaults the query ends in AND ( EventType = 2
                    // OR  EventType = 1). With all three flags false no type filter is added, and
                    // events of every type are returned.
                    Boolean bWhereClause = false;
                    String filterClause = "";
                    // In Win32_NTLogEvent, EventType 1 is error, 2 is warning and 3 is
                    // information.
                    if (bShowWarning)
                    {
                        filterClause += " EventType = 2";
                        bWhereClause = true;
                    }
                    if (bShowError)
                    {
                        if (bWhereClause) filterClause += " OR ";
                        filterClause += " EventType = 1";
                        bWhereClause = true;
                    }
                    if (bShowInformation)
                    {
                        if (bWhereClause) filterClause += " OR ";
                        filterClause += " EventType = 3";
                        bWhereClause = true;
                    }
                    if (bWhereClause) queryString += " AND (" + filterClause + ")";

                    objWMIquery = new ObjectQuery(queryString);
                    objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                }
                catch (Exception ex)
                {
                    logger.error(ex.ToString());
                    MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    objWMIobject = null;
                }

                foreach (ManagementObject objEvent in objWMIobject.Get())
                {
                    Hashtable dataSet = new Hashtable();
                    try
                    {
                        dataSet.Add("RecordNumber", objEvent["RecordNumber"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("RecordNumber", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("EventType", objEvent["EventType"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("EventType", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("EventCode", objEvent["EventCode"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("EventCode", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("EventIdentifier", objEvent["EventIdentifier"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("EventIdentifier", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("SourceName", objEvent["SourceName"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("SourceName", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Type", objEvent["Type"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("Type", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Message", objEvent["Message"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("Message", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("CategoryString", objEvent["CategoryString"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("CategoryString", WERT_NA);
                    }
                    try
                    {
                        // TimeGenerated stays in the raw WMI datetime form, not converted as in
                        // getComputerInstallDate.
                        dataSet.Add("TimeGenerated", objEvent["TimeGenerated"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("TimeGenerated", WERT_NA);
                    }
                    modelData.Add(dataSet);
                }
            }
            return modelData;
        }

        /// <summary>
        /// Returns one table per environment variable. Fields stored without ToString keep their
        /// original type and may be null, while fields passed through ToString become WERT_NA when
        /// null.
        /// </summary>
        public List<Hashtable> getEnvironmentSet()
        {
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;
            List<Hashtable> modelData = new List<Hashtable>();

            if (!isConnected) connect();
            if (isConnected)
            {
                try
                {
                    objWMIquery = new ObjectQuery("SELECT * FROM " + getObjectClassString(objectClass.Environment));
                    objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                }
                catch (Exception ex)
                {
                    logger.error(ex.ToString());
                    MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    objWMIobject = null;
                }
                foreach (ManagementObject objVariable in objWMIobject.Get())
                {
                    Hashtable dataSet = new Hashtable();
                    try
                    {
                        dataSet.Add("Caption", objVariable["Caption"]);
                    }
                    catch
                    {
                        dataSet.Add("Caption", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Description", objVariable["Description"]);
                    }
                    catch
                    {
                        dataSet.Add("Description", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("InstallDate", objVariable["InstallDate"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("InstallDate", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Name", objVariable["Name"]);
                    }
                    catch
                    {
                        dataSet.Add("Name", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Status", objVariable["Status"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("Status", WERT_NA);
                    }
                    try
                    {
                        // Stored as the boxed value from WMI, not as text.
                        dataSet.Add("SystemVariable", objVariable["SystemVariable"]);
                    }
                    catch
                    {
                        dataSet.Add("SystemVariable", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("UserName", objVariable["UserName"]);
                    }
                    catch
                    {
                        dataSet.Add("UserName", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("VariableValue", objVariable["VariableValue"]);
                    }
                    catch
                    {
                        dataSet.Add("VariableValue", WERT_NA);
                    }
                    modelData.Add(dataSet);
                }
            }
            return modelData;
        }

        /// <summary>
        /// Returns the properties of the service whose Name equals filter. The table is empty when
        /// none matches or no connection can be made. Name is the key of Win32_Service, so at most
        /// one instance is expected.
        /// </summary>
        public Hashtable getService(string filter)
        {
            Hashtable dataSet = new Hashtable();
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;

            if (!isConnected) connect();
            if (isConnected)
            {
                try
                {
                    // filter is escaped for the double-quoted literal. For example, a"b becomes
                    // a\"b.
                    String queryString = "SELECT * FROM " + getObjectClassString(objectClass.Service) + " WHERE Name = \"" + escapeWqlString(filter) + "\"";
                    objWMIquery = new ObjectQuery(queryString);
                    objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                }
                catch (Exception ex)
                {
                    logger.error(ex.ToString());
                    MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    objWMIobject = null;
                }
                foreach (ManagementObject objService in objWMIobject.Get())
                {
                    try
                    {
                        dataSet.Add("Caption", objService["Caption"]);
                    }
                    catch
                    {
                        dataSet.Add("Caption", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("DisplayName", objService["DisplayName"]);
                    }
                    catch
                    {
                        dataSet.Add("DisplayName", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Description", objService["Description"]);
                    }
                    catch
                    {
                        dataSet.Add("Description", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Name", objService["Name"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("Name", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("ProcessId", objService["ProcessId"]);
                    }
                    catch
                    {
                        dataSet.Add("ProcessId", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("PathName", objService["PathName"]);
                    }
                    catch
                    {
                        dataSet.Add("PathName", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("ServiceType", objService["ServiceType"]);
                    }
                    catch
                    {
                        dataSet.Add("ServiceType", WERT_NA);
                    }
                    try
                    {
                        // Status appears here but not in the tables from getServicesSet.
                        dataSet.Add("Status", objService["Status"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("Status", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("StartMode", objService["StartMode"]);
                    }
                    catch
                    {
                        dataSet.Add("StartMode", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Started", objService["Started"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("Started", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("ExitCode", objService["ExitCode"]);
                    }
                    catch
                    {
                        dataSet.Add("ExitCode", WERT_NA);
                    }
                }
            }
            return dataSet;
        }

        /// <summary>
        /// Returns one table per installed service with the same keys as getService except Status.
        /// </summary>
        public List<Hashtable> getServicesSet()
        {
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;
            List<Hashtable> modelData = new List<Hashtable>();

            if (!isConnected) connect();
            if (isConnected)
            {
                try
                {
                    objWMIquery = new ObjectQuery("SELECT * FROM " + getObjectClassString(objectClass.Service));
                    objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                }
                catch (Exception ex)
                {
                    logger.error(ex.ToString());
                    MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    objWMIobject = null;
                }
                foreach (ManagementObject objService in objWMIobject.Get())
                {
                    Hashtable dataSet = new Hashtable();
                    try
                    {
                        dataSet.Add("Caption", objService["Caption"]);
                    }
                    catch
                    {
                        dataSet.Add("Caption", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("DisplayName", objService["DisplayName"]);
                    }
                    catch
                    {
                        dataSet.Add("DisplayName", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Description", objService["Description"]);
                    }
                    catch
                    {
                        dataSet.Add("Description", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Name", objService["Name"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("Name", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("ProcessId", objService["ProcessId"]);
                    }
                    catch
                    {
                        dataSet.Add("ProcessId", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("PathName", objService["PathName"]);
                    }
                    catch
                    {
                        dataSet.Add("PathName", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("ServiceType", objService["ServiceType"]);
                    }
                    catch
                    {
                        dataSet.Add("ServiceType", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("StartMode", objService["StartMode"]);
                    }
                    catch
                    {
                        dataSet.Add("StartMode", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Started", objService["Started"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("Started", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("ExitCode", objService["ExitCode"]);
                    }
                    catch
                    {
                        dataSet.Add("ExitCode", WERT_NA);
                    }
                    modelData.Add(dataSet);
                }
            }
            return modelData;
        }

        /// <summary>
        /// Returns one table per Win32_USBDevice instance with ten fields. DeviceID, Status and
        /// ConfigManagerUserConfig are stored as text, the rest as returned.
        /// </summary>
        public List<Hashtable> getUSBDevices()
        {
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;
            List<Hashtable> modelData = new List<Hashtable>();

            if (!isConnected) connect();
            if (isConnected)
            {
                try
                {
                    objWMIquery = new ObjectQuery("SELECT * FROM " + getObjectClassString(objectClass.USBDevice));
                    objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                }
                catch (Exception ex)
                {
                    logger.error(ex.ToString());
                    MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    objWMIobject = null;
                }
                foreach (ManagementObject objDevice in objWMIobject.Get())
                {
                    Hashtable dataSet = new Hashtable();
                    try
                    {
                        dataSet.Add("Caption", objDevice["Caption"]);
                    }
                    catch
                    {
                        dataSet.Add("Caption", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Description", objDevice["Description"]);
                    }
                    catch
                    {
                        dataSet.Add("Description", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("DeviceID", objDevice["DeviceID"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("DeviceID", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Manufacturer", objDevice["Manufacturer"]);
                    }
                    catch
                    {
                        dataSet.Add("Manufacturer", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Name", objDevice["Name"]);
                    }
                    catch
                    {
                        dataSet.Add("Name", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("PNPDeviceID", objDevice["PNPDeviceID"]);
                    }
                    catch
                    {
                        dataSet.Add("PNPDeviceID", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Service", objDevice["Service"]);
                    }
                    catch
                    {
                        dataSet.Add("Service", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("Status", objDevice["Status"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("Status", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("ConfigManagerUserConfig", objDevice["ConfigManagerUserConfig"].ToString());
                    }
                    catch
                    {
                        dataSet.Add("ConfigManagerUserConfig", WERT_NA);
                    }
                    try
                    {
                        dataSet.Add("ConfigManagerErrorCode", objDevice["ConfigManagerErrorCode"]);
                    }
                    catch
                    {
                        dataSet.Add("ConfigManagerErrorCode", WERT_NA);
                    }
                    modelData.Add(dataSet);
                }
            }
            return modelData;
        }

        /// <summary>
        /// Returns one table per IP-enabled adapter holding only its addresses. Numbering restarts
        /// at 1 for each adapter, unlike getComputerSystemSet.
        /// </summary>
        public List<Hashtable> getNICs()
        {
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;
            List<Hashtable> modelData = new List<Hashtable>();

            if (!isConnected) connect();
            if (isConnected)
            {
                try
                {
                    objWMIquery = new ObjectQuery("SELECT * FROM " + getObjectClassString(objectClass.NetworkAdapterConfiguration) + " WHERE IPEnabled = True");
                    objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                }
                catch (Exception ex)
                {
                    logger.error(ex.ToString());
                    MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    objWMIobject = null;
                }
                foreach (ManagementObject objAdapter in objWMIobject.Get())
                {
                    Hashtable dataSet = new Hashtable();
                    try
                    {
                        int i = 1;
                        // A null address list gives one entry under the key spelled "IP Addresse
                        // 1" with a null value. Real addresses use "IP Adresse".
                        if (objAdapter["IPAddress"] == null)
                        {
                            dataSet.Add("IP Addresse " + i, objAdapter["IPAddress"]);
                            i++;
                        }
                        else
                        {
                            String[] IPAddress = null;
                            IPAddress = (String[])objAdapter["IPAddress"];
                            foreach (String s in IPAddress)
                            {
                                dataSet.Add("IP Adresse " + i, s);
                                i++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.GetType();
                    }
                    // Added even if reading the addresses failed partway, so a table may be empty
                    // or partial.
                    modelData.Add(dataSet);
                }
            }
            return modelData;
        }

        /// <summary>
        /// Invokes StartService on the first service whose Name matches and maps the numeric
        /// ReturnValue onto returnValue. No match gives ServiceNotFound, and no connection gives
        /// WmiConnectionError.
        /// </summary>
        public returnValue startService(String s_service)
        {
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;

            if (!isConnected) connect();
            if (isConnected)
            {
                try
                {
                    objWMIquery = new ObjectQuery("SELECT * FROM " + getObjectClassString(objectClass.Service)
                        + " WHERE Name = \"" + escapeWqlString(s_service) + "\"");
                    objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                }
                catch (Exception ex)
                {
                    logger.error(ex.ToString());
                    MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    objWMIobject = null;
                }
                try
                {
                    foreach (ManagementObject objService in objWMIobject.Get())
                    {
                        ManagementBaseObject outParameters;
                        outParameters = objService.InvokeMethod("StartService", null, null);
                        // Enum.Parse accepts the number as text and yields the member with that
                        // value. For example, "0" gives Success and "10" gives
                        // ServiceAlreadyRunning.
                        return (returnValue)Enum.Parse(typeof(returnValue), outParameters["ReturnValue"].ToString());
                    }
                    // Reached only when the query matched no instance, since the loop returns on
                    // the first one.
                    return returnValue.ServiceNotFound;
                }
                catch (Exception ex)
                {
                    // The exception is classified by its lowercased, trimmed message or by the
                    // fixed hash-code comparison. Anything else is reported as UnknownFailure.
                    if ((ex.Message.ToLower().Trim() == "not found") | (ex.GetHashCode() == 41149443))
                    {
                        return returnValue.ServiceNotFound;
                    }
                    else
                    {
                        return returnValue.UnknownFailure;
                    }
                }
            }
            else
            {
                return returnValue.WmiConnectionError;
            }
        }

        /// <summary>
        /// Returns the state of the first matching service. NotFound covers no match, an
        /// unrecognised State text and also a failed connection, because ret is returned unchanged
        /// when isConnected stays false.
        /// </summary>
        public serviceState getServiceState(String s_service)
        {
            serviceState ret = serviceState.NotFound;

            String sState = "";
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;

            if (!isConnected) connect();
            if (isConnected)
            {
                try
                {
                    objWMIquery = new ObjectQuery("SELECT * FROM " + getObjectClassString(objectClass.Service)
                        + " WHERE Name = \"" + escapeWqlString(s_service) + "\"");
                    objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                }
                catch (Exception ex)
                {
                    logger.error(ex.ToString());
                    MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    objWMIobject = null;
                }
                try
                {
                    foreach (ManagementObject objService in objWMIobject.Get())
                    {
                        sState = objService["State"].ToString().Trim();
                        // State text is matched exactly after trimming. For example, "Start
                        // Pending" gives StartPending; any other text falls through to the next
                        // instance and finally to NotFound.
                        switch (sState)
                        {
                            case "Running":
                                return serviceState.Running;
                            case "Stopped":
                                return serviceState.Stopped;
                            case "Paused":
                                return serviceState.Paused;
                            case "Start Pending":
                                return serviceState.StartPending;
                            case "Stop Pending":
                                return serviceState.StopPending;
                            case "Continue Pending":
                                return serviceState.ContinuePending;
                            case "Pause Pending":
                                return serviceState.PausePending;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This compares with "nicht gefunden", whereas startService and stopService
                    // compare with "not found". Any other failure is reported as ConnectionError.
                    if ((ex.Message.ToLower().Trim() == "nicht gefunden") | (ex.GetHashCode() == 41149443))
                    {
                        return serviceState.NotFound;
                    }
                    else
                    {
                        return serviceState.ConnectionError;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Same flow as startService but invokes StopService. For example, a ReturnValue of 3 maps
        /// to DependentServicesRunning and 5 to ServiceCannotAcceptControl.
        /// </summary>
        public returnValue stopService(String s_service)
        {
            ObjectQuery objWMIquery = null;
            ManagementObjectSearcher objWMIobject = null;

            if (!isConnected) connect();
            if (isConnected)
            {
                try
                {
                    objWMIquery = new ObjectQuery("SELECT * FROM " + getObjectClassString(objectClass.Service)
                        + " WHERE Name = \"" + escapeWqlString(s_service) + "\"");
                    objWMIobject = new ManagementObjectSearcher(m_wmiScope, objWMIquery);
                }
                catch (Exception ex)
                {
                    logger.error(ex.ToString());
                    MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    objWMIobject = null;
                }
                try
                {
                    foreach (ManagementObject objService in objWMIobject.Get())
                    {
                        ManagementBaseObject outParameters;
                        outParameters = objService.InvokeMethod("StopService", null, null);
                        return (returnValue)Enum.Parse(typeof(returnValue), outParameters["ReturnValue"].ToString());
                    }
                    return returnValue.ServiceNotFound;
                }
                catch (Exception ex)
                {
                    if ((ex.Message.ToLower().Trim() == "not found") | (ex.GetHashCode() == 41149443))
                    {
                        return returnValue.ServiceNotFound;
                    }
                    else
                    {
                        return returnValue.UnknownFailure;
                    }
                }
            }
            else
            {
                return returnValue.WmiConnectionError;
            }
        }
        #endregion public

        #region private

        /// <summary>
        /// Escapes a value for a double-quoted WQL literal. Backslashes are doubled before quotes
        /// are escaped, so the backslashes added for quotes are not doubled again: a"b\c becomes
        /// a\"b\\c. null stays null, which the callers' concatenation renders as an empty literal.
        /// </summary>
        private string escapeWqlString(string value)
        {
            if (value == null) return null;
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Maps PCSystemType codes 1 to 8 to labels. Code 0 and any code above 8 both give
        /// "Unspezifiziert".
        /// </summary>
        private string getPCSystemTypeText(uint type)
        {
            switch (type)
            {
                case 0:  // 0 Unspecified 
                    return "Unspezifiziert";
                case 1: // 1 Desktop 
                    return "Desktop";
                case 2: // 2 Mobile 
                    return "Mobile";
                case 3: // 3 Workstation 
                    return "Workstation";
                case 4: // 4 Enterprise Server 
                    return "Enterprise Server";
                case 5: // 5 SOHO Server 
                    return "Small Office and Home Office (SOHO) Server";
                case 6: // 6 Appliance PC 
                    return "Appliance PC";
                case 7: // 7 Performance Server 
                    return "Performance Server";
                case 8: // 8 Maximum 
                    return "Maximum";
                default:
                    return "Unspezifiziert";
            }
        }

        /// <summary>
        /// Turns DriveType codes 1 to 6 into English text. Code 0 and any other value give "Drive
        /// type Problem.".
        /// </summary>
        private string getDriveType(Int32 type)
        {
            String result = "";
            switch (type)
            {
                case 1: // (DRIVE_NO_ROOT_DIR)
                    result = "Drive could not be determined.";
                    break;

                case 2: // (DRIVE_REMOVABLE) - removable drive such as a floppy 
                    result = "Removable Drive";
                    break;

                case 3: // (DRIVE FIXED) - hard disk 
                    result = "Local hard disk.";
                    break;

                case 4: // (DRIVE_REMOTE) - net drive (mapped) 
                    result = "Network disk.";
                    break;

                case 5: // (DRIVE_CDROM) - CD Drive 
                    result = "Compact disk (CD)";
                    break;

                case 6: // (DRIVE_RAMDISK) - RAM Drive 
                    result = "RAM disk.";
                    break;

                default: // (DRIVE_ERROR) - Cannot Determine 
                    result = "Drive type Problem.";
                    break;
            }
            return result;
        }

        /// <summary>
        /// Returns the WMI class name placed after FROM. A value without a case, such as 0, gives
        /// "", which leaves the FROM clause without a class name.
        /// </summary>
        private string getObjectClassString(objectClass oClass)
        {
            switch (oClass)
            {
                case objectClass.ComputerSystem:
                    return "Win32_ComputerSystem";

                case objectClass.NetworkAdapterConfiguration:
                    return "Win32_NetworkAdapterConfiguration";

                case objectClass.OperatingSystem:
                    return "Win32_OperatingSystem";

                case objectClass.Environment:
                    return "Win32_Environment";

                case objectClass.LogicalDisk:
                    return "Win32_LogicalDisk";

                case objectClass.DiskDrive:
                    return "Win32_DiskDrive";

                case objectClass.Service:
                    return "Win32_Service";

                case objectClass.Registry:
                    return "StdRegProv";

                case objectClass.USBDevice:
                    return "Win32_USBDevice";

                case objectClass.ScheduledJob:
                    return "Win32_ScheduledJob";

                case objectClass.AddRemovePrograms:
                    return "Win32Reg_AddRemovePrograms";

                case objectClass.CCMUpdateStatus:
                    return "CCM_UpdateStatus";

                case objectClass.CCMSoftwareDistribution:
                    return "CCM_SoftwareDistribution";

                case objectClass.CCMSchedulerScheduledMessage:
                    return "CCM_Scheduler_ScheduledMessage";

                case objectClass.NTLogEvent:
                    return "Win32_NTLogEvent";

                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns the Logfile name used by getEventLog. A value without a case gives an empty
        /// Logfile literal in the query.
        /// </summary>
        private string getEventLogFileString(eventLogType logType)
        {
            switch (logType)
            {
                case eventLogType.Application:
                    return "Application";

                case eventLogType.Security:
                    return "Security";

                case eventLogType.System:
                    return "System";

                default:
                    return "";
            }
        }

        #endregion private
    }
}
