/*
 * Serves one TCP client of the server on its own background thread, using a text protocol of
 * comma-separated ASCII fields in which each message ends with a comma, a five-digit CRC and '$'.
 * StartClient stores the socket and role and starts NetMessageLoop, which builds the command
 * table, reads the stream and feeds the bytes to NetProcessBytes. Each complete, CRC-checked
 * message goes to MessageHandler, which picks a handler by the first field and checks its
 * parameter count. Handlers call into BTD200 and answer through ClientWrite, which adds the CRC
 * and terminator through NetMessageEncode. When the loop ends, the client removes itself from
 * BTD200's list and closes its socket.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using BRATEVEL.BTD.Common;


namespace LW_Server
{
    public class HandleClient
    {
        /// <summary>
        /// Set by StartClient.
        /// </summary>
        public string UniqueID { get; private set; } = "";
        Dictionary<string, CommandDef> commandTable;

        /// <summary>
        /// Receives the split fields, with the command name first, plus the raw message. Returning
        /// false makes MessageHandler log a decode error.
        /// </summary>
        public delegate bool CmdHandler(string[] splitStrings, string message);

        /// <summary>
        /// One entry in commandTable, where NParams counts the fields after the command name.
        /// </summary>
        struct CommandDef
        {
            public string CmdName;
            public int NParams; // negative means any number
            public CmdHandler CmdHandler;
        }

        /// <summary>
        /// Runs on the client thread at the start of NetMessageLoop, so the table exists before the
        /// first message is dispatched. Dictionary.Add throws on a duplicate name.
        /// </summary>
        private void MessageHandlerInit()
        {
            commandTable = new Dictionary<string, CommandDef>();
            CommandTableAdd("READ", 2, CmdREAD);
            CommandTableAdd("CMD-ASCII", 4, CmdCMDASCII);
            CommandTableAdd("LOCATION", 2, CmdLOCATION);
            CommandTableAdd("PASSWORD", 2, CmdPASSWORD);
            CommandTableAdd("ADMIN-REQUEST", 1, CmdADMINREQUEST);

            CommandTableAdd("MODULE-INFO", 1, CmdMODULEINFO);
            CommandTableAdd("KICK-ADMIN", 0, CmdKICKADMIN);
            CommandTableAdd("ADMIN-DISABLE", 0, CmdADMINDISABLE);
            CommandTableAdd("DISCONNECT", 0, CmdDISCONNECT);
            CommandTableAdd("SET-CLIENTS", -1, CmdSETCLIENTS); // 0 or 3 params
        }

        private void CommandTableAdd(string CommandText, int NParams, CmdHandler CmdHandler)
        {
            commandTable.Add(CommandText, new CommandDef() { CmdName = CommandText, NParams = NParams, CmdHandler = CmdHandler });
        }

        /// <summary>
        /// Example: "LOCATION,51.5,-0.1" splits into three fields, so its two parameters match
        /// LOCATION's count and CmdLOCATION runs. An unknown name or a wrong count is logged and
        /// ignored with no reply to the client. An empty message gives one empty field, which
        /// matches no command.
        /// </summary>
        public void MessageHandler(string message)
        {
            string[] splitStrings = message.Split(',');

            if (!commandTable.TryGetValue(splitStrings[0], out CommandDef cmdDef))
            {
                BTD200.ClientAppCommentryLogOutput?.WriteLine("Command Name Error: " + splitStrings[0]);
                return;
            }

            // A trailing comma adds an empty parameter, so it fails this count check.
            if (cmdDef.NParams >= 0 && cmdDef.NParams != splitStrings.Length - 1)
            {
                BTD200.ClientAppCommentryLogOutput?.WriteLine("Bad number of params Error: " + splitStrings[0]);
                return;
            }

            try
            {
                // Exceptions thrown by handlers, such as parse failures, land in the catch below
                // and are logged without a reply.
                if (!cmdDef.CmdHandler(splitStrings, message))
                {
                    BTD200.ClientAppCommentryLogOutput?.WriteLine("Parameter Decode Error: " + splitStrings[0]);
                }
            }
            catch (Exception ex)
            {
                BTD200.ClientAppCommentryLogOutput?.WriteLine("Parameter decode exception: " + splitStrings[0] + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Both bounds must match yyyy-MM-dd HH:mm:ss exactly, or ParseExact throws.
        /// </summary>
        private bool CmdREAD(string[] splitStrings, string message)
        {
            DateTime cycleStartTime = DateTime.ParseExact(splitStrings[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            DateTime cycleEndTime = DateTime.ParseExact(splitStrings[2], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            string LogString = BTD200.Read_From_DB(cycleStartTime, cycleEndTime);
            // Read_DB ends each record with '%', so the last element after Split is empty and the
            // loop stops one short of it. An empty result sends only READ-END.
            string[] LogStringSplit = LogString.Split('%');

            for (int i = 0; i < LogStringSplit.Length - 1; i++)
            {
                // Each stored message goes out as its own "READ,<message>" frame.
                ClientWrite("READ", "," + LogStringSplit[i]);
            }

            ClientWrite("READ-END");
            return true;
        }

        /// <summary>
        /// The fields are a module id, a command id, a length and a Base64 payload, and the decoded
        /// bytes go to BTD200.Send_Command. Invalid numbers or invalid Base64 throw.
        /// </summary>
        private bool CmdCMDASCII(string[] splitStrings, string message)
        {
            int destModuleId = int.Parse(splitStrings[1], CultureInfo.InvariantCulture);
            int commandId = int.Parse(splitStrings[2], CultureInfo.InvariantCulture);
            int paramsLength = int.Parse(splitStrings[3],  CultureInfo.InvariantCulture);
            byte[] asciiString = Convert.FromBase64String(splitStrings[4]);
            BTD200.Send_Command(destModuleId, commandId, asciiString);
            return true;
        }

        /// <summary>
        /// Parsed with the invariant culture, so '.' is the decimal separator. The raw message is
        /// passed along too.
        /// </summary>
        private bool CmdLOCATION(string[] splitStrings, string message)
        {
            CultureInfo providerText = CultureInfo.InvariantCulture;
            double latitude = double.Parse(splitStrings[1], providerText);
            double longitude = double.Parse(splitStrings[2], providerText);
            
            BTD200.HandleLocation(latitude, longitude, message);
            return true;
        }

        /// <summary>
        /// Only a rejection is answered here. True is returned either way, so a rejected password
        /// is not also logged as a decode error.
        /// </summary>
        private bool CmdPASSWORD(string[] splitStrings, string message)
        {
            if (!BTD200.HandlePassword(splitStrings[1], splitStrings[2], message))
                ClientWrite("PASSWORD-REJECT", ",BAD-PASSWORD");

            return true;
        }

        /// <summary>
        /// The password is checked before the admin limit, so a wrong password gets BAD-PASSWORD
        /// even when the admin slots are full.
        /// </summary>
        private bool CmdADMINREQUEST(string[] splitStrings, string message)
        {

            if (!BTD200.AdminPasswordOK(splitStrings[1]))
            {
                ClientWrite("ADMIN-REJECT", ",BAD-PASSWORD");
            }
            else if (BTD200.AdminsCount() >= BTD200.maxAdmins)
            {
                ClientWrite("ADMIN-REJECT", ",MAX-ADMINS");
            }
            else
            {
                IsAdmin = true;
                ClientWrite("ADMIN-ACCEPT");
            }

            return true;
        }

        /// <summary>
        /// Numbers outside ModuleInfos' bounds get no reply. The reply is "MODULE-INFO,n" followed
        /// by version, serial number, build date and part number, or by four SN/C placeholders.
        /// </summary>
        private bool CmdMODULEINFO(string[] splitStrings, string message)
        {
            int moduleInfoNumber = int.Parse(splitStrings[1], CultureInfo.InvariantCulture);

            if ((moduleInfoNumber >= ModuleInfo.ModuleInfos.GetLowerBound(0)) && (moduleInfoNumber <= ModuleInfo.ModuleInfos.GetUpperBound(0)))
            {
                string valuesString = "," + moduleInfoNumber.ToString(CultureInfo.InvariantCulture);
                
                if (BTD200.ModuleCollected(moduleInfoNumber) || moduleInfoNumber == (int)ModuleInfo.InfoModuleIDs.UICS) //Module info already collected or always display the Ctrl.
                {
                    valuesString += "," + ModuleInfo.ModuleInfos[moduleInfoNumber].Version;
                    valuesString += "," + ModuleInfo.ModuleInfos[moduleInfoNumber].SerialNumber;
                    valuesString += "," + ModuleInfo.ModuleInfos[moduleInfoNumber].BuildDate;
                    valuesString += "," + ModuleInfo.ModuleInfos[moduleInfoNumber].PartNumber;
                }
                else
                {
                    valuesString += ",SN/C"; //SN/C  => Status Not Collected
                    valuesString += ",SN/C"; //SN/C
                    valuesString += ",SN/C"; //SN/C
                    valuesString += ",SN/C"; //SN/C
                }
                ClientWrite("MODULE-INFO", valuesString);
            }

            return true;
        }

        /// <summary>
        /// Sends no reply; the clearing itself happens in BTD200.ClearAdmins.
        /// </summary>
        private bool CmdKICKADMIN(string[] splitStrings, string message)
        {
            BTD200.ClearAdmins();
            return true;
        }

        /// <summary>
        /// Clears only this client's admin flag, with no reply.
        /// </summary>
        private bool CmdADMINDISABLE(string[] splitStrings, string message)
        {
            IsAdmin = false;
            return true;
        }

        /// <summary>
        /// Clearing run lets the rest of the current read be processed; then NetMessageLoop exits,
        /// deregisters the client and closes the socket.
        /// </summary>
        private bool CmdDISCONNECT(string[] splitStrings, string message)
        {
            BTD200.ClientAppCommentryLogOutput?.WriteLine("Disconnect requested by client");
            run = false;
            return true;
        }

        /// <summary>
        /// Registered with NParams -1, so the count is checked here. No parameters sets 30 clients,
        /// 10 messengers and 5 admins, three parameters set those limits, and any other count is
        /// logged. True is returned in each case, so no decode error follows.
        /// </summary>
        private bool CmdSETCLIENTS(string[] splitStrings, string message)
        {
            if (splitStrings.Length == 1) // default case
            {
                BTD200.SetMaxClients(30, 10, 5);
            }
            else if (splitStrings.Length == 4)
            {
                int maxClients = int.Parse(splitStrings[1], CultureInfo.InvariantCulture);
                int maxMessengers = int.Parse(splitStrings[2], CultureInfo.InvariantCulture);
                int maxAdmins = int.Parse(splitStrings[3], CultureInfo.InvariantCulture);
                BTD200.SetMaxClients(maxClients, maxMessengers, maxAdmins);
            }
            else
            {
                BTD200.ClientAppCommentryLogOutput?.WriteLine("Bad number of params Error: " + splitStrings[0]);
            }
            return true;
        }

        public bool IsMessenger { get; private set; }

        /// <summary>
        /// Each endpoint is read in its own try because a closed socket throws. The role text
        /// prefers Messenger over Admin.
        /// </summary>
        public override string ToString()
        {
            string s = "";
            try
            {
                s += "Local: " + ClientSocket.Client.LocalEndPoint.ToString();
            }
            catch
            {
                s += "Local: Socket disposed";
            }
            try
            {
                s += ", Remote: " + ClientSocket.Client.RemoteEndPoint.ToString();
            }
            catch
            {
                s += ", Remote: Socket disposed";
            }
            if (IsMessenger)
                s += ", Messenger";
            else if (IsAdmin)
                s += ", Admin";
            else
                s += ", Client";
            return s;
        }

        /// <summary>
        /// The fields are set before the thread starts, so NetMessageLoop sees them. A background
        /// thread does not keep the process alive.
        /// </summary>
        public void StartClient(TcpClient clientSocket, bool isMessenger, string uniqueID)
        {
            run = true;
            ClientSocket = clientSocket;
            IsMessenger = isMessenger;
            UniqueID = uniqueID;
            var ctThread = new Thread(NetMessageLoop) { IsBackground = true };
            ctThread.Start();
        }

        /// <summary>
        /// Only clears the flag. A thread blocked in Read sees it after that read returns and then
        /// discards the data it read.
        /// </summary>
        public void KillRun()
        {
            run = false;
        }

        private void NetMessageLoop()
        {
            int res;
            // Holds up to 10265 bytes per read. NetProcessBytes copies message bytes into its own
            // buffer, so a message split across reads is joined there.
            byte[] inBytes = new byte[1024 * 10 + 25];
            MessageHandlerInit();
            while (run)
            {
                try
                {
                    res = ClientSocket.GetStream().Read(inBytes, 0, inBytes.Length);
                    if (!run)
                        break;

                    if (res != 0)
                    {
                        int bytesUsed = 0;
                        // bytesUsed carries the position between calls, so one read holding
                        // several messages yields each in turn. The loop ends when the bytes run
                        // out, and any partial message stays buffered.
                        while (NetProcessBytes(inBytes, res, ref bytesUsed, out string message))
                        {
                            BTD200.ClientAppTxRxLogOutput?.WriteLine("Client Rx: " + message);
                            MessageHandler(message);
                        }
                    }
                    else
                    {
                        // A Read that returns 0 means the stream has ended.
                        run = false;    // the client closed the connection
                    }
                }
                catch (IOException ex)
                {
                    // If its a read timeout suppress logging
                    if ((ex.InnerException is SocketException socketException) && (socketException.ErrorCode == (int)SocketError.TimedOut))
                        continue;

                    BTD200.ClientAppCommentryLogOutput?.WriteLine("Exception in HandleClient: " + ex.ToString());
                    run = false;
                    break;
                }
                catch (Exception ex)
                {
                    BTD200.ClientAppCommentryLogOutput?.WriteLine("Exception in HandleClient: " + ex.ToString());
                    run = false;
                    break;
                }
            }
            // Reached whichever way the loop ends, so deregistration happens before the socket
            // closes.
            BTD200.RemoveFromClientList(this);
            ClientSocket.Close();
        }

        /// <summary>
        /// Lets other code see whether this client is still meant to run.
        /// </summary>
        public bool SetToRun => run;

        #region Transmit

        /// <summary>
        /// paramsString must start with its own comma, as in ",BAD-PASSWORD".
        /// </summary>
        public void ClientWrite(string command, string paramsString)
        {
            ClientWrite(command + paramsString);
        }

        public void ClientWrite(string messageString)
        {
            ClientWrite(ClientSocket.GetStream(), messageString);
        }

        /// <summary>
        /// A 200 ms WriteTimeout is set before each write. A write that cannot finish in time
        /// throws IOException to the caller, and inside a handler MessageHandler logs it.
        /// </summary>
        public static void ClientWrite(NetworkStream networkStream, string messageString)
        {
            byte[] messageBytes = NetMessageEncode(messageString);
            networkStream.WriteTimeout = 200;
            BTD200.ClientAppTxRxLogOutput?.WriteLine("Client Tx: " + messageString);
            networkStream.Write(messageBytes, 0, messageBytes.Length);
            networkStream.Flush();
        }

        /// <summary>
        /// Shared by all instances, both for encoding and for checking.
        /// </summary>
        static readonly BratevelCRC CRCGen = new BratevelCRC();

        /// <summary>
        /// Example: "READ-END" becomes "READ-END," plus the CRC of those 8 bytes as five
        /// zero-padded digits, then "$". The CRC covers only the original text, not the added
        /// comma.
        /// </summary>
        public static byte[] NetMessageEncode(string messageString)
        {
            byte[] messageBytes = System.Text.Encoding.ASCII.GetBytes(messageString);
            int iFCS = CRCGen.MakeFcs(messageBytes, (uint)messageBytes.Length);

            messageString += "," + iFCS.ToString("00000", CultureInfo.InvariantCulture) + "$";
            return System.Text.Encoding.ASCII.GetBytes(messageString);
        }

        #endregion

        #region Receive

        /// <summary>
        /// Holds the current message between reads, up to 10000 bytes, with nBytesSoFar as its fill
        /// count.
        /// </summary>
        readonly byte[] bytesSoFar = new byte[10000];
        /// <summary>
        /// While this is true, bytes are skipped until the next '$', which marks the start of a
        /// fresh message.
        /// </summary>
        bool waitSync = false; // set to true if we have a sync error
        int nBytesSoFar = 0;

        /// <summary>
        /// Set by CmdADMINREQUEST and CmdADMINDISABLE and read by ToString.
        /// </summary>
        public bool IsAdmin = false;

        /// <summary>
        /// Returns true for each complete message with a valid CRC and moves bytesUsed past its
        /// '$'. Returns false when the input runs out or an error forces a resync.
        /// </summary>
        public bool NetProcessBytes(byte[] inBytes, int inBytesLen, ref int bytesUsed, out string message)
        {
            while (bytesUsed < inBytesLen)
            {
                if (waitSync)
                {
                    // The '$' itself is skipped by the bytesUsed++ below, so the next byte begins
                    // a new message.
                    if (inBytes[bytesUsed] == '$')
                    {
                        waitSync = false;
                        nBytesSoFar = 0;
                    }
                }
                else
                {
                    // Only printable ASCII 32–126 is accepted; anything else, including CR or LF,
                    // triggers a resync.
                    if (inBytes[bytesUsed] < 32 || inBytes[bytesUsed] > 126)
                    {
                        BTD200.ClientAppCommentryLogOutput?.WriteLine("Invalid characters rx");
                        waitSync = true;
                        bytesUsed = inBytesLen; // throw the lot away to force resync
                        message = "";
                        return false;
                    }

                    // At this point bytesSoFar holds the payload plus ",NNNNN", and the '$' itself
                    // is never stored.
                    if (inBytes[bytesUsed] == '$') // it's the terminator for a message
                    {
                        if (!NetCheckCRC(bytesSoFar, nBytesSoFar, out int payloadLen))
                        {
                            BTD200.ClientAppCommentryLogOutput?.WriteLine("Invalid CRC on rx message");
                            waitSync = true;
                            bytesUsed = inBytesLen; // throw the lot away to force resync
                            message = "";
                            return false;
                        }
                        // The message excludes the CRC field. nBytesSoFar resets, so the next
                        // message starts at index 0.
                        message = System.Text.Encoding.ASCII.GetString(bytesSoFar, 0, payloadLen);
                        nBytesSoFar = 0;
                        bytesUsed++; // skip the '$'
                        return true;
                    }

                    // Checked before storing, so a message with more than 10000 bytes before its
                    // '$' is discarded.
                    if (nBytesSoFar >= bytesSoFar.Length)
                    {
                        BTD200.ClientAppCommentryLogOutput?.WriteLine("Rx message too long");
                        waitSync = true;
                        bytesUsed = inBytesLen; // throw the lot away to force resync
                        message = "";
                        return false;
                    }

                    bytesSoFar[nBytesSoFar++] = inBytes[bytesUsed];
                }
                bytesUsed++;
            }
            message = "";
            return false;

        }

        /// <summary>
        /// Expects the buffer to end in ',' and five digits. With messageLen 12, the comma is at
        /// index 6 and the digits at 7–11, the CRC is computed over bytes 0–5, and payloadLen
        /// becomes 6. Anything shorter than 6 bytes fails.
        /// </summary>
        private bool NetCheckCRC(byte[] messageBytes, int messageLen, out int payloadLen)
        {
            payloadLen = 0;

            if (messageLen < 6) 
                return false;

            if (messageBytes[messageLen - 6] != ',')
                return false;

            if (!int.TryParse(System.Text.Encoding.ASCII.GetString(messageBytes, messageLen - 5, 5), NumberStyles.Integer, CultureInfo.InvariantCulture, out int fcsActual))
                return false;

            int fcsExpected = CRCGen.MakeFcs(messageBytes, (uint)(messageLen - 6));

            if (fcsActual != fcsExpected)
                return false;

            payloadLen = messageLen - 6;
            return true;
        }
        #endregion

        /// <summary>
        /// Set by StartClient and used by the read loop, the writers and ToString.
        /// </summary>
        TcpClient ClientSocket;
        /// <summary>
        /// Cleared by the loop itself, by CmdDISCONNECT and by KillRun from other threads.
        /// </summary>
        bool run;
    }
}
