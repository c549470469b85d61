/*
 * Builds, writes, reads and decodes frames on the serial link and passes decoded frames to
 * SerProtocol. SendMessage assembles a frame, applies the transmit corruption hook and writes it
 * to the port. SerialPortDataReceived reads the bytes waiting, lets BTDPacket cut them into frames
 * and queues each frame. MessageProcess takes one frame per call from that queue, applies the
 * receive corruption hook, decodes the address, command ID and message-number byte, and calls
 * SerProtocol.MessageSort. Init must run before any of these, since they use the port, queue,
 * packet splitter and corruption objects it stores.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Globalization;

using BRATEVEL.BTD.Common;
using System.Collections;

namespace BRATEVEL.BTD.Protocol
{
    public static class SerialFrame
    {
        public enum eResponse : byte { ACK = Constants.RX_ACK, NAK = Constants.RX_NAK }
        public enum eOutputStatus : byte { OUTPUTS_ON = 1 }

        public static IAnyLogOutput PacketCommentryLogOutput { get; set; }
        public static IAnyLogOutput CommentryLogOutput { get; set; }
        public static IAnyLogOutput ErrorLogOutput { get; set; }
        public static IAnyLogOutput DataLogOutput { get; set; }
        public static BinaryLogFile BinaryLogFile { get; set; }

        public static SerialPort serialPort;
        /// <summary>
        /// Enqueue, Dequeue and Clear lock on this queue, which the reading side and MessageProcess
        /// share.
        /// </summary>
        private static Queue<byte[]> messageQ;

        private static BTDPacket Packet;

        private static Corruption rxCorruption;
        private static Corruption txCorruption;
        private static int theirMessageNumberCmdSource;

        private static int NPackets;
        private static long NBytesRx;

        public static void Init(SerialPort SerialPort,
            Queue<byte[]> MessageQ,
            Corruption RxCorruption,
            Corruption TxCorruption,
            int TheirMessageNumberCmdSource)
        {
            serialPort = SerialPort;
            messageQ = MessageQ;

            rxCorruption = RxCorruption;
            txCorruption = TxCorruption;
            theirMessageNumberCmdSource = TheirMessageNumberCmdSource;

            Packet = new BTDPacket();
            // PacketCommentryLogOutput is read only here, so it must be set before Init to take
            // effect.
            Packet.DebugLogOutput = PacketCommentryLogOutput;
        }

        public static void SendMessage(int TheirDest, int OurSource, int CommandId, int MessageNumberCmdSource, int messageSeqNo, byte[] cmdParams)
        {
            BratevelCRC CRC = new BratevelCRC();
            // Eight header bytes plus two CRC bytes. The 16-bit length field counts the whole
            // frame, preamble included.
            int TxLength = cmdParams.Length + 10;
            byte[] TxPacket = new byte[TxLength];

            byte MessageSource;
            byte MessageCmd;

            // Destination goes in bits 5-7 and source in bits 1-2, matching the decoding in
            // MessageProcess. For example, TheirDest 2 and OurSource 1 give 0x40 | 0x02 = 0x42.
            MessageSource = (byte)((TheirDest << 5) | (OurSource << 1));
            // The command-source value and the sequence number must occupy separate bits, or the
            // two masks in MessageProcess can't separate them again.
            MessageCmd = (byte)((MessageNumberCmdSource) | messageSeqNo);

            TxPacket[0] = 0xFF;
            TxPacket[1] = 0xFF;
            // The length and the command ID are stored low byte first.
            TxPacket[2] = (byte)(TxLength);
            TxPacket[3] = (byte)(TxLength >> 8);
            TxPacket[4] = MessageSource;
            TxPacket[5] = (byte)((CommandId) & 0xFF);
            TxPacket[6] = (byte)(((CommandId) >> 8) & 0xFF);
            TxPacket[7] = MessageCmd;
            int j;

            j = 8;
            for (int i = 0; i < cmdParams.Length; i++)
            {
                TxPacket[j++] = cmdParams[i];
            }
            // The CRC covers every byte from the 0xFF preamble through the last parameter.
            // BitConverter uses the machine's byte order, which puts the low byte first on
            // little-endian hardware.
            byte[] b = BitConverter.GetBytes(CRC.MakeFcs(TxPacket, (uint)j));

            TxPacket[j++] = b[0];
            TxPacket[j++] = b[1];

            // Corruption is applied after the CRC, so an altered frame carries a check value that
            // no longer matches it.
            TxPacket = txCorruption.CorruptFrame(TxPacket);

            string SendType;
            // A frame carrying the peer's message-number value is our reply to one of their
            // commands.
            if (MessageNumberCmdSource == theirMessageNumberCmdSource)
            {
                SendType = "response";
            }
            else
            {
                SendType = "command ";
            }
            string CmdIdString = CommandIdString(CommandId);
            CommentryLogOutput?.WriteLine("Serial Tx " + SendType + ": " + CommandId.ToString("X4", CultureInfo.InvariantCulture)
                + ", " + MessageCmd.ToString("X2", CultureInfo.InvariantCulture) + ", Length " + TxPacket.Length.ToString(CultureInfo.InvariantCulture)
                + ": " + CmdIdString);

            if (DataLogOutput != null)
            {
                string hexString = BitConverter.ToString(TxPacket);
                DataLogOutput?.WriteLine("TX HEX:," + hexString);
            }

            // If the port is closed, the frame is logged and dropped. Write errors are logged and
            // not rethrown, so the caller can't tell that the frame was lost.
            if (serialPort.IsOpen)
            {
                try
                {
                    serialPort.Write(TxPacket, 0, TxPacket.Length);
                }
                catch (Exception e)
                {
                    ErrorLogOutput?.WriteLine("Send Command Exception: " + e.Message);
                }
            }

        }

        public static bool SerialPortDataReceived()
        {
            int NumberOfBytesRead;
            int BufferSize;
            Byte[] Buffer;

            try
            {
                if (!serialPort.IsOpen)
                {
                    return false;
                }

                if (serialPort.BytesToRead == 0)
                {
                    return false;
                }

                // Reads only what is already buffered. Returns false when the port is closed,
                // empty or failing, and true otherwise.
                BufferSize = serialPort.BytesToRead;
                Buffer = new Byte[BufferSize];
                if (Buffer == null)
                {
                    return false;
                }

                NumberOfBytesRead = serialPort.Read(Buffer, 0, BufferSize);
            }

            catch (Exception e)
            {
                ErrorLogOutput?.WriteLine("Receive Command Exception: " + e.Message);
                return false;
            }

            if (NumberOfBytesRead > 0)
            {
                if (NumberOfBytesRead != BufferSize)
                {
                    // Read may return fewer bytes than requested, so the buffer is trimmed to
                    // leave only data actually read for parsing.
                    Array.Resize<byte>(ref Buffer, NumberOfBytesRead);
                }
                GotData(ref Buffer);
            }
            return true;
        }

        private static void GotData(ref byte[] DispBytes)
        {
            byte[] Message;
            int Start;
            DateTime RxTime = DateTime.UtcNow;
            // Raw bytes are logged before parsing, whether or not they form frames.
            BinaryLogFile?.Write(ref DispBytes);
            Start = 0;

            long DateTimeDiffTicks;
            // NewFrame advances Start and is called until it returns false. A true return with a
            // null Message queues nothing.
            while (Packet.NewFrame(DispBytes, ref Start, out Message, RxTime, out DateTimeDiffTicks))
            {
                if (Message != null)
                {
                    MessageAdd(Message);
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

        public static string CommandIdString(int CommandId)
        {

            // An ID within the TxCommands table is named from that table first. Otherwise, an ID
            // whose low byte is 0 is named by its high byte from RxCommands. For example, 0x0300
            // looks up RxCommands[3], and ID 0 is always unknown.
            if (CommandId >= 1 && CommandId < ConstantStrings.TxCommands.Length)
            {
                return ConstantStrings.TxCommands[CommandId];
            }
            else
            {
                int MsbLsb = CommandId >> 8;
                int SubCmd = CommandId & 0xFF;
                if (SubCmd == 0 && MsbLsb >= 1 && MsbLsb < ConstantStrings.RxCommands.Length)
                {
                    return ConstantStrings.RxCommands[MsbLsb];
                }
                else
                {
                    return "COMMAND UNKNOWN";
                }
            }

        }

        #region Rx Processing

        public static void MessageProcess()
        {
            // Handles at most one queued frame per call.
            if (messageQ.Count > 0)
            {
                byte[] Message;

                lock (messageQ)
                {
                    Message = messageQ.Dequeue();
                }

                // KeepFrame is evaluated first, so a planned drop is used up even on a frame too
                // short to use. Frames under 10 bytes are discarded without a log line.
                if (rxCorruption.KeepFrame() && Message.Length >= 10)
                {
                    byte MessageSourceField = Message[4];
                    // The command ID is rebuilt from byte 6 (high) and byte 5 (low). For example,
                    // 0x34 at 5 and 0x12 at 6 give 0x1234.
                    UInt16 MessageCmd = Convert.ToUInt16((Message[6]));
                    MessageCmd <<= 8;
                    MessageCmd += Convert.ToUInt16(Message[5]);

                    byte MessageCmdByte = Message[7];

                    int MessageDest = (MessageSourceField >> 5) & 0x07;
                    int MessageSource = (MessageSourceField >> 1) & 0x03;

                    int MessageCmdSource = MessageCmdByte & Constants.MSGNO_CMD_SOURCE_MASK;         // Command (binary 00) or Response (binary 01)
                    int MessageSeqNo = MessageCmdByte & Constants.MSGNO_SEQUENCENO_MASK;            // 0-63 for command, echoed back in response

                    string SendType;
                    // This is the reverse of the test in SendMessage: here the peer's value marks
                    // a command sent to us.
                    if (MessageCmdSource != theirMessageNumberCmdSource)
                    {
                        SendType = "response";
                    }
                    else
                    {
                        SendType = "command ";
                    }

                    string CmdIdString = CommandIdString(MessageCmd);
                    CommentryLogOutput?.WriteLine("Serial Rx " + SendType + ": " + MessageCmd.ToString("X4", CultureInfo.InvariantCulture)
                        + ", Length " + Message.Length.ToString(CultureInfo.InvariantCulture) + ", " + MessageCmdByte.ToString("X2", CultureInfo.InvariantCulture)
                        + ": " + CmdIdString);

                    if (DataLogOutput != null)
                    {
                        string hexString = BitConverter.ToString(Message);
                        DataLogOutput?.WriteLine("RX HEX:," + hexString);
                    }

                    // The whole frame, header and CRC included, is passed on, so handlers find the
                    // parameters from offset 8.
                    SerProtocol.MessageSort(MessageDest, MessageSource, MessageCmd, MessageCmdSource, MessageSeqNo, Message);
                }
            }
        }
        #endregion
    }
}
