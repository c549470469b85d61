using BRATEVEL.BTD.Common;
using BRATEVEL.BTD.Protocol;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.IO.Ports;

namespace LW_Server
{
  /// <summary>
  /// Drives the serial link through its states from a single loop thread, while a background thread
  /// reads the port. All state is static, so there is only one link per process.
  /// </summary>
  public static class SerialComs
  {
    #region Variables, etc

    /// <summary>
    /// Number of times to retry connection to comms protocol on active port before Port Restart Attempt
    /// </summary>
    private const int protocolConnectMaxTries = 3;

    /// <summary>
    /// Number of times to retry connection to application on active port before Port Restart Attempt
    /// </summary>
    private const int appConnectMaxTries = 1;


    /// <summary>
    /// Number of times to retry Get Module Info round on failure
    /// </summary>
    private const int GetModuleMaxTries = 3;



    /// <summary>
    /// names of ports remaining to be tested on startup
    /// </summary>
    private static string[] PortNames = new string[0];

    /// <summary>
    /// index into PortNames for port to be opened next
    /// </summary>
    private static int NextPortNo = 0;

    /// <summary>
    /// Record of failure during attempts to open ports
    /// </summary>
    private static readonly Dictionary<string, string> LastPortFail = new Dictionary<string, string>();


    /// <summary>
    /// Number of times this serial port has connected to the comms protocol
    /// </summary>
    private static int protocolConnectTries = 0;

    /// <summary>
    /// Number of times this serial port has connected to the application
    /// </summary>
    private static int appConnectTries = 0;

    /// <summary>
    /// flag that a valid serial device was not found on current port
    /// </summary>
    private static bool SendFailed = false;


    /// <summary>
    /// serial port
    /// </summary>
    private static readonly SerialPort serialPort = new SerialPort();

    /// <summary>
    /// Queue of received messages waiting to be processed
    /// </summary>
    private static readonly Queue<byte[]> messageQ = new Queue<byte[]>();

    private enum SerialAppStates { INIT, OPEN_PORT, PROTOCOL_CONNECT, APP_CONNECT, APP_CONNECTED, SHUTDOWN }
    /// <summary>
    /// Current state of serial app for controlling connection of serial port
    /// </summary>
    private static SerialAppStates serialAppState = SerialAppStates.INIT;

    /// <summary>
    /// Count body of messages received over port
    /// </summary>
    private static readonly Stopwatch serialMonitor = new Stopwatch();
    /// <summary>
    /// Count body of messages received over port during Maintenance Mode
    /// </summary>
    private static readonly Stopwatch maintenanceMonitor = new Stopwatch();
    private static readonly Stopwatch SearchingBroadcastTimer = new Stopwatch();

    /// <summary>
    /// Reference to current debug log file
    /// </summary>
    private static DebugLogFile curDebugLogFile = null;

    private static IAnyLogOutput CommentryLogOutput { get; set; } = null;


    /// <summary>
    /// set false to terminate Serial Thread
    /// </summary>
    private static bool _serialReadRun = false;

    /// <summary>
    /// set false by Serial Thread to note it is terminated
    /// </summary>
    private static bool _serialReadRunning = false;

    //
    // Get Module Info
    //

    private static int GetModuleTriesLeft = GetModuleMaxTries;  // rounds of tries remaining to get a module
    /// <summary>
    /// next module for which get module info is to be sent
    /// </summary>
    public static int GetModuleNext = 0;
    private static int GetModuleIntervalCount = 5;         // start delay
    private static bool GetModulePending = false;  // Waiting reply to last fame sent
    private static readonly int GetModuleFirst = 0;
    private static readonly int GetModuleEnd = ModuleInfo.ModuleInfos.Length;
    private static readonly bool[] GetModuleDones = new bool[ModuleInfo.ModuleInfos.Length];


    private static string _setFirstPort = "";
    private static bool _PortMissingReported = false;
    #endregion



    #region Public Methods

    #region Thread Related
    /// <summary>
    /// Initialise Serial App
    /// </summary>
    public static void Init(
      bool writeSerialDebugLogFile,
      bool serialLogFrameData,
      bool serialConsoleAppCommentry,
      bool serialConsolePacketCommentry,
      bool serialConsoleFrameCommentry,
      bool serialConsoleFrameErrors,
      bool serialConsoleFrameData,
      bool serialConsoleProtocolCommentry,
      bool serialConsoleRxMessageCommentry,
      bool serialConsoleRxMessageErrors)
    {
      if (writeSerialDebugLogFile)
      {
        curDebugLogFile = new DebugLogFile();
        string logpath = Path.Combine(BTD200.ServerExtraFilesFolderPath(), "Serial Logs");
        if (!Directory.Exists(logpath)) { Directory.CreateDirectory(logpath); }

        // If the file fails to open, the reference is nulled. The log outputs below then write
        // only to the console.
        if (!curDebugLogFile.Open(logpath, "serial", DateTime.UtcNow, out _)) { curDebugLogFile = null; BTD200.ServiceDebugLogFile?.WriteLine("Error opening Serial Log File"); }
      }
      CommentryLogOutput = new SerialComsLogOutput(curDebugLogFile, serialConsoleAppCommentry);

      SerialFrame.PacketCommentryLogOutput = new SerialFrameLogOutput(curDebugLogFile, true, serialConsolePacketCommentry);
      SerialFrame.CommentryLogOutput = new SerialFrameLogOutput(curDebugLogFile, true, serialConsoleFrameCommentry);
      SerialFrame.ErrorLogOutput = new SerialFrameLogOutput(curDebugLogFile, true, serialConsoleFrameErrors);
      SerialFrame.DataLogOutput = new SerialFrameLogOutput(curDebugLogFile, serialLogFrameData, serialConsoleFrameData);

      // SerialFrame is given the port and queue before SerProtocol is set up on top of it.
      SerialFrame.Init(serialPort, messageQ, BTD200.RxCorruption, BTD200.TxCorruption, Constants.MSGNO_BS);
      SerProtocol.Init(
        Constants.MSGNO_UICS,                           // our command source
        Constants.MSGNO_BS,                             // their command source
        Constants.DEST_UICS,                            // our dest
        Constants.DEST_BS,                              // their dest
        Constants.SOURCE_UICS,                          // our source
        Constants.SOURCE_BS,                            // their source
        Constants.TX_PACKID_UICSTXCMD_CONNECTREQUEST,   // Tx connect
        Constants.RX_PACKID_UICSTXCMD_CONNECTACCEPT,    // Tx connect accept
        Constants.RX_PACKID_BSTXCMD_CONNECTREQUEST,     // Rx connect
        Constants.TX_PACKID_BSTXCMD_CONNECTACCEPT,      // Rx connect accept
        new SerProtocol.RxMessageProcessDelegate(RxMessageProcess.ProcessMessage));         // Rx message handler delegate
      // Both max retries and buffer overflow are handled alike. They matter only in APP_CONNECT.
      SerProtocol.TxCmdMaxRetriesReached += TxCmdDisconnectedHandler;
      SerProtocol.TxCmdBufferOverflow += TxCmdDisconnectedHandler;
      SerProtocol.RxCmdConnectEvent += RxCmdConnectHandler;

      SerProtocol.CommentryLogOutput = new SerProtocolLogOutput(curDebugLogFile, serialConsoleProtocolCommentry);


      TxMessageSend.Init();
      RxMessageProcess.Init(maintenanceMonitor);
      RxMessageProcess.CommentryLogOutput = new RxMessageProcessLogOutput(curDebugLogFile, serialConsoleRxMessageCommentry);
      RxMessageProcess.ErrorLogOutput = new RxMessageProcessLogOutput(curDebugLogFile, serialConsoleRxMessageErrors);
      GetModuleInfoRestart();
    }

    /// <summary>
    /// Shutdown Serial App
    /// </summary>
    public static void Shutdown()
    {
      StopSerialReadThread();
      CommentryLogOutput?.WriteLine("Serial Comms Shutdown");
      serialAppState = SerialAppStates.SHUTDOWN;
    }

    /// <summary>
    /// Thread main loop for serial comms
    /// </summary>
    public static void SerialApp()
    {
      try
      {

        // process any received messages
        if (serialAppState == SerialAppStates.PROTOCOL_CONNECT || serialAppState == SerialAppStates.APP_CONNECT || serialAppState == SerialAppStates.APP_CONNECTED)
        {
          SerialFrame.MessageProcess();
        }
        CheckConnectionState();
      }
      catch (Exception e)
      {
        // Any exception from a pass stops the service rather than being retried.
        BTD200.ServiceErrorStop("SerialApp Exception: ", e);
      }
    }

    private static void BroadcastSearching()
    {
      // Broadcasts SEARCHING at most every 5000 ms. The timer is Reset on APP_CONNECTED, so no
      // broadcasts happen while connected.
      if (SearchingBroadcastTimer.ElapsedMilliseconds >= 5000)
      {
        SearchingBroadcastTimer.Restart();
        BTD200.ForwardToClients("SEARCHING");
      }
    }
    /// <summary>
    /// attempt connection on new port
    /// </summary>
    private static void TryNextPort()
    {
      // send disconnect to BS.
      SerProtocol.TxCmdDisconnect();
      // The disconnect is issued while the port is still open, before it is closed.
      ClosePort();
      serialAppState = SerialAppStates.OPEN_PORT;
      SearchingBroadcastTimer.Restart();
    }
    /// <summary>
    /// try to re-establish comms protocol connection on current port
    /// </summary>
    private static void TxCmdReconnect()
    {
      SerProtocol.TxCmdDisconnect();
      protocolConnectTries = 0;
      serialAppState = SerialAppStates.PROTOCOL_CONNECT;
      // A running timer is left alone so the 5 s broadcast cadence is kept.
      if (!SearchingBroadcastTimer.IsRunning) { SearchingBroadcastTimer.Restart(); }
    }
    /// <summary>
    /// Called by App to flag as Connected application
    /// </summary>
    public static void SetAppConnected()
    {
      // check for a change
      if (serialAppState != SerialAppStates.APP_CONNECTED)
      {
        // Reaching APP_CONNECTED starts the inactivity timer, stops the SEARCHING broadcasts,
        // restarts the module info rounds and asks for system status. These run only on the change
        // of state.
        serialAppState = SerialAppStates.APP_CONNECTED;
        serialMonitor.Start();
        CommentryLogOutput?.WriteLine("App Connected");
        SearchingBroadcastTimer.Reset();
        
         
        // request the Module Informations
        GetModuleInfoRestart();


        TxMessageSend.GetSystemStatus();

        // this is a good candidate so promote it in the rotation
        if (NextPortNo > 0) { NextPortNo--; }
      }
    }
    #endregion

    #region Serial Connection and Loop States

    private static void CheckConnectionState()
    {
      switch (serialAppState)
      {
        case SerialAppStates.INIT:
          // start serial read thread
          Thread thread = new Thread(SerialRead) { Name = "SerialRead", IsBackground = true };
          // As a background thread it does not keep the process alive at exit.
          thread.Start();

          CommentryLogOutput?.WriteLine("Serial App Initialisation");

          // The configured port is captured before the first OPEN_PORT pass uses it.
          _setFirstPort = BTD200.ComPortName;

          serialAppState = SerialAppStates.OPEN_PORT;
          SearchingBroadcastTimer.Restart();
          break;
        case SerialAppStates.OPEN_PORT: // try each port 
          {
            BroadcastSearching();

            // The port list is reloaded once every port has been tried. When a port is specified
            // it is reloaded on every pass, so a USB adaptor plugged in later is still found.
            if (NextPortNo >= PortNames.Length || BTD200.SpecifyComPort)
            {
              // reload port list
              PortNames = SerialPort.GetPortNames();

              // clamp listing  to last sucess first
              NextPortNo = 0;
              while (NextPortNo < PortNames.Length)
              {
                // Port names are matched without regard to case.
                if (PortNames[NextPortNo].ToUpper() == _setFirstPort.ToUpper()) { break; }
                NextPortNo++;
              }
              if (BTD200.SpecifyComPort)
              {
                // This is reported only once. The flag is cleared only when a port opens.
                if (NextPortNo >= PortNames.Length && !_PortMissingReported) { CommentryLogOutput?.WriteLine("Specified port not found (USB Serial adaptor not plugged in?) : " + _setFirstPort); _PortMissingReported = true; }
              }
              else
              {
                // When no port is specified, the saved name only decides where the first scan
                // starts. If it is not in the list, the scan starts at index 0.
                _setFirstPort = "";
                if (NextPortNo >= PortNames.Length) { NextPortNo = 0; }
              }
            }

            // If no port was found, the state stays OPEN_PORT and the list is checked again on the
            // next pass.
            if (NextPortNo >= PortNames.Length)
            {
              // didnt locate a port
            }
            else
            {
              if (!OpenPort(PortNames[NextPortNo]))
              {
                // Each failing port is logged only once. The record is cleared as soon as any port
                // opens, so failures are reported afresh after a later loss.
                if (!LastPortFail.ContainsKey(PortNames[NextPortNo]))
                {
                  CommentryLogOutput?.WriteLine("Failed to open port " + PortNames[NextPortNo]);
                  LastPortFail.Add(PortNames[NextPortNo], "");
                }
              }
              else
              {  // port found now try connection to BTD-200 protocol
                CommentryLogOutput?.WriteLine("Opened port " + PortNames[NextPortNo]);

                BTD200.SetComPortName(PortNames[NextPortNo]);
                LastPortFail.Clear();
                _PortMissingReported = false;
                protocolConnectTries = 0;
                serialAppState = SerialAppStates.PROTOCOL_CONNECT;
              }
              // This advances after both success and failure, so after an open it points one past
              // the open port. SetAppConnected steps it back so that port is tried first next
              // time.
              NextPortNo++;
            }
          }
          break;
        case SerialAppStates.PROTOCOL_CONNECT:
          {
            BroadcastSearching();
            // found port, try connecting to comms protocol
            if (SerProtocol.TxCmdIsConnected())
            {// Cool, we're connected!

              serialAppState = SerialAppStates.APP_CONNECT;
              appConnectTries = 0;
              // Setting this makes the APP_CONNECT state send the config request on its first
              // pass.
              SendFailed = true;  // leverage existing code to trigger first send
            }
            else
            if (protocolConnectTries >= protocolConnectMaxTries)
            {
              CommentryLogOutput?.WriteLine("Protocol Connect retries exceeded");
              TryNextPort();
            }
            else
            if (SerProtocol.TxCmdInitCheck())  // wait if comms is busy sending connect
            {
              // A try is counted only when TxCmdInitCheck returns true. After 3 counted tries the
              // next port is tried.
              protocolConnectTries++;
            }
          }
          break;
        case SerialAppStates.APP_CONNECT:
          {
            BroadcastSearching();
            SerProtocol.TxCmdResendCheck();
            // connect comms protocol suceeded, now try and connect to application
            if (!SerProtocol.TxCmdIsConnected())
            {   // protocol error 
              CommentryLogOutput?.WriteLine("Protocol error detected");
              TryNextPort();
            }
            else
            if (!serialPort.IsOpen)
            {   // port closed
              CommentryLogOutput?.WriteLine("Serial port found closed");
              TryNextPort();
            }
            else
            if (SendFailed)
            {
              // appConnectMaxTries is 1, so only one config request is sent per port. A second
              // failure report from TxCmdDisconnectedHandler moves on to the next port.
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
          break;
        case SerialAppStates.APP_CONNECTED:
          SerProtocol.TxCmdResendCheck();
          CheckMaintenanceMode();
          GetModuleInfos();
          // connection all good, lets check we are still connected
          if (serialMonitor.ElapsedMilliseconds > 75000)
          { // no messages from BN/C for some time
            // SerialRead restarts this timer on every received chunk, so 75000 ms means 75 s with
            // no data. Reset leaves it stopped until data or SetAppConnected starts it again.
            serialMonitor.Reset();
            BTD200.Broadcast("BTD-DISCONNECTED");
            CommentryLogOutput?.WriteLine("BTD-Disconnected: No activity from BS");
            BTD200.Set_Operating_Mode((int)ePrimaryState.Disconnected);
            BTD200.BTD_Disconnect();
            // protocol disconnected on close
            TryNextPort();
          }
          else
          if (!SerProtocol.TxCmdIsConnected())
          { // protocol error 
            BTD200.Broadcast("BTD-DISCONNECTED");
            CommentryLogOutput?.WriteLine("BTD-Disconnected: Protocol error detected");
            BTD200.Set_Operating_Mode((int)ePrimaryState.Disconnected);
            BTD200.BTD_Disconnect();
            TryNextPort();
          }
          else
          if (!serialPort.IsOpen)
          { // port closed
            SerProtocol.TxCmdDisconnect();    // resets comms protocol. 
            BTD200.Broadcast("BTD-DISCONNECTED");
            CommentryLogOutput?.WriteLine("BTD-Disconnected: Found serial port closed");
            BTD200.Set_Operating_Mode((int)ePrimaryState.Disconnected);
            BTD200.BTD_Disconnect();
            TryNextPort();
          }
          break;
        case SerialAppStates.SHUTDOWN:
          break;
        // An unknown state restarts from INIT, which starts another read thread.
        default:    // any other state balsk back to INIT
          serialAppState = SerialAppStates.INIT;
          SearchingBroadcastTimer.Reset();
          break;
      }
    }

    private static bool OpenPort(string portName)
    {
      try
      {
        // Settings are applied before Open: 57600 baud and a 1000 ms write timeout. Any failure to
        // open returns false, and the caller logs it.
        serialPort.PortName = portName;           //  first try
        serialPort.BaudRate = 57600;
        serialPort.WriteTimeout = 1000;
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
      catch (Exception e)
      {
        // Close errors are logged and never passed to the state machine.
        CommentryLogOutput?.WriteLine(e.ToString());
      }
    }
    /// <summary>
    /// detect has been in maintenance mode too long and cancelled it
    /// </summary>
    private static void CheckMaintenanceMode()
    {
      if (serialAppState == SerialAppStates.APP_CONNECTED)
      {
        // 600000 ms is 10 minutes. Reset leaves the stopwatch stopped at zero, so start sampling
        // is sent once until the stopwatch is started again.
        if (maintenanceMonitor.ElapsedMilliseconds > 600000)
        {
          maintenanceMonitor.Reset();
          TxMessageSend.SendStartSampling();
        }
      }
    }
    private static void GetModuleInfos()
    {
      // The UICS module is skipped without a request or reply. GetModuleNext simply moves past it.
      if (GetModuleNext == (int)ModuleInfo.InfoModuleIDs.UICS) { GetModuleNext++; return; }    // skip BTD200 module

      // The countdown drops by one per APP_CONNECTED pass. No request goes out until it reaches
      // zero.
      if (GetModuleIntervalCount > 0) { GetModuleIntervalCount--; }

      if (GetModuleTriesLeft > 0)
      {
        if (GetModuleIntervalCount == 0)
        {
          // Only one request is outstanding at a time. GetModuleInfoReceived clears the flag.
          if (!GetModulePending)
          {
            GetModulePending = true;
            TxMessageSend.SendGetModuleInfo(GetModuleNext);
          }
        }
      }
    }
    private static void GetModuleInfoRestart()
    {
      GetModuleTriesLeft = GetModuleMaxTries;
      GetModuleNext = GetModuleFirst;
      // After a restart, the first request waits 20 passes of the loop.
      GetModuleIntervalCount = 20;  // max base on normal time (500ms) rather than SOH rate change (100 ms).
      GetModulePending = false;
      for (int i = 0; i < GetModuleDones.Length; i++)
      {
        GetModuleDones[i] = false;
      }
    }
    public static void GetModuleInfoReceived()
    {
      // check for completeion of round of module info gets
      if (GetModuleTriesLeft > 0)
      {
        // Each reply moves on to the next module. At the end of a round the index wraps to the
        // first module and one round is used up, for at most 3 rounds.
        GetModuleNext++;
        if (GetModuleNext >= GetModuleEnd)
        {
          GetModuleNext = GetModuleFirst;
          GetModuleTriesLeft--;

          // check all data collected
          int i = GetModuleFirst;
          for (; i < GetModuleEnd; i++)
          {
            // Another round is needed only while some module's serial number is still "BN/C". If
            // none is, the remaining tries are set to zero.
            if (ModuleInfo.ModuleInfos[i].SerialNumber == "BN/C") { break; }
          }
          if (i == GetModuleEnd) { GetModuleTriesLeft = 0; }  // yes it did, no need to continue
        }
      }
      // This is cleared even when no rounds remain, so a late reply cannot leave the flag stuck.
      GetModulePending = false;
    }
    /// <summary>
    /// ModuleNo must be within the ModuleInfos range, or an IndexOutOfRangeException is thrown.
    /// </summary>
    public static bool ModuleCollected(int ModuleNo)
    {
      return GetModuleDones[ModuleNo];
    }
    /// <summary>
    /// modId must be within the ModuleInfos range, or an IndexOutOfRangeException is thrown.
    /// </summary>
    public static void FlagGetModuleDone(int modId)
    {
      GetModuleDones[modId] = true;
    }

    /// <summary>
    /// serial port no longer accepting commands from Tx Protocol Process, so as far as can tell, comms is managed elsewhere. Disconnect and restart comms protocol.
    /// </summary>
    private static void TxCmdDisconnectedHandler(object sender, EventArgs e)
    {
      if (serialAppState == SerialAppStates.APP_CONNECT)
      {
        SendFailed = true;
      }
    }

    /// <summary>
    /// serial port sending connect rather than disconnect, so something elsewhere believe it is talking to BTD-200
    /// </summary>
    private static void RxCmdConnectHandler(object sender, EventArgs e)
    {
      // should force a disconnect from the BTD-200, but that would constitute a hack into a potential 3rd party system, so just disconnect protocol.
      TxCmdReconnect();
    }


    public static void StopSerialReadThread()
    {
      _serialReadRun = false;
    }
    public static bool SerialThreadIsRunning()
    {
      return _serialReadRunning;
    }
    /// <summary>
    /// Runs on the background thread started in INIT. It polls for data and sleeps 100 ms when
    /// nothing arrived.
    /// </summary>
    public static void SerialRead()
    {
      _serialReadRunning = true;
      _serialReadRun = true;
      while (_serialReadRun)
      {
        if (SerialFrame.SerialPortDataReceived())
        {
          serialMonitor.Restart();
        }
        else
        {
          System.Threading.Thread.Sleep(100);
        }
      }
      _serialReadRunning = false;
    }
    #endregion

    #endregion
  }


  /// <summary>
  /// Sends commentary to the log file if one is open. It writes to the console only when enabled
  /// and running interactively.
  /// </summary>
  internal class SerialComsLogOutput : IAnyLogOutput
  {
    private readonly DebugLogFile curLogFile;
    private readonly bool _consoleOutput;

    public SerialComsLogOutput(DebugLogFile CurLogFile, bool consoleOutput) { curLogFile = CurLogFile; _consoleOutput = consoleOutput; }

    public void Write(string Message)
    {
      curLogFile?.Write(Message);
      if (_consoleOutput && Environment.UserInteractive) { Console.Write(Message); }
    }

    public void WriteLine(string Message)
    {
      curLogFile?.WriteLine(Message);
      if (_consoleOutput && Environment.UserInteractive) { Console.WriteLine(Message); }
    }
  }
  /// <summary>
  /// Same routing as SerialComsLogOutput, for protocol commentary.
  /// </summary>
  internal class SerProtocolLogOutput : IAnyLogOutput
  {
    private readonly DebugLogFile curLogFile;
    private readonly bool _consoleOutput;

    public SerProtocolLogOutput(DebugLogFile CurLogFile, bool consoleOutput) { curLogFile = CurLogFile; _consoleOutput = consoleOutput; }

    public void Write(string Message)
    {
      curLogFile?.Write(Message);
      if (_consoleOutput && Environment.UserInteractive) { Console.Write(Message); }
    }

    public void WriteLine(string Message)
    {
      curLogFile?.WriteLine(Message);
      if (_consoleOutput && Environment.UserInteractive) { Console.WriteLine(Message); }
    }
  }


  /// <summary>
  /// Build and Send Messages to monitoring system
  /// </summary>
  static class TxMessageSend
  {
    #region Init
    public static void Init()
    {

    }

    #endregion

    #region Sending
    public static void SendACK(ushort CommandID, int messageSeqNo)
    {
      // The 12-byte payload holds the command id low byte first, then the response code and
      // status; the rest is zero. For example, CommandID 0x1234 gives 0x34, 0x12.
      byte[] buffer = new byte[12];
      buffer[0] = (byte)CommandID;
      buffer[1] = (byte)(CommandID >> 8);
      buffer[2] = (byte)SerialFrame.eResponse.ACK;
      buffer[3] = Constants.RXACK_OK;
      buffer[4] = 0;
      buffer[5] = 0;
      buffer[6] = 0;
      buffer[7] = 0;
      buffer[8] = 0;
      buffer[9] = 0;
      buffer[10] = 0;
      buffer[11] = 0;

      SerProtocol.SendResponse(Constants.TX_PACKID_ACK, messageSeqNo, buffer);
    }
    public static void SendNAK(ushort CommandID, int messageSeqNo, byte ResponseData1)
    {
      byte[] buffer = new byte[12];
      buffer[0] = (byte)CommandID;
      buffer[1] = (byte)(CommandID >> 8);
      buffer[2] = (byte)SerialFrame.eResponse.NAK;
      buffer[3] = ResponseData1;
      buffer[4] = 0;
      buffer[5] = 0;
      buffer[6] = 0;
      buffer[7] = 0;
      buffer[8] = 0;
      buffer[9] = 0;
      buffer[10] = 0;
      buffer[11] = 0;

      // The NAK goes under the ACK packet id. Byte 2 tells the two apart.
      SerProtocol.SendResponse(Constants.TX_PACKID_ACK, messageSeqNo, buffer);
    }
    public static void SendStatus(int messageSeqNo)
    {
      // Bytes 5 to 7 are left zero.
      byte[] bb = new byte[8];

      bb[0] = 0;
      bb[1] = 1;
      bb[2] = (byte)SerialFrame.eOutputStatus.OUTPUTS_ON;   // 

      bb[3] = 0;  // BatteryTimeElapsed[0]
      bb[4] = 0;  // BatteryTimeElapsed[1]

      SerProtocol.SendResponse((int)eSerialCmd.F_GetStatusResponse, messageSeqNo, bb);
    }

    /// <summary>
    /// Request the configuration from the BN
    /// </summary>
    public static void SendConfig()
    {
      // force to receive config (janky)
      byte[] buffer = new byte[2];

      SerProtocol.SendCommand((int)eSerialCmd.F_ConfigureRequest, buffer);
    }
    public static void SendModuleInfo(int messageSeqNo, byte[] Message)
    {
      // Module 0 is BTD-200,
      // Module 1 is User Interface
      // Module 2 is BTD-XLCX
      // Others go out as N/C, most importantly BTD-LCX are not present.

      byte[] buffer = new byte[71];

      // The module number is read from byte 8, so Message must hold at least 9 bytes.
      Byte ModuleNo = Message[8];

      // expand this to allow valid modules
      if (ModuleNo != Constants.MODULE_INFO_UICS)
      {
        // Only the UICS module is answered. Any other number gets a bad-parameter NAK.
        SendNAK((int)eSerialCmd.F_GetModuleInfoRequest, messageSeqNo, Constants.RXACK_BAD_PARAMETER);
        return;
      }

      buffer[0] = ModuleNo;

      // Version bytes fill buffer[1..4], so at least 4 bytes are required.
      Array.Copy(BTD200.GetServerVersionBytes(), 0, buffer, 1, 4);

      byte[] bbd = System.Text.Encoding.ASCII.GetBytes(BTD200.GetServerBuildDate());
      // Copied only for a 20-character string with a space at index 10. Chars 0-9 go to
      // buffer[5..14] and chars 11-19 to buffer[17..25]. Otherwise these bytes stay zero.
      if (bbd.Length == 20 && bbd[10] == ' ')
      {
        Array.Copy(bbd, 0, buffer, 5, 10);    // date
        Array.Copy(bbd, 11, buffer, 17, 9);   // time + First of Two trailing zeros
      }

      // Module ID
      byte[] bbs = System.Text.Encoding.ASCII.GetBytes(BTD200.GetServerSerialNumber());
      // Only the first 10 of 20 characters are copied, to buffer[29..38]. Any other length leaves
      // them zero.
      if (bbs.Length == 20)
      {
        Array.Copy(bbs, 0, buffer, 29, 10);
      }

      byte[] bbp = System.Text.Encoding.ASCII.GetBytes(BTD200.GetServerPartNumber());
      if (bbp.Length == 20)
      {
        // As above, the first 10 of 20 characters go to buffer[49..58].
        Array.Copy(bbp, 0, buffer, 49, 10);
      }

      // send report
      SerProtocol.SendResponse((int)eSerialCmd.F_GetModuleInfoResponse, messageSeqNo, buffer);
    }

    /// <summary>
    /// Send a command from the UICS back to the BTD Server
    /// </summary>
    public static void SendCommandFromUICS(int CommandId, byte[] bycmd)
    {
      // send command
      SerProtocol.SendCommand(CommandId, bycmd);
    }
    public static void SendGetModuleInfo(int ModuleNo)
    {
      // send command
      byte[] buffer = new byte[1];
      // The module number is truncated to one byte.
      buffer[0] = (byte)ModuleNo;
      SerProtocol.SendCommand((int)eSerialCmd.F_GetModule, buffer);
    }
    public static void SendStartSampling()
    {
      // send command
      byte[] buffer = new byte[1];
      buffer[0] = 1;
      SerProtocol.SendCommand((int)eSerialCmd.F_StartSampling, buffer);
    }

    public static void GetSystemStatus()
    {
      // send command
      byte[] buffer = new byte[2];
      SerProtocol.SendCommand((int)eSerialCmd.F_GetStatus, buffer);
    }
    #endregion
  }
}
