/*
 * Decodes binary messages from the sensor module and turns most of them into comma-separated text
 * lines with a leading tag such as STATUS:, FDATA:, CONFIG: or ACK. Those lines go to the server's
 * BTD200 class, either for data handling or for forwarding to clients. ProcessMessage chooses a
 * case by command ID, sends any ACK, NAK or status reply through TxMessageSend, and calls a
 * private translator that reads little-endian fields at fixed byte offsets from index 8. A shared
 * Stopwatch, supplied once through Init, is started by status and FlashAll messages, reset by
 * flash data and restarted by a module-info acknowledgement. Module information replies write into
 * the shared ModuleInfos table and then notify SerialComs.
 */
using BRATEVEL.BTD200_Common;
using BRATEVEL.BTD200_Common.BTD200;
using static BRATEVEL.BTD200_Common.ModuleInfo;
using BRATEVEL.BTD200_Common.SiteData;

using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UICS_Server_Service;

namespace BTD200BinaryInterface
{
	//handles the processing of received messages
	internal static class RxMessageProcess
    {
		/// <summary>
		/// The maintenance monitor object
		/// </summary>
		private static Stopwatch maintenanceMonitor;

        /// <summary>
        /// Gets or sets a function the prints a string  to the commentary log.
        /// </summary>
        public static IAnyLogOutput CommentryLogOutput { get; set; }

		//------------------------------------------------------------------------------

		// Initialise the Instance object
		public static void Init(Stopwatch MaintenanceMonitor)
		{
			// Init must run before any status, flash, FlashAll or module-info acknowledgement
			// arrives, because those cases call the stopwatch directly and a null field would
			// throw NullReferenceException. The caller keeps the Stopwatch; this class only
			// starts, resets and restarts it.
			maintenanceMonitor = MaintenanceMonitor;
		}

		//------------------------------------------------------------------------------

		// Process the Message
		// CommandID is the main messageID identifying the particular message
		// the messageSeqNo is the sequence counter.  This is a rolling sequence counter attached to the 
		//received Message so that responses can attach the appropriate sequence number
		// Message consists of all the bytes of the message after the messageID/subID
		public static void ProcessMessage(ushort CommandID, int messageSeqNo, byte[] Message)
        {
            //convert the reply data into ASCII let through to the python front end
            switch (CommandID)
            {
                // A ping is answered with a status reply that carries the received sequence
                // number, not with an ACK.
                case (int)RxMessageHandler.PingMessage:       // Ping from module, just returns an Ack
                    TxMessageSend.SendStatus(messageSeqNo);

                    // The fixed text "HEARTBEAT" is forwarded to clients on every ping, whatever
                    // the ping's payload.
                    UICS_Server_Service.BTD200.Forward_To_Clients("HEARTBEAT");

                    break;

                case (int)RxMessageHandler.StatusID:      // Process Status Report message, convert binary to string and forward
                                                          //set maintenace monitor running
					if (!maintenanceMonitor.IsRunning)
                    {
						// The stopwatch starts only when it is stopped, so a run of status reports
						// does not zero it. Elapsed time keeps growing until flash data resets it
						// or a module-info acknowledgement restarts it.
						maintenanceMonitor.Start();
                    }

                    // The ACK goes out before translation, so a message too short for the status
                    // layout has already been acknowledged when the translator throws.
                    TxMessageSend.SendACK(CommandID, messageSeqNo);

                    // messageTime comes from the six date and time bytes at offset 9. It falls
                    // back to the local clock when those bytes do not form a valid date.
                    string state_string = Translate_Status_Message(Message, out DateTime messageTime);

                    // The operating mode is set before the data is handled. Status reports record
                    // Status mode; both flash message types record Flashing.
                    UICS_Server_Service.BTD200.Set_Operating_Mode((int)BTD200_OperatingMode.Status);

					UICS_Server_Service.BTD200.Handle_BTD_Data(state_string, messageTime);

                    break;

                case (int)RxMessageHandler.RangeAndNumInterval:     // Process Fast sferic data message, convert binary to string and forward

					//reset maintenace monitor
					if (maintenanceMonitor.IsRunning)
                    {
						// Stopwatch.Reset stops the timer as well as zeroing it. After flash data
						// the monitor stays stopped until the next status or FlashAll message
						// starts it again.
						maintenanceMonitor.Reset();
                    }

                    TxMessageSend.SendACK(CommandID, messageSeqNo);

                    // Fast sferic messages carry only the shared header fields and one magnitude
                    // byte, which gives an NFDATA: line.
                    string nfan = Translate_NFlash_Message(Message, out messageTime);

                    UICS_Server_Service.BTD200.Set_Operating_Mode((int)BTD200_OperatingMode.Flashing);

					UICS_Server_Service.BTD200.Handle_BTD_Data(nfan, messageTime);

                    break;

				case (int)RxMessageHandler.FlashID:     // Process "Normal" sferic data message, convert binary to string and forward

					//reset maintenace monitor
					if (maintenanceMonitor.IsRunning)
                    {
						// This is the same reset as for fast sferic data, so either flash type
						// stops and zeroes the monitor.
						maintenanceMonitor.Reset();
                    }

                    TxMessageSend.SendACK(CommandID, messageSeqNo);

                    // Normal flash messages add four timestamped sferic records and some test
                    // fields after the header, which gives an FDATA: line.
                    string tempString = Translate_Flash_Message(Message, out messageTime);

                    UICS_Server_Service.BTD200.Set_Operating_Mode((int)BTD200_OperatingMode.Flashing);

					UICS_Server_Service.BTD200.Handle_BTD_Data(tempString, messageTime);

                    break;

                case (int)RxMessageHandler.Warning:         // Process Warning message, convert binary to string and forward
                    // Warnings are acknowledged and forwarded straight to clients. They do not
                    // pass through Handle_BTD_Data and do not change the operating mode or the
                    // stopwatch.
                    TxMessageSend.SendACK(CommandID, messageSeqNo);

                    UICS_Server_Service.BTD200.Forward_To_Clients(Translate_Warning_Message(Message));
                    break;

                case (int)RxMessageHandler.Config:          //Process Config message, convert binary to string and forward
                    // A config message marks the serial link as connected. No ACK is sent for it,
                    // and the decoded CONFIG: line goes to Handle_BTD_Config rather than to the
                    // client forwarder.
                    SerialComs.SetConnected();

                    UICS_Server_Service.BTD200.Handle_BTD_Config(Translate_Config_Message(Message));
                    break;

                case (int)RxMessageHandler.ModuleInfo:       //Process ModuleInfo message, convert binary to string and forward

                    // Bytes 8 and 9 form a little-endian command ID; for example 0x05,0x01 gives
                    // 0x0105. When it equals the module info request command, the message counts
                    // as a NAK of that request.
                    UInt16 respCommandId = (UInt16)(Message[8] + (Message[9] << 8));

                    if (respCommandId == (int)TxMessageHandler.ModuleInfoRequest)
                    {
                        //this is a NAK
                        ProcessNakModuleInfoMessage(Message);
						// SerialComs learns of the reply only after the NAK handler has stored its
						// placeholder values, so the module table is already updated at that
						// point.
						SerialComs.GetModuleInfoReceived();
					}
					else
                    {
						//restart maintenace monitor
						if (maintenanceMonitor.IsRunning)
						{
							// Restart zeroes the elapsed time and keeps the timer running. It
							// happens only when the monitor is already running, so a stopped
							// monitor stays stopped.
							maintenanceMonitor.Restart();
						}

						// Translate_ACK passes the operating mode from byte 14 out through its out
						// parameter. That mode is applied before the ACK line is forwarded.
						string tempString2 = Translate_ACK(Message, out int opMode);

						UICS_Server_Service.BTD200.Set_Operating_Mode(opMode);

						// After the ACK line is forwarded, a config request is sent back to the
						// module. Its CONFIG reply then arrives through the Config case, which
						// marks the link connected.
						UICS_Server_Service.BTD200.Forward_To_Clients(tempString2);

						//establish that BTD has been successfully configured
						TxMessageSend.SendConfig();
					}
                    
                    break;

                case (int)RxMessageHandler.SiteChar:     // Process Site Char  message, convert binary to string and forward
                    // Site characteristics are forwarded without sending an ACK.
                    UICS_Server_Service.BTD200.Forward_To_Clients(Translate_Site_Char_Message(Message));

                    break;

                case (int)RxMessageHandler.Datetime:     // Process Date-Time  message, convert binary to string and forward

                    // The date-time reply is decoded with milliseconds included in the time field.
                    // The line is forwarded without an ACK.
                    UICS_Server_Service.BTD200.Forward_To_Clients(Translate_Datetime_Message(Message));

                    break;

                case (int)RxMessageHandler.Version:     // Process Version message, convert binary to string and forward

                    // The version reply is forwarded without an ACK. Its line combines the numeric
                    // version bytes with two ASCII text fields.
                    UICS_Server_Service.BTD200.Forward_To_Clients(Translate_Version_Message(Message));

                    break;

                case (int)RxMessageHandler.Eeprom:

                    // The EEPROM reply is forwarded as one line holding the variable number, a
                    // type code and the decoded value.
                    UICS_Server_Service.BTD200.Forward_To_Clients(Translate_Eeprom_Message(Message));

                    break;

				// External messages are dropped silently: no ACK, no NAK and no log entry.
				case (int)RxMessageHandler.External:
                    //Throw away

					break;

				case (int)RxMessageHandler.Ack_RxAlert:
					// Ack_RxAlert is only acknowledged; nothing is decoded or forwarded.
					TxMessageSend.SendACK(CommandID, messageSeqNo);

					break;

				case (int)RxMessageHandler.WxTiming:     // Process Site-specific offset calibration message, convert binary to string and forward

                    // WxTiming is logged but not acknowledged or forwarded.
                    CommentryLogOutput?.WriteLine("Rx WXTIMING not applicable to this module");


                    break;

                case (int)RxMessageHandler.PingAck:       // Ping Ack received, do nothing, no response required

                    break;

                case (int)RxMessageHandler.YourIpMessage:  // Your IP config message, nothing to do

                    break;

                // These IDs are known but not handled. Listing them here sends them to a plain
                // break instead of the default case, which would log and NAK them.
                case (int)RxMessageHandler.DebugResp:       // Messages not handled by this module, no response required
                case (int)RxMessageHandler.Restart:
                case (int)RxMessageHandler.SelfTest:
                case (int)RxMessageHandler.Calibration:
                case (int)RxMessageHandler.Logging:
                case (int)RxMessageHandler.FirmwareUpgrade:
                case (int)RxMessageHandler.FirmwareData:
                case (int)RxMessageHandler.RemoteAccess:
                case (int)RxMessageHandler.Diagnostics:
                case (int)RxMessageHandler.Statistics:

                    break;

                case (int)RxMessageHandler.WxaMessage:      // WXA Message received, just returns an Ack

					// A WXA message is acknowledged only; its payload is not read.
					TxMessageSend.SendACK(CommandID, messageSeqNo);

					break;

                case (int)RxMessageHandler.WxaSettingsMessage:  //WXA settings message used to configure WXA

					TxMessageSend.SendACK(CommandID, messageSeqNo);

                    // send the message back to the UI so that it can configure the WXA
					string WaSettingsMsg = Encoding.ASCII.GetString(Message, 8, Message.Length - 10);

					// The text runs from index 8 to two bytes before the end, so a 20-byte message
					// gives 10 characters. A message shorter than 10 bytes gives a negative count,
					// and GetString throws. Only text containing the case-sensitive substring
					// "OFFSET" is forwarded; any other text is acknowledged and dropped.
					if (WaSettingsMsg.Contains("OFFSET"))
                    {
						UICS_Server_Service.BTD200.Forward_To_Clients(WaSettingsMsg);
					}

					break;

                case (int)RxMessageHandler.ModuleInfoMessages:  // Module info Messages, process and send an Ack

                    // The whole received message and its sequence number are passed to
                    // SendModuleInfo. Nothing is translated or forwarded here.
                    TxMessageSend.SendModuleInfo(messageSeqNo, Message);

                    break;

                case (int)RxMessageHandler.ModuleInfo2:  // Module info Messages, process and send an Ack

                    // A full module info reply updates the module table first, and SerialComs is
                    // told the reply arrived afterwards, in the same order as the NAK path.
                    ProcessModuleInfoMessage(Message);
                    SerialComs.GetModuleInfoReceived();
					break;

                case (int)RxMessageHandler.FlashAll:     // Process "Extended" data message, convert binary to string and forward

                    //set maintenace monitor running
                    if (!maintenanceMonitor.IsRunning)
                    {
                        // FlashAll starts the stopwatch like a status report does. It sends no ACK
                        // and does not change the operating mode.
                        maintenanceMonitor.Start();
                    }

                    // The message is decoded with the status layout, so its line has the STATUS:
                    // tag and fields read from the status offsets.
                    string tempStringFA = Translate_Status_Message(Message, out messageTime);

                    UICS_Server_Service.BTD200.Handle_BTD_Data(tempStringFA, messageTime);

                    break;

                case (int)RxMessageHandler.DiskReformat: // Handle Disk Reformation message

                    // Disk reformat replies are decoded with the site characteristics layout and
                    // forwarded as a SITE: line.
                    UICS_Server_Service.BTD200.Forward_To_Clients(Translate_Site_Char_Message(Message));

                    break;

                default:            // Unrecognised panic, log and forget

					// An unknown ID is logged in decimal and then NAKed with the received sequence
					// number and the fixed value 3.
					CommentryLogOutput?.WriteLine("Rx BTD Data, unknown command, id = " + CommandID.ToString());

					TxMessageSend.SendNAK(CommandID, messageSeqNo, 3);

					break;
			}
        }


		//------------------------------------------------------------------------------

		//------------------------------------------------------------------------------

		// Handles the translation of the Status message received
		private static string Translate_Status_Message(byte[] tempBytes, out DateTime MessageTime)
        {
            // The invariant culture keeps number formatting the same on every machine, so the
            // comma-separated fields read back consistently.
            CultureInfo Invariant = CultureInfo.InvariantCulture;

            // Time of interval
            int intervalTime = tempBytes[8];

            // Bytes 9 to 14 hold seconds, minutes, hours, day, month and years since 2000. This
            // method reads bytes 15 and 16 nowhere.
            TranslateMessageDateTime(tempBytes, 9, out MessageTime, out string MessageDateString, out string MessageTimeString);

            byte status = tempBytes[17];

            // These two counters are single bytes, so they range from 0 to 255. They are written
            // in decimal, unlike the 16-bit counters that follow.
            int serialCommsTimeouts = tempBytes[18];
            int numReceiveOverflows = tempBytes[19];

            // The 16-bit counters are little-endian: bytes 0x34,0x12 give 0x1234 = 4660. With "X4"
            // that value is written as "1234", and any 16-bit value fits in four hex digits.
            int numADCDrops = (tempBytes[20] + (tempBytes[21] << 8));
            int numSUBs = (tempBytes[22] + (tempBytes[23] << 8));
            int numSIGs = (tempBytes[24] + (tempBytes[25] << 8));
            int numFINs = (tempBytes[26] + (tempBytes[27] << 8));
            int numOVFs = (tempBytes[28] + (tempBytes[29] << 8));

            // Nine 16-bit noise levels fill bytes 30 to 47, so the magnitude byte at 48 follows
            // directly. The message must be at least 49 bytes long, or reading past the end
            // throws.
            int index = 30;
            short[] noiseLevels = new short[9];
            for (int channelNumber = 0; channelNumber < 9; channelNumber++)
            {
                // Reading the value as Int16 keeps its sign: bytes 0xFE,0xFF give -2, where the
                // byte-shift form used for the counters would give 65534. BitConverter uses host
                // byte order, which matches the wire order on little-endian hosts.
                noiseLevels[channelNumber] = (Int16)BitConverter.ToInt16(tempBytes, index); //must use signed for the noise level valies
                index += 2;
            }
            int magValue = tempBytes[48];
            // The line starts with the STATUS:, tag. Fields follow in a fixed order that client
            // parsers depend on, so fields must not be reordered here.
            string json_string =
                "STATUS:," + intervalTime.ToString(Invariant) + "," + MessageDateString + "," + MessageTimeString + "," +
                status.ToString(Invariant) + "," + serialCommsTimeouts.ToString(Invariant) + "," + numReceiveOverflows.ToString(Invariant) + "," +
                numADCDrops.ToString("X4", Invariant) + "," + numSUBs.ToString("X4", Invariant) + "," + numSIGs.ToString("X4", Invariant) + "," + numOVFs.ToString("X4", Invariant) + "," + numFINs.ToString("X4", Invariant) + ",";

            // Each noise level gets a trailing comma, so the magnitude closes the line without
            // one.
            for (int channelNumber = 0; channelNumber < 9; channelNumber++)
            {
                json_string += noiseLevels[channelNumber].ToString(Invariant) + ",";
            }
            json_string += magValue.ToString(Invariant);
            return json_string;
        }
		//------------------------------------------------------------------------------


		// Handles the translation of the Flash message received
        private static string Translate_Flash_Message(byte[] tempBytes, out DateTime MessageTime)
        {
            // The same invariant-culture formatting applies to every numeric field of the FDATA
            // line.
            CultureInfo Invariant = CultureInfo.InvariantCulture;

            // Time of interval
            int intervalTime = tempBytes[8];

            // The header timestamp is read the same way as in status messages, from bytes 9 to 14.
            TranslateMessageDateTime(tempBytes, 9, out MessageTime, out string MessageDateString, out string MessageTimeString);

            byte status = tempBytes[17];
            int nummax = tempBytes[18];
            int numsubs = tempBytes[19];
            int numdrops = tempBytes[20];
            int adcscale = tempBytes[21];
            // Bytes 22 to 31 hold five little-endian 16-bit values. Each is later written as four
            // hex digits.
            int lsigain = tempBytes[22] + (tempBytes[23] << 8);
            int lsitime = tempBytes[24] + (tempBytes[25] << 8);
            int noisefilter = tempBytes[26] + (tempBytes[27] << 8);
            int noiseestimate = tempBytes[28] + (tempBytes[29] << 8);
            int errorflags = tempBytes[30] + (tempBytes[31] << 8);

            // Each sferic record is 12 bytes: an 8-byte timestamp, a 16-bit hemisphere ID and a
            // 16-bit peak. Records therefore start at 32, 44, 56 and 68. An invalid timestamp
            // turns into "2000-01-01", "00:00:00" and "000" for that record rather than an
            // exception.
            TranslateFlashDateTime(tempBytes, 32, out string sferic0DateString, out string sferic0TimeString, out string sferic0msecString); //full 48 bit timestamp with 1ms precision
            int hemisphere0ID = tempBytes[40] + (tempBytes[41] << 8);
            int peak0 = tempBytes[42] + (tempBytes[43] << 8);

            TranslateFlashDateTime(tempBytes, 44, out string sferic1DateString, out string sferic1TimeString, out string sferic1msecString);//full 48 bit timestamp with 1ms precision
            int hemisphere1ID = tempBytes[52] + (tempBytes[53] << 8);
            int peak1 = tempBytes[54] + (tempBytes[55] << 8);

            TranslateFlashDateTime(tempBytes, 56, out string sferic2DateString, out string sferic2TimeString, out string sferic2msecString);//full 48 bit timestamp with 1ms precision
            int hemisphere2ID = tempBytes[64] + (tempBytes[65] << 8);
            int peak2 = tempBytes[66] + (tempBytes[67] << 8);

            TranslateFlashDateTime(tempBytes, 68, out string sferic3DateString, out string sferic3TimeString, out string sferic3msecString);//full 48 bit timestamp with 1ms precision
            int hemisphere3ID = tempBytes[76] + (tempBytes[77] << 8);
            int peak3 = tempBytes[78] + (tempBytes[79] << 8);


            int epMockStateID = tempBytes[80];      //EPMock state test has the following encoding
                                       //Bit0 - Enabled flag (1 = Test stroke enabled to be sent in result packet)
                                       //Bit1 - Valid Test Sferic received flag (1 = a test sferic with the correct ID received)
                                       //Bits2-3 - Test Sferic Hemisphere Code result (0 = No Test sferic received, 1 = unknown LS, 2 = Detected as CG, 3 = Detected as CC)

			int nfanfactor = tempBytes[81];

			// Byte 82 is read and written out as it is, so the field count of the line stays
			// fixed.
			int unused = tempBytes[82];

			// The last field is little-endian from bytes 83 and 84, so a full flash message needs
			// at least 85 bytes.
			int epmockvalid = tempBytes[83] + (tempBytes[84] << 8);


			// The hemisphere IDs and peaks are written in decimal, unlike the header's 16-bit
			// fields, which are written in hex.
			string flash_string =
                "FDATA:," + intervalTime.ToString(Invariant) + "," + MessageDateString + "," + MessageTimeString + "," +
                status.ToString(Invariant) + "," + nummax.ToString(Invariant) + "," + numsubs.ToString(Invariant) + "," + numdrops.ToString(Invariant) + "," + adcscale.ToString(Invariant) + "," +
                lsigain.ToString("X4", Invariant) + "," + lsitime.ToString("X4", Invariant) + "," + noisefilter.ToString("X4", Invariant) + "," + errorflags.ToString("X4", Invariant) + "," + noiseestimate.ToString("X4", Invariant) + "," +
                sferic0DateString + "," + sferic0TimeString + "," + sferic0msecString + "," + hemisphere0ID.ToString(Invariant) + "," + peak0.ToString(Invariant) + "," +
                sferic1DateString + "," + sferic1TimeString + "," + sferic1msecString + "," + hemisphere1ID.ToString(Invariant) + "," + peak1.ToString(Invariant) + "," +
                sferic2DateString + "," + sferic2TimeString + "," + sferic2msecString + "," + hemisphere2ID.ToString(Invariant) + "," + peak2.ToString(Invariant) + "," +
                sferic3DateString + "," + sferic3TimeString + "," + sferic3msecString + "," + hemisphere3ID.ToString(Invariant) + "," + peak3.ToString(Invariant) + "," +
                epMockStateID.ToString(Invariant) + "," + nfanfactor.ToString(Invariant) + "," + unused.ToString(Invariant) + "," + epmockvalid.ToString(Invariant);

            return flash_string;
        }
		//------------------------------------------------------------------------------


		// Handles the translation of the Fast Flash message received
		private static string Translate_NFlash_Message(byte[] tempBytes, out DateTime MessageTime)
		{
			// This formats like the FDATA line, using invariant culture for every field.
			CultureInfo Invariant = CultureInfo.InvariantCulture;

			// Time of interval
			int intervalTime = tempBytes[8];

			// The header layout from offset 8 to 31 matches the full flash message byte for byte.
			TranslateMessageDateTime(tempBytes, 9, out MessageTime, out string MessageDateString, out string MessageTimeString);

			byte status = tempBytes[17];
			int nummax = tempBytes[18];
			int numsubs = tempBytes[19];
			int numdrops = tempBytes[20];
			int adcscale = tempBytes[21];
			int lsigain = tempBytes[22] + (tempBytes[23] << 8);
			int lsitime = tempBytes[24] + (tempBytes[25] << 8);
			int noisefilter = tempBytes[26] + (tempBytes[27] << 8);
			int noiseestimate = tempBytes[28] + (tempBytes[29] << 8);
			int errorflags = tempBytes[30] + (tempBytes[31] << 8);
			// A single magnitude byte sits at 32, where the full flash message places its first
			// sferic record. A fast message therefore needs only 33 bytes.
			int magValue = tempBytes[32];


			// The NFDATA line repeats the FDATA header fields in the same order and ends with the
			// magnitude.
			string flash_string =
				"NFDATA:," + intervalTime.ToString(Invariant) + "," + MessageDateString + "," + MessageTimeString + "," +
				status.ToString(Invariant) + "," + nummax.ToString(Invariant) + "," + numsubs.ToString(Invariant) + "," + numdrops.ToString(Invariant) + "," + adcscale.ToString(Invariant) + "," +
				lsigain.ToString("X4", Invariant) + "," + lsitime.ToString("X4", Invariant) + "," + noisefilter.ToString("X4", Invariant) + "," + errorflags.ToString("X4", Invariant) + "," + noiseestimate.ToString("X4", Invariant) + "," +
				magValue.ToString(Invariant);


			return flash_string;

		}
		//------------------------------------------------------------------------------

		// Handles the translation of the Config message received
		private static string Translate_Config_Message(byte[] tempBytes)
        {
            // Invariant culture matters most here because the last field is a float.
            CultureInfo Invariant = CultureInfo.InvariantCulture;

            // The firmware version is read from byte 8 but written as the second-to-last field of
            // the line, after updateLimit.
            int firmwareVersion = tempBytes[8];

            // The flags byte is written as one decimal number; the individual bits are not split
            // out.
            byte configFlags = tempBytes[9];

            // The 16-bit fields from 10 onward are little-endian and are written in decimal, not
            // hex.
            int threshScaling = (tempBytes[10] + (tempBytes[11] << 8));

            int scaledGainThresh = tempBytes[12] + (tempBytes[13] << 8);
            int scaledEarlyThresh = tempBytes[14] + (tempBytes[15] << 8);

            int noiseOverestimate = tempBytes[16];
            int noiseSuppFactor = tempBytes[17];
            int afgain = tempBytes[18];
            int presetGn = tempBytes[19];
            int dcThresh = tempBytes[20];
            int earlyBinAlgorithmWindowBinNum = tempBytes[21];
            int fourLSigsRemovalFactor = tempBytes[22];
            int thresholdReductionFactor = (tempBytes[23] + (tempBytes[24] << 8));

            int miscFlags = tempBytes[25];

            int dFGain = (tempBytes[26] + (tempBytes[27] << 8));
            int rdMinThresh = tempBytes[28] + (tempBytes[29] << 8);
            int rdMinTime = tempBytes[30] + (tempBytes[31] << 8);
            int rdLimThresh = tempBytes[32] + (tempBytes[33] << 8);
            int rdLimTime = tempBytes[34] + (tempBytes[35] << 8);
            int rdTimeThresh = tempBytes[36] + (tempBytes[37] << 8);
            int rdTimeWin = tempBytes[38] + (tempBytes[39] << 8);
            int rdMinFreq = tempBytes[40] + (tempBytes[41] << 8);
            int rdMaxFreq = tempBytes[42] + (tempBytes[43] << 8);
            int rdSigCount = tempBytes[44] + (tempBytes[45] << 8);
            int alphaDrop = tempBytes[46] + (tempBytes[47] << 8);
            int alphaThresh = tempBytes[48] + (tempBytes[49] << 8);
            int updateLimit = tempBytes[50] + (tempBytes[51] << 8);

            // The float occupies bytes 52 to 55 in host byte order, so a config message needs at
            // least 56 bytes. Invariant culture writes it with a '.' decimal point; a locale that
            // uses a comma separator would split the value into two fields.
            float threshUpdateRate = BitConverter.ToSingle(tempBytes, 52);

            string config_string =
                "CONFIG:," + configFlags.ToString(Invariant) + "," + threshScaling.ToString(Invariant) + "," + scaledGainThresh.ToString(Invariant) + "," +
                scaledEarlyThresh.ToString(Invariant) + "," + noiseOverestimate.ToString(Invariant) + "," + noiseSuppFactor.ToString(Invariant) + "," + afgain.ToString(Invariant) + "," +
                presetGn.ToString(Invariant) + "," + dcThresh.ToString(Invariant) + "," + earlyBinAlgorithmWindowBinNum.ToString(Invariant) + "," + fourLSigsRemovalFactor.ToString(Invariant) + "," +
                thresholdReductionFactor.ToString(Invariant) + "," + miscFlags.ToString(Invariant) + "," + dFGain.ToString(Invariant) + "," + rdMinThresh.ToString(Invariant) + "," +
                rdMinTime.ToString(Invariant) + "," + rdLimThresh.ToString(Invariant) + "," + rdLimTime.ToString(Invariant) + "," + rdTimeThresh.ToString(Invariant) + "," +
                rdTimeWin.ToString(Invariant) + "," + rdMinFreq.ToString(Invariant) + "," + rdMaxFreq.ToString(Invariant) + "," + rdSigCount.ToString(Invariant) + "," +
                alphaDrop.ToString(Invariant) + "," + alphaThresh.ToString(Invariant) + "," + updateLimit.ToString(Invariant) + "," + firmwareVersion.ToString(Invariant) + "," +
                threshUpdateRate.ToString(Invariant);

            return config_string;
        }
		//------------------------------------------------------------------------------

		// Handles the translation of the Warning message received
		private static string Translate_Warning_Message(byte[] tempBytes)
        {
            // A warning is five fields wide; the types of message carried in the first byte are
            // not interpreted here.
            CultureInfo Invariant = CultureInfo.InvariantCulture;

            int warningType = tempBytes[8];
            int extraInfo0 = tempBytes[9];
            int extraInfo1 = tempBytes[10];
            int unusedField = tempBytes[11];
            // The magnitude is an unsigned little-endian 16-bit value: 0x10,0x27 gives 10000.
            int magValue = tempBytes[12] + (tempBytes[13] << 8);

            string warning_string =
                "WARNING:," + warningType.ToString(Invariant) + "," + extraInfo0.ToString(Invariant) + "," +
                extraInfo1.ToString(Invariant) + "," + unusedField.ToString(Invariant) + "," + magValue.ToString(Invariant);

            return warning_string;
        }
		//------------------------------------------------------------------------------

		// Handles the translation of the Site Char message received
		private static string Translate_Site_Char_Message(byte[] tempBytes)
        {
            CultureInfo Invariant = CultureInfo.InvariantCulture;

            // Site ID and serial number are unsigned little-endian 16-bit values in bytes 8 to 11.
            int siteId = tempBytes[8] + (tempBytes[9] << 8);
            int serialNumber = tempBytes[10] + (tempBytes[11] << 8);

            string site_string =
                "SITE:," + "," + siteId.ToString(Invariant) + "," + serialNumber.ToString(Invariant);

            return site_string;
        }
		//------------------------------------------------------------------------------

		// Handles the translation of the Date-Time message received
		private static string Translate_Datetime_Message(byte[] tempBytes)
        {
            // The sensor clock is an 8-byte timestamp at offset 8: six date and time bytes plus
            // 16-bit milliseconds. Invalid values give fixed fallback strings and a log entry.
            TranslateSensorDateTime(tempBytes, 8, out string sensorDateString, out string sensorTimeString);

            string datetime_string =
                "RTC:," + sensorDateString + "," + sensorTimeString;

            return datetime_string;
        }
		//------------------------------------------------------------------------------

		// Handles the translation of the Version message received
		private static string Translate_Version_Message(byte[] tempBytes)
        {
            CultureInfo Invariant = CultureInfo.InvariantCulture;

            // The four version bytes are written in decimal, except the sub-build byte, which is
            // written in hex below.
            int majorVersion = tempBytes[8];
            int minorVersion = tempBytes[9];
            int buildVersion = tempBytes[10];
            int subBuildVersion = tempBytes[11];

            // The text fields are 11 ASCII bytes at 12 to 22 and 8 bytes at 24 to 31, so byte 23
            // is skipped. Bytes above 0x7F decode as '?', and NUL padding is kept as it is.
            string versionInfo = System.Text.Encoding.ASCII.GetString(tempBytes, 12, 11);
            string Date = System.Text.Encoding.ASCII.GetString(tempBytes, 24, 8);

            // The sub-build byte is formatted as two hex digits: 10 becomes "0A".
            string version_string =
                "VERSION:," + majorVersion.ToString(Invariant) + minorVersion.ToString(Invariant) + 
                buildVersion.ToString(Invariant) + "." + subBuildVersion.ToString("X2", Invariant) + 
                " " + versionInfo + " " + Date;

            return version_string;
        }
		//------------------------------------------------------------------------------

		// Handles the translation of the EEPROM response message received for specific EEPROM variables
		private static string Translate_Eeprom_Message(byte[] tempBytes)
        {
            CultureInfo Invariant = CultureInfo.InvariantCulture;

            // Eeprom Variable
            int eepromVariable = tempBytes[8];
            // This byte is a type code, not a byte count. Codes 1 to 6 read 1, 2, 2, 4, 4 and 4
            // bytes starting at offset 10.
            int eepromVariableSize = tempBytes[9];

            // An unknown code leaves the value empty, so the line ends with a trailing comma.
            string eepromValue = "";
            switch (eepromVariableSize)
            {
                case 1: //uint8
                    eepromValue = tempBytes[10].ToString(Invariant);
                    break;
                case 2: //uint16
                    // Bytes 0x34,0x12 give 4660.
                    eepromValue = ((UInt16)((int)tempBytes[10] + ((int)tempBytes[11] <<8))).ToString(Invariant);
                    break;
                case 3: //int16
                    // Casting to Int16 makes the value signed: 0xFF,0xFF is 65535 as an int and -1
                    // after the cast.
                    eepromValue = ((Int16)((int)tempBytes[10] + ((int)tempBytes[11] << 8))).ToString(Invariant);
                    break;

                case 4: //ulong
                    // Each byte is widened to UInt32 before shifting, so a top byte of 0xFF gives
                    // 4278190080 rather than a negative sum.
                    eepromValue = ((UInt32)(tempBytes[10] + ((UInt32)tempBytes[11] << 8) + ((UInt32)tempBytes[12] << 16) + ((UInt32)tempBytes[13] << 24))).ToString(Invariant);
                    break;
                case 5: //long
                    // Here the shifts are done in int, so a top byte of 0xFF wraps negative:
                    // 0xFF,0xFF,0xFF,0xFF sums to -1.
                    eepromValue = ((Int32)(tempBytes[10] + ( tempBytes[11] << 8) + ( tempBytes[12] << 16) + ( tempBytes[13]<< 24))).ToString(Invariant);
                    break;
                case 6: //float
                    // The float is read in host byte order and written with a '.' decimal point.
                    eepromValue = BitConverter.ToSingle(tempBytes, 10).ToString(Invariant);
                    break;

            }
            // This line uses the tag "EEPROM," with no colon, unlike the data lines.
            string eeprom_string =
                "EEPROM," + eepromVariable.ToString(Invariant) + "," + eepromVariableSize.ToString(Invariant) + "," + eepromValue;

            return eeprom_string;
        }
		//------------------------------------------------------------------------------

		// Handles the translation of the ACK response message received for a conf command
		private static string Translate_ACK(byte[] tempBytes, out int opMode)
        {
            CultureInfo Invariant = CultureInfo.InvariantCulture;

            // Bytes 8 and 9 hold the same little-endian command ID that ProcessMessage checked to
            // rule out a NAK.
            int ack_type = (tempBytes[8] + (tempBytes[9] << 8));
            int battery_voltage = tempBytes[10];
            int enclosure_temperature = tempBytes[11];
            int extraData = tempBytes[12];
            int signalStatus = tempBytes[13];
            // The operating mode from byte 14 is both written into the line and returned to the
            // caller.
            opMode = tempBytes[14];


            string ack_string =
                "ACK," + ack_type.ToString(Invariant) + "," + battery_voltage.ToString(Invariant) + "," + enclosure_temperature.ToString(Invariant) + "," + extraData.ToString(Invariant) + "," + signalStatus.ToString(Invariant) + "," + opMode.ToString(Invariant);

            return ack_string;
        }
		//------------------------------------------------------------------------------
		// Handles the translation of the debug response message received
		private static string Translate_DebugResp_Message(byte[] tempBytes)
        {
            string debugResp = "DEBUG - ";
            int debugRespType = tempBytes[8];
            int debugIndex;

            switch (debugRespType)
            {
                case Constants.DEBUG_ADC: //This is the ADC_AND_NOISE message
                    debugIndex = 9;

                    debugResp += "ADC:,";
                    for (int channelNumber = 0; channelNumber < 9; channelNumber++)
                    {
                        UInt16 adcValue = BitConverter.ToUInt16(tempBytes, debugIndex);
                        debugResp = debugResp + adcValue.ToString(CultureInfo.InvariantCulture) + ",";
                        debugIndex += 2;
                    }
                    for (int channelNumber = 0; channelNumber < 9; channelNumber++)
                    {
                        UInt16 noiseValue = BitConverter.ToUInt16(tempBytes, debugIndex);
                        debugResp = debugResp + noiseValue.ToString(CultureInfo.InvariantCulture) + ",";
                        debugIndex += 2;
                    }
                break;
                case Constants.DEBUG_ANT: //This is the ANTENNA_GAINS message
                    debugResp += "ANTENNA:,";
                    debugIndex = 9;
                    for (int channelNumber = 0; channelNumber < 8; channelNumber++)
                    {
                        UInt16 gainValue = BitConverter.ToUInt16(tempBytes, debugIndex);
                        debugResp = debugResp + gainValue.ToString(CultureInfo.InvariantCulture) + ",";
                        debugIndex += 2;
                    }
                break;
                case Constants.DEBUG_TIMING: //This is the TIMINGS message
                    debugResp += "TIMINGS:,";
                    debugIndex = 9;
                    for (int channelNumber = 0; channelNumber < 12; channelNumber++)
                    {
                        UInt32 timingValue = BitConverter.ToUInt32(tempBytes, debugIndex);
                        debugResp = debugResp + timingValue.ToString(CultureInfo.InvariantCulture) + ",";
                        debugIndex += 4;
                    }
                break;
                case Constants.DEBUG_RESETTIMING: //This is the TIMING_RESET message
                    debugResp += " - TIMING RESET";
                break;
                case Constants.DEBUG_FLASHCOUNTS: //This is the FLASH_CHANNELS message
                    debugResp += "FLASH:,";
                    debugIndex = 9;
                    int flashByte = tempBytes[debugIndex];
                    debugResp = debugResp + flashByte.ToString(CultureInfo.InvariantCulture) + ",";
                    debugIndex++;
                    flashByte = tempBytes[debugIndex];
                    debugResp = debugResp + flashByte.ToString(CultureInfo.InvariantCulture) + ",";
                    debugIndex = 11;
                    for (int channelNumber = 0; channelNumber < 10; channelNumber++)
                    {
                        Int16 flashValue = BitConverter.ToInt16(tempBytes, debugIndex);
                        debugResp = debugResp + flashValue.ToString(CultureInfo.InvariantCulture) + ",";
                        debugIndex += 2;
                    }
                break;
                default:
                    debugResp += " - NONE";
                break;
            }

            return debugResp;
        }
        //------------------------------------------------------------------------------

        //Handles the translation of the Module info message received
        private static void ProcessModuleInfoMessage(byte[] tempBytes)
        {
            int ch;
            // The module index is a single byte at offset 8, so it is at most 255. It selects the
            // ModuleInfos entry below.
            int moduleIndex = tempBytes[8];

            string SWVersion = tempBytes[9].ToString() + "." + tempBytes[10].ToString() + "." + tempBytes[11].ToString() + "." + tempBytes[12].ToString();
            if (SWVersion == "0.0.0.0")
            {
                SWVersion = "BN/C";
            }

            // The build date is 12 ASCII bytes at 13 to 24. It is cut at the first control
            // character, such as NUL padding, and then trimmed of spaces.
            string buildDate = System.Text.Encoding.ASCII.GetString(tempBytes, 13, 12);
            for (ch = 0; ch < buildDate.Length; ch++)
            {
                if (char.IsControl(buildDate[ch]))
                {
                    buildDate = buildDate.Substring(0, ch);
                    break;
                }
            }
            buildDate = buildDate.Trim();

            string buildTime = System.Text.Encoding.ASCII.GetString(tempBytes, 25, 12);
            for (ch = 0; ch < buildTime.Length; ch++)
            {
                if (char.IsControl(buildTime[ch]))
                {
                    buildTime = buildTime.Substring(0, ch);
                    break;
                }
            }
            buildTime = buildTime.Trim();
            string SWBuild;
            // If either field equals "Not Avail", the whole build string becomes "BN/C" instead of
            // a date-time pair.
            if (buildDate == "Not Avail" || buildTime == "Not Avail")
            {
                SWBuild = "BN/C";
            }
            else
            {
                SWBuild = buildDate + " " + buildTime;
            }
            // The serial number is 20 bytes at 37 to 56 and the part number 20 bytes at 57 to 76,
            // so the reply must be at least 77 bytes long. Both are cut at a control character and
            // trimmed like the build fields.
            string SerialNumber = System.Text.Encoding.ASCII.GetString(tempBytes, 37, 20);
            for (ch = 0; ch < SerialNumber.Length; ch++)
            {
                if (char.IsControl(SerialNumber[ch]))
                {
                    SerialNumber = SerialNumber.Substring(0, ch);
                    break;
                }
            }
            SerialNumber = SerialNumber.Trim();
            // The serial number sentinel is "Not Available", which is longer than the "Not Avail"
            // used for build fields.
            if (SerialNumber == "Not Available")
            {
                SerialNumber = "BN/C";
            }

            string PartNumber = System.Text.Encoding.ASCII.GetString(tempBytes, 57, 20);
            for (ch = 0; ch < PartNumber.Length; ch++)
            {
                if (char.IsControl(PartNumber[ch]))
                {
                    PartNumber = PartNumber.Substring(0, ch);
                    break;
                }
            }
            PartNumber = PartNumber.Trim();
            if (PartNumber == "Not Available")
            {
                PartNumber = "BN/C";
            }
            // The log entry is written before the range check, so replies with an out-of-range
            // index still appear in the log.
            CommentryLogOutput?.WriteLine("Rx BTD Data, module info, Msg = " + moduleIndex.ToString() + ", " + SWVersion + ", " + SWBuild + ", " + SerialNumber + ", " + PartNumber);

			// Check index is within range
			if (moduleIndex >= 0 && moduleIndex < ModuleInfos.Length)
            {
				// Don't update the BTD200 entry
				if (moduleIndex != (int)ModuleInfo_ServerItems.BTD200)
				{
					// Only the four text fields of the entry are overwritten.
					ModuleInfos[moduleIndex].Version = SWVersion;
					ModuleInfos[moduleIndex].BuildDate = SWBuild;
					ModuleInfos[moduleIndex].SerialNumber = SerialNumber;
					ModuleInfos[moduleIndex].PartNumber = PartNumber;
				}

                // The done flag is raised for every in-range index, including the BTD200 entry
                // whose fields stay untouched. An out-of-range index is neither stored nor
                // flagged.
                SerialComs.FlagGetModuleDone(moduleIndex);
            }
        }
        //------------------------------------------------------------------------------

        //Handles the translation of the Module info message received
        private static void ProcessNakModuleInfoMessage(byte[] tempBytes)
        {
            // In a NAK the module index is at byte 11, because bytes 8 and 9 carry the rejected
            // command ID. Byte 10 is not read.
            int moduleIndex = tempBytes[11];
          
            // Every field gets the "N/P" placeholder, which makes a NAKed module distinct from one
            // that replied with "BN/C" values.
            string SWVersion = "N/P";                          
            string buildDate = "N/P";    
            string SerialNumber = "N/P";
            string PartNumber = "N/P";
            
            // As with a full reply, the log entry is written before the index is range-checked.
            CommentryLogOutput?.WriteLine("Rx BTD Data, module info, Msg = " + moduleIndex.ToString() + ", " + SWVersion + ", " + buildDate + ", " + SerialNumber + ", " + PartNumber);
            // Check index is within range
            if (moduleIndex >= 0 && moduleIndex < ModuleInfos.Length)
            {
                // Don't update the BTD200 entry
                if (moduleIndex != (int)ModuleInfo_ServerItems.BTD200)
                {
                    ModuleInfos[moduleIndex].Version = SWVersion;
                    ModuleInfos[moduleIndex].BuildDate = buildDate;
                    ModuleInfos[moduleIndex].SerialNumber = SerialNumber;
                    ModuleInfos[moduleIndex].PartNumber = PartNumber;
                }

                // The done flag is raised just as for a full reply, so SerialComs treats a NAK as
                // a finished request for that index.
                SerialComs.FlagGetModuleDone(moduleIndex);
            }
        }
        //------------------------------------------------------------------------------

        // Translates the sferic time into a date/time string
        private static bool TranslateFlashDateTime(byte[] MessageBytes, int StartByte, out string FlashDateString, out string FlashTimeString, out string FlashmsecString)
        {
            // Milliseconds are a little-endian 16-bit value at offset 6. DateTime accepts only 0
            // to 999, so 1000 or more throws ArgumentOutOfRangeException and the fallback strings
            // are used.
            ushort milliseconds = BitConverter.ToUInt16(MessageBytes, StartByte + 6);
            DateTime FlashDate;
            try
            {
                // Bytes are read in the order second, minute, hour, day, month, year offset. For
                // example 30,15,12,25,6,24 with milliseconds 0x7B,0x00 gives 2024-06-25
                // 12:15:30.123.
                FlashDate = new DateTime(2000 + MessageBytes[StartByte + 5], MessageBytes[StartByte + 4], MessageBytes[StartByte + 3],
                    MessageBytes[StartByte + 2], MessageBytes[StartByte + 1], MessageBytes[StartByte], milliseconds, DateTimeKind.Local);
            }
            catch(FormatException e) {
                // The fallback values keep the field formats, so the line still has the same
                // number of fields.
                FlashDateString = "2000-01-01";
                FlashTimeString = "00:00:00";
                FlashmsecString = "000";
                return false;
            }
            catch (ArgumentOutOfRangeException e) {
                FlashDateString = "2000-01-01";
                FlashTimeString = "00:00:00";
                FlashmsecString = "000";
                return false;
            }

            FlashDateString = FlashDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            FlashTimeString = FlashDate.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            // "fff" always gives three digits: 123 gives "123" and 5 gives "005".
            FlashmsecString = FlashDate.ToString("fff", CultureInfo.InvariantCulture);

            return true;
        }
        //------------------------------------------------------------------------------

        // Translates the sensor time into a date/time string
        private static bool TranslateSensorDateTime(byte[] MessageBytes, int StartByte, out string SensorDateString, out string SensorTimeString)
        {
            // The 8-byte layout is the same as for sferic timestamps, but here the milliseconds
            // stay inside the time string.
            ushort milliseconds = BitConverter.ToUInt16(MessageBytes, StartByte + 6);
            DateTime SensorDate;
            try
            {
                SensorDate = new DateTime(2000 + MessageBytes[StartByte + 5], MessageBytes[StartByte + 4], MessageBytes[StartByte + 3],
                    MessageBytes[StartByte + 2], MessageBytes[StartByte + 1], MessageBytes[StartByte], milliseconds, DateTimeKind.Local);
            }
            catch (FormatException e)
            {
                CommentryLogOutput?.WriteLine("Date time argument exception");
                // Unlike the sferic fallback, this failure is logged, and the fallback time
                // includes ".000" so it matches the successful format.
                SensorDateString = "2000-01-01";
                SensorTimeString = "00:00:00.000";
                return false;
            }
            catch (ArgumentOutOfRangeException e)
            {
                CommentryLogOutput?.WriteLine("Date time argument exception");
                SensorDateString = "2000-01-01";
                SensorTimeString = "00:00:00.000";
                return false;
            }

            SensorDateString = SensorDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The result has the form "12:15:30.123", a single field, unlike the separate
            // milliseconds field used for sferics.
            SensorTimeString = SensorDate.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);

            return true;
        }
        //------------------------------------------------------------------------------

        // Translates a message date/time into a more useful timestamp
        private static bool TranslateMessageDateTime(byte[] MessageBytes, int StartByte, out DateTime MessageTime, out string MessageDateString, out string MessageTimeString)
        {
            try
            {
                // No milliseconds are read here; only the six bytes from StartByte onward are
                // used, so the result falls on whole seconds.
                MessageTime = new DateTime(2000 + MessageBytes[StartByte + 5], MessageBytes[StartByte + 4], MessageBytes[StartByte + 3],
                    MessageBytes[StartByte + 2], MessageBytes[StartByte + 1], MessageBytes[StartByte], DateTimeKind.Local);
            }
            catch (FormatException e)
            {
                CommentryLogOutput?.WriteLine("Date time argument exception");
                // An invalid header date is replaced by the local receive time. The caller then
                // forwards that time and passes it on as messageTime, and the translators do not
                // check the false result.
                MessageTime = DateTime.Now;
                MessageDateString = MessageTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                MessageTimeString = MessageTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                return false;
            }
            catch (ArgumentOutOfRangeException e)
            {
                CommentryLogOutput?.WriteLine("Date time argument exception");
                MessageTime = DateTime.Now;
                MessageDateString = MessageTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                MessageTimeString = MessageTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                return false;
            }

            // Date and time are formatted separately because the status and flash lines carry them
            // as two comma-separated fields.
            MessageDateString = MessageTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            MessageTimeString = MessageTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

            return true;
        }
        //------------------------------------------------------------------------------
    }
    //------------------------------------------------------------------------------
}
