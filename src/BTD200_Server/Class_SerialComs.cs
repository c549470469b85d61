/*
 * Drives the serial link as a polled state machine: each SerialApp call runs frame processing
 * while a port is in use, then advances the state. The states run from opening ports in turn,
 * through the protocol handshake and sending configuration, to connected monitoring. Each failure
 * after a port opens disconnects, closes it and moves on to the next port. A background SerialRead
 * thread, started in the INIT state, pulls data and restarts serialMonitor, which the connected
 * state uses to detect 75 s of silence. Init must run first because it wires the SerProtocol
 * events that steer the state, and all state is static and shared by both threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using BRATEVEL.BTD200_Common;
using BTD200BinaryInterface;

namespace UICS_Server_Service
{
    public static class SerialComs
    {
        /// <summary>
        /// Snapshot of the system's ports; it is reloaded only after NextPortNo has run past its
        /// end, so indexes stay valid during a pass.
        /// </summary>
        private static string[] PortNames = { };
        private static int NextPortNo = 0;

        /// <summary>
        /// Only the keys matter: each port's open failure is logged once, until some port opens and
        /// the set is cleared.
        /// </summary>
        private static readonly Dictionary<string, string> LastPortFail
            = new Dictionary<string, string>();

        private enum SerialAppStates
        {
            INIT, OPEN_PORT, PROTOCOL_CONNECT, APP_CONNECT, CONNECTED, SHUTDOWN
        }

        private const int protocolConnectMaxTries = 3;
        private static int protocolConnectTries = 0;
        private const int appConnectMaxTries = 1;
        private static int appConnectTries = 0;
        /// <summary>
        /// Raised when configuration must be sent in APP_CONNECT: on entering that state, and by
        /// TxCmdDisconnectedHandler.
        /// </summary>
        private static bool SendFailed = false;

        private static readonly SerialPort serialPort = new SerialPort();
        private static readonly Queue<byte[]> messageQ = new Queue<byte[]>();

        private static SerialAppStates serialAppState = SerialAppStates.INIT;
        /// <summary>
        /// Restarted by SerialRead on each successful read; in CONNECTED, more than 75000 ms means
        /// the link went silent.
        /// </summary>
        private static readonly Stopwatch serialMonitor = new Stopwatch();
        private static readonly Stopwatch maintenanceMonitor = new Stopwatch();
        private static readonly Stopwatch SearchingBroadcastTimer = new Stopwatch();
        private static DebugLogFile curDebugLogFile = null;

        private static IAnyLogOutput CommentryLogOutput { get; set; } = null;

        public static void Init()
        {
            CommentryLogOutput = new SerialComsLogOutput(curDebugLogFile);
            SerialFrame.Init(serialPort, messageQ, BTD200.RxCorruption,
                            BTD200.TxCorruption, Constants.MSGNO_BS, curDebugLogFile);
            SerialFrame.CommentryLogOutput = new SerialFrameLogOutput(curDebugLogFile);
            SerialFrame.DataLogOutput = curDebugLogFile;


            SerProtocol.Init(
                Constants.MSGNO_UICS,
                Constants.MSGNO_BS,
                Constants.DEST_UICS,
                Constants.DEST_BS,
                Constants.SOURCE_UICS,
                Constants.SOURCE_BS,
                Constants.TX_PACKID_UICSTXCMD_CONNECTREQUEST,
                Constants.RX_PACKID_UICSTXCMD_CONNECTACCEPT,
                Constants.RX_PACKID_BSTXCMD_CONNECTREQUEST,
                Constants.TX_PACKID_BSTXCMD_CONNECTACCEPT,
                RxMessageProcess.ProcessMessage
            );

            SerProtocol.TxCmdMaxRetriesReached += TxCmdDisconnectedHandler;
            SerProtocol.TxCmdBufferOverflow += TxCmdDisconnectedHandler;
            SerProtocol.RxCmdConnectEvent += RxCmdConnectHandler;
            SerProtocol.CommentryLogOutput = new SerProtocolLogOutput(curDebugLogFile);

            TxMessageSend.Init();

            RxMessageProcess.Init(maintenanceMonitor);
            RxMessageProcess.CommentryLogOutput = new RxMessageProcessLogOutput(curDebugLogFile);

            GetModuleInfoRestart();
        }

        // allows the port to be closed and SerialApp to exit without deadlocking
        public static void Shutdown()
        {
            // SHUTDOWN lies outside the frame-processing range and its case does nothing, so later
            // SerialApp calls have no effect.
            Stop();
            serialAppState = SerialAppStates.SHUTDOWN;
        }

        public static void SerialApp()
        {
            try
            {
                // Relies on the enum declaration order, so frames are processed only from
                // PROTOCOL_CONNECT through CONNECTED.
                if (serialAppState >= SerialAppStates.PROTOCOL_CONNECT &&
                    serialAppState <= SerialAppStates.CONNECTED)
                    SerialFrame.MessageProcess();

                CheckConnectionState();
            }
            catch (Exception error)
            {
                // Every exception is caught here, so a failing poll is logged and the next call
                // carries on.
                CommentryLogOutput?.WriteLine("SerialApp Exception: " + error);
            }
        }

        private static void BroadcastSearching()
        {
            // Sends "SEARCHING" at most once per 5000 ms of timer time; Restart zeroes the timer
            // and keeps it running.
            if (SearchingBroadcastTimer.ElapsedMilliseconds >= 5000)
            {
                SearchingBroadcastTimer.Restart();
                BTD200.Forward_To_Clients("SEARCHING");
            }
        }

        private static void TryNextPort()
        {
            // The next OPEN_PORT poll tries the port at NextPortNo.
            SerProtocol.TxCmdDisconnect();
            ClosePort();
            serialAppState = SerialAppStates.OPEN_PORT;
        }

        private static void TxCmdReconnect()
        {
            // Runs on RxCmdConnectEvent; the port stays open and the handshake restarts with a
            // fresh try count.
            SerProtocol.TxCmdDisconnect();
            protocolConnectTries = 0;
            serialAppState = SerialAppStates.PROTOCOL_CONNECT;
        }

        public static void SetConnected()
        {
            // This is the only way into CONNECTED, and repeated calls while already connected do
            // nothing.
            if (serialAppState != SerialAppStates.CONNECTED)
            {
                serialAppState = SerialAppStates.CONNECTED;
                serialMonitor.Start();
                CommentryLogOutput?.WriteLine("App Connected");
                SearchingBroadcastTimer.Reset();
                GetModuleInfoRestart();
                TxMessageSend.GetSystemStatus();

                // try last successful port first next time
                if (NextPortNo > 0) NextPortNo--;
            }
        }

        private static void CheckConnectionState()
        {
            switch (serialAppState)
            {
                case SerialAppStates.INIT:
                    // INIT is left on the first poll, so one read thread is started; as a
                    // background thread it does not keep the process alive.
                    Thread readThread = new Thread(SerialRead)
                   {
                        Name = "SerialRead",
                        IsBackground = true
                    };
                    readThread.Start();
                    CommentryLogOutput?.WriteLine("Serial App Initialisation");
                    serialAppState = SerialAppStates.OPEN_PORT;
                    SearchingBroadcastTimer.Start();
                    break;

                case SerialAppStates.OPEN_PORT:
                    BroadcastSearching();

                    // PortNames starts empty with NextPortNo at 0, so the first poll loads the
                    // list; while there are no ports, NextPortNo stays 0 and the list is reloaded
                    // on every poll.
                    if (NextPortNo >= PortNames.Length)
                    {
                        PortNames = SerialPort.GetPortNames();
                        NextPortNo = 0;
                    }

                    if (PortNames.Length == 0)
                    {
                        //no available serial ports - keep waiting
                        break;
                    }

                    if (!OpenPort(PortNames[NextPortNo]))
                    {
                        if (!LastPortFail.ContainsKey(PortNames[NextPortNo]))
                        {
                            CommentryLogOutput?.WriteLine("Failed to open port " + PortNames[NextPortNo]);
                            LastPortFail.Add(PortNames[NextPortNo], "");
                        }
                    }
                    else
                    {
                        CommentryLogOutput?.WriteLine("Opened port " + PortNames[NextPortNo]);
                        LastPortFail.Clear();
                        protocolConnectTries = 0;
                        serialAppState = SerialAppStates.PROTOCOL_CONNECT;
                    }

                    // Advanced after a success too; SetConnected steps it back.
                    NextPortNo++;
                    break;

                case SerialAppStates.PROTOCOL_CONNECT:
                    BroadcastSearching();
                    if (SerProtocol.TxCmdIsConnected())
                    {
                        serialAppState = SerialAppStates.APP_CONNECT;
                        appConnectTries = 0;
                        // Makes the first APP_CONNECT poll send the configuration.
                        SendFailed = true;
                    }
                    else
                    {
                        if (protocolConnectTries >= protocolConnectMaxTries)
                        {
                            CommentryLogOutput?.WriteLine("Protocol Connect retries exceeded");
                            TryNextPort();
                        }
                        else
                        {
                            // Only attempts for which TxCmdInitCheck returns true count toward the
                            // limit of 3.
                            if (SerProtocol.TxCmdInitCheck())
                                protocolConnectTries++;
                        }
                    }

                    break;

                case SerialAppStates.APP_CONNECT:
                    BroadcastSearching();
                    SerProtocol.TxCmdResendCheck();
                    if (!SerProtocol.TxCmdIsConnected())
                    {
                        CommentryLogOutput?.WriteLine("Protocol error detected");
                        TryNextPort();
                    }
                    else
                    {
                        if (!serialPort.IsOpen)
                        {
                            CommentryLogOutput?.WriteLine("Serial port found closed");
                            TryNextPort();
                        }
                        else
                        {
                            // With appConnectMaxTries at 1 the configuration is sent once; if
                            // SendFailed is raised again, the next poll gives up on the port.
                            if (SendFailed)
                            {
                                if (appConnectTries >= appConnectMaxTries)
                                {
                                    CommentryLogOutput?.WriteLine("App connect retries exceeded");
                                    TryNextPort();
                                }
                                else
                                {
                                    SendFailed = false;
                                    TxMessageSend.SendConfig();
                                    appConnectTries++;
                                }
                            }
                        }
                    }

                    break;

                case SerialAppStates.CONNECTED:
                    SerProtocol.TxCmdResendCheck();
                    CheckMaintenanceMode();
                    GetModuleInfos();

                    // Reset also stops the stopwatch; SerialRead or SetConnected starts it again.
                    if (serialMonitor.ElapsedMilliseconds > 75000)
                    {
                        serialMonitor.Reset();
                        BTD200.Broadcast("BTD-Disconnected$");
                        CommentryLogOutput?.WriteLine("BTD-Disconnected: No activity from BS");
                        BTD200.Set_Operating_Mode((long)OperatingModes.UnitReset);
                        BTD200.BTD_Disconnect();
                        TryNextPort();
                    }
                    else
                    {
                        if (!SerProtocol.TxCmdIsConnected())
                        {
                            BTD200.Broadcast("BTD-Disconnected$");
                            CommentryLogOutput?.WriteLine("BTD-Disconnected: Protocol error detected");
                            BTD200.Set_Operating_Mode((long)OperatingModes.UnitReset);
                            BTD200.BTD_Disconnect();
                            TryNextPort();
                        }
                        else
                        {
                            if (!serialPort.IsOpen)
                            {
                                SerProtocol.TxCmdDisconnect();
                                BTD200.Broadcast("BTD-Disconnected$");
                                CommentryLogOutput?.WriteLine("BTD-Disconnected: Found serial port closed");
                                BTD200.Set_Operating_Mode((long)OperatingModes.UnitReset);
                                BTD200.BTD_Disconnect();
                                TryNextPort();
                            }
                        }
                    }

                    break;

                case SerialAppStates.SHUTDOWN:
                    break;

                default:
                    serialAppState = SerialAppStates.INIT;
                    SearchingBroadcastTimer.Reset();
                    break;
            }
        }

        private static bool OpenPort(string portName)
        {
            try
            {
                serialPort.PortName = portName;
                serialPort.BaudRate = 57600;
                serialPort.Open();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        private static void ClosePort()
        {
            try
            {
                serialPort.Close();
            }
            catch (Exception error)
            {
                CommentryLogOutput?.WriteLine(error.ToString());
            }
        }

        private static void CheckMaintenanceMode()
        {
            // maintenanceMonitor is also handed to RxMessageProcess.Init. After 600000 ms (10
            // minutes) start-sampling is sent, and Reset stops the stopwatch, so nothing in this
            // class lets this fire again until it is started once more.
            if (serialAppState == SerialAppStates.CONNECTED
                && maintenanceMonitor.ElapsedMilliseconds > 600000)
            {
                maintenanceMonitor.Reset();
                TxMessageSend.SendStartSampling();
            }
        }

        private const int GetModuleMaxTries = 3;
        private static int GetModuleTriesLeft = GetModuleMaxTries;
        public static int GetModuleNext = 0;

        private static int GetModuleIntervalCount = 5; //wait before first try (useful if appconnect triggers early retries)
        private static bool GetModulePending = false;
        private static readonly int GetModuleFirst = 0;
        private static readonly int GetModuleEnd = ModuleInfo.ModuleInfos.Length;

        private static readonly bool[] GetModuleDones = new bool[ModuleInfo.ModuleInfos.Length];

        /// <summary>
        /// Requests module info one module at a time with at most one request pending. Once the
        /// start delay counts down to 0, each CONNECTED poll may request GetModuleNext, and
        /// GetModuleInfoReceived clears the pending flag and moves on.
        /// </summary>
        private static void GetModuleInfos()
        {
            // The UICS entry is skipped, which uses up this poll.
            if (GetModuleNext == (int)ModuleInfo.InfoModuleIDs.UICS)
            {
                GetModuleNext++;
                return;
            }

            if (GetModuleIntervalCount > 0)
                GetModuleIntervalCount--;

            if (GetModuleTriesLeft <= 0 || GetModuleIntervalCount != 0 || GetModulePending)
                return;

            GetModulePending = true;
            TxMessageSend.SendGetModuleInfo(GetModuleNext);
        }

        private static void GetModuleInfoRestart()
        {
            GetModuleTriesLeft = GetModuleMaxTries;
            GetModuleNext = GetModuleFirst;
            // Both Init and SetConnected come through here, so this delay of 20 polls, not the
            // field's initial 5, applies after every connection.
            GetModuleIntervalCount = 20;
            GetModulePending = false;

            for (int index = 0; index < GetModuleDones.Length; index++)
                GetModuleDones[index] = false;
        }

        /// <summary>
        /// Advances to the next module. Wrapping past the end uses up one pass, so 3 tries allow at
        /// most three passes. Polling stops early once no module still has the not-collected serial
        /// number. The pending flag is cleared even after polling has stopped.
        /// </summary>
        public static void GetModuleInfoReceived()
        {
            if (GetModuleTriesLeft > 0)
            {
                GetModuleNext++;
                if (GetModuleNext >= GetModuleEnd)
                {
                    GetModuleNext = GetModuleFirst;
                    GetModuleTriesLeft--;

                    int index;
                    for (index = GetModuleFirst; index < GetModuleEnd; index++)
                        if (ModuleInfo.ModuleInfos[index].SerialNumber == ModuleInfo.ModInfoBSNotCollected)
                            break;

                    if (index == GetModuleEnd)
                        GetModuleTriesLeft = 0;
                }
            }

            GetModulePending = false;
        }

        /// <summary>
        /// ModuleNo indexes the same range as ModuleInfo.ModuleInfos; a value outside it throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static bool ModuleCollected(int ModuleNo)
        {
            return GetModuleDones[ModuleNo];
        }

        public static void FlagGetModuleDone(int modId)
        {
            GetModuleDones[modId] = true;
        }

        private static void TxCmdDisconnectedHandler(object sender, EventArgs e)
        {
            // Acts only in APP_CONNECT, where it makes the next poll resend configuration or give
            // up on the port.
            if (serialAppState == SerialAppStates.APP_CONNECT)
                SendFailed = true;
        }

        private static void RxCmdConnectHandler(object sender, EventArgs e)
        {
            TxCmdReconnect();
        }

        /// <summary>
        /// Set by SerialRead and cleared by Stop, which is called from another thread.
        /// </summary>
        private static bool serialReadRunning = false;

        public static void Stop()
        {
            serialReadRunning = false;
        }

        /// <summary>
        /// Runs on the thread started in INIT until Stop is called, sleeping 100 ms whenever a read
        /// attempt returns false.
        /// </summary>
        public static void SerialRead()
        {
            serialReadRunning = true;
            while (serialReadRunning)
            {
                if (SerialFrame.SerialPortDataReceived())
                    serialMonitor.Restart();
                else
                    Thread.Sleep(100); //no data available, wait a while before retrying
            }
        }
    }
}
