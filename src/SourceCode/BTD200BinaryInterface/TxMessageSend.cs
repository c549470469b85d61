/*
 * Builds parameter payloads for the messages this side sends and hands them to SerProtocol.
 * Answers to received commands (ACK, NAK, status, module info) go through SendResponse with the
 * sequence number of the command being answered, while new commands go through SendCommand, which
 * picks the sequence number itself; the boolean SendCommand returns is discarded here.
 */
using System;

namespace BTD200BinaryInterface
    {
    internal static class TxMessageSend
        {
        public static void Init()
            {
            }

        /// <summary>
        /// ACK and NAK share the TX_PACKID_ACK ID and a 12-byte payload: the answered command ID
        /// low byte first, RX_ACK or RX_NAK, a result code, then eight zero bytes.
        /// </summary>
        public static void SendACK(ushort CommandID, int messageSeqNo)
            {
            byte[] Command = new byte[12];
            Command[0] = (byte)CommandID;
            Command[1] = (byte)(CommandID >> 8);
            Command[2] = Constants.RX_ACK;
            Command[3] = Constants.RXACK_OK;
            Command[4] = 0x00;
            Command[5] = 0x00;
            Command[6] = 0x00;
            Command[7] = 0x00;
            Command[8] = 0x00;
            Command[9] = 0x00;
            Command[10] = 0x00;
            Command[11] = 0x00;
            SerProtocol.SendResponse(Constants.TX_PACKID_ACK, messageSeqNo, Command);
            }

        public static void SendNAK(ushort CommandID, int messageSeqNo, byte ResponseData1)
            {
            byte[] Command = new byte[12];
            Command[0] = (byte)CommandID;
            Command[1] = (byte)(CommandID >> 8);
            Command[2] = Constants.RX_NAK;
            Command[3] = ResponseData1;
            Command[4] = 0x00;
            Command[5] = 0x00;
            Command[6] = 0x00;
            Command[7] = 0x00;
            Command[8] = 0x00;
            Command[9] = 0x00;
            Command[10] = 0x00;
            Command[11] = 0x00;
            SerProtocol.SendResponse(Constants.TX_PACKID_ACK, messageSeqNo, Command);
            }

        public static void SendStatus(int messageSeqNo)
            {
            // The buffer is 8 bytes long; bytes 5-7 are never set and stay zero.
            byte[] Command = new byte[8];
            Command[0] = 0;         // nRMN
            Command[1] = 1;         // nBits
            Command[2] = 1;         // 1
            Command[3] = 0;         // Spare
            Command[4] = 0;         // Spare

            SerProtocol.SendResponse(Constants.TX_PACKID_MODULESTATUS, messageSeqNo, Command);
            }

        public static void SendConfig()
            {
            byte[] Params = new byte[2];
            SerProtocol.SendCommand(Constants.TX_PACKID_REQSYSCONFIG, Params);
            }

        /// <summary>
        /// Message is the whole received frame, so Message[8] is its first parameter byte, the
        /// requested module number. Only MODULE_INFO_UICS is answered, and any other module gets a
        /// NAK with RXACK_BAD_PARAMETER.
        /// </summary>
        public static void SendModuleInfo(int messageSeqNo, byte[] Message)
            {
            byte[] ModuleInfo = new byte[71];
            byte ModuleNo = Message[8];

            if (ModuleNo != Constants.MODULE_INFO_UICS)
                {
                SendNAK(Constants.RX_PACKID_REQMODULE_INFO, messageSeqNo, Constants.RXACK_BAD_PARAMETER);
                return;
                }

            // In the 71-byte reply the module number sits at offset 0 and four version bytes at
            // offsets 1-4; fields not filled below stay zero.
            ModuleInfo[0] = ModuleNo;
            Array.Copy(UICS_Server_Service.BTD200.GetServerVersionBytes(), 0, ModuleInfo, 1, 4);
            byte[] Date = System.Text.Encoding.ASCII.GetBytes(UICS_Server_Service.BTD200.GetServerBuildDate());
            // The date string is used only when it is 20 characters with a space at index 10: its
            // first 10 characters go to offset 5 and characters 11-19 to offset 17.
            if (Date.Length == 20 && Date[10] == ' ')
                {
                Array.Copy(Date, 0, ModuleInfo, 5, 10);
                Array.Copy(Date, 11, ModuleInfo, 17, 9);
                }

            byte[] SerNum = System.Text.Encoding.ASCII.GetBytes(UICS_Server_Service.BTD200.GetServerSerialNumber());
            // Serial and part number strings must be exactly 20 characters, and only their first
            // 10 are copied, to offsets 29 and 49.
            if (SerNum.Length == 20)
                {
                Array.Copy(SerNum, 0, ModuleInfo, 29, 10);
                }

            byte[] PartNum = System.Text.Encoding.ASCII.GetBytes(UICS_Server_Service.BTD200.GetServerPartNumber());
            if (PartNum.Length == 20)
                {
                Array.Copy(PartNum, 0, ModuleInfo, 49, 10);
                }

            SerProtocol.SendResponse(Constants.TX_PACKID_MODULE_INFO, messageSeqNo, ModuleInfo);
            }

        public static void SendCommandFromUICS(int CommandId, byte[] bycmd)
            {
            SerProtocol.SendCommand(CommandId, bycmd);
            }

        //  Command Send Methods
        public static void SendGetModuleInfo(int ModuleNo)
            {
            byte[] Params = new byte[1];
            Params[0] = (byte)ModuleNo;
            SerProtocol.SendCommand(Constants.TX_PACKID_REQMODULE_INFO, Params);
            }

        public static void SendStartSampling()
            {
            byte[] Params = new byte[1];        // Normal sampling
            Params[0] = 1;
            SerProtocol.SendCommand(Constants.TX_PACKID_STARTSAMPLING, Params);
            }

        public static void GetSystemStatus()
            {
            byte[] Params = new byte[2];
            SerProtocol.SendCommand(Constants.TX_PACKID_REQSYSSTATUS, Params);
            }
        }
    }
