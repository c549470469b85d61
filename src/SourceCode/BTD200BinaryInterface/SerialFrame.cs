/*
 * Carries frames between the serial port and SerProtocol. SendMessage builds a frame (header,
 * parameters, CRC), passes it through the test corruption, logs it and writes it to the port. On
 * receive, SerialPortDataReceived reads the waiting bytes, GotData lets BTDPacket cut them into
 * complete frames and queues them, and MessageProcess dequeues one frame per call, decodes its
 * header and passes it to SerProtocol.MessageSort. Every enqueue, dequeue and clear locks the
 * queue object, and Init must run before any other member.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;

using BRATEVEL.BTD200_Common;

namespace BTD200BinaryInterface
    {
    public static class SerialFrame
        {
        // Communications setup
        public static SerialPort serialPort;
        /// <summary>
        /// Complete received frames waiting for MessageProcess; the queue is supplied by Init, so
        /// the caller owns it.
        /// </summary>
        private static Queue<byte[]> messageQ;
        private static BTDPacket Packet;

        // Corruption of Tx Rx for testing
        private static Corruption rxCorruption;
        private static Corruption txCorruption;

        // Their Message No/Cmd Source bits in the message control byte of the serial frame
        private static int theirMessageNumberCmdSource;

        //  Logging
        public static IAnyLogOutput CommentryLogOutput { get; set; } = null;
        public static IAnyLogOutput DataLogOutput { get; set; } = null;
        public static BinaryLogFile BinaryLogFile { get; set; } = null;

        /// <summary>
        /// Running totals of frames queued and bytes received, never reset here.
        /// </summary>
        private static int NPackets = 0;
        private static Int64 NBytesRx = 0;

        public static void Init(SerialPort SerialPort, Queue<byte[]> MessageQ,
            Corruption RxCorruption, Corruption TxCorruption, int TheirMessageNumberCmdSource, DebugLogFile PacketDebugLogFile)
            {
            serialPort = SerialPort;
            messageQ = MessageQ;
            rxCorruption = RxCorruption;
            txCorruption = TxCorruption;
            theirMessageNumberCmdSource = TheirMessageNumberCmdSource;
            Packet = new BTDPacket(PacketDebugLogFile);
            }

        /// <summary>
        /// Frame layout: bytes 0-1 are 0xFF, 2-3 hold the total frame length low byte first, 4 is
        /// the address byte (destination in bits 5-7, source shifted left by 1), 5-6 hold the
        /// command ID low byte first, 7 is the control byte, then come the parameters and two CRC
        /// bytes. Example: a 12-byte payload gives length 22, so bytes 2-3 are 0x16 and 0x00.
        /// </summary>
        public static void SendMessage(int TheirDest, int OurSource, int CommandId, int MessageNumberCmdSource, int messageSeqNo, byte[] cmdParams)
            {
            var crc = new BratevelCRC();
            int FrameLen = cmdParams.Length + 10;
            byte[] Frame = new byte[FrameLen];
            byte Uses = (byte)((TheirDest << 5) | (OurSource << 1));
            byte MessageControl = (byte)(MessageNumberCmdSource | messageSeqNo);

            Frame[0] = 0xFF; 
            Frame[1] = 0xFF;
            Frame[2] = (byte)FrameLen;
            Frame[3] = (byte)(FrameLen >> 8);
            Frame[4] = (byte)Uses;
            Frame[5] = (byte)(CommandId & 0xff);
            Frame[6] = (byte)((CommandId >> 8) & 0xff);
            Frame[7] = (byte)MessageControl;
            int Index = 8;
            
            for (int i = 0; i < cmdParams.Length; i++)
                {
                Frame[Index++] = cmdParams[i];
                }
            
            // The CRC covers every byte before it (Index = 8 + parameter count); only the first
            // two bytes of the BitConverter result are sent, in machine byte order.
            var BytesCrc = BitConverter.GetBytes(crc.MakeFcs(ref Frame, (uint)Index));
            Frame[Index++] = BytesCrc[0];
            Frame[Index++] = BytesCrc[1];

            // Test corruption is applied to the finished frame, after the CRC has been computed.
            Frame = txCorruption.CorruptFrame(Frame);

            string CommandResponse;

            // Frames sent with their command-source bits are our responses to their commands.
            if (MessageNumberCmdSource == theirMessageNumberCmdSource)
                CommandResponse = "response";
            else
                CommandResponse = "command ";

            string CommandIdAsString = CommandIdString(CommandId);

            CommentryLogOutput?.WriteLine("Serial Tx " + CommandResponse + ": " +
                CommandId.ToString("X4", CultureInfo.InvariantCulture) + ", " +
                MessageControl.ToString("X2", CultureInfo.InvariantCulture) + ", Length " + Frame.Length.ToString(CultureInfo.InvariantCulture) + ": " +
                CommandIdAsString);

            if (DataLogOutput != null)
                {
                string HexDump = BitConverter.ToString(Frame);
                DataLogOutput?.WriteLine("TX HEX:," + HexDump);
                }

            // Nothing is written while the port is closed, and write errors are only logged, so
            // the caller isn't told and SerProtocol still treats the command as sent.
            if (serialPort.IsOpen)
                {
                try
                    {
                    serialPort.Write(Frame, 0, Frame.Length);
                    }
                catch (Exception Ex)
                    {
                    CommentryLogOutput?.WriteLine("Send Command Exception: " + Ex.Message);
                    }
                }
            }

        /// <summary>
        /// Returns false when the port is closed or no bytes are waiting and true otherwise, even
        /// if Read returned nothing; the buffer is trimmed when Read returns fewer bytes than
        /// BytesToRead reported.
        /// </summary>
        public static bool SerialPortDataReceived()
            {
            if (!serialPort.IsOpen)
                return false;

            if (serialPort.BytesToRead == 0)
                return false;

            int BytesAvail = serialPort.BytesToRead;
            var DispBytes = new byte[BytesAvail];

            if (DispBytes == null)
                return false;

            int BytesRead = serialPort.Read(DispBytes, 0, BytesAvail);
            if (BytesRead > 0)
                {
                if (BytesRead != BytesAvail)
                    Array.Resize(ref DispBytes, BytesRead);
                GotData(ref DispBytes);
                }

            return true;
            }

        /// <summary>
        /// Raw bytes go to the binary log before framing. NewFrame advances PacketIndex through the
        /// buffer and returns true while more may follow, and a null frame from such a call is
        /// skipped.
        /// </summary>
        private static void GotData(ref byte[] DispBytes)
            {
            byte[] PacketMessage;
            int PacketIndex;

            DateTime TheTime = DateTime.UtcNow;

            BinaryLogFile?.Write(ref DispBytes);

            PacketIndex = 0;
            while (Packet.NewFrame(ref DispBytes, ref PacketIndex, out PacketMessage, TheTime, out long PacketTime))
                {
                if (PacketMessage != null)
                    {
                    MessageAdd(PacketMessage);
                    NPackets++;
                    }
                }

            NBytesRx += DispBytes.Length;
            }

        private static void MessageAdd(byte[] RxMessage)
            {
            lock (messageQ)
                {
                messageQ.Enqueue(RxMessage);
                }
            }

        public static void ClearMessageQueue()
            {
            lock (messageQ)
                {
                messageQ.Clear();
                }
            }

        /// <summary>
        /// Two lookups: IDs from TX_PACKID_ACK up to the table length index TxCommands directly,
        /// while other IDs need a zero low byte and use the high byte, from that of
        /// RX_PACKID_REQMODULESTATUS upward, as the RxCommands index. Example: 0x0300, if outside
        /// the TxCommands range, looks up RxCommands[3] when 3 is in range.
        /// </summary>
        public static string CommandIdString(int CommandId)
            {
            if (CommandId >= Constants.TX_PACKID_ACK && CommandId < ConstantStrings.TxCommands.Length)
                return ConstantStrings.TxCommands[CommandId];
            else
                {
                int RxTopByte = CommandId >> 8;
                if ((CommandId & 0xff) == 0 && (RxTopByte >= (Constants.RX_PACKID_REQMODULESTATUS >> 8) && RxTopByte < ConstantStrings.RxCommands.Length))
                    return ConstantStrings.RxCommands[RxTopByte];
                }

            return "COMMAND UNKNOWN";
            }

        //  Process the data
        //  Limit the amount of processing per iteration just to keep the interface responsive.
        //  We call MessageProcess() repeatadly if we want more.
        public static void MessageProcess()
            {
            // At most one frame is handled per call.
            if (messageQ.Count > 0)
                {
                byte[] Message;

                lock (messageQ)
                    {
                    Message = messageQ.Dequeue();
                    }

                // Corrupt the frame if testing dynamic data link corruption. 
                if (rxCorruption.KeepFrame())
                    {
                    // A frame dropped by KeepFrame, or one shorter than 10 bytes (8-byte header
                    // plus CRC), is discarded without logging.
                    if (Message.Length >= 10)
                        {
                        byte MessageAddress = Message[4];
                        ushort RxCommandId = Convert.ToUInt16(Message[6]);
                        RxCommandId <<= 8;
                        RxCommandId += Convert.ToUInt16(Message[5]);

                        byte MessageControl = Message[7];

                        // Address byte: destination in bits 5-7, source in bits 1-2; the control
                        // byte splits into command source and sequence number with the MSGNO
                        // masks.
                        int destAddress = (MessageAddress >> 5) & 7;
                        int sourceAddress = (MessageAddress >> 1) & 3;
                        int messageCmdSource = MessageControl & Constants.MSGNO_CMD_SOURCE_MASK;
                        int messageSeqNo = MessageControl & Constants.MSGNO_SEQUENCENO_MASK;

                        string CommandResponse;
                        // Mirror of the SendMessage label: a received frame without their
                        // command-source bits is a reply to one of our commands.
                        if (messageCmdSource != theirMessageNumberCmdSource)
                            CommandResponse = "response";
                        else
                            CommandResponse = "command ";

                        string CommandIdAsString = CommandIdString(RxCommandId);

                        CommentryLogOutput?.WriteLine("Serial Rx " + CommandResponse + ": " +
                            RxCommandId.ToString("X4", CultureInfo.InvariantCulture) + ", Length " + Message.Length.ToString(CultureInfo.InvariantCulture) + ", " +
                            MessageControl.ToString("X2", CultureInfo.InvariantCulture) + ": " + CommandIdAsString);

                        if (DataLogOutput != null)
                            {
                            string HexDump = BitConverter.ToString(Message);
                            DataLogOutput?.WriteLine("RX HEX:," + HexDump);
                            }

                        // The whole frame, header included, is passed on, so parameters start at
                        // index 8.
                        SerProtocol.MessageSort(destAddress, sourceAddress, RxCommandId,
                            messageCmdSource, messageSeqNo, Message);
                        }

                    }
                }
            }
        }
    }
