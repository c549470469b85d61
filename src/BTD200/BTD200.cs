/*
 * Runs the sensor server either as a Windows service or from a console, accepting TCP clients on
 * port 8888 and relaying sensor data, configuration and broadcasts between the serial link and
 * every connected client. OnStart reports start-pending, fills this server's module info, starts
 * Main_App on its own thread and starts a 100 ms timer. Main_App loads default settings, overlays
 * the saved XML values, then polls the listener and admits clients after checking a one-shot
 * handshake. The static Handle_* methods update the shared btdConfiguration, push messages to
 * clients through Broadcast and persist or store what they receive. Timer_Tick services the serial
 * port on every tick and sends a UDP discovery broadcast on every tenth tick.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using System.Xml;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using BRATEVEL.Assembly;
using BRATEVEL.BTD200_Common;

namespace UICS_Server_Service
{
    public partial class BTD200 : ServiceBase
    {
        //windows service interface used to send  the service status messages
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);
        /// <summary>
        /// Values are the Win32 service current-state codes, passed to SetServiceStatus inside
        /// ServiceStatus.dwCurrentState.
        /// </summary>
        public enum ServiceState
        {
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007
        }
        /// <summary>
        /// Field order and types follow the Win32 SERVICE_STATUS layout. The struct is marshalled
        /// by ref with the default sequential layout, so reordering or retyping fields would
        /// corrupt the call.
        /// </summary>
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            /// <summary>
            /// Milliseconds the service manager should wait before it treats a pending state as
            /// hung; OnStart and OnStop set 100000 (100 s).
            /// </summary>
            public int dwWaitHint;
        };
        /// <summary>
        /// Runs Main_App; that loop ends on its own once mainRun goes false, because it polls the
        /// flag between accepts.
        /// </summary>
        private System.Threading.Thread mainThread;

        /// <summary>
        /// Fires every 100 ms on a thread-pool thread with AutoReset on, so it keeps firing until
        /// Shutdown stops it.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Counts ticks from 0 to 10; reaching 10 resets it and sends one UDP announcement, roughly
        /// once per second.
        /// </summary>
        private int timerCount;

        /// <summary>
        /// Readonly and written only through null-checked calls, so logging here is skipped
        /// whenever it is null.
        /// </summary>
        private readonly BRATEVEL.BTD200_Common.DebugLogFile SvrDebugLogFile;

        ////////////////////////////////////////////////////////////////////////////////                      
        //  data stored for the btd200
        private struct BTDInfoStruct
        {
            /// <summary>
            /// False until Handle_BTD_Config parses a configuration message; BTD_Disconnect sets it
            /// back to false.
            /// </summary>
            public Boolean connected;
            /// <summary>
            /// Raw flag byte from the configuration message; bit 0x80 is decoded into dfFitted.
            /// </summary>
            public byte configFlags;
            public Int32 ohRange;
            public Int32 vRange;
            public Int32 dRange;
            public Boolean dfFitted;

            public Double latitude;
            public Double longitude;
            public Int32 pSnrSens;
            public Int32 sSnrSens;
            public Int32 PSRatioSens;
            public Int32 chargedRainSens;
            public Int32 elecFieldSens;
            public Int32 dfSens;

            public Int32 vicinFlashPerWarning;
            public Int32 distFlashPerWarning;
            public Int32 warningDelayPeriod;

            public Int32 selfTestRelayOnTime;
            public Int32 selfTestRelayOffTime;
            public Int32 relayMode;

            public Int32 mode1WarningActiveOn;
            public Int32 mode1WarningActiveOff;
            public Int32 mode1WarningPersPeriod;
            public Int32 mode1AlertActiveOn;
            public Int32 mode1AlertActiveOff;
            public Int32 mode1AlertPersPeriod;
            public Int32 mode2WarningPersPeriod;
            public Int32 mode2AlertPersPeriod;

            public Int32 cancellationOpLimit;

            /// <summary>
            /// Only the time of day matters; the date is fixed at 2000-01-01 and Create_Config_Msg
            /// sends the value as HHmmss.
            /// </summary>
            public DateTime relayInactiveStartTime;
            public DateTime relayInactiveStopTime;

            public Int32 sensorID;

            /// <summary>
            /// Base64 SHA-256 string; it comes from Generate_Hash or verbatim from Handle_Password,
            /// is saved to the XML file and is sent in every config message.
            /// </summary>
            public String adminHash;

            /// <summary>
            /// Defaults to 10 and changes only through Set_Operating_Mode.
            /// </summary>
            public Int32 operatingMode;

            /// <summary>
            /// Parsed from field 28 of a configuration message; defaults to 1.
            /// </summary>
            public float siteCorrection;
        };
        /////////////////////////////////////////////
        public static DataBase dataBase;
        /// <summary>
        /// Set through Set_CMD_IP.
        /// </summary>
        public static System.Net.IPAddress commandIP;
        /// <summary>
        /// One static copy shared by the accept thread, the timer thread and the Handle_* callers;
        /// fields are updated in place one at a time.
        /// </summary>
        private static BTDInfoStruct btdConfiguration;
        /// <summary>
        /// Set true by Main_App only after configuration is loaded; OnStop and OnShutdown set it
        /// false to end the accept loop.
        /// </summary>
        private static Boolean mainRun;
        /// <summary>
        /// In this class every read or change of the list takes clientListLock.
        /// </summary>
        public static List<HandleClient> clients = new List<HandleClient>();
        private static readonly Object clientListLock = new Object();

        /// <summary>
        /// The console commands L, C, A and R each add one to these counters.
        /// </summary>
        public static Corruption RxCorruption = new Corruption();
        public static Corruption TxCorruption = new Corruption();

        // Default client counts are high enough to cover the client software
        // server + display, server + messenger + display, and server + client + messenger + display
        public static int maxClients = 5;
        /// <summary>
        /// Like maxClients, this limits distinct remote IP addresses, not connections.
        /// </summary>
        public static int maxMessengers = 5;
        public static int maxAdmins = 1; // Only one admin at a time

        /// <summary>
        /// Starts null, and every write to it is guarded by a null check.
        /// </summary>
        private static DebugLogFile AppDebugLogFile = null;

        /// <summary>
        /// Keeps overlapping timer ticks from entering SerialComs.SerialApp while an earlier call
        /// is still running; a tick that finds it set skips the serial work.
        /// </summary>
        private static bool serialPortAppRunning = false;

        /// <summary>
        /// An optional first argument replaces the default event source name and an optional second
        /// replaces the default log name.
        /// </summary>
        public BTD200(string[] args)
        {
            InitializeComponent();

            string eventSourceName = "BTD200Source";
            string logName = "BTD200Log";

            if (args.Count() > 0)
            {
                eventSourceName = args[0];
            }

            if (args.Count() > 1)
            {
                logName = args[1];
            }
        }

        /// <summary>
        /// Reports START_PENDING before any work and RUNNING only after the accept thread and timer
        /// are started, so the service manager sees the transition in that order.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
            serviceStatus.dwWaitHint = 100000;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);

            if (SvrDebugLogFile != null)
            {
                SvrDebugLogFile.WriteMessage("Start service");
            }

            // Fills module slot 1 before Main_App runs InitVersionInformation, which deliberately
            // leaves slot 1 untouched.
            SetServerModuleInfo();

            mainThread = new System.Threading.Thread(new ThreadStart(Main_App));
            mainThread.Start();

            // 100 ms period; Timer_Tick derives both the serial servicing rate and the
            // once-a-second UDP rate from it.
            timer = new System.Timers.Timer(100);
            timer.AutoReset = true;
            timer.Elapsed += new ElapsedEventHandler(Timer_Tick);
            timer.Start();

            serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);
        }

        /// <summary>
        /// Disconnects clients and stops the serial link and the timer before clearing mainRun,
        /// then reports STOPPED.
        /// </summary>
        protected override void OnStop()
        {
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOP_PENDING;
            serviceStatus.dwWaitHint = 100000;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);

            // Broadcasts the disconnect while client sockets are still open, so clients are told
            // before the server goes away.
            Shutdown();

            // The accept loop sees this at its next check, within about 500 ms when no connection
            // is pending.
            mainRun = false;

            if (SvrDebugLogFile != null)
            {
                SvrDebugLogFile.WriteMessage("Stop service");
            }

            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);
        }

        /// <summary>
        /// Does the same teardown as OnStop for a system shutdown, also closes the service log and
        /// sends no status updates.
        /// </summary>
        protected override void OnShutdown()
        {
            Shutdown();

            if (SvrDebugLogFile != null)
            {
                SvrDebugLogFile.WriteMessage("shutdown service");
                SvrDebugLogFile.Close();
            }

            mainRun = false;
        }

        /// <summary>
        /// Console mode: starts the service in-process, then runs commands typed one per line until
        /// S (stop) or U (shutdown) ends the loop.
        /// </summary>
        internal void StartWaitConsoleStop(string[] args)
        {
            this.OnStart(args);
            ShowInstructions();
            Boolean cmdLoop = true;

            while (cmdLoop)
            {
                // Input is uppercased, so the commands are case-insensitive; an empty line shows
                // the help.
                var cmd = Console.ReadLine().ToUpper();

                if (cmd == "H" || cmd == "")
                {
                    ShowInstructions();
                }
                else if (cmd == "S")
                {
                    this.OnStop();
                    cmdLoop = false;
                }
                else if (cmd == "U")
                {
                    this.OnShutdown();
                    cmdLoop = false;
                }
                else if (cmd == "E")
                {
                    Console.Clear();
                }
                else if (cmd == "L")
                {
                    // Each press adds one to the counter, so pressing L twice asks for two frames
                    // to be lost.
                    RxCorruption.CorruptLose++;
                }
                else if (cmd == "C")
                {
                    // C, A and R raise the modify, insert and delete counters for outgoing data.
                    TxCorruption.CorruptModify++;
                }
                else if (cmd == "A")
                {
                    TxCorruption.CorruptInsert++;
                }
                else if (cmd == "R")
                {
                    TxCorruption.CorruptDelete++;
                }
                else
                {
                    ShowInstructions();
                }
            }
        }

        private static void ShowInstructions()
        {
            Console.WriteLine("S = Stop Service" + Environment.NewLine + "U = Windows Shutdown Event" + Environment.NewLine + "E = Erase Window" + Environment.NewLine + "L = Lose next rx frame" + Environment.NewLine + "C, A, R = Change, Add, Remove char on next tx");
        }

        /// <summary>
        /// Builds the configuration (defaults first, then XML overrides), starts the listener,
        /// serial link and database, then admits clients until mainRun is false.
        /// </summary>
        private static void Main_App()
        {
            btdConfiguration = new BTDInfoStruct();

            // The XML configuration file lives in this folder under common application data, so
            // the folder must exist before Check_XML can write it.
            string folderOnCDrive = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bratevel", "Lightning Works Server");
            if (!Directory.Exists(folderOnCDrive)) Directory.CreateDirectory(folderOnCDrive);

            // Defaults must be in place before Check_XML, because when no file exists Save_XML
            // writes the current in-memory values.
            Init_BTD_Config();
            Check_XML();

            mainRun = true;

            // Binds to the first IPv4 address that GetLocalIPAddress finds, on the same port
            // number the UDP announcement uses, and throws if the host has no IPv4 address.
            TcpListener serverSocket = new TcpListener(IPAddress.Parse(GetLocalIPAddress()), 8888);

            String data;
            TcpClient clientSocket = null;

            serverSocket.Start();
            RunAsApp.WriteLine("Server Started");

            SerialComs.Init();
            InitVersionInformation();
            dataBase = new DataBase();
            dataBase.Start_DataBase();

            while (mainRun)
            {
                // Polling Pending instead of blocking in AcceptTcpClient lets the loop notice
                // mainRun going false.
                if (!serverSocket.Pending())
                {
                    // Give the processor a break
                    Thread.Sleep(500);
                    continue;
                }

                clientSocket = serverSocket.AcceptTcpClient();
                // The whole handshake must fit in this 10025-byte buffer and arrive in the single
                // Read below.
                Byte[] new_bytes = new Byte[10025];

                data = null;
                //we need to use the NetworkStream class instead of the old string methods
                //string writer/readers were too buffered and missed the incoming string if
                //it was consecutive strings sent very quickly

                NetworkStream stream = clientSocket.GetStream();
                stream.ReadTimeout = 5000;  // a peer that sends nothing does not hold up the next connections
                try
                {
                    // One Read call only; a handshake whose '$' arrives in a later segment fails
                    // the end-marker check and is dropped.
                    stream.Read(new_bytes, 0, new_bytes.Length);
                    // After the handshake the stream goes to HandleClient, so the 5 s handshake
                    // timeout is lifted for the long-lived connection.
                    stream.ReadTimeout = Timeout.Infinite;
                }
                catch (IOException)
                {
                    clientSocket.Close();
                    continue;
                }

                // Decodes the whole buffer, including its unused zero bytes, which the cut at the
                // first '$' then discards.
                data = System.Text.Encoding.ASCII.GetString(new_bytes);
                int endMarker = data.IndexOf("$");
                if (endMarker < 0)
                {
                    // not a whole request
                    clientSocket.Close();
                    continue;
                }
                // Keeps only the text before the first '$'. For example, "A,B$C" leaves "A,B".
                data = data.Substring(0, endMarker);
                {
                    // Only a handshake containing this client marker, in either of its two
                    // spellings, is admitted; anything else is closed without a reply.
                    if (data.Contains("BTD-200_Client") || data.Contains("BTD-200_CLIENT"))
                    {
                        //check for messenger connections as well

                        //if max clients reached then canel connection,
                        bool msgrConn = data.Contains("MESSENGER");

                        // The counts already include the new peer's IP, so "<=" compares the
                        // distinct-IP total after admission. With maxClients 5 and four distinct
                        // IPs connected, a fifth IP gives 5 and is accepted, a sixth gives 6 and
                        // is refused, and a repeat of a connected IP keeps the count at 4 and is
                        // accepted.
                        if (((!msgrConn) && (ClientsCount(clientSocket.Client.RemoteEndPoint as IPEndPoint)) <= maxClients) || ((msgrConn) && (MessengersCount(clientSocket.Client.RemoteEndPoint as IPEndPoint) <= maxMessengers)))
                        {
                            // The client is started before it joins the list, so Broadcast can
                            // reach it as soon as the lock is released.
                            HandleClient client = new HandleClient();
                            client.StartClient(clientSocket, msgrConn);
                            lock (clientListLock)
                            {
                                clients.Add(client);
                            }

                            if (AppDebugLogFile != null)
                            {
                                AppDebugLogFile.WriteMessage("client connected..");
                            }

                            // The first reply to an admitted client is the full current
                            // configuration, written straight to its stream.
                            String cfgMsg = Create_Config_Msg();
                            Byte[] sendBytes = Encoding.ASCII.GetBytes(cfgMsg);
                            stream.Write(sendBytes, 0, sendBytes.Length);
                        }
                        else
                        {
                            if (AppDebugLogFile != null)
                            {
                                AppDebugLogFile.WriteMessage("client rejected (too many clients)..");
                            }

                            // Refuse the connection if the client count is too high
                            String DiscMsg = "Disconnect$";
                            // The refusal uses the same "Disconnect$" text that Shutdown
                            // broadcasts to all clients.
                            Byte[] sendBytes = Encoding.ASCII.GetBytes(DiscMsg);
                            stream.Write(sendBytes, 0, sendBytes.Length);

                            // Wait a little before closing the socket
                            Thread.Sleep(500);
                            clientSocket.Close();
                        }
                    }
                    else
                    {
                        // Non-matching handshakes are closed with no reply.
                        clientSocket.Close();
                    }
                }
            }

            // Reached only after mainRun is cleared; stopping the listener frees the port.
            RunAsApp.WriteLine("Server Stopped");
            serverSocket.Stop();
        }

        /// <summary>
        /// Returns the number of distinct remote IPs among running standard clients, plus NewEP's
        /// IP if it is not already among them. Clients with SetToRun false are skipped even while
        /// still in the list. A null NewEP counts only existing clients.
        /// </summary>
        private static int ClientsCount(IPEndPoint NewEP)
        {
            // Number of unique IP of connected standard clients

            HashSet<IPAddress> ips = new HashSet<IPAddress>();

            lock (clientListLock)
            {
                for (int i = 0; i < clients.Count; i++)
                {
                    if ((clients[i].IsMessenger == false) && clients[i].SetToRun)
                    {
                        IPEndPoint ep = clients[i].ClientSocket.Client.RemoteEndPoint as IPEndPoint;
                        // Several connections from one IP count once; the repeat is only logged.
                        if (ips.Contains(ep.Address) == true)
                        {
                            RunAsApp.WriteLine("Ignored duplicate client");
                        }
                        else
                        {
                            ips.Add(ep.Address);
                        }
                    }
                }
            }

            if (NewEP != null)
            {
                if (!ips.Contains(NewEP.Address))
                {
                    ips.Add(NewEP.Address);
                }
            }

            return ips.Count;
        }

        /// <summary>
        /// Same distinct-IP count as ClientsCount, but over running messenger connections and
        /// without logging duplicates.
        /// </summary>
        private static int MessengersCount(IPEndPoint NewEP)
        {
            HashSet<IPAddress> ips = new HashSet<IPAddress>();

            lock (clientListLock)
            {
                for (int i = 0; i < clients.Count; i++)
                {
                    if ((clients[i].IsMessenger == true) && clients[i].SetToRun)
                    {
                        IPEndPoint ep = clients[i].ClientSocket.Client.RemoteEndPoint as IPEndPoint;
                        if (ips.Contains(ep.Address) == false)
                        {
                            ips.Add(ep.Address);
                        }
                    }
                }
            }

            if (NewEP != null)
            {
                if (!ips.Contains(NewEP.Address))
                {
                    ips.Add(NewEP.Address);
                }
            }

            return ips.Count;
        }

        /// <summary>
        /// Unlike the other counts, this counts connections rather than IPs, so two admin logins
        /// from one machine count as 2.
        /// </summary>
        public static int AdminsCount()
        {
            // Number of running clients logged in as admin

            int number = 0;

            lock (clientListLock)
            {
                for (int i = 0; i < clients.Count; i++)
                {
                    if (clients[i].IsAdmin && clients[i].SetToRun)
                    {
                        number++;
                    }
                }
            }

            return number;
        }

        /// <summary>
        /// Clears the admin flag on every listed client, including ones that are no longer running.
        /// </summary>
        public static void ClearAdmins()
        {
            lock (clientListLock)
            {
                for (int i = 0; i < clients.Count; i++)
                {
                    clients[i].IsAdmin = false;
                }
            }
        }

        /// <summary>
        /// Shared by OnStop and OnShutdown. Clients are told to disconnect before the serial link
        /// and timer stop.
        /// </summary>
        private void Shutdown()
        {
            Broadcast("Disconnect$");
            SerialComs.Shutdown();
            timer.Stop();
        }

        /// <summary>
        /// Runs on a thread-pool thread every 100 ms; because AutoReset is on, ticks can overlap
        /// when a tick's work runs long.
        /// </summary>
        private void Timer_Tick(object sender, ElapsedEventArgs e)
        {
            // Runs every 100 ms, once a second sends a UDP to broadcast Ip addr
            timerCount++;

            // Ten ticks of 100 ms give one UDP announcement about every second.
            if (timerCount == 10)
            {
                timerCount = 0;

                UDP_Process();
            }
            
            // Service the serial port to process Rx, Tx within the main app loop
            if (!serialPortAppRunning)
            {
                // The flag is set before and cleared after SerialApp, so a tick that arrives
                // mid-call skips the serial work instead of running it a second time.
                serialPortAppRunning = true;
                SerialComs.SerialApp();
                serialPortAppRunning = false;
            }
        }

        /// <summary>
        /// Builds a comma-separated message that starts with a tag, carries 35 values in a fixed
        /// order and ends with ",$". Clients parse by position, so changing the order or count
        /// breaks them. Booleans come out as "True"/"False", numbers use invariant formatting (dot
        /// decimal), and the relay times use HHmmss, so 13:05 becomes "130500".
        /// </summary>
        private static String Create_Config_Msg()
        {
            System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;

            // The field order here differs from the order Handle_BTD_Config reads its input; the
            // two formats are independent.
            string configStringToClients = "BTD-CONFIG," + btdConfiguration.connected.ToString(invariantCulture)
                                 + "," + btdConfiguration.ohRange.ToString(invariantCulture) + "," + btdConfiguration.vRange.ToString(invariantCulture) + "," + btdConfiguration.dRange.ToString(invariantCulture)
                                 + "," + btdConfiguration.dfFitted.ToString(invariantCulture) + "," + btdConfiguration.latitude.ToString(invariantCulture) + "," + btdConfiguration.longitude.ToString(invariantCulture)
                                 + "," + btdConfiguration.pSnrSens.ToString(invariantCulture) + "," + btdConfiguration.sSnrSens.ToString(invariantCulture) + "," + btdConfiguration.PSRatioSens.ToString(invariantCulture)
                                 + "," + btdConfiguration.chargedRainSens.ToString(invariantCulture) + "," + btdConfiguration.elecFieldSens.ToString(invariantCulture) + "," + btdConfiguration.dfSens.ToString(invariantCulture)
                                 + "," + btdConfiguration.vicinFlashPerWarning.ToString(invariantCulture) + "," + btdConfiguration.distFlashPerWarning.ToString(invariantCulture) + "," + btdConfiguration.warningDelayPeriod.ToString(invariantCulture)
                                 + "," + btdConfiguration.selfTestRelayOnTime.ToString(invariantCulture) + "," + btdConfiguration.selfTestRelayOffTime.ToString(invariantCulture) + "," + btdConfiguration.relayMode.ToString(invariantCulture)
                                 + "," + btdConfiguration.mode1WarningActiveOn.ToString(invariantCulture) + "," + btdConfiguration.mode1WarningActiveOff.ToString(invariantCulture) + "," + btdConfiguration.mode1WarningPersPeriod.ToString(invariantCulture)
                                 + "," + btdConfiguration.mode1AlertActiveOn.ToString(invariantCulture) + "," + btdConfiguration.mode1AlertActiveOff.ToString(invariantCulture) + "," + btdConfiguration.mode1AlertPersPeriod.ToString(invariantCulture)
                                 + "," + btdConfiguration.mode2WarningPersPeriod.ToString(invariantCulture) + "," + btdConfiguration.mode2AlertPersPeriod.ToString(invariantCulture)
                                 + "," + btdConfiguration.cancellationOpLimit.ToString(invariantCulture) + "," + btdConfiguration.relayInactiveStartTime.ToString("HHmmss", invariantCulture) + "," + btdConfiguration.relayInactiveStopTime.ToString("HHmmss", invariantCulture)
                                 + "," + btdConfiguration.sensorID.ToString(invariantCulture) + "," + btdConfiguration.adminHash + "," + btdConfiguration.configFlags.ToString() + "," + btdConfiguration.operatingMode.ToString(invariantCulture) + "," + btdConfiguration.siteCorrection.ToString(invariantCulture) + ",$";
            return configStringToClients;
        }

        /// <summary>
        /// Stores the address as given; null is not checked.
        /// </summary>
        public static void Set_CMD_IP(IPAddress ipADD)
        {
            commandIP = ipADD;
        }

        /// <summary>
        /// Sets the built-in defaults. Latitude, longitude and the admin hash stay at these values
        /// unless Check_XML finds saved ones, and the device values stay until a configuration
        /// message arrives.
        /// </summary>
        private static void Init_BTD_Config()
        {
            btdConfiguration.connected = false;
            btdConfiguration.ohRange = 800;
            btdConfiguration.vRange = 1600;
            btdConfiguration.dRange = 3500;
            btdConfiguration.dfFitted = false;

            btdConfiguration.latitude = 0;
            btdConfiguration.longitude = 0;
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
            btdConfiguration.mode2WarningPersPeriod = 300;
            btdConfiguration.mode2AlertPersPeriod = 300;

            btdConfiguration.cancellationOpLimit = 15;

            // A midnight start and stop; only the time part is ever used.
            btdConfiguration.relayInactiveStartTime = new DateTime(2000, 1, 1, 00, 00, 00);
            btdConfiguration.relayInactiveStopTime = new DateTime(2000, 1, 1, 00, 00, 00);

            btdConfiguration.sensorID = 1;

            // The admin hash starts as the hash of a built-in default password; a saved XML value
            // or Handle_Password replaces it.
            btdConfiguration.adminHash = Generate_Hash("admin");
            btdConfiguration.operatingMode = 10;
            btdConfiguration.siteCorrection = 1;
        }


        /// <summary>
        /// Sends "tag,IPv4 address" to the limited broadcast address on port 8888 so clients on the
        /// subnet can find the server. The address is resolved again on every call, and the using
        /// declaration disposes the socket when the method returns.
        /// </summary>
        private static void UDP_Process()
        {
            string localIPAdd = GetLocalIPAddress();

            //set up UDP so clients can find server on a given subnet

            byte[] sendbuf = Encoding.ASCII.GetBytes("BTD-200," + localIPAdd);

            using UdpClient udpClient = new UdpClient();
            udpClient.EnableBroadcast = true;
            udpClient.Send(sendbuf, sendbuf.Length, new IPEndPoint(System.Net.IPAddress.Broadcast, 8888));
        }

        /// <summary>
        /// Appends the '$' terminator and sends to all clients; unlike Handle_BTD_Data, nothing is
        /// stored in the database.
        /// </summary>
        public static void Forward_To_Clients(String msg)
        {
            if (AppDebugLogFile != null)
            {
                AppDebugLogFile.WriteMessage("Rx BTD Data, send to Client, Msg = ," + msg);
            }

            Broadcast(msg + "$");
        }

        /// <summary>
        /// New limits are checked only when the next handshake arrives; connections already
        /// admitted are not dropped.
        /// </summary>
        public static void Set_Max_Clients(int clients, int messengers, int admins)
        {
            maxClients = clients;
            maxMessengers = messengers;
            maxAdmins = admins;
        }

        /// <summary>
        /// Returns the first IPv4 address in the host's DNS entry, so the result depends on the
        /// resolver's address order. It throws when no IPv4 address exists.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());

            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        /// <summary>
        /// Forwards the message with a '$' terminator, then stores it without the terminator,
        /// stamped with msgTime.
        /// </summary>
        public static void Handle_BTD_Data(String msg, DateTime msgTime)
        {
            if (AppDebugLogFile != null)
            {
                AppDebugLogFile.WriteMessage("Rx BTD Data, send to Client, Msg = ," + msg);
            }

            Broadcast(msg + "$");
            dataBase.Insert_Command(msg, msgTime);
        }

        /// <summary>
        /// Reads field 1 as latitude and field 2 as longitude; field 0 is ignored. For example,
        /// "X,51.5,-0.12" gives 51.5 and -0.12. Invariant parsing expects a dot decimal separator.
        /// A bad longitude throws after latitude is already set, and then nothing is broadcast or
        /// saved.
        /// </summary>
        public static void Handle_Location(String msg)
        {
            System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;

            string[] tempPacketString = msg.Split(',');
            btdConfiguration.latitude = double.Parse(tempPacketString[1], invariantCulture);
            btdConfiguration.longitude = double.Parse(tempPacketString[2], invariantCulture);

            Broadcast(msg + "$");
            Save_XML();
        }

        /// <summary>
        /// Field 1 is stored as the admin hash exactly as received (it is not hashed here), then
        /// relayed and saved to the XML file.
        /// </summary>
        public static void Handle_Password(String msg)
        {
            string[] tempPacketString = msg.Split(',');
            btdConfiguration.adminHash = tempPacketString[1];

            Broadcast(msg + "$");
            Save_XML();
        }

        /// <summary>
        /// Parses fields 1 to 28 by position (field 0 is ignored), marks the device connected and
        /// broadcasts a rebuilt config message rather than the raw one. Latitude, longitude and
        /// PSRatioSens are not in this message, and nothing here is written to the XML file. A
        /// missing or malformed field throws partway through, leaving the fields before it updated.
        /// </summary>
        public static void Handle_BTD_Config(String msg)
        {
            System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;

            string[] tempPacketString = msg.Split(',');
            // Must fit in a byte (0 to 255), or byte.Parse throws.
            btdConfiguration.configFlags = byte.Parse(tempPacketString[1], invariantCulture);
            btdConfiguration.connected = true;
            btdConfiguration.ohRange = int.Parse(tempPacketString[2], invariantCulture);
            btdConfiguration.vRange = int.Parse(tempPacketString[3], invariantCulture);
            btdConfiguration.dRange = int.Parse(tempPacketString[4], invariantCulture);
            // Bit 0x80 of the flags decides dfFitted; for example, 0x81 gives true and 0x01 gives
            // false.
            btdConfiguration.dfFitted = Bit_Compare(btdConfiguration.configFlags, 0x80);
            btdConfiguration.pSnrSens = int.Parse(tempPacketString[5], invariantCulture);
            btdConfiguration.sSnrSens = int.Parse(tempPacketString[6], invariantCulture);
            btdConfiguration.chargedRainSens = int.Parse(tempPacketString[7], invariantCulture);
            btdConfiguration.elecFieldSens = int.Parse(tempPacketString[8], invariantCulture);
            btdConfiguration.dfSens = int.Parse(tempPacketString[9], invariantCulture);
            btdConfiguration.vicinFlashPerWarning = int.Parse(tempPacketString[10], invariantCulture);
            btdConfiguration.distFlashPerWarning = int.Parse(tempPacketString[11], invariantCulture);
            btdConfiguration.warningDelayPeriod = int.Parse(tempPacketString[12], invariantCulture);
            btdConfiguration.relayMode = int.Parse(tempPacketString[13], invariantCulture);
            btdConfiguration.mode1WarningActiveOn = int.Parse(tempPacketString[14], invariantCulture);
            btdConfiguration.mode1WarningActiveOff = int.Parse(tempPacketString[15], invariantCulture);
            btdConfiguration.mode1WarningPersPeriod = int.Parse(tempPacketString[16], invariantCulture);
            btdConfiguration.mode1AlertActiveOn = int.Parse(tempPacketString[17], invariantCulture);
            btdConfiguration.mode1AlertActiveOff = int.Parse(tempPacketString[18], invariantCulture);
            btdConfiguration.mode1AlertPersPeriod = int.Parse(tempPacketString[19], invariantCulture);
            btdConfiguration.mode2WarningPersPeriod = int.Parse(tempPacketString[20], invariantCulture);
            btdConfiguration.mode2AlertPersPeriod = int.Parse(tempPacketString[21], invariantCulture);
            btdConfiguration.cancellationOpLimit = int.Parse(tempPacketString[22], invariantCulture);

            // Fields 23 and 24 are minutes since midnight: 125 gives 2 hours and 5 minutes, that
            // is 02:05. A value of 1440 or more gives an hour of 24 or above, and the DateTime
            // constructor throws.
            Int32 relStartMinutes = int.Parse(tempPacketString[23], invariantCulture);
            Int32 relStartHours = relStartMinutes / 60;
            Int32 relStartMins = relStartMinutes - (relStartHours * 60);
            btdConfiguration.relayInactiveStartTime = new DateTime(2000, 1, 1, relStartHours, relStartMins, 00);

            Int32 relStopMinutes = int.Parse(tempPacketString[24], invariantCulture);
            Int32 relStopHours = relStopMinutes / 60;
            Int32 relStopMins = relStopMinutes - (relStopHours * 60);
            btdConfiguration.relayInactiveStopTime = new DateTime(2000, 1, 1, relStopHours, relStopMins, 00);

            btdConfiguration.selfTestRelayOnTime = int.Parse(tempPacketString[25], invariantCulture);
            btdConfiguration.selfTestRelayOffTime = int.Parse(tempPacketString[26], invariantCulture);

            btdConfiguration.sensorID = int.Parse(tempPacketString[27], invariantCulture);
            btdConfiguration.siteCorrection = float.Parse(tempPacketString[28], invariantCulture);

            // Clients receive the complete merged configuration, including values this message
            // does not carry.
            Broadcast(Create_Config_Msg());
        }

        public static void Set_Operating_Mode(int mode)
        {
            btdConfiguration.operatingMode = mode;
        }

        /// <summary>
        /// True when any bit of the mask is also set in compByte; for a multi-bit mask such as
        /// 0x06, 0x04 alone is enough.
        /// </summary>
        public static Boolean Bit_Compare(byte compByte, byte maskByte)
        {
            if ((compByte & maskByte) != 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// dataBase exists only after Main_App has run Start_DataBase.
        /// </summary>
        public static String Read_From_DB(DateTime sTime, DateTime eTime)
        {
            return dataBase.Read_DB(sTime, eTime);
        }

        /// <summary>
        /// Clears only the flag; clients learn of it in the next config message they receive.
        /// </summary>
        public static void BTD_Disconnect()
        {
            btdConfiguration.connected = false;
        }

        /// <summary>
        /// True while a Broadcast call is running.
        /// </summary>
        private static bool broadcasting = false;

        /// <summary>
        /// Sends msg unchanged, so callers must append the '$' terminator. The list is copied under
        /// the lock and written outside it, so a slow client cannot block connects or removals. A
        /// client whose write fails has KillRun called, but this method does not remove it from the
        /// list.
        /// </summary>
        public static void Broadcast(String msg)
        {
            // Avoid locking up clients list while trying to write to a client (can hang)
            List<HandleClient> clientSnapshot = new List<HandleClient>();

            broadcasting = true;

            lock (clientListLock)
            {
                int j;
                
                for (j = 0; j < clients.Count; j++)
                {
                    clientSnapshot.Add(clients[j]);
                }
            }

            int i;

            for (i = 0; i < clientSnapshot.Count; i++)
            {
                // Clients already stopped are skipped, even while still in the list.
                if (clientSnapshot[i].SetToRun)
                {
                    try
                    {
                        NetworkStream stream = clientSnapshot[i].ClientSocket.GetStream();

                        Byte[] bytes = null;

                        bytes = Encoding.ASCII.GetBytes(msg);

                        if (AppDebugLogFile != null)
                        {
                            AppDebugLogFile.WriteMessage("Server Broadcast, Msg = ," + msg + " Length " + bytes.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }

                        stream.Write(bytes, 0, bytes.Length);

                        /* Wait until all the data is written into stream */
                        stream.Flush();
                    }
                    catch
                    {
                        if (AppDebugLogFile != null)
                        {
                            AppDebugLogFile.WriteMessage("connection not found");
                        }

                        // Marks the failed client to stop; the remaining clients still receive the
                        // message.
                        clientSnapshot[i].KillRun();
                    }
                }
            }

            broadcasting = false;
        }

        /// <summary>
        /// Removes the first entry that is the same object (reference comparison); does nothing if
        /// it is absent.
        /// </summary>
        public static void RemoveFromClientList(HandleClient handleClient)
        {
            lock (clientListLock)
            {
                for (int j = 0; j < clients.Count; j++)
                {
                    if (clients[j] == handleClient)
                    {
                        clients.RemoveAt(j);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Only commands for the DEST_BS destination are forwarded; any other destination id is
        /// ignored without error.
        /// </summary>
        public static void Send_Command(Int32 DestModuleId, Int32 CommandId, Byte[] cmdString)
        {
            if (DestModuleId == BTD200BinaryInterface.Constants.DEST_BS)
            {
                BTD200BinaryInterface.TxMessageSend.SendCommandFromUICS(CommandId, cmdString);
            }
        }

        /// <summary>
        /// Loads saved values when the file exists; otherwise writes one from the current in-memory
        /// configuration, which is why Init_BTD_Config must run first.
        /// </summary>
        public static void Check_XML()
        {
            var folderOnCDrive = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bratevel", "Lightning Works Server");
            var location = Path.Combine(folderOnCDrive, "btdConfig.xml");
            bool exists = System.IO.File.Exists(location);

            if (exists)
            {
                Read_XML();
            }
            else
            {
                Save_XML(); // creates the XML
            }
        }

        /// <summary>
        /// Reads the root's child elements by position, not by name: first latitude, second
        /// longitude, third admin hash. Extra elements are ignored, missing ones leave the current
        /// values, and a malformed number throws.
        /// </summary>
        public static void Read_XML()
        {
            System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;

            var folderOnCDrive = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bratevel", "Lightning Works Server");
            var location = Path.Combine(folderOnCDrive, "btdConfig.xml");
            bool exists = System.IO.File.Exists(location);

            if (exists)
            {
                // Retrieve values from the xml configuration file
                // Needs the Lat Long to be saved before startup

                XmlDocument xmldoc = new XmlDocument();
                xmldoc.Load(location);

                int i = 0;
                // Renaming elements has no effect, but reordering them would swap which value goes
                // into which field.
                foreach (XmlNode node in xmldoc.DocumentElement.ChildNodes)
                {
                    string tmpStr = node.InnerText;
                    switch (i)
                    {
                        case 0: btdConfiguration.latitude = double.Parse(node.InnerText, invariantCulture);
                            break;
                        case 1: btdConfiguration.longitude = double.Parse(node.InnerText, invariantCulture);
                            break;
                        case 2: btdConfiguration.adminHash = node.InnerText;
                            break;
                        default:
                            break;
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Both branches build the same three-element document from the current configuration and
        /// save it to the same path, replacing any existing file. The element order must match what
        /// Read_XML expects by position.
        /// </summary>
        public static void Save_XML()
        {
            System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;

            var folderOnCDrive = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bratevel", "Lightning Works Server");
            var location = Path.Combine(folderOnCDrive, "btdConfig.xml");
            bool exists = System.IO.File.Exists(location);

            // Writes XML configuration file with lat/long etc
            if (exists)
            {
                //create xml
                string xmlString = "<xml>" + "<latitude>" + btdConfiguration.latitude.ToString(invariantCulture) + "</latitude>"
                                                 + "<longitude>" + btdConfiguration.longitude.ToString(invariantCulture) + "</longitude>"
                                                 + "<adminHash>" + btdConfiguration.adminHash + "</adminHash>" + "</xml>";

                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(xmlString);

                xmldoc.Save(location);
            }
            else
            {
                String defaults = "<xml>" + "<latitude>" + btdConfiguration.latitude.ToString(invariantCulture) + "</latitude>"
                                           + "<longitude>" + btdConfiguration.longitude.ToString(invariantCulture) + "</longitude>"
                                           + "<adminHash>" + btdConfiguration.adminHash + "</adminHash>" + "</xml>";

                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(defaults);
                xmldoc.Save(location);
            }
        }

        /// <summary>
        /// Hashes the salt bytes followed by the password bytes with SHA-256 and returns the
        /// 32-byte digest as a 44-character Base64 string. The same input always gives the same
        /// hash.
        /// </summary>
        private static String Generate_Hash(string typedPass)
        {
            byte[] passBytes = Encoding.ASCII.GetBytes(typedPass);
            byte[] saltBytes = Encoding.ASCII.GetBytes("btd200");

            // create the salted serial number
            byte[] saltedseriallNumberBytes = new byte[passBytes.Length + saltBytes.Length];
            byte[] hashSum = null;
            // Hash the text as it will help security for data storage
            // some SQL queries and keys are all displayed as text

            saltBytes.CopyTo(saltedseriallNumberBytes, 0);

            // The password goes after the salt, so swapping this order would change every stored
            // hash.
            passBytes.CopyTo(saltedseriallNumberBytes, saltBytes.Length);

            using (SHA256Managed sha256 = new SHA256Managed())
            {
                hashSum = sha256.ComputeHash(saltedseriallNumberBytes);
            }

            // Base64 output holds no XML-special characters, so Save_XML can insert it into its
            // XML string directly.
            return Convert.ToBase64String(hashSum);
        }

        public static String GetServerVersion()
        {
            // Returning the string "1.2.3.4"
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public static Byte[] GetServerVersionBytes()
        {
            Byte[] mgsVersion;

            mgsVersion = new Byte[4];

            Version version = Assembly.GetExecutingAssembly().GetName().Version;

            if ((version.Major >= 0) && (version.Major <= 255))
            {
                mgsVersion[0] = (byte)version.Major;
            }
            
            if ((version.Minor >= 0) && (version.Minor <= 255))
            {
                mgsVersion[1] = (byte)version.Minor;
            }
            
            if ((version.Build >= 0) && (version.Build <= 255))
            {
                mgsVersion[2] = (byte)version.Build;
            }
            if ((version.Revision >= 0) && (version.Revision <= 255))
            {
                mgsVersion[3] = (byte)version.Revision;
            }

            return mgsVersion;
        }

        /// <summary>
        /// Reads the build date from the assembly's AssemblyAppBuildDate attribute and returns an
        /// empty string when the attribute is absent.
        /// </summary>
        public static String GetServerBuildDate()
        {
            String value = "";

            Attribute attribute;

            // Get the assigned date of the dll
            attribute = Assembly.GetExecutingAssembly().GetCustomAttribute(typeof(AssemblyAppBuildDate));

            if (attribute != null)
            {
                value = ((AssemblyAppBuildDate)attribute).BuildDate;
            }

            return value;
        }

        /// <summary>
        /// Same lookup as GetServerBuildDate, using the AssemblyPartNumber attribute.
        /// </summary>
        public static String GetServerPartNumber()
        {
            String value = "";
            Attribute attribute;

            attribute = Assembly.GetExecutingAssembly().GetCustomAttribute(typeof(AssemblyPartNumber));

            if (attribute != null)
            {
                value = ((AssemblyPartNumber)attribute).PartNumber;
            }

            return value;
        }

        /// <summary>
        /// Always returns "N/A".
        /// </summary>
        public static String GetServerSerialNumber()
        {
            String value = "N/A";
            return value;
        }

        /// <summary>
        /// Slot 1 of ModuleInfos is this server's entry, so the array needs at least two elements.
        /// </summary>
        private static void SetServerModuleInfo()
        {
            int Index = 1;

            ModuleInfo.ModuleInfos[Index].Version = GetServerVersion();
            ModuleInfo.ModuleInfos[Index].BuildDate = GetServerBuildDate();
            ModuleInfo.ModuleInfos[Index].PartNumber = GetServerPartNumber();
        }

        /// <summary>
        /// For every slot except the server's slot 1, each field that is not "N/A" is replaced with
        /// "SN/C"; fields already "N/A" keep that value.
        /// </summary>
        private static void InitVersionInformation()
        {
            for (int i = 0; i < ModuleInfo.ModuleInfos.Length; i++)
            {
                // Dont change server
                if (i != 1)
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
        /// Delegates directly to SerialComs.ModuleCollected.
        /// </summary>
        public static Boolean ModuleCollected(Int32 ModuleNo)
        {
            return SerialComs.ModuleCollected(ModuleNo);
        }
    }
}
