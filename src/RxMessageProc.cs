/*
 * Decodes binary frames received from the device into comma-separated text records and routes them
 * onwards. ProcessMessage switches on the command ID, sends any ACK, NAK or reply through
 * TxMessageSend, then calls a Translate_ method that reads fixed byte offsets (payload from index
 * 8, 16-bit fields low byte first). The resulting text goes to BTD200, either forwarded to clients
 * or passed on for data and config handling. A shared stopwatch set by Init is started by status
 * frames, reset by flash and no-flash frames, and restarted by command ACKs. Module-info replies
 * fill ModuleInfo.ModuleInfos and flag SerialComs, while two IAnyLogOutput classes send log text
 * to a debug file and, in an interactive session, to the console.
 */
using System.Globalization;
using BRATEVEL.BTD.Common;
using BRATEVEL.BTD.Protocol;
using nsBTD200;
using System;
using System.Diagnostics;
using System.Text;
using static BRATEVEL.BTD.Common.Common;

namespace LW_Server
{
    /// <summary>
    /// Sends every message to the debug log file when one was given and echoes it to the console
    /// only when console output was requested and the process is interactive, as it is when Main
    /// takes its console path rather than ServiceBase.Run.
    /// </summary>
    class RxMessageProcessLogOutput : IAnyLogOutput
    {
        private readonly DebugLogFile							curLogFile;
        private readonly bool                                                       _consoleOutput;

        public RxMessageProcessLogOutput(DebugLogFile CurLogFile, bool consoleOutput)
        {
            curLogFile = CurLogFile;
            _consoleOutput = consoleOutput;
        }

        public void Write(string Message)
        {
            // The null-conditional call turns a null log file into a silent no-op instead of a
            // NullReferenceException.
            curLogFile?.Write(Message);

            if (_consoleOutput && Environment.UserInteractive)
            {
                Console.Write(Message);
            }
        }

        public void WriteLine(string Message)
        {
            curLogFile?.WriteLine(Message);

            if (_consoleOutput && Environment.UserInteractive)
            {
                Console.WriteLine(Message);
            }
        }

    }

    /// <summary>
    /// Works like RxMessageProcessLogOutput but adds a separate switch for the file, so file and
    /// console output can each be turned off independently; with both flags false every write is
    /// dropped.
    /// </summary>
    class SerialFrameLogOutput : IAnyLogOutput
    {
        private readonly DebugLogFile curLogFile;
        private readonly bool _logOutput;
        private readonly bool _consoleOutput;

        public SerialFrameLogOutput(DebugLogFile CurLogFile, bool logOutput, bool consoleOutput)
        {
            curLogFile = CurLogFile;
            _consoleOutput = consoleOutput;
            _logOutput = logOutput;
        }

        public void Write(string Message)
        {
            if (_logOutput)
            {
                curLogFile?.Write(Message);
            }

            // Console echo is also gated on Environment.UserInteractive, so nothing is written to
            // a console while the program runs as a service.
            if (_consoleOutput && Environment.UserInteractive)
            {
                Console.Write(Message);
            }
        }

        public void WriteLine(string Message)
        {
            if (_logOutput)
            {
                curLogFile?.WriteLine(Message);
            }

            if (_consoleOutput && Environment.UserInteractive)
            {
                Console.WriteLine(Message);
            }
        }
    }

    static class RxMessageProcess
    {
        /// <summary>
        /// Shared stopwatch supplied by Init. Status frames start it only when stopped, flash and
        /// no-flash frames reset it (stop and zero), and command ACKs restart it only while it is
        /// running, so it never starts from an ACK alone.
        /// </summary>
        private static Stopwatch                                        maintenanceMonitor;

        /// <summary>
        /// Optional sinks; every use goes through ?. so either may stay null and its messages are
        /// simply dropped.
        /// </summary>
        public static IAnyLogOutput                              CommentryLogOutput { get; set; }
        public static IAnyLogOutput                              ErrorLogOutput { get; set; }

        /// <summary>
        /// Must be called before ProcessMessage sees a status, flash, no-flash or command-ACK
        /// frame, because those cases call the stopwatch without a null check.
        /// </summary>
        public static void Init(Stopwatch MaintenanceMonitor)
        {
            maintenanceMonitor = MaintenanceMonitor;
        }


        /// <summary>
        /// Dispatches one received frame by CommandID. Message is the whole frame with payload
        /// fields from index 8; messageSeqNo is echoed in ACKs, NAKs and replies. Index or argument
        /// exceptions from frames too short for a translator are not caught here and propagate to
        /// the caller.
        /// </summary>
        public static void ProcessMessage(ushort CommandID, int messageSeqNo, byte[] Message)
        {
			DateTime messageTime;
			string stringMessage;


			switch (CommandID)
            {
                // A status request is answered with the current status and also forwarded to
                // clients as a plain HEARTBEAT line.
                case Constants.RX_PACKID_REQMODULESTATUS:
                    TxMessageSend.SendStatus(messageSeqNo);
                    BTD200.ForwardToClients("HEARTBEAT");
                    break;

                case Constants.RX_PACKID_SYSTEMSTATUS:
                    // Starting only when stopped means repeated status frames don't zero the
                    // elapsed time already counted.
                    if (!maintenanceMonitor.IsRunning)
                    {
                        maintenanceMonitor.Start();
                    }

                    // The ACK is sent before decoding, so the frame is acknowledged even if
                    // translation afterwards throws.
                    TxMessageSend.SendACK(CommandID, messageSeqNo);
                    string statusMsg = Translate_Status_Message(Message, out messageTime);
                    // Mode 0 is set for status frames, mode 1 for flash and no-flash frames, and a
                    // command ACK sets whatever byte 14 of its frame carries.
                    BTD200.Set_Operating_Mode(0);
                    BTD200.HandleBTDData(statusMsg, messageTime);
                    break;

                case Constants.RX_PACKID_NOFLASHDATA:
                    // Reset stops and zeroes the stopwatch; it stays stopped until the next status
                    // frame starts it again.
                    if (maintenanceMonitor.IsRunning)
                    {
                        maintenanceMonitor.Reset();
                    }

                    TxMessageSend.SendACK(CommandID, messageSeqNo);
                    string nfstatusMsg = Translate_NFlash_Message(Message, out messageTime);
                    BTD200.Set_Operating_Mode(1);
                    BTD200.HandleBTDData(nfstatusMsg, messageTime);

                    break;

                case Constants.RX_PACKID_FLASHDATA:
                    if (maintenanceMonitor.IsRunning)
                    {
                        maintenanceMonitor.Reset();
                    }

                    TxMessageSend.SendACK(CommandID, messageSeqNo);
                    string flashMsg = Translate_Flash_Message(Message, out messageTime);
                    BTD200.Set_Operating_Mode(1);
                    BTD200.HandleBTDData(flashMsg, messageTime);

                    break;

                // Warnings are acknowledged and forwarded straight to clients, without going
                // through HandleBTDData or changing the operating mode.
                case Constants.RX_PACKID_WARNING:
                    TxMessageSend.SendACK(CommandID, messageSeqNo);
                    BTD200.ForwardToClients(Translate_Warning_Message(Message));
                    break;

                case Constants.RX_PACKID_SYSTEMCONFIG:
                    // Receiving the configuration frame marks the link as connected before the
                    // decoded CONFIG record is handled; no ACK is sent for this frame.
                    SerialComs.SetAppConnected();
                    BTD200.HandleBTDConfig(Translate_Config_Message(Message));
                    break;

                case Constants.RX_PACKID_COMMANDACK:
                    // Bytes 8 and 9 hold the acknowledged command ID, low byte first: 0x05,0x01
                    // gives 0x0105 = 261. An ACK for the get-module-info command is treated as
                    // that module having no info, and the module number is then taken from byte
                    // 11.
                    if ((Message[8] + (Message[9] << 8)) == (int) CommandNames.COMMAND_ID_GET_MODULEINFO)
                    {
                        ProcessNakModuleInfoMessage(Message);
                        SerialComs.GetModuleInfoReceived();
                    }
                    else
                    {
                        // Restart zeroes and restarts the stopwatch, but only when it was already
                        // running.
                        if (maintenanceMonitor.IsRunning)
                        {
                            maintenanceMonitor.Restart();
                        }

                        // The mode carried in the ACK is applied before the ACK text is forwarded,
                        // and the configuration is then sent back to the device.
                        string ackMsg = Translate_ACK(Message, out int opMode);

                        BTD200.Set_Operating_Mode(opMode);
                        BTD200.ForwardToClients(ackMsg);
                        TxMessageSend.SendConfig();
                    }
                    break;

                case Constants.RX_PACKID_SITECHARDATA:
                    BTD200.ForwardToClients(Translate_Site_Char_Message(Message));
                    break;

                case Constants.RX_PACKID_DATETIMEDATA:
                    BTD200.ForwardToClients(Translate_Datetime_Message(Message));
                    break;

                case Constants.RX_PACKID_VERSIONDATA:
                    BTD200.ForwardToClients(Translate_Version_Message(Message));
                    break;

                case Constants.RX_PACKID_EEPROMDATA:
                    BTD200.ForwardToClients(Translate_Eeprom_Message(Message));
                    break;

                case Constants.RX_PACKID_RELAYCHANGE:
                    TxMessageSend.SendACK(CommandID, messageSeqNo);
                    break;

                case Constants.RX_PACKID_DF_RESPONSE:
                    TxMessageSend.SendACK(CommandID, messageSeqNo);
                    // The text skips the eight leading bytes and the last two bytes of the frame.
                    // It is forwarded only when it contains OFFSET, otherwise it is acknowledged
                    // and dropped. A frame shorter than ten bytes gives a negative count and
                    // GetString throws.
                    stringMessage = Encoding.ASCII.GetString(Message, 8, Message.Length - 10);
                    if (stringMessage.Contains("OFFSET"))
                    {
                        BTD200.ForwardToClients(stringMessage);
                    }
                    break;

                case Constants.RX_PACKID_WXTIMING:
                    ErrorLogOutput?.WriteLine("Rx WXTIMING not applicable to this module");
						  break;

                case Constants.RX_PACKID_RELAY_STATES:
                    TxMessageSend.SendACK(CommandID, messageSeqNo);
                    break;

					 case Constants.RX_PACKID_REQMODULE_INFO:
						 // The module-info request is answered by passing the received frame to
						 // TxMessageSend, with no separate ACK.
						 TxMessageSend.SendModuleInfo(messageSeqNo, Message);
						  break;

					 case Constants.RX_PACKID_MODULE_INFO:
						  // Stored info is recorded first, then SerialComs is told a reply
						  // arrived; the get-module-info ACK path above uses the same order.
						  ProcessModuleInfoMessage(Message);
						  SerialComs.GetModuleInfoReceived();
						  break;

					 case Constants.RX_PACKID_STATUSFROMREQ:
						  // A status sent in reply to a request is decoded and handled like a
						  // normal status frame, but without an ACK and without changing the
						  // operating mode.
						  if (!maintenanceMonitor.IsRunning)
						  {
							  maintenanceMonitor.Start();
						  }

						  string flashTestMessage = Translate_Status_Message(Message, out messageTime);
						  BTD200.HandleBTDData(flashTestMessage, messageTime);
						  break;

					 case Constants.RX_PACKID_SITECHARDATAFROMREQ:
						  BTD200.ForwardToClients(Translate_Site_Char_Message(Message));
						  break;

					 // These IDs are recognised but ignored: no ACK, no NAK, no output and no log
					 // entry.
					 case Constants.RX_PACKID_SENSITIVITYDATA:
					 case Constants.RX_PACKID_STHRESHDATA:
					 case Constants.RX_PACKID_SERIALNUM:
					 case Constants.RX_PACKID_SENSORID:
					 case Constants.RX_PACKID_EEFLASHPARAM:
					 case Constants.RX_PACKID_EEFLASHDATA:
					 case Constants.RX_PACKID_FPGAVER:
					 case Constants.RX_PACKID_FPGASTATUS:
					 case Constants.RX_PACKID_FPGAREADBACK:
					 case Constants.RX_PACKID_DEBUG_RESPONSE:
					 case Constants.RX_PACKID_EEPAGE_DATA:
					 case Constants.RX_PACKID_SCF_DATA:
					 case Constants.RX_PACKID_RTCCAL_DATA:
						  break;

					 default:
						  // Any other ID is logged and answered with a NAK of the unrecognised
						  // type, carrying the received sequence number.
						  ErrorLogOutput?.WriteLine("Rx BTD Data, unknown command, id = " + CommandID.ToString());
						  TxMessageSend.SendNAK(CommandID, messageSeqNo, (int)NAKtypes.NAK_TYPE_UNRECOGNISED);
                    break;
            }

        }

        #region Translate received
        /// <summary>
        /// Interprets the Flash message, to convert it to a string (to be forwarded to WorldWide),
        /// identified by the "FDATA:" header.
        ///
        /// Used when the BTD-200 system is reporting details of a single flash.
        ///
        /// Fields include :
        ///		The data/frame id
        ///		Details of the TDOA times calculated at the key antenna
        /// </summary>
        /// <param name="tempBytes"></param>
        /// <param name="MessageTime"></param>
        /// <returns></returns>
        private static string Translate_Flash_Message(byte[] tempBytes, out DateTime MessageTime)
        {
            // Layout read: data ID at 8, six time bytes at 9..14 (15 and 16 unread), antenna and
            // sensor bytes at 17..21, 16-bit counts and sensor data at 22..31, 8-byte timestamps
            // at 32, 44, 56 and 68 each followed by TDOA pairs, offsets at 76..79 and the rest to
            // 84. The frame needs at least 85 bytes or indexing throws.
            CultureInfo inVarc = CultureInfo.InvariantCulture;

            int dataID = tempBytes[8];

            //	extract date / time of message
            TranslateMessageDateTime(tempBytes, 9, out MessageTime, out string messageDateString, out string messageTimeString);

            //	get flash details

            // Sensor No. of centroid antenna
            byte centroidAntenna = tempBytes[17];

            // datR
            int datR = tempBytes[18];

            // Sensor No of key antenna
            byte keyAntennaID = tempBytes[19];

            // sensor No. of the last on-off antenna to fire
            byte lastResponder = tempBytes[20];

            //	Bit coded list of sensors actually used in solution
            int sensorsUsed = tempBytes[21];

            //	half cycle counts
            int HC1 = tempBytes[22] + (tempBytes[23] << 8);
            // Each 16-bit field is unsigned and low byte first: 0x34,0x12 gives 0x1234 = 4660,
            // which X4 prints as 1234 and plain ToString as 4660.
            int HC2 = tempBytes[24] + (tempBytes[25] << 8);
            int HC3 = tempBytes[26] + (tempBytes[27] << 8);

            //	Sensor data
            int data0 = tempBytes[28] + (tempBytes[29] << 8);
            // data1 is placed before data0 in the output record, the reverse of their order in the
            // frame.
            int data1 = tempBytes[30] + (tempBytes[31] << 8);

            //	Flash time stamps
            TranslateFlashDateTime(tempBytes, 32, out string H1DateString, out string H1TimeString, out string H1msecString);

            // TDOA and offset values come out unsigned in 0..65535; a pair 0xFF,0xFF gives 65535,
            // not -1.
            int tdoaH1 = tempBytes[40] + (tempBytes[41] << 8);
            int tdoaH2 = tempBytes[42] + (tempBytes[43] << 8);

            TranslateFlashDateTime(tempBytes, 44, out string H2DateString, out string H2TimeString, out string H2msecString);

            int tdoaH3 = tempBytes[52] + (tempBytes[53] << 8);
            int tdoaH4 = tempBytes[54] + (tempBytes[55] << 8);

            TranslateFlashDateTime(tempBytes, 56, out string H3DateString, out string H3TimeString, out string H3msecString);

            int tdoaH5 = tempBytes[64] + (tempBytes[65] << 8);
            int tdoaH6 = tempBytes[66] + (tempBytes[67] << 8);

            TranslateFlashDateTime(tempBytes, 68, out string FlashDateString, out string FlashTimeString, out string FlashmsecString);

            int Xoffset = tempBytes[76] + (tempBytes[77] << 8);
            int Yoffset = tempBytes[78] + (tempBytes[79] << 8);

            int polarity = tempBytes[80];
            int mBits = tempBytes[81];
            int tosH12 = tempBytes[82];


            int loopPol = tempBytes[83] + (tempBytes[84] << 8);

            // The tag is followed directly by a comma, so splitting the record on commas yields
            // FDATA: as the first field and the data ID as the second; invariant culture keeps the
            // digits independent of the machine locale.
            return   "FDATA:,"
					 + dataID.ToString(inVarc) + ","
					 + messageDateString + "," + messageTimeString + ","
					 + centroidAntenna.ToString(inVarc) + ","
					 + datR.ToString(inVarc) + ","
					 + keyAntennaID.ToString(inVarc) + ","
					 + lastResponder.ToString(inVarc) + ","
					 + sensorsUsed.ToString(inVarc) + ","
					 + HC1.ToString("X4", inVarc) + ","
					 + HC2.ToString("X4", inVarc) + ","
					 + HC3.ToString("X4", inVarc) + ","
					 + data1.ToString("X4", inVarc) + ","
					 + data0.ToString("X4", inVarc) + ","
					 + H1DateString + "," + H1TimeString + "," + H1msecString + ","
					 + tdoaH1.ToString(inVarc) + ","
					 + tdoaH2.ToString(inVarc) + ","
					 + H2DateString + "," + H2TimeString + "," + H2msecString + ","
					 + tdoaH3.ToString(inVarc) + ","
					 + tdoaH4.ToString(inVarc) + ","
					 + H3DateString + "," + H3TimeString + "," + H3msecString + ","
					 + tdoaH5.ToString(inVarc) + ","
					 + tdoaH6.ToString(inVarc) + ","
					 + FlashDateString + "," + FlashTimeString + "," + FlashmsecString + ","
					 + Xoffset.ToString(inVarc) + ","
					 + Yoffset.ToString(inVarc) + ","
					 + polarity.ToString(inVarc) + ","
					 + mBits.ToString(inVarc) + ","
					 + tosH12.ToString(inVarc) + ","
					 + loopPol.ToString(inVarc);
		 }
			

        /// <summary>
        /// Interprets the NFlash (sereis) message.
        /// </summary>
        /// <param name="tempBytes"></param>
        /// <param name="MessageTime"></param>
        /// <returns></returns>
		  private static string Translate_NFlash_Message(byte[] tempBytes, out DateTime MessageTime)
        {
            // Shares the flash frame's layout up to byte 31, then takes one loop-polarity byte at
            // 32 instead of the timestamp blocks, so the frame needs at least 33 bytes.
            CultureInfo inVarc = CultureInfo.InvariantCulture;

            int dataID = tempBytes[8];

            //	extract date / time of message
            TranslateMessageDateTime(tempBytes, 9, out MessageTime, out string messageDateString, out string messageTimeString);

            //	get nflash details

            // Sensor No. of centroid antenna
            byte centroidAntenna = tempBytes[17];

            // datR
            int datR = tempBytes[18];

            // Sensor No of key antenna
            int keyAntennaID = tempBytes[19];

            // sensor No. of the last on-off antenna to fire
            int lastResponder = tempBytes[20];

            //	Bit coded list of sensors actually used in solution
            int sensorsUsed = tempBytes[21];

            //	half cycle counts
            int HC1 = tempBytes[22] + (tempBytes[23] << 8);
            int HC2 = tempBytes[24] + (tempBytes[25] << 8);
            int HC3 = tempBytes[26] + (tempBytes[27] << 8);

            //	Sensor data
            int data0 = tempBytes[28] + (tempBytes[29] << 8);
            int data1 = tempBytes[30] + (tempBytes[31] << 8);

            // Here loopPol is a single byte, whereas the flash frame reads it as a 16-bit value
            // from 83..84.
            int loopPol = tempBytes[32];

            // Mirrors the first fields of the FDATA record, including data1 before data0, under
            // the NFDATA: tag.
            return   "NFDATA:,"
                     + dataID.ToString(inVarc) + ","
                     + messageDateString + "," + messageTimeString + ","
                     + centroidAntenna.ToString(inVarc) + ","
                     + datR.ToString(inVarc) + ","
                     + keyAntennaID.ToString(inVarc) + ","
                     + lastResponder.ToString(inVarc) + ","
                     + sensorsUsed.ToString(inVarc) + ","
                     + HC1.ToString("X4", inVarc) + ","
                     + HC2.ToString("X4", inVarc) + ","
                     + HC3.ToString("X4", inVarc) + ","
                     + data1.ToString("X4", inVarc) + ","
                     + data0.ToString("X4", inVarc) + ","
                     + loopPol.ToString(inVarc);
        }


        private static string Translate_Status_Message(byte[] tempBytes, out DateTime MessageTime)
        {
            // Reads the data ID, the six-byte time at 9..14, single bytes 17..19, five 16-bit
            // values at 20..29, nine signed 16-bit values at 30..47 and a counter at 48, so the
            // frame needs at least 49 bytes.
            CultureInfo inVarc = CultureInfo.InvariantCulture;

            int dataID = tempBytes[8];

            TranslateMessageDateTime(tempBytes, 9, out MessageTime, out string messageDateString, out string messageTimeString);

            // master sensor
            byte masterSensor = tempBytes[17];

            int datR = tempBytes[18];
            int fPtInterval = tempBytes[19];

            // Response Sensor Status
            int sRberPeak = tempBytes[20] + (tempBytes[21] << 8);
            int sFberPeak = tempBytes[22] + (tempBytes[23] << 8);
            int sFPower = tempBytes[24] + (tempBytes[25] << 8);

            int sCMR = tempBytes[26] + (tempBytes[27] << 8);
            int sIFS = tempBytes[28] + (tempBytes[29] << 8);

            // i walks the nine Int16 values two bytes at a time, from 30 to 46, ending at 48.
            int i = 30;

            Int16[] tempInts = new Int16[9];
            for (int a = 0; a < 9; a++)
            {
                // BitConverter uses the machine's byte order, matching the low-byte-first decoding
                // elsewhere on little-endian hosts; these values are signed, so 0xFF,0xFF gives
                // -1.
                tempInts[a] = BitConverter.ToInt16(tempBytes, i);
                i += 2;
            }

            int shipCounter = tempBytes[48];

            // sIFS is written before sCMR, the reverse of the order they are read from the frame.
            string returnMessage =   "STATUS:,"
				                       + dataID.ToString(inVarc) + ","
				                       + messageDateString + "," + messageTimeString + ","
				                       + masterSensor.ToString(inVarc) + ","
				                       + datR.ToString(inVarc) + ","
				                       + fPtInterval.ToString(inVarc) + ","
				                       + sRberPeak.ToString("X4", inVarc) + ","
				                       + sFberPeak.ToString("X4", inVarc) + ","
				                       + sFPower.ToString("X4", inVarc) + ","
				                       + sIFS.ToString("X4", inVarc) + ","
				                       + sCMR.ToString("X4", inVarc) + ",";						  

            // Each value gets a trailing comma, so the ship counter can be appended last without a
            // separator check.
            for (int j = 0; j < 9; j++)
            {
                returnMessage += tempInts[j].ToString(inVarc) + ",";
            }

            return returnMessage + shipCounter.ToString(inVarc);

        }


        private static string Translate_Config_Message(byte[] tempBytes)
        {
            // Decodes fixed fields from bytes 8..55; the frame needs at least 56 bytes for the
            // float read at 52.
            CultureInfo inVarc = CultureInfo.InvariantCulture;

            int dataID = tempBytes[8];

            // Combined Master ID and Gender
            int mGflag = tempBytes[9];
            int mSensorID = tempBytes[10] + (tempBytes[11] << 8);

            // Site ID
            int siteID = tempBytes[12] + (tempBytes[13] << 8);

            // Physical Watch ID e.g. where sensor is in network
            int physicalWID = tempBytes[14] + (tempBytes[15] << 8);

            // MCC and MNC setting of BTD (Mobile Country Code and Mobile Network Code)
            int locationMCC = tempBytes[16];
            int locationMNC = tempBytes[17];

            // IP address
            int ip0 = tempBytes[18];
            int ip1 = tempBytes[19];
            int ip2 = tempBytes[20];
            int ip3 = tempBytes[21];

            // the port number
            int tcpportno = tempBytes[22];

            // tcpPort is the 16-bit value at 23..24, separate from the single tcpportno byte at
            // 22: 0x50,0x1F gives 0x1F50 = 8016.
            int tcpPort = tempBytes[23] + (tempBytes[24] << 8);

            int configByte = tempBytes[25];

            int configReg1 = tempBytes[26] + (tempBytes[27] << 8);
            int configReg2 = tempBytes[28] + (tempBytes[29] << 8);
            int configReg3 = tempBytes[30] + (tempBytes[31] << 8);
            int configReg4 = tempBytes[32] + (tempBytes[33] << 8);
            int configReg5 = tempBytes[34] + (tempBytes[35] << 8);
            int configReg6 = tempBytes[36] + (tempBytes[37] << 8);
            int configReg7 = tempBytes[38] + (tempBytes[39] << 8);
            int configReg8 = tempBytes[40] + (tempBytes[41] << 8);
            int configReg9 = tempBytes[42] + (tempBytes[43] << 8);
            int configReg10 = tempBytes[44] + (tempBytes[45] << 8);
            int configReg11 = tempBytes[46] + (tempBytes[47] << 8);
            int configReg12 = tempBytes[48] + (tempBytes[49] << 8);
            int configReg13 = tempBytes[50] + (tempBytes[51] << 8);

            // The four bytes at 52..55 are read as a float in machine byte order and printed with
            // invariant culture, so the decimal separator is always a dot.
            float resDurationReg = BitConverter.ToSingle(tempBytes, 52);

            // Unlike the other records, the data ID is not the first field here but comes second
            // to last, just before resDurationReg; readers must parse it by that position.
            return   "CONFIG:," +
						  mGflag.ToString(inVarc) + "," +
						  mSensorID.ToString(inVarc) + "," +
						  siteID.ToString(inVarc) + "," +
						  physicalWID.ToString(inVarc) + "," +
						  locationMCC.ToString(inVarc) + "," +
						  locationMNC.ToString(inVarc) + "," +
						  ip0.ToString(inVarc) + "," + ip1.ToString(inVarc) + "," + ip2.ToString(inVarc) + "," + ip3.ToString(inVarc) + "," +
						  tcpportno.ToString(inVarc) + "," +
						  tcpPort.ToString(inVarc) + "," +
						  configByte.ToString(inVarc) + "," +
						  configReg1.ToString(inVarc) + "," +
						  configReg2.ToString(inVarc) + "," +
						  configReg3.ToString(inVarc) + "," +
						  configReg4.ToString(inVarc) + "," +
						  configReg5.ToString(inVarc) + "," +
						  configReg6.ToString(inVarc) + "," +
						  configReg7.ToString(inVarc) + "," +
						  configReg8.ToString(inVarc) + "," +
						  configReg9.ToString(inVarc) + "," +
						  configReg10.ToString(inVarc) + "," +
						  configReg11.ToString(inVarc) + "," +
						  configReg12.ToString(inVarc) + "," +
						  configReg13.ToString(inVarc) + "," +
						  dataID.ToString(inVarc) + "," +
						  resDurationReg.ToString(inVarc);
        }


        private static string Translate_Warning_Message(byte[] tempBytes)
        {
            // Needs at least 14 bytes: four single bytes at 8..11 and an unsigned 16-bit value at
            // 12..13.
            CultureInfo inVarc = CultureInfo.InvariantCulture;

            int dataID = tempBytes[8];

            int wngType = tempBytes[9];
            int dirInfo = tempBytes[10];
            int distance = tempBytes[11];
            int timeTo = tempBytes[12] + (tempBytes[13] << 8);

            return "WARNING:," +
					 dataID.ToString(inVarc) + "," +
					 wngType.ToString(inVarc) + "," +
					 dirInfo.ToString(inVarc) + "," +
					 distance.ToString(inVarc) + "," +
					 timeTo.ToString(inVarc);
        }
		  private static string Translate_Site_Char_Message(byte[] tempBytes)
        {
            // The SITE:,, tag leaves an empty field before the site number, so the number is the
            // third comma-separated field.
            CultureInfo inVarc = CultureInfo.InvariantCulture;

            int siteNo = tempBytes[8] + (tempBytes[9] << 8);
            int siteValue = tempBytes[10] + (tempBytes[11] << 8);

            return "SITE:,," + siteNo.ToString(inVarc) + "," + siteValue.ToString(inVarc);
        }
		  private static string  Translate_Datetime_Message(byte[] tempBytes)
        {
            // extract date / time of message
            TranslateSensorDateTime(tempBytes, 8, out string sensorDateString, out string sensorTimeString);

            return "RTC:," + sensorDateString + "," + sensorTimeString;
        }

        private static string Translate_Version_Message(byte[] tempBytes)
        {

            // Major, minor and build are joined with no separator and only sbVer gets a dot and
            // two hex digits: bytes 1, 2, 3 and 0x0A give 123.0A.
            int majorVer = tempBytes[8];
            int minorVer = tempBytes[9];
            int buildVer = tempBytes[10];
            int sbVer = tempBytes[11];

            // Two ASCII strings follow, 11 bytes at 12..22 and 8 bytes at 24..31, with byte 23 not
            // read, so the frame needs at least 32 bytes.
            string dateString = Encoding.ASCII.GetString(tempBytes, 12, 11);
            string timeString = Encoding.ASCII.GetString(tempBytes, 24, 8);

            return "VERSION:," +
					 majorVer.ToString(CultureInfo.InvariantCulture) +
					 minorVer.ToString(CultureInfo.InvariantCulture) +
					 buildVer.ToString(CultureInfo.InvariantCulture) +
					 "." + sbVer.ToString("X2", CultureInfo.InvariantCulture) + " " + dateString + " " + timeString;
        }

        private static string Translate_Eeprom_Message(byte[] tempBytes)
        {
            // Decodes one EEPROM value whose size and signedness depend on the type byte at 9; the
            // value itself always starts at byte 10.
            CultureInfo inVarc = CultureInfo.InvariantCulture;

            int eepromDataID = tempBytes[8];
            int varType = tempBytes[9];
            string eepromData = "";

            switch (varType)
            {
                case (int) BTD200_EEPROM_TYPE.EEPROM_TYPE_BYTE:
                    eepromData = tempBytes[10].ToString(inVarc);
                    break;
                case (int) BTD200_EEPROM_TYPE.EEPROM_TYPE_USHORT:
                    // The cast picks the sign: bytes 0xFF,0xFF give 65535 as USHORT here but -1 as
                    // SHORT below.
                    eepromData = ((ushort)(
                                       tempBytes[10] +
                                       (tempBytes[11] << 8))).ToString(inVarc);
                    break;
                case (int)BTD200_EEPROM_TYPE.EEPROM_TYPE_SHORT:
                    eepromData = ((short)(
                                       tempBytes[10] +
                                       (tempBytes[11] << 8))).ToString(inVarc);
                    break;
                case (int)BTD200_EEPROM_TYPE.EEPROM_TYPE_UINT:
                    // Casting each byte to uint keeps the whole sum unsigned, so four 0xFF bytes
                    // give 4294967295.
                    eepromData = (
                                     (uint)tempBytes[10] +
                                     ((uint)tempBytes[11] << 8) +
                                     ((uint)tempBytes[12] << 16) +
                                     ((uint)tempBytes[13] << 24)).ToString(inVarc);
                    break;
                case (int)BTD200_EEPROM_TYPE.EEPROM_TYPE_INT:
                    // Here the sum is int and unchecked, so a top byte of 0x80 or more wraps
                    // negative; four 0xFF bytes give -1.
                    eepromData = (
                                     tempBytes[10] +
                                     (tempBytes[11] << 8) +
                                     (tempBytes[12] << 16) +
                                     (tempBytes[13] << 24)).ToString(inVarc);
                    break;
                case (int)BTD200_EEPROM_TYPE.EEPROM_TYPE_FLOAT:
                    eepromData = BitConverter.ToSingle(tempBytes, 10).ToString(inVarc);
                    break;
            }

            // An unknown type leaves eepromData empty, so the record ends in a comma, as in
            // EEPROM,5,9, and this tag has no colon, unlike the others.
            return "EEPROM," + eepromDataID.ToString(inVarc) + "," + varType.ToString(inVarc) + "," + eepromData;
        }

        private static string Translate_ACK(byte[] tempBytes, out int opMode)
        {
            // Reads the acknowledged command ID from 8..9 and single bytes 10..14; byte 14 is
            // returned through opMode so ProcessMessage can apply it before forwarding.
            int commandId = tempBytes[8] + (tempBytes[9] << 8);
            int ackType = tempBytes[10];
            int paramType = tempBytes[11];
            int dataValLow = tempBytes[12];
            int dataValHigh = tempBytes[13];
            opMode = tempBytes[14];

            return "ACK," + commandId.ToString(CultureInfo.InvariantCulture) + 
						 "," + ackType.ToString(CultureInfo.InvariantCulture) + 
						 "," + paramType.ToString(CultureInfo.InvariantCulture) + 
						 "," + dataValLow.ToString(CultureInfo.InvariantCulture) + 
						 "," + dataValHigh.ToString(CultureInfo.InvariantCulture) + 
						 "," + opMode.ToString(CultureInfo.InvariantCulture);
        }

        private static string Translate_DebugResp_Message(byte[] tempBytes)
        {
            // Builds a DEBUG text record whose shape depends on the type byte at 8; each numeric
            // value is followed by a comma, so those records end in a comma.
            string debugResp = "DEBUG - ";

            int debugType = tempBytes[8];
            int debugIndex;
            ushort channelValue;
            ulong timingValue;
            switch (debugType)
            {
                case Constants.DEBUG_ADC:
                    debugIndex = 9;
                    debugResp += "ADC:,";
                    // Two loops of nine read 18 unsigned 16-bit values from bytes 9..44, so this
                    // case needs at least 45 bytes.
                    for (int j = 0; j < 9; j++)
                    {
                        channelValue = BitConverter.ToUInt16(tempBytes, debugIndex);
                        debugResp += channelValue.ToString(CultureInfo.InvariantCulture) + ",";
                        debugIndex += 2;
                    }

                    for (int j = 0; j < 9; j++)
                    {
                        channelValue = BitConverter.ToUInt16(tempBytes, debugIndex);
                        debugResp += channelValue.ToString(CultureInfo.InvariantCulture) + ",";
                        debugIndex += 2;
                    }
                    break;

                case Constants.DEBUG_ANT:
                    debugResp += "ANTENNA:,";
                    debugIndex = 9;
                    for (int j = 0; j < 8; j++)
                    {
                        channelValue = BitConverter.ToUInt16(tempBytes, debugIndex);
                        debugResp += channelValue.ToString(CultureInfo.InvariantCulture) + ",";
                        debugIndex += 2;
                    }
                    break;

                case Constants.DEBUG_TIMING:
                    debugResp += "TIMINGS:,";
                    debugIndex = 9;
                    for (int j = 0; j < 12; j++)
                    {
                        // Twelve unsigned 32-bit values from bytes 9..56, so this case needs at
                        // least 57 bytes.
                        timingValue = BitConverter.ToUInt32(tempBytes, debugIndex);
                        debugResp += timingValue.ToString(CultureInfo.InvariantCulture) + ",";
                        debugIndex += 4;
                    }
                    break;

                case Constants.DEBUG_RESETTIMING:
                    // This case and the default append straight after the DEBUG - prefix, giving
                    // DEBUG -  - TIMING RESET with two spaces.
                    debugResp += " - TIMING RESET";
                    break;

                case Constants.DEBUG_FLASHCOUNTS:
                    debugResp += "FLASH:,";
                    debugIndex = 9;
                    byte flashByte;
                    // Two single bytes at 9 and 10 come first, then ten signed 16-bit values from
                    // 11 to 30.
                    flashByte = tempBytes[debugIndex];

                    debugResp += flashByte.ToString(CultureInfo.InvariantCulture) + ",";
                    debugIndex++;
                    flashByte = tempBytes[debugIndex];
                    debugResp += flashByte.ToString(CultureInfo.InvariantCulture) + ",";

                    debugIndex = 11;
                    for (int j = 0; j < 10; j++)
                    {
                        short flashValue;
                        flashValue = BitConverter.ToInt16(tempBytes, debugIndex);
                        debugResp += flashValue.ToString(CultureInfo.InvariantCulture) + ",";
                        debugIndex += 2;
                    }
                    break;

                default:
                    debugResp += " - NONE";
                    break;
            }

            return debugResp;
        }

        /// <summary>
        /// Process message will parse the input data buffer (containing received terminal mode frame data) into an ASCII string and output.
        /// </summary>
        /// <param name="tempBytes">input data buffer to be translated</param>
        private static void ProcessModuleInfoMessage(byte[] tempBytes)
        {
             // The module number at byte 8 selects the ModuleInfos entry; the version bytes at
             // 9..12 are joined with dots, and all zeros becomes BN/C.
             int moduleNo = tempBytes[8];

				//extract connected strings
				string Ver = tempBytes[9].ToString() + "." + tempBytes[10].ToString() + "." + tempBytes[11].ToString() + "." + tempBytes[12].ToString();
				if (Ver == "0.0.0.0")
				{
					Ver = "BN/C";
				}

				// Info strings
				int i;
				// The text fields are fixed width: build date 13..24, build time 25..36, serial
				// 37..56 and part number 57..76, so the frame needs at least 77 bytes. Each is cut
				// at its first control character, dropping padding such as NULs, then trimmed:
				// AB12 followed by two NULs becomes AB12.
				string BuildDate = Encoding.ASCII.GetString(tempBytes, 13, 12);

				for (i=0; i < BuildDate.Length; i++)
				{
					if (char.IsControl(BuildDate[i]))
					{
						BuildDate = BuildDate.Substring(0, i);
						break;
					}
				}

				BuildDate = BuildDate.Trim();

				string BuildTime = Encoding.ASCII.GetString(tempBytes, 25, 12);

				for (i=0; i < BuildTime.Length; i++)
				{
					if (char.IsControl(BuildTime[i]))
					{
						BuildTime = BuildTime.Substring(0, i);
						break;
					}
				}

				BuildTime = BuildTime.Trim();


				string Date;
				// If either half reads Not Avail the whole date becomes BN/C; otherwise date and
				// time are joined with a space.
				if ((BuildDate == "Not Avail") || (BuildTime == "Not Avail"))
				{
					Date = "BN/C";
				}
				else
				{
					Date = BuildDate + " " + BuildTime;
				}

				string SerialNumber = Encoding.ASCII.GetString(tempBytes, 37, 20);

				for (i=0; i < SerialNumber.Length; i++)
				{
					if (char.IsControl(SerialNumber[i]))
					{
						SerialNumber = SerialNumber.Substring(0, i);
						break;
					}
				}
				SerialNumber = SerialNumber.Trim();

				// The serial and part sentinel is the longer Not Available text, compared after
				// trimming, so the cut and trim must run first.
				if (SerialNumber == "Not Available")
				{
					SerialNumber = "BN/C";
				}

				string PartNumber = Encoding.ASCII.GetString(tempBytes, 57, 20);

				for (i=0; i < PartNumber.Length; i++)
				{
					if (char.IsControl(PartNumber[i]))
					{
						PartNumber = PartNumber.Substring(0, i);
						break;
					}
				}
				PartNumber = PartNumber.Trim();

				if (PartNumber == "Not Available")
				{
					PartNumber = "BN/C";
				}

            // The line is logged even when the module number is out of range and nothing is
            // stored.
            CommentryLogOutput?.WriteLine("Rx BTD Data, module info, Msg = " + moduleNo.ToString() + ", " + Ver + ", " + Date + ", " + SerialNumber + ", " + PartNumber);

				// The bounds check keeps a bad module byte from indexing past ModuleInfos;
				// out-of-range numbers are only logged and not flagged as done.
				if ((moduleNo >= 0) && (moduleNo < ModuleInfo.ModuleInfos.Length))
				{
					// Dont save these for the GPS module, they are interpreted from the build date string
					if (moduleNo != (int)eModuleInfoIDs.eModIDGPS)
					{
						ModuleInfo.ModuleInfos[moduleNo].Version			= Ver;
						ModuleInfo.ModuleInfos[moduleNo].BuildDate		= Date;
						ModuleInfo.ModuleInfos[moduleNo].SerialNumber	= SerialNumber;
						ModuleInfo.ModuleInfos[moduleNo].PartNumber		= PartNumber;
					}

					// The GPS module is still flagged done even though its stored fields are left
					// as they were.
					SerialComs.FlagGetModuleDone(moduleNo);
				}
        }

        /// <summary>
        /// Process message will parse the input data buffer (containing received terminal mode frame data) into an ASCII string and output.
        /// </summary>
        /// <param name="tempBytes">input data buffer to be translated</param>
        private static void ProcessNakModuleInfoMessage(byte[] tempBytes)
        {
            // In this ACK form the module number is byte 11, the byte Translate_ACK reads as
            // paramType, not byte 8 as in a module-info frame.
            int moduleNo = tempBytes[11];

            // extract connected strings
            string version = "N/P";

            // All four fields get the N/P placeholder, distinct from the BN/C used when a
            // module-info frame itself reports no data.
            string buildDate = "N/P";
            string serialNumber = "N/P";
            string partNumber = "N/P";

            CommentryLogOutput?.WriteLine("Rx BTD Data, module info, Msg = " + moduleNo.ToString() + ", " + version + ", " + buildDate + ", " + serialNumber + ", " + partNumber);

            // Same bounds and GPS rules as ProcessModuleInfoMessage, so this path overwrites any
            // earlier stored info for that module with N/P.
            if ((moduleNo >= 0) && (moduleNo < ModuleInfo.ModuleInfos.Length))
            {
                // Dont save these for the GPS module, they are interpreted from the build date string
                if (moduleNo != (int)eModuleInfoIDs.eModIDGPS)
                {
                    ModuleInfo.ModuleInfos[moduleNo].Version		= version;
                    ModuleInfo.ModuleInfos[moduleNo].BuildDate		= buildDate;
                    ModuleInfo.ModuleInfos[moduleNo].SerialNumber	= serialNumber;
                    ModuleInfo.ModuleInfos[moduleNo].PartNumber		= partNumber;
                }

                SerialComs.FlagGetModuleDone(moduleNo);
            }
        }
        #endregion

        #region Helper functions
		  /// <summary>
		  ///		Encodes a flash message received from a Site received string
        /// into day month year hour min sec ms time elements.
		  /// </summary>
		  /// <param name="MessageBytes"></param>
		  /// <param name="StartByte"></param>
		  /// <param name="FlashDateString"></param>
		  /// <param name="FlashTimeString"></param>
		  /// <param name="FlashmsecString"></param>
		  /// <returns></returns>
		  private static bool TranslateFlashDateTime(byte[] MessageBytes, int StartByte, out string FlashDateString, out string FlashTimeString, out string FlashmsecString)
        {
            DateTime FlashTimeUTC;
            // Layout from StartByte: +0 seconds, +1 minutes, +2 hours, +3 day, +4 month, +5 years
            // after 2000, +6..+7 milliseconds; 0xF4,0x01 gives 500 ms.
            ushort milliseconds = BitConverter.ToUInt16(MessageBytes, StartByte + 6);

            try
            {
                // The constructor throws ArgumentOutOfRangeException for a zero month or day, an
                // hour over 23, 1000 ms or more and similar values; the fallback strings are
                // returned with false, and callers in this class ignore the result.
                FlashTimeUTC = new DateTime(2000 + MessageBytes[StartByte + 5], MessageBytes[StartByte + 4], MessageBytes[StartByte + 3], MessageBytes[StartByte + 2], MessageBytes[StartByte + 1], MessageBytes[StartByte], milliseconds, DateTimeKind.Local);
            }
            catch (FormatException)
            {
                FlashDateString = "2000-01-01";
                FlashTimeString = "00:00:00";
                FlashmsecString = "000";
                return false;
            }
            catch (ArgumentOutOfRangeException)
            {
                FlashDateString = "2000-01-01";
                FlashTimeString = "00:00:00";
                FlashmsecString = "000";
                return false;
            }

            // The fff format always gives three digits, so 7 ms prints as 007.
            FlashDateString = FlashTimeUTC.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            FlashTimeString = FlashTimeUTC.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            FlashmsecString = FlashTimeUTC.ToString("fff", CultureInfo.InvariantCulture);

            return true;
        }

		  /// <summary>
		  ///		Encodes a flash message received from a Site received string
		  ///		into day month year hour min sec time elements.
		  /// </summary>
		  /// <param name="MessageBytes"></param>
		  /// <param name="StartByte"></param>
		  /// <param name="SensorDateString"></param>
		  /// <param name="SensorTimeString"></param>
		  /// <returns></returns>
		  private static bool TranslateSensorDateTime(byte[] MessageBytes, int StartByte, out string SensorDateString, out string SensorTimeString)
        {
            DateTime SensorTimeUTC;
            // Same eight-byte layout as TranslateFlashDateTime, but the time string carries the
            // milliseconds after a dot and failures are written to the error log.
            ushort milliseconds = BitConverter.ToUInt16(MessageBytes, StartByte + 6);

            try
            {
                SensorTimeUTC = new DateTime((2000 + MessageBytes[StartByte + 5]), MessageBytes[StartByte + 4], MessageBytes[StartByte + 3], MessageBytes[StartByte + 2], MessageBytes[StartByte + 1], MessageBytes[StartByte], milliseconds, DateTimeKind.Local);
            }
            catch (FormatException)
            {
                ErrorLogOutput?.WriteLine("Date time argument exception");
                SensorDateString = "2000-01-01";
                SensorTimeString = "00:00:00.000";
                return false;
            }
            catch (ArgumentOutOfRangeException)
            {
                ErrorLogOutput?.WriteLine("Date time argument exception");
                SensorDateString = "2000-01-01";
                SensorTimeString = "00:00:00.000";
                return false;
            }

            SensorDateString = SensorTimeUTC.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            SensorTimeString = SensorTimeUTC.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);

            return true;
        }

        private static bool TranslateMessageDateTime(byte[] MessageBytes, int StartByte, out DateTime MessageTime, out string MessageDateString, out string MessageTimeString)
        {
            //	extract date / time of message
            try
            {
                // Uses only the six bytes StartByte..StartByte+5, with no milliseconds, so a
                // fallback never depends on bytes beyond them.
                MessageTime = new DateTime(2000 + MessageBytes[StartByte + 5], MessageBytes[StartByte + 4], MessageBytes[StartByte + 3], MessageBytes[StartByte + 2], MessageBytes[StartByte + 1], MessageBytes[StartByte], DateTimeKind.Local);
            }
            catch (FormatException)
            {
                ErrorLogOutput?.WriteLine("Date time argument exception");
                // On an invalid time the local clock is substituted, so HandleBTDData still
                // receives a usable timestamp, and the error is logged.
                MessageTime = DateTime.Now;
                MessageDateString = MessageTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                MessageTimeString = MessageTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                return false;

            }
            catch (ArgumentOutOfRangeException)
            {
                ErrorLogOutput?.WriteLine("Date time argument exception");
                MessageTime = DateTime.Now;
                MessageDateString = MessageTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                MessageTimeString = MessageTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                return false;
            }

            MessageDateString = MessageTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            MessageTimeString = MessageTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            return true;
        }
        #endregion
    }
}
