/*
 * Runs as a Windows service, or as a console program, that links a device reached through
 * SerialComs to TCP clients on the local network. OnStart reads the ini file, then the XML
 * settings, then starts a MainApp thread that accepts and checks client connections, and a 100 ms
 * timer. Each timer tick drives the serial app, and once per broadcast period the tick also sends
 * UDP announcements and rebuilds the per-subnet TCP listeners. Connected clients live in a static
 * list guarded by clientListLock, and Broadcast writes each outgoing message to every running
 * client in it. Device messages arrive through the static Handle methods, which update the
 * in-memory configuration, forward the message to clients and store location and password in the
 * XML settings. Stopping broadcasts DISCONNECT, shuts the serial side, stops the timer, kills the
 * clients and waits for each thread for a limited time.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.IO;
using System.Net;
using System.Threading;
using System.Timers;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Reflection;

using BRATEVEL.Common;
using BRATEVEL.BTD.Common;
using BRATEVEL.BTD.Protocol;
using BRATEVEL.Assembly;
using BRATEVEL.XMLServerSettings;
using BRATEVEL.BTD200.Common;
using BRATEVEL.IPTools;

namespace LW_Server
{
    //**********************************************************************************

    public class BTD200 : ServiceBase
    {
        /// <summary>
        /// Thread running MainApp. It is started by OnStart, and StopThreadsAndTimers aborts it if
        /// it is still running after the 50 second wait.
        /// </summary>
        private Thread _mainAppThread;
        /// <summary>
        /// Fires every 100 ms. Each tick raises Timer_Tick, which counts ticks toward the next
        /// broadcast and runs the serial app.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// Counts 100 ms ticks since the last UDPProcess call. Timer_Tick resets it to zero when it
        /// reaches _broadcastPeriodSecs * 10.
        /// </summary>
        private int _timerCount;

        /// <summary>
        /// Designer container. It stays null here, so Dispose only disposes it if something assigns
        /// it.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Service-wide log. The constructor opens it when the ini setting allows. Every write uses
        /// ?. because the file may not have opened, or may already be closed by OnShutdown or the T
        /// console command.
        /// </summary>
        public static DebugLogFile ServiceDebugLogFile = null;

        // Application debug variables
        private static bool _writeAppDebugLogFile = false;
        /// <summary>
        /// The fields from here to the serial flags hold debug and console output switches. The
        /// constructor overwrites them from the ini Logging section, and MainApp hands them to
        /// SerialComs.Init and the ClientAppLogOutput writers.
        /// </summary>
        private static bool _WriteSerialDebugLogFile = false;
        private static bool _clientAppConsoleCommentry = false;
        private static bool _clientAppConsoleTxRx = false;
        private static bool _clientAppConsoleListenerErrors = false;
        private static bool _serialLogFrameData = false;
        private static bool _serialConsoleAppCommentry = true;
        private static bool _serialConsolePacketCommentry = false;
        private static bool _serialConsoleFrameCommentry = false;
        private static bool _serialConsoleFrameErrors = true;
        private static bool _serialConsoleFrameData = false;
        private static bool _serialConsoleProtocolCommentry = true;
        private static bool _serialConsoleRxMessageCommentry = false;
        private static bool _serialConsoleRxMessageErrors = true;
        /// <summary>
        /// Minimum interval in seconds, read from the ini Logging section. It is public so other
        /// classes can read it; nothing in this class uses it beyond the ini read.
        /// </summary>
        public static int AppLogDBErrorMinIntervalSecs = 60;

        /// <summary>
        /// Read by the constructor before any other setting. When it is false, ServiceDebugLogFile
        /// stays null for the whole run.
        /// </summary>
        private bool _writeServiceDebugLogFile = true;
        /// <summary>
        /// When true, the constructor opens the service log with the first day of the current month
        /// in place of the current time.
        /// </summary>
        private bool _serviceDebugLogFileMonthly = true;

        /// <summary>
        /// Network configuration holding the subnet mode flags, the default ports and the user
        /// subnet list. These constructor values apply only until XMLReadServerSettings replaces
        /// them from the file and then adjusts UserSelectedSubnets to suit the chosen mode.
        /// </summary>
        private static NetworkSettings networkSettings = new NetworkSettings(true, false, false, 25267, 25267, new List<Subnet>());
        /// <summary>
        /// From the ini Network section. When true, MainApp listens only on the first IPv4 address
        /// from DNS, and UDPProcess sends one global broadcast in place of per-subnet ones.
        /// </summary>
        private static bool _broadcastMethodLegacy = false;
        /// <summary>
        /// From the ini Network section. It decides whether IPv6 adapter addresses are listened on,
        /// and whether GetLocalIPAddressDNS may return IPv6.
        /// </summary>
        private static bool _allowIPv6Addresses = false;

        /// <summary>
        /// These come from the ini BTDComPort and Timers sections through IniReadSettings.
        /// SetComPortName writes _comPortName back to the ini file.
        /// </summary>
        private static bool _specifyComPort = false;
        public static string _comPortName = "";
        /// <summary>
        /// Seconds between UDPProcess calls. It is multiplied by 10 because the timer ticks every
        /// 100 ms.
        /// </summary>
        public static int _broadcastPeriodSecs = 10;
        /// <summary>
        /// The single listening address in legacy mode. It is set by MainApp and stays null
        /// otherwise, so SendGlobalBroadcast sends nothing until MainApp has set it.
        /// </summary>
        private static IPAddress _legacyIpAd = null;

        /// <summary>
        /// Set by CheckDataPathsMove when the old settings file was read. XMLReadServerSettings
        /// only uses it to choose which message to log when the new file is missing.
        /// </summary>
        private static bool _xMLSettingsMigrated = false;

        // Server items
        private static List<ClientListener> _currentListeners = new List<ClientListener>();

        /// <summary>
        /// Every accepted client. Each add, remove and scan of this list takes clientListLock.
        /// Broadcast copies the list under the lock and writes outside it.
        /// </summary>
        public static List<HandleClient> clients = new List<HandleClient>();
        /// <summary>
        /// Guards clients. It is taken by CheckServerSocket, the count methods, ClearAdmins,
        /// StopClientsRunning, Broadcast and RemoveFromClientList.
        /// </summary>
        private static readonly object clientListLock = new object();

        /// <summary>
        /// Test counters raised from the console commands X, F, A and R.
        /// </summary>
        public static Corruption RxCorruption = new Corruption();
        public static Corruption TxCorruption = new Corruption();

        /// <summary>
        /// Loop flag for MainApp. OnStart's thread sets it true, and ServiceErrorStop or
        /// StopThreadsAndTimers clears it to end the accept loop.
        /// </summary>
        private static bool _mainAppRun = false;
        /// <summary>
        /// True while MainApp is inside its body. StopThreadsAndTimers polls it to know when the
        /// thread has left.
        /// </summary>
        private static bool _mainAppRunning = false;

        /// <summary>
        /// Limits on distinct unique IDs. MaxClientsOK uses the client and messenger limits, and
        /// SetMaxClients replaces all three at run time.
        /// </summary>
        public static int maxClients = 5;
        public static int maxMessengers = 5;         // allowance for messenger sessions
        public static int maxAdmins = 1;
        
        /// <summary>
        /// Pairs a started TcpListener with the address and port it was bound to.
        /// GetListenerFromList can then match listeners by address and port, without asking the
        /// socket.
        /// </summary>
        private class ClientListener
        {
            public TcpListener TcpListener { get; set; }
            public IPAddress IPAddress { get; set; }
            public int Port { get; set; }

            public ClientListener(TcpListener tcpListener, IPAddress iPAddress, int port)
            {
                TcpListener = tcpListener;
                IPAddress = iPAddress;
                Port = port;
            }
        }
        // BTD info
        struct BTDInfoStruct
        {
            /// <summary>
            /// In-memory copy of the device configuration. InitBTDConfig fills the defaults, the
            /// XML settings override location and admin hash, HandleBTDConfig replaces the device
            /// fields, and CreateConfigMsg turns the whole struct into the BTD-CONFIG message sent
            /// to clients.
            /// </summary>
            public bool connected;
            public byte configFlags;
            public int ohRange;
            public int vRange;
            public int dRange;
            public double latitude;
            public double longitude;
            public int pSnrSens;
            public int sSnrSens;
            public int PSRatioSens;
            public int chargedRainSens;
            public int elecFieldSens;
            public int dfSens;
            public int vicinFlashPerWarning;
            public int distFlashPerWarning;
            public int warningDelayPeriod;
            public int selfTestRelayOnTime;
            public int selfTestRelayOffTime;
            public int relayMode;
            public int mode1WarningActiveOn;
            public int mode1WarningActiveOff;
            public int mode1WarningPersPeriod;
            public int mode1AlertActiveOn;
            public int mode1AlertActiveOff;
            public int mode1AlertPersPeriod;
            public int mode2WarningPersPeriod;
            public int mode2AlertPersPeriod;
            public int cancellationOpLimit;
            public DateTime relayInactiveStartTime;
            public DateTime relayInactiveStopTime;
            public int sensorID;
            public string adminPasswordHash;
            public int operatingMode;
            public float siteCorrection;
        }

        /// <summary>
        /// The running service instance, set in the constructor. Static ServiceErrorStop needs it
        /// to reach StopTimer and Stop.
        /// </summary>
        private static BTD200 _serviceObject;
        /// <summary>
        /// Created and started in MainApp. HandleBTDData and Read_From_DB use it, so they expect
        /// MainApp to have reached that point.
        /// </summary>
        public static DataBase dataBase;

        public static IPAddress commandIP;
        /// <summary>
        /// Static, so the static Handle methods can change it and every new client receives the
        /// same values.
        /// </summary>
        private static BTDInfoStruct btdConfiguration;

        // Applictaion running to support serial port --------------------------------------
        public static ClientAppLogOutput ClientAppCommentryLogOutput = null;
        /// <summary>
        /// Created in MainApp, each writing to the app log file when it opened and to the console
        /// per its flag. Callers use ?. because the writers are null before MainApp runs, and the
        /// commentary writer is set back to null after MainApp ends.
        /// </summary>
        public static ClientAppLogOutput ClientAppTxRxLogOutput = null;
        public static ClientAppLogOutput ClientAppListenerErrorLogOutput = null;

        /// <summary>
        /// Lets Timer_Tick skip calling SerialComs.SerialApp while the call started by an earlier
        /// tick has not yet returned.
        /// </summary>
        private static bool serialPortAppRunning = false;
        private static bool broadcasting = false;

        /// <summary>
        /// User names and password hashes from the XML file. XMLReReadUsers replaces the whole list
        /// before each password check, and HandleLocation and HandlePassword write it back
        /// unchanged.
        /// </summary>
        private static List<User> users = new List<User>();

        //*** Service Control Manager execute functions ********************************

        // Server status codes for service control manager
        public enum ServiceState : int
        {
            /// <summary>
            /// Values match the Win32 service state codes that SetServiceStatus expects in
            /// dwCurrentState.
            /// </summary>
            SERVICE_STOPPED = 0x00000001,      // Stopped.
            SERVICE_START_PENDING = 0x00000002,      // Starting.
            SERVICE_STOP_PENDING = 0x00000003,      // Stopping.
            SERVICE_RUNNING = 0x00000004,      // Running.
            SERVICE_CONTINUE_PENDING = 0x00000005,      // Continuing.
            SERVICE_PAUSE_PENDING = 0x00000006,      // Pausing.
            SERVICE_PAUSED = 0x00000007,      // Paused.
        };

        // Server control functions within the service control manager
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        /// <summary>
        /// Sequential layout so the fields are passed to SetServiceStatus in the order of the
        /// native status structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        };

        //*** Service Control Manager call functions ***********************************

        // Status passed to SCM when server starts.
        protected override void OnStart(string[] args)
        {
            // Startup order matters. Defaults come from InitBTDConfig, then the old-file migration
            // overwrites location and admin hash, then the XML read overrides both, and only then
            // do threads start. A failure at any step logs, asks the SCM to stop and prints a
            // console hint, and the method returns without starting MainApp or the timer.
            try
            {
                // Update the service state to Start Pending.
                ServiceStatus serviceStatus = new ServiceStatus();
                serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
                serviceStatus.dwCheckPoint = 0;
                // Tells the SCM to allow up to 10 seconds before it treats the start as hung.
                serviceStatus.dwWaitHint = 10000;
                BTD200.ServiceDebugLogFile?.WriteLine("Service Start Pending");
                SetServiceStatus(this.ServiceHandle, ref serviceStatus);

                if (!IniReadSettings()) // reads Lightning Works Server.ini please see setings below after
                {
                    ServiceDebugLogFile?.WriteLine("Terminating Service. Bad Ini file.");
                    Stop();
                    TellUserToShutdown();
                    return;
                }


                // Ensure the folder exists for for Xml Settings
                string appDataFolderPath = ServerExtraFilesFolderPath();
                // The XML settings, migration and logs all live in this folder, so it must exist
                // before CheckDataPathsMove or the XML read touches it.
                if (!Directory.Exists(appDataFolderPath))
                {
                    Directory.CreateDirectory(appDataFolderPath);
                }

                // Initialize shared variables
                InitBTDConfig();

                // Migrate the earlier version's settings (btdConfig.xml) over the defaults
                CheckDataPathsMove();

                // Read the Xml settings and setup ClientSetparams for the comport, broadcast and passwords, users
                if ((XMLReadServerSettings() == false))
                {
                    ServiceDebugLogFile?.WriteLine("Terminating Service. Bad Xml file.");
                    Stop();
                    TellUserToShutdown();
                    return;
                }

                // set the module info for the server
                SetServerModuleInfo();

                // Start the communications thread. Listening and serial comm threads
                _mainAppThread = new Thread(new ThreadStart(MainApp));
                _mainAppThread.Start();

                // Starts the counter one second short of a full period, so the first UDPProcess
                // runs about one second after start instead of a full period later. With the
                // default of 10 seconds it starts at 90, and Timer_Tick fires UDPProcess when it
                // reaches 100.
                _timerCount = (_broadcastPeriodSecs - 1) * 10;

                // Start the 100 millisecond timer
                _timer = new System.Timers.Timer(100);
                _timer.AutoReset = true;
                _timer.Elapsed += new ElapsedEventHandler(Timer_Tick);
                _timer.Start();

                BTD200.ServiceDebugLogFile?.WriteLine("Service Running");

                // Service runs.
                serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
                serviceStatus.dwWaitHint = 0;
                SetServiceStatus(ServiceHandle, ref serviceStatus);
            }
            catch (Exception ex)
            {
                ServiceDebugLogFile?.WriteLine("Terminating Service. Unexpected Error in OnStart: " + ex.ToString());
                Stop();
                TellUserToShutdown();
                return;
            }
        }

        /// <summary>
        /// Reads settings, network settings and users from the XML file into the shared fields,
        /// then makes UserSelectedSubnets fit the chosen network mode. It returns false, stopping
        /// startup, when the file read throws or when user-selected mode has no subnets. A missing
        /// file is not an error, because the values seeded from btdConfiguration and the field
        /// defaults stay in place.
        /// </summary>
        private bool XMLReadServerSettings()
        {
            // Client parameters
            ClientSetParams clientSetParams = new ClientSetParams(
                btdConfiguration.latitude,
                btdConfiguration.longitude,
                btdConfiguration.adminPasswordHash);

            // Read xml file and produce arrays of com port and broadcasted items.
            BRATEVEL.XMLServerSettings.XMLServerSettings xmlServerSettings = new BRATEVEL.XMLServerSettings.XMLServerSettings(ServerExtraFilesFolderPath());
            try
            {
                bool fileNotFound;
                // networkSettings and users are the shared static fields, passed by ref so the
                // read replaces them directly.
                xmlServerSettings.Read(ref clientSetParams, ref networkSettings, ref users, out fileNotFound);
                if (fileNotFound)
                {
                    if (_xMLSettingsMigrated)
                    {
                        BTD200.ServiceDebugLogFile?.WriteLine("Configuration file migrated to new name and format: btdConfig.xml -> " + BRATEVEL.XMLServerSettings.XMLServerSettings.XMLFilePath(ServerExtraFilesFolderPath()));
                    }
                    else
                    {
                        BTD200.ServiceDebugLogFile?.WriteLine("Configuration file Lightning Works Server Settings.XML missing. New file set to defaults");
                    }
                    // config file does not exit. Just assigning defaults is fine.
                }

            }
            catch (Exception ex)
            {
                ServiceDebugLogFile?.WriteLine(ex.Message.Replace(Environment.NewLine, ". "));
                if (ex.InnerException != null)
                {
                    ServiceDebugLogFile?.WriteLine(ex.InnerException.Message.Replace(Environment.NewLine, ". "));
                }
                ServiceDebugLogFile?.WriteLine("Failed to read configuration file ServerSettings.XML");
                return false;
            }

            // Copies the values back, because ClientSetParams is only a carrier. btdConfiguration
            // is what CreateConfigMsg and AdminPasswordOK read.
            btdConfiguration.latitude = clientSetParams.latitude;
            btdConfiguration.longitude = clientSetParams.longitude;
            btdConfiguration.adminPasswordHash = clientSetParams.AdminPasswordHash;
            // check network sttings for consistency (user selected subnets only when different from defaults)
            if (networkSettings.AutoChooseSubnet)
            {
                //- AutoChooseSubnet then UserSelectedSubnets should be a list of one which defaults ip and port
                networkSettings.UserSelectedSubnets = new List<Subnet>();
                // In auto mode the list becomes one subnet at the address GetLocalIPAddressDNS
                // picks, using the default ports. SendBroadcastToSubnets then listens only on the
                // adapter address equal to that one. GetLocalIPAddressDNS throws if no allowed
                // address exists, and that lands in OnStart's catch.
                Subnet newSubnet = new Subnet();
                newSubnet.IPAddress = GetLocalIPAddressDNS();
                newSubnet.BroadcastPort = networkSettings.BroadcastPort;
                newSubnet.ConnectionPort = networkSettings.ConnectionPort;
                newSubnet.NoBroadcast = networkSettings.NoBroadcasts;
                networkSettings.UserSelectedSubnets.Add(newSubnet);
            }
            else if (networkSettings.UseAllSubnets)
            {
                //- UseAllSubnets then UserSelectedSubnets is not used
                networkSettings.UserSelectedSubnets = null;
            }
            else
            {
                //- User selected subnets then UserSelectedSubnets must not be empty
                //- User subnets specified in list with default ip and ports
                if (networkSettings.UserSelectedSubnets.Count == 0)
                {
                    // User-selected mode with an empty list would listen on nothing, so startup is
                    // refused.
                    BTD200.ServiceDebugLogFile?.WriteLine("Network Parameters: User selected subnets set but no valid subnets specified");
                    return false;
                }
                // update list with defaults for non specified ports
                foreach (Subnet subnet in networkSettings.UserSelectedSubnets)
                {
                    // Each subnet keeps its own port and broadcast flag only where its override
                    // flag is set, and otherwise takes the global default. For example, a subnet
                    // with only OverrideDefaultConnectionPort set keeps its connection port but
                    // gets the default broadcast port and NoBroadcasts.
                    if (subnet.OverrideDefaultBroadcastPort == false)
                    {
                        subnet.BroadcastPort = networkSettings.BroadcastPort;
                    }
                    if (subnet.OverrideDefaultConnectionPort == false)
                    {
                        subnet.ConnectionPort = networkSettings.ConnectionPort;
                    }
                    if (subnet.OverrideDefaultNoBroadcast == false)
                    {
                        subnet.NoBroadcast = networkSettings.NoBroadcasts;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the XML file again only to refresh users. Location, hash and network values land
        /// in local copies and are dropped, so the running settings do not change. On failure it
        /// returns false and users keeps its previous list.
        /// </summary>
        private static bool XMLReReadUsers()
        {
            // Client parameters
            ClientSetParams clientSetParams = new ClientSetParams(
                btdConfiguration.latitude,
                btdConfiguration.longitude,
                btdConfiguration.adminPasswordHash);

            // defaults (unused)
            NetworkSettings networkSettings = new NetworkSettings(true, false, false, 25267, 25267, new List<Subnet>());
            List<User> tempUsers = new List<User>();

            // Read xml file and produce arrays of com port and broadcasted items.
            BRATEVEL.XMLServerSettings.XMLServerSettings xmlServerSettings = new BRATEVEL.XMLServerSettings.XMLServerSettings(ServerExtraFilesFolderPath());
            try
            {
                bool fileNotFound;
                xmlServerSettings.Read(ref clientSetParams, ref networkSettings, ref tempUsers, out fileNotFound);
                if (fileNotFound)
                {
                    ServiceDebugLogFile?.WriteLine("Configuration file Lightning Works Server Settings.XML missing. New file set to defaults");
                }
            }
            catch (Exception ex)
            {
                ServiceDebugLogFile?.WriteLine(ex.Message.Replace(Environment.NewLine, ". "));
                if (ex.InnerException != null)
                {
                    ServiceDebugLogFile?.WriteLine(ex.InnerException.Message.Replace(Environment.NewLine, ". "));
                }
                ServiceDebugLogFile?.WriteLine("Failed to read configuration file ServerSettings.XML");
                return false;
            }

            // The list is swapped only after a good read, so PasswordOK never sees a half-filled
            // list.
            users = tempUsers;

            return true;
        }

        // Status passed to SCM when server stops.
        protected override void OnStop()
        {
            // Reports stop-pending, stops everything, then reports stopped in finally, so the SCM
            // is told the service stopped even when StopThreadsAndTimers throws.
            try
            {
                ServiceStatus serviceStatus = new ServiceStatus();
                serviceStatus.dwCurrentState = ServiceState.SERVICE_STOP_PENDING;
                serviceStatus.dwCheckPoint = 0;
                // 60 seconds covers the 50 second MainApp wait in StopThreadsAndTimers plus the
                // shorter waits before it.
                serviceStatus.dwWaitHint = 60000; // give it 60 seconds to stop
                ServiceDebugLogFile?.WriteLine("Service Stop Pending");
                SetServiceStatus(this.ServiceHandle, ref serviceStatus);

                StopThreadsAndTimers();

                ServiceDebugLogFile?.WriteLine("Service Stopped");
                return;
            }
            catch (Exception ex)
            {
                ServiceDebugLogFile?.WriteLine("Unexpected Error in OnStop: " + ex.ToString());
                return;
            }
            finally
            {
                // Service stopped.
                ServiceStatus serviceStatus = new ServiceStatus();
                serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
                serviceStatus.dwCheckPoint = 0;
                serviceStatus.dwWaitHint = 0;
                SetServiceStatus(this.ServiceHandle, ref serviceStatus);
            }
        }

        /// <summary>
        /// Stops in order: clients and serial through ServiceStop, then waits for the clients to
        /// leave, the serial thread and MainApp. All three waits measure from one start time, so
        /// the clients and serial thread share a single one second budget and the whole sequence is
        /// capped near 50 seconds. ServiceStop runs only while _mainAppRun is still set, which
        /// avoids touching the timer a second time after ServiceErrorStop.
        /// </summary>
        void StopThreadsAndTimers()
        {
            // Stop the clients
            if (_mainAppRun)
            {
                ServiceStop();
                _mainAppRun = false;
            }
            // Wait till they are stopped
            DateTime time = DateTime.UtcNow;
            // Clients leave the list through RemoveFromClientList when their own threads end after
            // KillRun, so an empty list shows they have finished.
            while (clients.Count > 0)
            {
                if ((DateTime.UtcNow - time).TotalMilliseconds >= 1000)
                {
                    break;
                }
                Thread.Sleep(100);
            }
            if (clients.Count == 0)
            {
                ServiceDebugLogFile?.WriteLine("All Clients stopped normally.");
            }
            else
            {
                ServiceDebugLogFile?.WriteLine("Not All Clients stopped.");
            }

            // Wait for the serial port thread to stop
            while (SerialComs.SerialThreadIsRunning())
            {
                if ((DateTime.UtcNow - time).TotalMilliseconds >= 1000)
                {
                    break;
                }
                Thread.Sleep(100);
            }

            if (!SerialComs.SerialThreadIsRunning())
            {
                ServiceDebugLogFile?.WriteLine("Serial App thread stopped normally.");
            }
            else
            {
                ServiceDebugLogFile?.WriteLine("Serial App thread failed to stop.");
            }

            // Wait till the main app has finished, give up after 50 seconds
            while (_mainAppRunning)
            {
                // Same start time as the earlier waits, so this allows about 50 seconds in total,
                // not 50 seconds more.
                if ((DateTime.UtcNow - time).TotalSeconds >= 50)
                {
                    break;
                }
                Thread.Sleep(100);
            }
            if (_mainAppRunning)
            {
                ServiceDebugLogFile?.WriteLine("MainApp() aborted after 50 seconds.");
                // Forcibly ends MainApp when it has not left its loop, for example while blocked
                // reading a new client's first message.
                _mainAppThread.Abort();
            }
            else
            {
                ServiceDebugLogFile?.WriteLine("MainApp() stopped normally.");
            }
        }

        // Status passed to SCM when server stops.
        protected override void OnShutdown()
        {
            // Windows call
            try
            {
                // Stop the clients
                this.StopThreadsAndTimers();
                // Runs the same stop sequence as OnStop but reports no SCM status. It then closes
                // the log and clears the field, so any later write through ?. is skipped.
                ServiceDebugLogFile?.WriteLine("Service Shutdown");
            }
            catch (Exception ex)
            {
                ServiceDebugLogFile?.WriteLine("Unexpected Error in OnShutdown: " + ex.ToString());
            }
            ServiceDebugLogFile?.Close();
            ServiceDebugLogFile = null;
        }

        //*** Program execute functions (when installing or not in Service control mode) ***

        // Console mode: runs the service and reads commands from the console
        internal void StartWaitConsoleStop(string[] args)
        {
            // Console run of the service. It prints the command list, runs OnStart, then handles
            // one upper-cased line per command until S, U or T ends the loop. S and U stop the
            // service first, while T only closes the log and leaves the loop.
            bool run = false;
            ShowInstructions();
            OnStart(args);
            run = true;
            // Read commands from the console until stopped
            while (run)
            {
                // Input is upper-cased, so lower-case letters work too. Anything not listed,
                // including an empty line, reprints the help.
                string charRead = System.Console.ReadLine().ToUpper();
                switch (charRead)
                {
                    case "":
                        ShowInstructions();
                        continue;
                    case "H":
                        ShowInstructions();
                        continue;
                    case "S":
                        OnStop();
                        run = false;
                        continue;
                    case "U":
                        OnShutdown();
                        run = false;
                        continue;
                    case "N":
                        ShowNetworkParams();
                        continue;
                    case "L":
                        ShowActiveListeners();
                        continue;
                    case "C":
                        ShowClients();
                        continue;
                    case "E":
                        System.Console.Clear();
                        continue;
                    case "X":                       // test - fail next Rx frame
                        // Each press raises the counter by one, so pressing three times asks the
                        // serial side to act on three frames.
                        RxCorruption.CorruptLose++;
                        continue;
                    case "F":                       // test - modify next tx frame
                        TxCorruption.CorruptModify++;
                        continue;
                    case "A":                       // test - add tx frame
                        TxCorruption.CorruptInsert++;
                        continue;
                    case "R":                       // test - remove tx frame
                        TxCorruption.CorruptDelete++;
                        continue;
                    case "T":                       // terminate app
                        ServiceDebugLogFile?.WriteLine("Terminate service");
                        ServiceDebugLogFile?.Close();
                        ServiceDebugLogFile = null;
                        run = false;
                        continue;
                    default:
                        ShowInstructions();
                        continue;
                }
            }
        }

        /// <summary>
        /// Lists the console commands. T is left out here because TellUserToShutdown prints it only
        /// after a failed start.
        /// </summary>
        private static void ShowInstructions()
        {
            // Program mode instructions
            System.Console.WriteLine(
                "S = Stop Service" + Environment.NewLine +
                "U = Windows Shutdown Event" + Environment.NewLine +
                "N = Show Network Parameters" + Environment.NewLine +
                "L = Show Active Listeners" + Environment.NewLine +
                "C = Show Clients" + Environment.NewLine +
                "E = Erase Window" + Environment.NewLine +
                "X = Lose next rx frame" + Environment.NewLine +
                "F, A, R = Change, Add, Remove char on next tx");
        }

        /// <summary>
        /// Shows the per-subnet listeners from the last broadcast period. In legacy mode this list
        /// stays empty, because the legacy listener is kept inside MainApp.
        /// </summary>
        private void ShowActiveListeners()
        {
            foreach (ClientListener clientListener in _currentListeners)
            {
                System.Console.WriteLine(clientListener.IPAddress.ToString() + ":" + clientListener.Port.ToString());
            }
        }

        /// <summary>
        /// Each client is printed with its ToString, written without taking clientListLock.
        /// </summary>
        private void ShowClients()
        {
            foreach (HandleClient client in clients)
            {
                System.Console.WriteLine(client.ToString());
            }
        }

        /// <summary>
        /// Prints the network settings, then one line per subnet. Legacy mode builds a temporary
        /// subnet from _legacyIpAd, auto and user modes print UserSelectedSubnets, and all-subnets
        /// mode prints no subnet lines because its list is set to null.
        /// </summary>
        private void ShowNetworkParams()
        {
            string lineText;

            System.Console.WriteLine("AutoChooseSubnet: " + networkSettings.AutoChooseSubnet.ToString());
            System.Console.WriteLine("UseAllSubnets: " + networkSettings.UseAllSubnets.ToString());
            System.Console.WriteLine("NoBroadcasts: " + networkSettings.NoBroadcasts.ToString());
            System.Console.WriteLine("BroadcastPort: " + networkSettings.BroadcastPort.ToString());
            System.Console.WriteLine("ConnectionPort: " + networkSettings.ConnectionPort.ToString());
            System.Console.WriteLine("BroadcastMethodLegacy: " + BTD200._broadcastMethodLegacy.ToString());
            System.Console.WriteLine("AllowIPv6Addresses: " + BTD200._allowIPv6Addresses.ToString());

            List<Subnet> subnets = null;
            if (_broadcastMethodLegacy)
            {
                Subnet newSubnet = new Subnet();
                // _legacyIpAd is null until MainApp has started in legacy mode, and this line
                // reads it as it stands.
                newSubnet.IPAddress = _legacyIpAd;
                newSubnet.BroadcastPort = networkSettings.BroadcastPort;
                newSubnet.ConnectionPort = networkSettings.ConnectionPort;
                newSubnet.NoBroadcast = false;
                subnets = new List<Subnet>();
                subnets.Add(newSubnet);
            }
            else if (networkSettings.AutoChooseSubnet)
            {
                subnets = networkSettings.UserSelectedSubnets;
            }
            else if (networkSettings.UseAllSubnets)
            {
            }
            else
            {
                subnets = networkSettings.UserSelectedSubnets;
            }
            if (subnets != null)
            {
                foreach (Subnet subnet in subnets)
                {
                    lineText = "Subnet: " + subnet.IPAddress.ToString();
                    if (subnet.NoBroadcast)
                    {
                        lineText = lineText + ", Broadcast No";
                    }
                    else
                    {
                        lineText = lineText + ", Broadcast Port " + subnet.BroadcastPort.ToString();
                    }
                    lineText = lineText + ", Connection Port " + subnet.ConnectionPort.ToString();
                    System.Console.WriteLine(lineText);
                }
            }
        }

        /// <summary>
        /// Only prints when a user is at a console, because a service running under the SCM has no
        /// console.
        /// </summary>
        private static void TellUserToShutdown()
        {
            if (Environment.UserInteractive)
            {
                System.Console.WriteLine(
                    "Service is stopping itself due to an error. See log file for possible reasons." + Environment.NewLine +
                    "Press T to terminate this console");
            }
        }

        /// <summary>
        /// Checks each listener in turn and returns true as soon as one accepts a client. Later
        /// listeners are checked on MainApp's next pass, which runs straight away because MainApp
        /// sleeps only after a false result.
        /// </summary>
        private static bool CheckServerSockets()
        {
            foreach(ClientListener clientListener in _currentListeners)
            {
                if (CheckServerSocket(clientListener.TcpListener, clientListener.IPAddress, clientListener.Port))
                {
                    return true;
                }
            }
            return false;
        }

        // Called durring operation to check for new connections
        private static bool CheckServerSocket(TcpListener serverSocket, IPAddress subnetIPAddress, int port)
        {
            // Wait for client connection
            TcpClient socket = null;
            // Accepts one pending connection and checks its first message. That message must be
            // five comma fields: the client tag, PC-CLIENT or MESSENGER, a non-blank unique ID, a
            // Base64 user name and a password hash. Limits are then checked, and the password too
            // when the peer is outside the listener's subnet. A rejected peer is closed, after a
            // REJECT reply where one is defined. An accepted one is started, added to clients
            // under the lock, and sent CONNECT-ACCEPT followed by the config message.
            try
            {
                // Pending lets the accept loop poll without blocking, so MainApp can still see
                // _mainAppRun go false.
                if (serverSocket.Pending() == false)
                {
                    return false;
                }

                // An exception here has no socket to close yet, so it only logs and returns false.
                socket = serverSocket.AcceptTcpClient();
            }
            catch (Exception ex)
            {
                ClientAppCommentryLogOutput?.WriteLine("Unexpected exception checking for new clients: " + ex.ToString());
                return false;
            }

            try
            {
                byte[] buffer = new byte[10025];
                NetworkStream networkStream = socket.GetStream();
                networkStream.ReadTimeout = 5000;   // a peer that sends nothing does not hold up the next connections
                // Only one Read is made, so the connection request must arrive in the first
                // segment. A read timeout throws into the outer catch, which closes the socket.
                int bytesRead = networkStream.Read(buffer, 0, buffer.Length);
                networkStream.ReadTimeout = Timeout.Infinite;

                // Decode the message
                HandleClient handleClient = new HandleClient();
                int offset = 0;
                string msg;
                if (handleClient.NetProcessBytes(buffer, bytesRead, ref offset, out msg) == false)
                {
                    // bad string or network not ready
                    socket.Close();
                    return false;
                }

                // Log the request without the password hash
                string[] logItems = msg.Split(',');
                // The fifth field is the password hash, replaced before logging so it never
                // reaches the log.
                if (logItems.Length == 5)
                {
                    logItems[4] = "****";
                }
                ClientAppTxRxLogOutput?.WriteLine("Client Rx: " + string.Join(",", logItems));

                // Should only be one request read
                if (offset != bytesRead)
                {
                    ClientAppCommentryLogOutput?.WriteLine("First message not in it's own rx buffer");
                    socket.Close();
                    return false;
                }

                // Check the string
                string[] request = msg.Split(',');
                if (request.Length != 5)
                {
                    ClientAppCommentryLogOutput?.WriteLine("Bad Connection Request");
                    socket.Close();
                    return false;
                }
                if (request[0] != "BTD-200-CLIENT")
                {
                    socket.Close();
                    return false;
                }
                if (request[1] != "PC-CLIENT" && request[1] != "MESSENGER")
                {
                    socket.Close();
                    return false;
                }

                // does the client have an ID
                String uniqueID = null;
                if (request[2].Trim() == "")
                {
                    socket.Close();
                    return false;
                }
                uniqueID = request[2].Trim();

                // check the new clients id against existing clients
                bool isMessenger;
                if (MaxClientsOK(request, uniqueID, out isMessenger, out string response) == false)
                {
                    HandleClient.ClientWrite(networkStream, response);  // send response to client
                    // The delay lets the reject text reach the client before the socket closes.
                    Thread.Sleep(500);                                  // give the client app time to react
                    socket.Close();                                     // kill the client communications
                    return false;
                }

                // check the password only needs checking if the subnet is not the same as the subnet that the server sockect is connected to
                if (SubnetsMatch(subnetIPAddress, ((IPEndPoint)socket.Client.RemoteEndPoint).Address) == false)
                {
                    // check the request against available users
                    if (PasswordOK(request, out response) == false)
                    {
                        HandleClient.ClientWrite(networkStream, response);  // send response to client
                        Thread.Sleep(500);                                  // give the client app time to react
                        socket.Close();                                     // kill the client communications
                        return false;
                    }
                }

                // Create a client
                // If processing takes too long, the call back could connect a new client before this lock expires
                // Lock the clientlist to block timer ticks,

                handleClient.StartClient(socket, isMessenger, uniqueID);

                lock (clientListLock)
                {
                    clients.Add(handleClient);
                }
                
                ClientAppCommentryLogOutput?.WriteLine("Client connected on " + subnetIPAddress.ToString() + " port " + port.ToString() + " from " + socket.Client.RemoteEndPoint.ToString());
                handleClient.ClientWrite("CONNECT-ACCEPT");
                // A new client gets the current configuration at once, without waiting for the
                // next device config message.
                handleClient.ClientWrite(BTD200.CreateConfigMsg());
            }
            catch (Exception ex)
            {
                ClientAppCommentryLogOutput?.WriteLine("Unexpected exception connecting new client: " + ex.ToString());
                socket.Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the local adapter address equal to the listener's address and uses its prefix
        /// length to mask both addresses. For example, with prefix 24 two addresses match when
        /// their first three bytes are equal. If no adapter carries the listener's address it
        /// returns false, so the password check runs.
        /// </summary>
        private static bool SubnetsMatch(IPAddress subnetIPAddress, IPAddress address2)
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation adapterAddress in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (adapterAddress.Address.Equals(subnetIPAddress))
                    {
                        IPAddress Network = IPTools.GetNetworkAddress(subnetIPAddress, IPTools.GetPrefixLength(adapterAddress));
                        IPAddress Network2 = IPTools.GetNetworkAddress(address2, IPTools.GetPrefixLength(adapterAddress));
                        return Network2.Equals(Network);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Counts distinct unique IDs of running clients of the same kind, the new one included,
        /// and accepts while the total is at most the limit. A reconnecting ID is already in the
        /// set and does not raise the count. With maxClients 5 and five distinct running clients, a
        /// sixth new ID gives 6 and is rejected, while a repeat of an existing ID gives 5 and is
        /// accepted.
        /// </summary>
        private static bool MaxClientsOK(string[] splitStrings, string newUniqueID, out bool isMessenger, out string errResponse)
        {
            // check number
            // Same unique ID ignored
            isMessenger = false;
            if (splitStrings[1] == "MESSENGER")
            {
                isMessenger = true;
            }
            if ((!isMessenger && (ClientsCount(newUniqueID) <= maxClients)) ||
                 (isMessenger && (MessengersCount(newUniqueID) <= maxMessengers)))
            {
                errResponse = "";
                return true;
            }
            else
            {
                ClientAppCommentryLogOutput?.WriteLine("client rejected (too many clients).");
                errResponse = "CONNECT-REJECT,MAX-CLIENTS";
                return false;
            }
        }

        /// <summary>
        /// Rereads users from the file first, so users added to the XML take effect without a
        /// restart. The user name is decoded from Base64 as UTF-8 and compared ignoring case, while
        /// the hash must match exactly. Bad Base64 throws a FormatException, which reaches
        /// CheckServerSocket's catch and closes the socket. Any miss replies
        /// CONNECT-REJECT,BAD-USER.
        /// </summary>
        private static bool PasswordOK(string[] splitStrings, out string errResponse)
        {
            // Reread that new users will be validated when the next indivual client is checked
            XMLReReadUsers();
            // Check the user name
            byte[] bytes = Convert.FromBase64String(splitStrings[3]);
            string userName = Encoding.UTF8.GetString(bytes);

            foreach (User user in users)
            {
                if (user.UserName.ToUpper() == userName.ToUpper())
                {
                    if (user.PasswordHash == splitStrings[4])
                    {
                        // client OK
                        errResponse = "";
                        return true;
                    }
                }
            }
            ClientAppCommentryLogOutput?.WriteLine("Client rejected (bad user name or password).");
            errResponse = "CONNECT-REJECT,BAD-USER";
            return false;
        }

        // This is the main loop of the application (accepts client connections while the service runs)
        // This is called as a subroutine of this app until it returns from this function
        static void MainApp()
        {
            // Body of the accept thread. It sets both run flags, opens the legacy listener when
            // needed, creates the app log and its three writers, starts serial, version info and
            // the database, then polls for clients until _mainAppRun goes false. On exit it stops
            // listening and closes the app log. Any exception clears _mainAppRunning and calls
            // ServiceErrorStop, which takes the whole service down.
            try
            {
                _mainAppRunning = true;
                _mainAppRun = true;
                // Start the legacy TCP listener
                TcpListener serverSocket = null;
                if (_broadcastMethodLegacy)
                {
                    // Throws when DNS gives no IPv4 address, which ends up in ServiceErrorStop.
                    _legacyIpAd = GetLocalIPAddressDNSLegacy();
                    serverSocket = new TcpListener(_legacyIpAd, networkSettings.ConnectionPort);
                    serverSocket.Start();
                }

                // Create the data file
                DebugLogFile debugLogFile = null;
                if (_writeAppDebugLogFile)
                {
                    // Create the log file
                    string LWSAppendFolder = System.IO.Path.Combine(ServerExtraFilesFolderPath(), "Client App Logs");
                    if (!Directory.Exists(LWSAppendFolder))
                    {
                        Directory.CreateDirectory(LWSAppendFolder);
                    }
                    debugLogFile = new BRATEVEL.BTD.Common.DebugLogFile();
                    // When the log fails to open the writers get a null file, so they only reach
                    // the console, per their flags.
                    if (debugLogFile.Open(LWSAppendFolder, "App", DateTime.UtcNow, out string filePath) == false)
                    {
                        debugLogFile = null;
                        ServiceDebugLogFile?.WriteLine("Error Opening App Log File");
                    }
                }
                ClientAppCommentryLogOutput = new ClientAppLogOutput(debugLogFile, true, _clientAppConsoleCommentry);
                ClientAppTxRxLogOutput = new ClientAppLogOutput(debugLogFile, true, _clientAppConsoleTxRx);
                ClientAppListenerErrorLogOutput = new ClientAppLogOutput(debugLogFile, true, _clientAppConsoleListenerErrors);

                ClientAppCommentryLogOutput?.WriteLine("Server Started");

                SerialComs.Init(_WriteSerialDebugLogFile,
                                _serialLogFrameData,
                                _serialConsoleAppCommentry,
                                _serialConsolePacketCommentry,
                                _serialConsoleFrameCommentry,
                                _serialConsoleFrameErrors,
                                _serialConsoleFrameData,
                                _serialConsoleProtocolCommentry,
                                _serialConsoleRxMessageCommentry,
                                _serialConsoleRxMessageErrors);

                InitVersionInformation();

                dataBase = new DataBase();
                dataBase.Start_DataBase();

                // Each pass either accepts one client and loops at once, or finds none pending and
                // sleeps 500 ms. So the stop flag is noticed within about half a second, unless a
                // first-message read is blocking.
                while (_mainAppRun)
                {
                    if (_broadcastMethodLegacy)
                    {
                        if (!CheckServerSocket(serverSocket, _legacyIpAd, networkSettings.ConnectionPort))
                        {
                            Thread.Sleep(500);
                        }
                    }
                    else
                    {
                        if (!CheckServerSockets())
                        {
                            Thread.Sleep(500);
                        }
                    }
                }

                // Stop listening on the legacy method
                if (_broadcastMethodLegacy)
                {
                    ClientAppCommentryLogOutput?.WriteLine("Stopping listening on subnet containing " + _legacyIpAd.ToString() + " port " + networkSettings.ConnectionPort.ToString());
                    try
                    {
                        serverSocket.Stop();
                    }
                    catch
                    {
                        ClientAppCommentryLogOutput?.WriteLine("Error stopping legacy listener for clients");
                    }
                }
                else
                {
                    // Passing an empty list makes every current listener count as unused, so all
                    // of them are stopped.
                    CloseUnusedListeners(new List<ClientListener>());
                }

                debugLogFile?.Close();
                ClientAppCommentryLogOutput = null;

                BRATEVEL.BTD.Common.RunAsApp.WriteLine("Server Stopped");
                _mainAppRunning = false;
            }
            catch (Exception ex)
            {
                _mainAppRunning = false;
                ServiceErrorStop("Unexpected Error in MainApp: ", ex);
            }
        }

        /// <summary>
        /// Builds a set of unique IDs from running non-messenger clients under the lock, then adds
        /// the candidate ID, which is skipped when null. Duplicates collapse, so the result is the
        /// number of distinct IDs.
        /// </summary>
        private static int ClientsCount(string newUniqueID)
        {
            // ignore messengers
            // Count uniques id's

            HashSet<string> uniques = new HashSet<string>();
            lock (clientListLock)
            {
                for (int i = 0; i < clients.Count; i++)
                {
                    if (clients[i].IsMessenger == false && clients[i].SetToRun)
                    {
                        if (uniques.Contains(clients[i].UniqueID))
                        {
                            RunAsApp.WriteLine("Ignored duplicate client");
                        }
                        else
                        {
                            uniques.Add(clients[i].UniqueID);
                        }
                    }
                }
            }
            if (newUniqueID != null)
            {
                if (uniques.Contains(newUniqueID))
                {
                    RunAsApp.WriteLine("Ignored new duplicate client");
                }
                else
                {
                    uniques.Add(newUniqueID);
                }
            }
            return uniques.Count;
        }

        /// <summary>
        /// Same counting as ClientsCount but over running messenger clients, so the two limits are
        /// checked apart.
        /// </summary>
        private static int MessengersCount(string newUniqueID)
        {
            // ignore non messengers
            // count uniques id's

            HashSet<string> uniques = new HashSet<string>();
            lock (clientListLock)
            {
                for (int i = 0; i < clients.Count; i++)
                {
                    if (clients[i].IsMessenger == true && clients[i].SetToRun)
                    {
                        if (!uniques.Contains(clients[i].UniqueID))
                        {
                            uniques.Add(clients[i].UniqueID);
                        }
                    }
                }
            }
            if (newUniqueID != null)
            {
                if (uniques.Contains(newUniqueID))
                {
                    RunAsApp.WriteLine("Ignored new duplicate client");
                }
                else
                {
                    uniques.Add(newUniqueID);
                }
            }
            return uniques.Count;
        }

        /// <summary>
        /// Counts running clients flagged as admin. Unlike the other counts, a duplicate ID counts
        /// again here.
        /// </summary>
        public static int AdminsCount()
        {
            int adminCount = 0;
            lock (clientListLock)
            {
                for (int i = 0; i < clients.Count; i++)
                {
                    if (clients[i].IsAdmin && clients[i].SetToRun)
                    {
                        adminCount++;
                    }
                }
            }
            return adminCount;
        }

        /// <summary>
        /// Exact string compare with the admin hash held in btdConfiguration, which the XML
        /// settings or HandlePassword set.
        /// </summary>
        public static bool AdminPasswordOK(string passwordHash)
        {
            if (passwordHash == btdConfiguration.adminPasswordHash)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears the admin flag on every client in the list, running or not, under the lock.
        /// </summary>
        public static void ClearAdmins()
        {
            // Clear admin flags and broadcast new count
            lock (clientListLock)
            {
                for (int i = 0; i < clients.Count; i++)
                {
                    clients[i].IsAdmin = false;
                }
            }
        }

        // Stops broadcasting, the serial port, the timer and the clients
        private void ServiceStop()
        {
            // DISCONNECT goes out first, while client connections are still open. Then serial and
            // the timer stop, and each client is told to end.
            Broadcast("DISCONNECT");
            SerialComs.Shutdown();
            _timer.Stop();
            StopClientsRunning();
        }

        /// <summary>
        /// Fatal path used by MainApp and UDPProcess. It logs the exception, stops serial, the
        /// timer and the clients, ends the MainApp loop, then asks the SCM to stop the service,
        /// which leads to OnStop. It needs _serviceObject set, which the constructor does.
        /// </summary>
        public static void ServiceErrorStop(string message, Exception ex)
        {
            ServiceDebugLogFile?.WriteLine("Terminating Service. " + message + Environment.NewLine + ex.ToString());
            SerialComs.Shutdown();
            _serviceObject.StopTimer();
            StopClientsRunning();
            _mainAppRun = false;
            _serviceObject.Stop();
        }

        // Stop the individual client's threads from running (needed as sockets are abandoned on shutdwn but still run)
        public static void StopClientsRunning()
        {
            // KillRun only tells each client to end. Removal from the list happens later through
            // RemoveFromClientList, so the lock is not held while the clients shut down.
            lock (clientListLock)
            {
                for (int i = 0; i < clients.Count; i++)
                {
                    clients[i].KillRun();
                }
            }
        }

        /// <summary>
        /// Runs every 100 ms on a timer thread. After _broadcastPeriodSecs * 10 ticks it resets the
        /// count and runs UDPProcess, so 10 seconds means every 100 ticks. It then calls
        /// SerialComs.SerialApp unless an earlier call has not yet returned.
        /// </summary>
        private void Timer_Tick(object sender, ElapsedEventArgs e)
        {
            _timerCount++;
            if (_timerCount >= (_broadcastPeriodSecs * 10))
            {
                _timerCount = 0;
                UDPProcess();
            }

            // Serial port app
            if (!serialPortAppRunning)
            {
                serialPortAppRunning = true;
                SerialComs.SerialApp();
                serialPortAppRunning = false;
            }
        }

        /// <summary>
        /// Setting Enabled to false stops further Elapsed events, as Stop does.
        /// </summary>
        private void StopTimer()
        {
            _timer.Enabled = false;
        }

        // Create messgae for config
        private static string CreateConfigMsg()
        {
            // Builds the BTD-CONFIG line in a fixed field order, including two empty fields, with
            // invariant culture so decimals always use a dot. The relay inactive times go out as
            // HHmmss, so 01:30 becomes 013000. configFlags is written without a culture argument
            // as a plain byte number.
            CultureInfo ci = CultureInfo.InvariantCulture;
            return "BTD-CONFIG" + "," +
                btdConfiguration.connected.ToString(ci) + "," +
                btdConfiguration.ohRange.ToString(ci) + "," +
                btdConfiguration.vRange.ToString(ci) + "," +
                btdConfiguration.dRange.ToString(ci) + "," +
                "" + "," +
                btdConfiguration.latitude.ToString(ci) + "," +
                btdConfiguration.longitude.ToString(ci) + "," +
                btdConfiguration.pSnrSens.ToString(ci) + "," +
                btdConfiguration.sSnrSens.ToString(ci) + "," +
                btdConfiguration.PSRatioSens.ToString(ci) + "," +
                btdConfiguration.chargedRainSens.ToString(ci) + "," +
                btdConfiguration.elecFieldSens.ToString(ci) + "," +
                btdConfiguration.dfSens.ToString(ci) + "," +
                btdConfiguration.vicinFlashPerWarning.ToString(ci) + "," +
                btdConfiguration.distFlashPerWarning.ToString(ci) + "," +
                btdConfiguration.warningDelayPeriod.ToString(ci) + "," +
                btdConfiguration.selfTestRelayOnTime.ToString(ci) + "," +
                btdConfiguration.selfTestRelayOffTime.ToString(ci) + "," +
                btdConfiguration.relayMode.ToString(ci) + "," +
                btdConfiguration.mode1WarningActiveOn.ToString(ci) + "," +
                btdConfiguration.mode1WarningActiveOff.ToString(ci) + "," +
                btdConfiguration.mode1WarningPersPeriod.ToString(ci) + "," +
                btdConfiguration.mode1AlertActiveOn.ToString(ci) + "," +
                btdConfiguration.mode1AlertActiveOff.ToString(ci) + "," +
                btdConfiguration.mode1AlertPersPeriod.ToString(ci) + "," +
                btdConfiguration.mode2WarningPersPeriod.ToString(ci) + "," +
                btdConfiguration.mode2AlertPersPeriod.ToString(ci) + "," +
                btdConfiguration.cancellationOpLimit.ToString(ci) + "," +
                btdConfiguration.relayInactiveStartTime.ToString("HHmmss", ci) + "," +
                btdConfiguration.relayInactiveStopTime.ToString("HHmmss", ci) + "," +
                btdConfiguration.sensorID.ToString(ci) + "," +
                "" + "," +
                btdConfiguration.configFlags.ToString() + "," +
                btdConfiguration.operatingMode.ToString(ci) + "," +
                btdConfiguration.siteCorrection.ToString(ci);
        }

        /// <summary>
        /// Default device settings, used until the XML read or a device config message replaces
        /// them. connected is false and operatingMode is Disconnected until the device reports.
        /// </summary>
        private static void InitBTDConfig()
        {
            btdConfiguration.connected = false;
            btdConfiguration.ohRange = 800;
            btdConfiguration.vRange = 1600;
            btdConfiguration.dRange = 3500;
            btdConfiguration.latitude = 51.485836;
            btdConfiguration.longitude = -2.756419;
            btdConfiguration.pSnrSens = 5;
            btdConfiguration.sSnrSens = 5;
            btdConfiguration.PSRatioSens = 5;
            btdConfiguration.chargedRainSens = 5;
            btdConfiguration.elecFieldSens = 5;
            btdConfiguration.dfSens = 5;
            btdConfiguration.vicinFlashPerWarning = 1;
            btdConfiguration.distFlashPerWarning = 2;
            btdConfiguration.warningDelayPeriod = 900;
            btdConfiguration.selfTestRelayOnTime = 180;
            btdConfiguration.selfTestRelayOffTime = 180;
            btdConfiguration.relayMode = 1;
            btdConfiguration.mode1WarningActiveOn = 30;
            btdConfiguration.mode1WarningActiveOff = 20;
            btdConfiguration.mode1WarningPersPeriod = 900;
            btdConfiguration.mode1AlertActiveOn = 30;
            btdConfiguration.mode1AlertActiveOff = 20;
            btdConfiguration.mode1AlertPersPeriod = 900;
            btdConfiguration.mode2WarningPersPeriod = 900;
            btdConfiguration.mode2AlertPersPeriod = 900;
            btdConfiguration.cancellationOpLimit = 15;
            // Only the time of day is used, through HHmmss in CreateConfigMsg, so the fixed date
            // has no meaning.
            btdConfiguration.relayInactiveStartTime = new DateTime(2000, 1, 1, 0, 0, 0);
            btdConfiguration.relayInactiveStopTime = new DateTime(2000, 1, 1, 0, 0, 0);
            btdConfiguration.sensorID = 1;
            btdConfiguration.adminPasswordHash = PasswordHash.GenerateHash("admin");
            btdConfiguration.operatingMode = (int)ePrimaryState.Disconnected;
            btdConfiguration.siteCorrection = 1.0f;
        }

        /// <summary>
        /// Legacy announcement: one UDP datagram to the limited broadcast address on the default
        /// broadcast port, carrying the legacy listening address. It does nothing until MainApp has
        /// set _legacyIpAd.
        /// </summary>
        private static void SendGlobalBroadcast()
        {
            if (_legacyIpAd != null)
            {
                string localAdd = _legacyIpAd.ToString();
                using UdpClient udpClient = new UdpClient();
                byte[] msg = HandleClient.NetMessageEncode("BTD-200," + localAdd);
                udpClient.EnableBroadcast = true;
                udpClient.Send(msg, msg.Length, new IPEndPoint(IPAddress.Broadcast, networkSettings.BroadcastPort));
            }
        }

        /// <summary>
        /// Walks every local adapter address of an allowed family. A null list means all subnets,
        /// where each suitable address gets default ports. Otherwise only addresses found in the
        /// list are used. Each kept address reuses or starts a TCP listener on its connection port,
        /// and IPv4 addresses with broadcasts enabled also get a UDP announcement to their subnet
        /// broadcast address. Listeners left off the new list are stopped, and the new list
        /// replaces _currentListeners.
        /// </summary>
        private static void SendBroadcastToSubnets(List<Subnet> selectedSubnets)
        {
            // new list of what we are listengin on now
            List<ClientListener> newListeners = new List<ClientListener>();

            // Defaults (Could be a custom list being used)
            Subnet subnet;

            // go through all active networks
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation adapterAddress in adapter.GetIPProperties().UnicastAddresses)
                {
                    // Check the family is allowed
                    if (AddressFamilyAllowed(adapterAddress.Address.AddressFamily) == true)
                    {
                        if (selectedSubnets == null)
                        {
                            // We are not using a list so get the default subnet for this address and make a subnet structure
                            if (IPv4AllowedAll(adapterAddress, adapter.OperationalStatus) == false &&
                                IPv6AllowedAll(adapterAddress, adapter.OperationalStatus) == false)
                            {
                                continue;
                            }
                            subnet = new Subnet(
                                adapterAddress.Address,
                                false,
                                false,
                                false,
                                networkSettings.BroadcastPort,
                                networkSettings.ConnectionPort,
                                networkSettings.NoBroadcasts);
                        }
                        else
                        {
                            // Find the subnet if it is on the list - otherwise ignore this network
                            subnet = GetSubnetFromList(selectedSubnets, adapterAddress.Address);
                            if (subnet == null)
                            {
                                continue;
                            }
                        }

                        // get which is the network address of the network we are connected to
                        ClientListener clientListener = GetListenerFromList(_currentListeners, adapterAddress.Address, subnet.ConnectionPort);
                        if (clientListener == null)
                        {
                            try
                            {
                                // we are not currently listening on this network address so start one
                                TcpListener listener = new TcpListener(adapterAddress.Address, subnet.ConnectionPort);
                                clientListener = new ClientListener(listener, adapterAddress.Address, subnet.ConnectionPort);
                                listener.Start();
                                ClientAppCommentryLogOutput?.WriteLine("Started listening on subnet containing " + adapterAddress.Address.ToString() + " port " + subnet.ConnectionPort.ToString());
                            }
                            catch
                            {
                                // Error starting the listener for this network - so it is not added to the list - it will be tried again on the next timer interval
                                ClientAppListenerErrorLogOutput?.WriteLine("Error starting listener for clients on subnet containing " + adapterAddress.Address.ToString() + " port " + subnet.ConnectionPort.ToString());
                                // A failed start is left out of the new list, so the next
                                // broadcast period tries again.
                                clientListener = null;
                            }
                        }
                        if (clientListener != null)
                        {
                            newListeners.Add(clientListener);

                            // Broadcast - i think that ipv6 and link local are broadcast using ipv4 protocol (see ipv6 rfc)
                            if (adapterAddress.Address.AddressFamily == AddressFamily.InterNetwork && subnet.NoBroadcast == false)
                            {
                                string localAdd = adapterAddress.Address.ToString();
                                byte[] msg = HandleClient.NetMessageEncode("BTD-200," + localAdd);
                                IPAddress subnetBroadcastAddress = BroadcastAddress(adapterAddress.Address, IPTools.GetPrefixLength(adapterAddress));
                                try
                                {
                                    using UdpClient udpClient = new UdpClient();
                                    udpClient.EnableBroadcast = true;
                                    udpClient.Send(msg, msg.Length, new IPEndPoint(subnetBroadcastAddress, subnet.BroadcastPort));
                                }
                                catch
                                {
                                    ClientAppCommentryLogOutput?.WriteLine("Error sending broadcast on subnet containing " + adapterAddress.Address.ToString() + " port " + subnet.BroadcastPort.ToString());
                                }
                            }
                        }
                    }
                }
            }
            // Must run before the swap, because CloseUnusedListeners walks the old
            // _currentListeners and stops any entry missing from newListeners.
            CloseUnusedListeners(newListeners);
            _currentListeners = newListeners;
        }

        /// <summary>
        /// Accepts an IPv4 address only on an adapter that is up, and not loopback or IPv4
        /// link-local. Anything else, including any IPv6 address, returns false.
        /// </summary>
        private static bool IPv4AllowedAll(UnicastIPAddressInformation unicastIPAddressInformation, OperationalStatus status)
        {
            if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
            {
                if (status != OperationalStatus.Up)
                {
                    return false;
                }
                if (IPAddress.IsLoopback(unicastIPAddressInformation.Address) == true)
                {
                    return false;
                }
                if (IPTools.IsIPv4LinkLocal(unicastIPAddressInformation.Address) == true)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rejects IPv6 on adapters that are down, loopback and Teredo addresses, and multicast.
        /// The checks run in order, so IPv4-mapped and link-local addresses are accepted before the
        /// multicast test runs. Every other IPv6 address, site-local included, is accepted.
        /// </summary>
        private static bool IPv6AllowedAll(UnicastIPAddressInformation unicastIPAddressInformation, OperationalStatus status)
        {
            if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (status != OperationalStatus.Up)
                {
                    return false;
                }

                if (IPAddress.IsLoopback(unicastIPAddressInformation.Address))
                {
                    return false;
                }
                if (unicastIPAddressInformation.Address.IsIPv6Teredo)
                {
                    return false;
                }
                if (unicastIPAddressInformation.Address.IsIPv4MappedToIPv6)
                {
                    return true;
                }
                if (unicastIPAddressInformation.Address.IsIPv6LinkLocal)
                {
                    return true;
                }
                if (unicastIPAddressInformation.Address.IsIPv6Multicast)
                {
                    return false;
                }
                if (unicastIPAddressInformation.Address.IsIPv6SiteLocal)
                {
                    return true;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// IPv4 is always allowed. IPv6 is allowed only with the AllowIPv6Addresses ini setting,
        /// and every other family is refused.
        /// </summary>
        private static bool AddressFamilyAllowed(AddressFamily addressFamily)
        {
            if (addressFamily == AddressFamily.InterNetworkV6 && _allowIPv6Addresses == true)
            {
                return true;
            }
            if (addressFamily == AddressFamily.InterNetwork)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stops each current listener whose address and port are not in newListeners. A failing
        /// Stop is logged and the loop carries on with the rest.
        /// </summary>
        private static void CloseUnusedListeners(List<ClientListener> newListeners)
        {
            // Listeners that are not used any more need closing
            foreach (ClientListener listener in _currentListeners)
            {
                if (GetListenerFromList(newListeners, listener.IPAddress, listener.Port) == null)
                {
                    ClientAppCommentryLogOutput?.WriteLine("Stopping listening on subnet containing " + listener.IPAddress.ToString() + " port " + listener.Port.ToString());
                    try
                    {
                        listener.TcpListener.Stop();
                    }
                    catch
                    {
                        ClientAppCommentryLogOutput?.WriteLine("Error stopping listener for clients on subnet containing " + listener.IPAddress.ToString() + " port " + listener.Port.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first listener with an equal address and the given port, or null.
        /// </summary>
        private static ClientListener GetListenerFromList(List<ClientListener> listeningList, IPAddress iPAddress, int port)
        {
            // Assume that we are listening for UDP and TCP messages on the same port
            foreach (ClientListener listener in listeningList)
            {
                if (listener.IPAddress.Equals(iPAddress) &&
                    listener.Port == port)
                {
                    return listener;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first subnet whose address equals the adapter address exactly, or null. A
        /// subnet entry must name the server's own adapter address to be used.
        /// </summary>
        private static Subnet GetSubnetFromList(List<Subnet> subnetList, IPAddress iPAddress)
        {
            foreach (Subnet subnet in subnetList)
            {
                if (subnet.IPAddress.Equals(iPAddress))
                {
                    return subnet;
                }
            }
            return null;
        }

        // Called from Timer_Tick every broadcast period
        private static void UDPProcess()
        {
            // Chooses the announcement path once per broadcast period. Legacy sends one global
            // broadcast. Auto and user-selected modes pass UserSelectedSubnets, which in auto mode
            // holds the single address chosen at startup, and all-subnets mode passes null. An
            // exception here is treated as fatal and stops the service.
            try
            {
                if (_broadcastMethodLegacy)
                {
                    SendGlobalBroadcast();
                    return;
                }
                if (networkSettings.AutoChooseSubnet)
                {
                    SendBroadcastToSubnets(networkSettings.UserSelectedSubnets);
                }
                else if (networkSettings.UseAllSubnets)
                {
                    SendBroadcastToSubnets(null);
                }
                else
                {
                    // use user selected subnets
                    SendBroadcastToSubnets(networkSettings.UserSelectedSubnets);
                }
            }
            catch (Exception ex)
            {
                ServiceErrorStop("UDP Process exception: ", ex);
            }
        }

        // public means available to plugin and all files in this solution
        public static void ForwardToClients(string message)
        {
            // Public entry point for other classes to send a line to every running client.
            Broadcast(message);
        }

        // Networking Eventhandlers
        public static void SetMaxClients(int clients, int messengers, int admins)
        {
            // Replaces the limits used by MaxClientsOK for later connection attempts. Clients
            // already connected are not dropped.
            maxClients = clients;
            maxMessengers = messengers;
            maxAdmins = admins;
        }

        /// <summary>
        /// Returns the first IPv4 address DNS lists for this host, in DNS order, and throws if
        /// there is none.
        /// </summary>
        public static IPAddress GetLocalIPAddressDNSLegacy()
        {
            foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip;
                }
            }
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        /// <summary>
        /// Searches the DNS list for this host in four passes of falling preference: private IPv4,
        /// then IPv4 that is neither link-local nor loopback, then any non-link-local IPv4, then
        /// IPv4 loopback. Within each pass the first address in DNS order wins, and null means the
        /// host has no IPv4 address in these groups.
        /// </summary>
        public static IPAddress GetLocalIPAddressDNSIPv4()
        {
            IPHostEntry hostEntry = Dns.GetHostEntry(Dns.GetHostName());

            // Private addresses first
            foreach (IPAddress ip in hostEntry.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork && IPTools.IsIPv4Private(ip))
                {
                    return ip;
                }
            }
            // Then not link local and not loopback
            foreach (IPAddress ip in hostEntry.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork && !IPTools.IsIPv4LinkLocal(ip) && !IPAddress.IsLoopback(ip))
                {
                    return ip;
                }
            }
            // Then not link local
            foreach (IPAddress ip in hostEntry.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork && !IPTools.IsIPv4LinkLocal(ip))
                {
                    return ip;
                }
            }
            // Then loopback
            foreach (IPAddress ip in hostEntry.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork && IPAddress.IsLoopback(ip))
                {
                    return ip;
                }
            }
            return null;
        }

        /// <summary>
        /// Picks the address for auto mode. A non-loopback IPv4 address comes first, then IPv6
        /// non-loopback if allowed, then any IPv4 result, loopback included, then IPv6 loopback if
        /// allowed. With none of these it throws, which stops startup.
        /// </summary>
        public static IPAddress GetLocalIPAddressDNS()
        {
            IPAddress rtn;
            // try IPv4 private first
            // try IPv4 Loopback - wont be the case for client and server running on the same PC
            //          On loopback the 127.0.0 address takes precedence over a private address.
            //          In this case the ip address is the 127 and therefore the loopback subnet is chosen by the client,
            //          which fails, as there is no client server connection in this subnet (because the server app chose a private address)
            // try IPv4 all
            // try IPv6 private first
            // try IPv6 Loopback (would get it automatically with the rtn on the first IPv4 part. Here for backup and belt and braces.
            // try IPv6 other

            // first look for IP vs 4 private not loopback
            rtn = GetLocalIPAddressDNSIPv4();
            // A loopback result is held back here, so a routable IPv6 address can win over IPv4
            // loopback.
            if (rtn != null && !IPAddress.IsLoopback(rtn))
            {
                return rtn;
            }

            //* problem if runing server and client on same PC as loop back takes precedence and no connection is made.
            IPHostEntry hostEntry = Dns.GetHostEntry(Dns.GetHostName());

            // Look for IPv6 non loopback
            if (_allowIPv6Addresses)
            {
                foreach (IPAddress ip in hostEntry.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        if (!IPAddress.IsLoopback(ip))
                        {
                            return ip;
                        }
                    }
                }
            }

            // Now look for any IPv4
            rtn = GetLocalIPAddressDNSIPv4();
            // Reached only when the first pass found nothing or only loopback, so a non-null
            // result here is returned as it is.
            if (rtn != null)
            {
                return rtn;
            }

            if (_allowIPv6Addresses)
            {
                // Now look for IPv6 loopback
                foreach (IPAddress ip in hostEntry.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        if (IPAddress.IsLoopback(ip))
                        {
                            return ip;
                        }
                    }
                }
            }

            throw new Exception("No network adapters with an allowed IP address in the system!");
        }

        /// <summary>
        /// Sets every host bit to 1 while keeping the network bits. For each byte, prefixBits is
        /// what remains of the prefix before that byte. At 8 or more the byte is kept, at 0 or less
        /// it becomes 255, and in between only the low bits are set with 255 &gt;&gt; prefixBits.
        /// With prefix 24 the first three bytes stay and the last becomes 255. With prefix 20 the
        /// third byte is ORed with 15 and the last becomes 255.
        /// </summary>
        public static IPAddress BroadcastAddress(IPAddress address, int prefixBits)
        {
            byte[] bytes = address.GetAddressBytes();
            for (int i = 0; i < bytes.Length; i++)
            {
                if (prefixBits < 8)
                {
                    if (prefixBits <= 0)
                    {
                        bytes[i] = 255;
                    }
                    else
                    {
                        bytes[i] |= (byte)(255 >> prefixBits);
                    }
                }
                prefixBits -= 8;
            }
            return new IPAddress(bytes);
        }

        /// <summary>
        /// Sends device data to the clients first, then stores it in the database with its time.
        /// dataBase must already have been created by MainApp.
        /// </summary>
        public static void HandleBTDData(string message, DateTime msgTime)
        {
            Broadcast(message);
            dataBase.Insert_Command(message, msgTime);
        }

        /// <summary>
        /// Updates the location in memory and forwards the message. It then rewrites the whole XML
        /// file with the current network settings and users, so a restart keeps the new position.
        /// </summary>
        public static void HandleLocation(double latitude, double longitude, string message)
        {
            btdConfiguration.latitude = latitude;
            btdConfiguration.longitude = longitude;
            Broadcast(message);
            // Store the location in the xml file
            BRATEVEL.XMLServerSettings.XMLServerSettings xmlServerSettings = new BRATEVEL.XMLServerSettings.XMLServerSettings(ServerExtraFilesFolderPath());
            ClientSetParams clientSetParams = new ClientSetParams(
                btdConfiguration.latitude,
                btdConfiguration.longitude,
                btdConfiguration.adminPasswordHash);
            xmlServerSettings.Write(clientSetParams, networkSettings, users);
        }

        /// <summary>
        /// Accepts the change only when the old hash matches the stored admin hash, otherwise it
        /// returns false and nothing changes. On success it swaps the hash, tells every client, and
        /// rewrites the XML file so the new hash survives a restart.
        /// </summary>
        public static bool HandlePassword(string oldAdminPasswordHash, string newAdminPasswordHash, string message)
        {
            if (oldAdminPasswordHash != btdConfiguration.adminPasswordHash)
            {
                return false;
            }
            btdConfiguration.adminPasswordHash = newAdminPasswordHash;
            Broadcast("PASSWORD-ACCEPT,");
            // Store the password in the xml file
            BRATEVEL.XMLServerSettings.XMLServerSettings xmlServerSettings = new BRATEVEL.XMLServerSettings.XMLServerSettings(ServerExtraFilesFolderPath());
            ClientSetParams clientSetParams = new ClientSetParams(
                btdConfiguration.latitude,
                btdConfiguration.longitude,
                btdConfiguration.adminPasswordHash);
            xmlServerSettings.Write(clientSetParams, networkSettings, users);
            return true;
        }

        /// <summary>
        /// Parses a comma-separated device config message. Field 0 is skipped, 1 is the flags byte
        /// and 2 to 28 are the settings, all read with invariant culture, and connected is set to
        /// true. Fields 23 and 24 are minutes since midnight: 90 gives h = 1 and m = 30, so the
        /// time is 01:30. A missing field or non-numeric text throws out of here, leaving the
        /// fields before it already updated. The rebuilt config message then goes to all clients.
        /// </summary>
        public static void HandleBTDConfig(string msg)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            string[] stringItems = msg.Split(',');

            btdConfiguration.configFlags = byte.Parse(stringItems[1], ci);
            btdConfiguration.connected = true;
            btdConfiguration.ohRange = int.Parse(stringItems[2], ci);
            btdConfiguration.vRange = int.Parse(stringItems[3], ci);
            btdConfiguration.dRange = int.Parse(stringItems[4], ci);
            btdConfiguration.pSnrSens = int.Parse(stringItems[5], ci);
            btdConfiguration.sSnrSens = int.Parse(stringItems[6], ci);
            btdConfiguration.chargedRainSens = int.Parse(stringItems[7], ci);
            btdConfiguration.elecFieldSens = int.Parse(stringItems[8], ci);
            btdConfiguration.dfSens = int.Parse(stringItems[9], ci);
            btdConfiguration.vicinFlashPerWarning = int.Parse(stringItems[10], ci);
            btdConfiguration.distFlashPerWarning = int.Parse(stringItems[11], ci);
            btdConfiguration.warningDelayPeriod = int.Parse(stringItems[12], ci);
            btdConfiguration.relayMode = int.Parse(stringItems[13], ci);
            btdConfiguration.mode1WarningActiveOn = int.Parse(stringItems[14], ci);
            btdConfiguration.mode1WarningActiveOff = int.Parse(stringItems[15], ci);
            btdConfiguration.mode1WarningPersPeriod = int.Parse(stringItems[16], ci);
            btdConfiguration.mode1AlertActiveOn = int.Parse(stringItems[17], ci);
            btdConfiguration.mode1AlertActiveOff = int.Parse(stringItems[18], ci);
            btdConfiguration.mode1AlertPersPeriod = int.Parse(stringItems[19], ci);
            btdConfiguration.mode2WarningPersPeriod = int.Parse(stringItems[20], ci);
            btdConfiguration.mode2AlertPersPeriod = int.Parse(stringItems[21], ci);
            btdConfiguration.cancellationOpLimit = int.Parse(stringItems[22], ci);
            int time = int.Parse(stringItems[23], ci);
            int h = time / 60;
            int m = time - (h * 60);
            // The DateTime constructor throws when h reaches 24 or more, which happens for a value
            // of 1440 minutes or above.
            btdConfiguration.relayInactiveStartTime = new DateTime(2000, 1, 1, h, m, 0);
            time = int.Parse(stringItems[24], ci);
            h = time / 60;
            m = time - (h * 60);
            btdConfiguration.relayInactiveStopTime = new DateTime(2000, 1, 1, h, m, 0);
            btdConfiguration.selfTestRelayOnTime = int.Parse(stringItems[25], ci);
            btdConfiguration.selfTestRelayOffTime = int.Parse(stringItems[26], ci);
            btdConfiguration.sensorID = int.Parse(stringItems[27], ci);
            btdConfiguration.siteCorrection = float.Parse(stringItems[28], ci);

            Broadcast(CreateConfigMsg());
        }

        public static void Set_Operating_Mode(int mode)
        {
            // Sent to clients as the operating mode field of the next config message.
            btdConfiguration.operatingMode = mode;
        }

        /// <summary>
        /// True when any bit set in maskByte is also set in compByte. For example, 0x05 with mask
        /// 0x04 gives true, and with mask 0x02 gives false.
        /// </summary>
        public static bool Bit_Compare(byte compByte, byte maskByte)
        {
            bool comp;
            if ((compByte & maskByte) != 0)
            {
                comp = true;
            }
            else
            {
                comp = false;
            }
            return (comp);
        }

        public static string Read_From_DB(DateTime sTime, DateTime eTime)
        {
            // Forwards the time range to the database created in MainApp.
            return dataBase.Read_DB(sTime, eTime);
        }

        public static void BTD_Disconnect()
        {
            // Only the flag changes. The other settings stay as last reported until the next
            // config message.
            btdConfiguration.connected = false;
        }

        // Networking callback functions

        // Broadcast to all connected clients
        public static void Broadcast(string message)
        {
            // Copies the client list under the lock, then writes outside it, so a slow client
            // write does not hold up connects or removals. Only clients still set to run are
            // written to. A write that throws tells that client to end, and the other clients
            // still get the message.
            List<HandleClient> tempList = new List<HandleClient>();

            broadcasting = true;

            int count;
            lock (clientListLock)
            {
                count = 0;
                while (count < clients.Count)
                {
                    tempList.Add(clients[count]);
                    count++;
                }
            }
            count = 0;
            while (count < tempList.Count)
            {
                {
                    if (tempList[count].SetToRun)
                    {
                        try
                        {
                            tempList[count].ClientWrite(message);
                        }
                        catch
                        {
                            ClientAppCommentryLogOutput?.WriteLine("connection not found");
                            tempList[count].KillRun();
                        }
                    }
                }
                count++;
            }
            broadcasting = false;
        }

        // called remotely when user socket closes
        public static void RemoveFromClientList(HandleClient handleClient)
        {
            // Removes the first entry equal to this client by reference, and does nothing when it
            // is not in the list.
            ClientAppCommentryLogOutput?.WriteLine("Client removed from list: " + handleClient.ToString());
            lock (clientListLock)
            {
                for (int i = 0; i < clients.Count; i++)
                {
                    if (clients[i] == handleClient)
                    {
                        clients.RemoveAt(i);
                        return;
                    }
                }
            }
        }

        // Commands from APIs
        public static void Send_Command(int DestModuleId, int CommandId, byte[] cmdString)
        {
            // Commands for other destinations are ignored here.
            if (DestModuleId == Constants.DEST_BS)
            {
                TxMessageSend.SendCommandFromUICS(CommandId, cmdString);
            }
        }

        /// <summary>
        /// Version of the running assembly in its usual dotted form.
        /// </summary>
        public static string GetServerVersion()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            return version.ToString();
        }

        public static byte[] GetServerVersionBytes()
        {
            byte[] rtn = new byte[4];

            // Get the version form this assembly
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version.Major >= 0 && version.Major <= 255)
            {
                rtn[0] = (byte)version.Major;
            }
            if (version.Minor >= 0 && version.Minor <= 255)
            {
                rtn[1] = (byte)version.Minor;
            }
            if (version.Build >= 0 && version.Build <= 255)
            {
                rtn[2] = (byte)version.Build;
            }
            if (version.Revision >= 0 && version.Revision <= 255)
            {
                rtn[3] = (byte)version.Revision;
            }
            return rtn;
        }

        /// <summary>
        /// Empty string when the assembly carries no build date attribute.
        /// </summary>
        public static string GetServerBuildDate()
        {
            string rtn = "";
            Attribute AssemblyAppBuildDateAttribute = Assembly.GetExecutingAssembly().GetCustomAttribute(typeof(AssemblyAppBuildDate));
            if (AssemblyAppBuildDateAttribute != null)
            {
                rtn = ((AssemblyAppBuildDate)AssemblyAppBuildDateAttribute).BuildDate;
            }
            return rtn;
        }

        /// <summary>
        /// Empty string when the assembly carries no part number attribute.
        /// </summary>
        public static string GetServerPartNumber()
        {
            string rtn = "";
            Attribute AssemblyPartNumberAttribute = Assembly.GetExecutingAssembly().GetCustomAttribute(typeof(AssemblyPartNumber));
            if (AssemblyPartNumberAttribute != null)
            {
                rtn = ((AssemblyPartNumber)AssemblyPartNumberAttribute).PartNumber;
            }
            return rtn;
        }

        public static string GetServerSerialNumber()
        {
            return "N/A";
        }

        /// <summary>
        /// Fills the server's own entry in the shared module table, which InitVersionInformation
        /// later leaves alone.
        /// </summary>
        private static void SetServerModuleInfo()
        {
            int index = (int)ModuleInfo.InfoModuleIDs.UICS;
            ModuleInfo.ModuleInfos[index].Version = GetServerVersion();
            ModuleInfo.ModuleInfos[index].BuildDate = GetServerBuildDate();
            ModuleInfo.ModuleInfos[index].PartNumber = GetServerPartNumber();
        }

        /// <summary>
        /// Marks every other module's version, serial number, build date and part number as SN/C,
        /// unless the field holds N/A. The server's own entry is skipped, so the values from
        /// SetServerModuleInfo remain.
        /// </summary>
        private static void InitVersionInformation()
        {
            // Replace all "SN/C" that are used to indicate "Check this module".
            for (int i = 0; i < ModuleInfo.ModuleInfos.Length; i++)
            {
                if (i != (int)ModuleInfo.InfoModuleIDs.UICS)
                {
                    if (ModuleInfo.ModuleInfos[i].Version != "N/A")
                    {
                        ModuleInfo.ModuleInfos[i].Version = "SN/C";
                    }
                    if (ModuleInfo.ModuleInfos[i].SerialNumber != "N/A")
                    {
                        ModuleInfo.ModuleInfos[i].SerialNumber = "SN/C";
                    }
                    if (ModuleInfo.ModuleInfos[i].BuildDate != "N/A")
                    {
                        ModuleInfo.ModuleInfos[i].BuildDate = "SN/C";
                    }
                    if (ModuleInfo.ModuleInfos[i].PartNumber != "N/A")
                    {
                        ModuleInfo.ModuleInfos[i].PartNumber = "SN/C";
                    }
                }
            }
        }

        /// <summary>
        /// Passes the question to the serial side, which holds the per-module state.
        /// </summary>
        public static bool ModuleCollected(int ModuleNo)
        {
            return SerialComs.ModuleCollected(ModuleNo);
        }

        // Ini file functions
        public bool IniReadSettings()
        {
            // Reads the network flags, COM port choice and broadcast period. Each read passes the
            // current field value as its default, so a missing key keeps the built-in value.
            IniFile settings = new IniFile(ServerIniFilePath());

            _broadcastMethodLegacy = settings.ReadBool(_serverIniNetworkMiscSection, "BroadcastMethodLegacy", _broadcastMethodLegacy, false);
            _allowIPv6Addresses = settings.ReadBool(_serverIniNetworkMiscSection, "AllowIPv6Addresses", _allowIPv6Addresses, false);

            _specifyComPort = settings.ReadBool("BTDComPort", "SpecifyComPort", _specifyComPort, true);
            _comPortName = settings.ReadString("BTDComPort", "ComPortName", _comPortName, true);
            _broadcastPeriodSecs = settings.ReadInt("Timers", "BroadcastPeriodSecs", _broadcastPeriodSecs, true);
            return true;
        }

        // Checks for the old Xml settings file (btdConfig.xml) in the settings folder.
        // If the Xml file is migrated then the latitude, longitude and password are copied from the old file
        // to the in memory file. Thes values are then used subsequently when the config settings file is not present.
        // This also ensures that new config files when created contain the migrated latitude, longitude and password.
        private void CheckDataPathsMove()
        {
            // Migrates location and admin hash from the old XML file, but only when the new
            // settings file does not exist yet, so a later restart never overwrites newer
            // settings. The values are copied into btdConfiguration either way, unchanged when no
            // migration ran. The old file is then renamed with a .old suffix unless that name is
            // taken, and a failing rename is ignored. Any other error logs and keeps the defaults.
            try
            {
                // Migrate Xml settings file
                string oldXmlFilePath = Path.Combine(ServerExtraFilesFolderPath(), "btdConfig.xml");

                // ClientSetParams read from new file path and then assigned to the static members. This is to ensure the migrated settings
                // persist, thereby enabling migration at the next restart of the server.
                ClientSetParams clientSetParams = new ClientSetParams(
                    btdConfiguration.latitude,
                    btdConfiguration.longitude,
                    btdConfiguration.adminPasswordHash);

                // Old Xml file exists and new one does not
                if ((File.Exists(oldXmlFilePath) == true) &&
                    (File.Exists(BRATEVEL.XMLServerSettings.XMLServerSettings.XMLFilePath(ServerExtraFilesFolderPath())) == false))
                {
                    XMLServerSettingsOld xMLServerSettingsOld = new XMLServerSettingsOld();
                    xMLServerSettingsOld.Read(oldXmlFilePath, ref clientSetParams);
                    _xMLSettingsMigrated = true;
                }

                btdConfiguration.latitude = clientSetParams.latitude;
                btdConfiguration.longitude = clientSetParams.longitude;
                btdConfiguration.adminPasswordHash = clientSetParams.AdminPasswordHash;

                try
                {
                    // Rename the old settings file if it's there. The old xml file is not used any more
                    if (File.Exists(oldXmlFilePath) && !File.Exists(oldXmlFilePath + ".old"))
                    {
                        // After the rename the old file is no longer found, so the migration runs
                        // at most once.
                        File.Move(oldXmlFilePath, oldXmlFilePath + ".old");
                    }
                }
                catch (Exception)
                {
                }

            }
            catch (Exception)
            {
                // unable to migrate, latitude / longitude / adminpasswordhash will default
                // to the defaults at the start of the server.
                // The server is not stopped, the save will create a new file.
                ServiceDebugLogFile?.WriteLine("Unable to migrate old configuration file to new location.Using default settings.");
            }
        }

        /// <summary>
        /// Updates the name in memory and in the ini file, flushing so the change is on disk before
        /// the call returns.
        /// </summary>
        public static void SetComPortName(string portName)
        {
            IniFile settings = new IniFile(ServerIniFilePath());
            _comPortName = portName;
            settings.WriteString("BTDComPort", "ComPortName", portName);
            settings.Flush();
        }

        /// <summary>
        /// Read-only views of the COM port settings loaded from the ini file.
        /// </summary>
        public static string ComPortName { get { return _comPortName; } }
        public static bool SpecifyComPort { get { return _specifyComPort; } }

        // Ini items
        private const string _serverApplicationCompanyName = "GALDETIX";
        /// <summary>
        /// These names are joined under the shared application data folder to form the folder for
        /// all server files, and the ini file sits inside it.
        /// </summary>
        private const string _serverApplicationProductName = "Lightning Works Server";
        private const string _serverIniFileName = "Lightning Works Server.ini";
        private const string _serverIniNetworkMiscSection = "Network";
        
        /// <summary>
        /// Machine-wide folder under common application data. The ini file, XML settings, old
        /// settings file and log folders are all kept here.
        /// </summary>
        public static string ServerExtraFilesFolderPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _serverApplicationCompanyName, _serverApplicationProductName);
        }

        // Ini file has been moved
        private static string ServerIniFilePath()
        {
            // The ini file sits in the same folder as the other server files.
            return Path.Combine(ServerExtraFilesFolderPath(), _serverIniFileName);
        }

        // Log file settings
        public BTD200(string[] args)
        {
            // Sets the service name and the shared instance, then reads the logging section of the
            // ini file in two passes. The first pass creates the folder if needed and opens the
            // service log, and any error there only leaves the log null. The second pass reads the
            // app and serial debug flags and the database log interval. An error there is logged
            // and rethrown, so the service object is not created.
            IniFile settings;
            string iniSection = "Logging";

            InitializeComponent();
            _serviceObject = this;

            string iniPath;
            // Service log file
            try
            {
                iniPath = ServerIniFilePath();
                // Ensure the folder exists
                if (!Directory.Exists(System.IO.Path.GetDirectoryName(iniPath)))
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(iniPath));
                }

                settings = new IniFile(iniPath);
                _writeServiceDebugLogFile = settings.ReadBool(iniSection, "WriteServiceDebugLogFile", _writeServiceDebugLogFile, true);
                _serviceDebugLogFileMonthly = settings.ReadBool(iniSection, "ServiceDebugLogFileMonthly", _serviceDebugLogFileMonthly, true);
                settings = null;

                if (_writeServiceDebugLogFile)
                {
                    ServiceDebugLogFile = new DebugLogFile();
                    string folderPath = Path.Combine(ServerExtraFilesFolderPath(), "Service Logs");
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }
                    DateTime time = DateTime.UtcNow;
                    if (_serviceDebugLogFileMonthly)
                    {
                        // Passing the first day of the month in place of now means the log is
                        // opened with the same date all month.
                        time = new DateTime(time.Year, time.Month, 1);
                    }
                    if (ServiceDebugLogFile.Open(folderPath, "Service", time, out string filePath) == false)
                    {
                        ServiceDebugLogFile = null;
                    }
                }
            }
            catch (Exception)
            {
                ServiceDebugLogFile = null;
            }

            // App and serial debug log files and other settings
            try
            {
                iniPath = ServerIniFilePath();
                settings = new IniFile(iniPath);
                _writeAppDebugLogFile = settings.ReadBool(iniSection, "WriteAppDebugLogFile", _writeAppDebugLogFile, true);
                _WriteSerialDebugLogFile = settings.ReadBool(iniSection, "WriteSerialDebugLogFile", _WriteSerialDebugLogFile, true);

                _clientAppConsoleCommentry = settings.ReadBool(iniSection, "ClientAppConsoleCommentry", _clientAppConsoleCommentry, true);
                _clientAppConsoleTxRx = settings.ReadBool(iniSection, "ClientAppConsoleTxRx", _clientAppConsoleTxRx, true);
                _clientAppConsoleListenerErrors = settings.ReadBool(iniSection, "ClientAppConsoleListenerErrors", _clientAppConsoleListenerErrors, true);

                _serialLogFrameData = settings.ReadBool(iniSection, "SerialLogFrameData", _serialLogFrameData, true);
                _serialConsoleAppCommentry = settings.ReadBool(iniSection, "SerialConsoleAppCommentry", _serialConsoleAppCommentry, true);
                _serialConsolePacketCommentry = settings.ReadBool(iniSection, "SerialConsolePacketCommentry", _serialConsolePacketCommentry, true);
                _serialConsoleFrameCommentry = settings.ReadBool(iniSection, "SerialConsoleFrameCommentry", _serialConsoleFrameCommentry, true);
                _serialConsoleFrameErrors = settings.ReadBool(iniSection, "SerialConsoleFrameErrors", _serialConsoleFrameErrors, true);
                _serialConsoleFrameData = settings.ReadBool(iniSection, "serialConsoleFrameData", _serialConsoleFrameData, true);
                _serialConsoleProtocolCommentry = settings.ReadBool(iniSection, "SerialConsoleProtocolCommentry", _serialConsoleProtocolCommentry, true);
                _serialConsoleRxMessageCommentry = settings.ReadBool(iniSection, "SerialConsoleRxMessageCommentry", _serialConsoleRxMessageCommentry, true);
                _serialConsoleRxMessageErrors = settings.ReadBool(iniSection, "SerialConsoleRxMessageErrors", _serialConsoleRxMessageErrors, true);

                AppLogDBErrorMinIntervalSecs = settings.ReadInt(iniSection, "AppLogDBErrorMinIntervalSecs", AppLogDBErrorMinIntervalSecs, true);

                settings = null;
            }
            catch (Exception ex)
            {
                ServiceDebugLogFile?.WriteLine("Unexpected Error in BTD200 Class create: " + ex.ToString());
                throw ex;
            }

            ServiceDebugLogFile?.WriteLine("BTD200 class created");
        }

        /// <summary>
        /// Standard designer disposal. It only disposes components when it was created.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// CanShutdown makes the SCM call OnShutdown at system shutdown. ServiceName must match the
        /// name the service is installed under.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanShutdown = true;
            this.ServiceName = "BTD200";
        }
    }

    //**********************************************************************************

}
