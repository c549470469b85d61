/*
 * Runs a sequence-numbered command/response protocol on top of SerialFrame, keeping separate state
 * for the commands we send (tx) and the commands we receive (rx). SerialFrame.MessageProcess hands
 * each decoded frame to MessageSort, which consumes connect handshake frames, passes incoming
 * commands through duplicate filtering and matches replies against our outstanding commands, then
 * calls the delegate given to Init. Each outgoing command takes the next of 64 sequence numbers
 * and stays active until answered, while the caller polls TxCmdInitCheck to request a connection
 * and TxCmdResendCheck to resend or give up. All state is static, so Init must run first and only
 * one link is served per process; NoProtocolConnection bypasses the handshake and duplicate
 * filtering.
 */
using System;

using BRATEVEL.BTD200_Common;

namespace BTD200BinaryInterface
    {
    public static class SerProtocol
        {
        /// <summary>
        /// Sequence numbers wrap at 64 (0..63), and up to 32 of them are treated as possibly live,
        /// so a number seen 32 commands ago can be forgotten and reused.
        /// </summary>
        private const int rxCmdsTotalSeqNos = 64;
        private const int rxCmdsMaxSeqNosActive = 32;       // maximum commands in flight

        /// <summary>
        /// Indexed by sequence number: true once a response has been sent for that number
        /// (RxCmdSetSentResponse), cleared when the number falls 32 behind the newest command or on
        /// connect. A repeat of a marked number gets the stored reply from rxCmdslastReplies
        /// instead of reaching the delegate.
        /// </summary>
        private static readonly bool[] rxCmdsPossiblyActive = new bool[rxCmdsTotalSeqNos];
        private static readonly SerialResponse[] rxCmdslastReplies = new SerialResponse[rxCmdsTotalSeqNos];

        /// <summary>
        /// Set only by a valid connect request from the other end; until then incoming addressed
        /// commands are dropped unless NoProtocolConnection is set.
        /// </summary>
        private static bool rxCmdConnected = false;

        private const int txCmdsTotalSeqNos = 64;
        private const int txCmdsMaxSeqNosActive = 32;      // Maximum commands in flight

        /// <summary>
        /// Slots indexed by our outgoing sequence number; true from SendCommand until the matching
        /// reply arrives or TxCmdDisconnect clears them all, while txCmdsSent keeps the command
        /// contents for resends.
        /// </summary>
        private static readonly bool[] txCmdsActive = new bool[txCmdsTotalSeqNos];
        private static readonly SerialCommand[] txCmdsSent = new SerialCommand[txCmdsTotalSeqNos];

        /// <summary>
        /// txCmdsNextMessageSeqNo is the number the next command will use and txCmdsOldestSeqNo the
        /// oldest not yet freed; the live window runs from oldest up to, but not including, next,
        /// modulo 64.
        /// </summary>
        private static int txCmdsNextMessageSeqNo = 0;
        private static int txCmdsOldestSeqNo = 0;

        /// <summary>
        /// Time of the last connect request, Init or disconnect, used by TxCmdInitCheck to space
        /// connect requests 3 s apart.
        /// </summary>
        private static DateTime txCmdConnectTimeSent;
        private static readonly int txCmdsMaxResends = 3;

        private static bool txCmdConnected = false;   // true when tx command connected

        public static bool NoProtocolConnection { get; set; } = false;

        public static IAnyLogOutput CommentryLogOutput { get; set; } = null;

        /// <summary>
        /// Command-source bits that SerialFrame ORs with the sequence number into the message
        /// control byte: theirs marks a command from the other end or our response to it, ours
        /// marks our command or their reply.
        /// </summary>
        private static int ourMessageNumberCmdSource;
        private static int theirMessageNumberCmdSource;

        /// <summary>
        /// Frames we send use theirDest and ourSource; incoming addressed frames are accepted only
        /// with ourDest as destination and theirSource as source.
        /// </summary>
        private static int ourDest;
        private static int theirDest;
        private static int ourSource;
        private static int theirSource;

        public delegate void RxMessageProcessDelegate(ushort CommandID, int messageSeqNo, byte[] Message);
        private static RxMessageProcessDelegate rxMessageProcessDlgt = null;

        public static EventHandler TxCmdConnectEvent = null;
        public static EventHandler TxCmdMaxRetriesReached = null;
        public static EventHandler TxCmdBufferOverflow = null;
        public static EventHandler RxCmdConnectEvent = null;

        /// <summary>
        /// Command IDs of the two handshakes, one per direction, as given to Init.
        /// </summary>
        private static ushort txCmdConnect;
        private static ushort txCmdConnectAccept;
        private static ushort rxCmdConnect;
        private static ushort rxCmdConnectAccept;

        /// <summary>
        /// Stores addressing, handshake IDs and the delivery delegate. Setting txCmdConnectTimeSent
        /// to now makes the first connect request from TxCmdInitCheck go out 3 s after Init rather
        /// than at once.
        /// </summary>
        public static void Init(int OurMessageNumberCmdSource, int TheirMessageNumberCmdSource, int OurDest, int TheirDest, int OurSource, int TheirSource,
            ushort TxCmdConnect, ushort TxCmdConnectAccept, ushort RxCmdConnect, ushort RxCmdConnectAccept,
            RxMessageProcessDelegate RxMessageProcessDlgt)
            {
            ourMessageNumberCmdSource = OurMessageNumberCmdSource;
            theirMessageNumberCmdSource = TheirMessageNumberCmdSource;

            ourDest = OurDest;
            theirDest = TheirDest;
            ourSource = OurSource;
            theirSource = TheirSource;

            txCmdConnect = TxCmdConnect;
            txCmdConnectAccept = TxCmdConnectAccept;
            rxCmdConnect = RxCmdConnect;
            rxCmdConnectAccept = RxCmdConnectAccept;

            rxMessageProcessDlgt = RxMessageProcessDlgt;

            txCmdConnectTimeSent = DateTime.UtcNow;
            }

        /// <summary>
        /// Routes one decoded frame. Broadcasts skip the address and protocol checks. Any other
        /// frame must be addressed to us from them, and ProtocolLevelCommand runs only after both
        /// checks pass (short-circuit evaluation), consuming handshake frames. The rest is split by
        /// command-source bits: theirs is a new command for us, ours is a reply to our command, and
        /// any other value is dropped.
        /// </summary>
        public static void MessageSort(int destAddress, int sourceAddress, ushort commandID,
            int messageCmdSource, int messageSeqNo, byte[] Message)
            {
            if (destAddress == Constants.DEST_BROADCAST)
                {
                RxCmdHandleProtocolForAppCommandBroadcast(commandID, messageSeqNo, Message);
                }
            else
                {
                if (destAddress == ourDest && sourceAddress == theirSource && !ProtocolLevelCommand(commandID, messageCmdSource))
                    {
                    if (messageCmdSource == theirMessageNumberCmdSource)
                        {
                        RxCmdHandleProtocolForAppCommand(commandID, messageSeqNo, Message);
                        }
                    else if (messageCmdSource == ourMessageNumberCmdSource)
                        {
                        TxCmdHandleProtocolForAppReply(commandID, messageSeqNo, Message);
                        }
                    }
                }
            }

        /// <summary>
        /// Returns true for each of the four handshake IDs so they never reach the application, and
        /// acts on the two that start or complete a connection; with NoProtocolConnection set they
        /// are handled as ordinary commands.
        /// </summary>
        private static bool ProtocolLevelCommand(ushort commandID, int messageCmdSource)
            {
            if (NoProtocolConnection)
                return false;

            if (commandID == rxCmdConnect)
                {
                RxCmdSendConnectAccept(messageCmdSource);
                return true;
                }
            else if (commandID == txCmdConnectAccept)
                {
                TxCmdConnectionAccepted(messageCmdSource);
                return true;
                }
            else if (commandID == txCmdConnect)
                {
                // Our own request ID and the other end's accept ID need no action here but are
                // still consumed.
                return true;
                }
            else if (commandID == rxCmdConnectAccept)
                {
                return true;
                }

           return false;
            }

        //  Broadcast commands have no command protocol
        private static void RxCmdHandleProtocolForAppCommandBroadcast(ushort commandID, int messageSeqNo, byte[] Message)
            {
            // No connection check or duplicate filtering: broadcasts go straight to the delegate.
            rxMessageProcessDlgt(commandID, messageSeqNo, Message);
            }

        //  Handle command protocol.
        //  Mainly for duplicate filtering, but also don't process commands until connected
        private static void RxCmdHandleProtocolForAppCommand(ushort commandID, int messageSeqNo, byte[] Message)
            {
            // Without the protocol every addressed command is delivered; with it, a command
            // arriving while rxCmdConnected is false is dropped silently.
            if (NoProtocolConnection)
                {
                rxMessageProcessDlgt(commandID, messageSeqNo, Message);
                return;
                }

            //  We must be connected
            if (rxCmdConnected)
                {
                //  Work out old enough command sequence nos so we know can be reused
                int oldCommandSeqNo = messageSeqNo - rxCmdsMaxSeqNosActive;

                //  May be necessary to unwrap from 0
                oldCommandSeqNo = (oldCommandSeqNo + rxCmdsTotalSeqNos) % rxCmdsTotalSeqNos;

                //  Now we know this - we can reused it
                rxCmdsPossiblyActive[oldCommandSeqNo] = false;

                // Worked example of the window step above: for sequence number 5, 5 - 32 = -27,
                // plus 64 = 37, so slot 37 is freed; each arrival frees the slot 32 behind it. A
                // number is marked only after SendResponse has answered it, so a repeat arriving
                // before that answer reaches the delegate again.
                if (rxCmdsPossiblyActive[messageSeqNo])
                    {
                    CommentryLogOutput?.WriteLine("Duplicate");
                    //  We've seen this one before
                    //  Resend the last response
                    SerialResponse Cmd = rxCmdslastReplies[messageSeqNo];
                    // Resends the stored reply with the same sequence number and their
                    // command-source bits, without calling the delegate.
                    SerialFrame.SendMessage(theirDest, ourSource, Cmd.TxCommandId, theirMessageNumberCmdSource, Cmd.MessageSeqNo, Cmd.CmdParams);
                    }
                else
                    {
                    //  significant - so remember for duplicate filtering
                    rxCmdslastReplies[messageSeqNo] = new SerialResponse(commandID);
                    // The new SerialResponse holds only the command ID until SendResponse fills in
                    // the reply fields.
                    rxMessageProcessDlgt(commandID, messageSeqNo, Message);
                    }
                }
            }

        /// <summary>
        /// Delivers a reply only if its sequence number is still active, freeing the slot first so
        /// a repeated reply is logged and ignored. Both branches behave alike, except that in
        /// protocol mode replies arriving while txCmdConnected is false are dropped.
        /// </summary>
        private static void TxCmdHandleProtocolForAppReply(ushort commandID, int messageSeqNo, byte[] Message)
            {
            if (NoProtocolConnection)
                {
                if (txCmdsActive[messageSeqNo])
                    {
                    TxCmdMarkCommandRepliedTo(messageSeqNo);
                    rxMessageProcessDlgt(commandID, messageSeqNo, Message);
                    }
                else // Ignore
                    {
                    CommentryLogOutput?.WriteLine("Reply to command already received");
                    }
                return;
                }

            if (txCmdConnected)
                {
                if (txCmdsActive[messageSeqNo])
                    {
                    TxCmdMarkCommandRepliedTo(messageSeqNo);
                    //   So we've got a command response !!
                    rxMessageProcessDlgt(commandID, messageSeqNo, Message);
                    }
                else
                    {
                    // Ignore
                    CommentryLogOutput?.WriteLine("Reply to command already received");
                    }
                return;
                }

            CommentryLogOutput?.WriteLine("Reply when not connected");
            }

        /// <summary>
        /// Frees one slot, then advances txCmdsOldestSeqNo past freed slots until it meets an
        /// active one or reaches next. Example: with 3, 4 and 5 active and oldest 3, a reply to 4
        /// leaves oldest at 3, and a later reply to 3 moves it to 5, so out-of-order replies keep
        /// the window wide until the oldest is answered.
        /// </summary>
        private static void TxCmdMarkCommandRepliedTo(int messageSeqNo)
            {
            txCmdsActive[messageSeqNo] = false;

            //  If oldest sequence number is free - move it up to the next active command
            while (txCmdsOldestSeqNo != txCmdsNextMessageSeqNo && !txCmdsActive[txCmdsOldestSeqNo])
                {
                // Increment with wrap round at 64
                txCmdsOldestSeqNo = (txCmdsOldestSeqNo + 1) % 64;
                }
            }

        /// <summary>
        /// An accept for our connect request must carry our command-source bits; one carrying
        /// theirs is ignored.
        /// </summary>
        private static void TxCmdConnectionAccepted(int messageCmdSource)
            {
            if (messageCmdSource == theirMessageNumberCmdSource)    // Their Tx Command but accepted on our RxCommand
                return;

            CommentryLogOutput?.WriteLine("Protocol TxCmd Connected");
            txCmdConnected = true;
            TxCmdConnectEvent?.Invoke(null, null);
            }

        /// <summary>
        /// Handles the other end's connect request, which counts only with their command-source
        /// bits. Duplicate history is cleared so sequence numbers marked before the connect can't
        /// trigger stored-reply resends, then the accept goes out with sequence number 0 and an
        /// empty payload.
        /// </summary>
        private static void RxCmdSendConnectAccept(int messageCmdSource)
            {
            byte[] Params = new byte[0];

            if (messageCmdSource != theirMessageNumberCmdSource)    // TheirTx Command but accepted on our RxCommand
                return;

            for (int i = 0; i < rxCmdsTotalSeqNos; i++)
                rxCmdsPossiblyActive[i] = false;

            rxCmdConnected = true;
            RxCmdConnectEvent?.Invoke(null, null);
            CommentryLogOutput?.WriteLine("Protocol RxCmd Connect accepted");
            SerialFrame.SendMessage(theirDest, ourSource, rxCmdConnectAccept, theirMessageNumberCmdSource, 0, Params);
            }


        /// <summary>
        /// Returns false and sends nothing when neither connected nor in NoProtocolConnection mode.
        /// Otherwise stores the command in its sequence slot so TxCmdResendCheck can resend it,
        /// sends it and advances next modulo 64. On overflow it disconnects, which resets every tx
        /// slot, and raises TxCmdBufferOverflow.
        /// </summary>
        public static bool SendCommand(int CommandId, byte[] CmdParams)
            {
            if (NoProtocolConnection)
                {
                // Without the protocol the limit is the full 64: overflow happens only when the
                // next slot is still awaiting its reply.
                if (txCmdsActive[txCmdsNextMessageSeqNo])
                    {
                    CommentryLogOutput?.WriteLine("Transmit resend buffer overflow");
                    TxCmdDisconnect();
                    TxCmdBufferOverflow?.Invoke(null, null);
                    return false;
                    }

                txCmdsSent[txCmdsNextMessageSeqNo] = new SerialCommand(txCmdsNextMessageSeqNo, CommandId, CmdParams, txCmdsMaxResends);
                txCmdsActive[txCmdsNextMessageSeqNo] = true;
                SerialFrame.SendMessage(theirDest, ourSource, CommandId, ourMessageNumberCmdSource, txCmdsNextMessageSeqNo, CmdParams);
                txCmdsNextMessageSeqNo = (txCmdsNextMessageSeqNo + 1) % 64;
                return true;
                }

            if (txCmdConnected)
                {
                // With the protocol at most 32 numbers may be in flight, counted by
                // TxActiveCommandRange.
                if (TxActiveCommandRange() >= txCmdsMaxSeqNosActive)
                    {
                    CommentryLogOutput?.WriteLine("Transmit resend buffer overflow");
                    TxCmdDisconnect();
                    TxCmdBufferOverflow?.Invoke(null, null);
                    return false;
                    }

                txCmdsSent[txCmdsNextMessageSeqNo] = new SerialCommand(txCmdsNextMessageSeqNo, CommandId, CmdParams, txCmdsMaxResends);
                txCmdsActive[txCmdsNextMessageSeqNo] = true;
                SerialFrame.SendMessage(theirDest, ourSource, CommandId, ourMessageNumberCmdSource, txCmdsNextMessageSeqNo, CmdParams);
                txCmdsNextMessageSeqNo = (txCmdsNextMessageSeqNo + 1) % 64;
                return true;
                }
            return false;
            }


        /// <summary>
        /// Counts the numbers from oldest up to next, modulo 64, including freed slots that lie
        /// behind an unanswered older one. Example: oldest 60 and next 4 give (4 - 60 + 64) % 64 =
        /// 8.
        /// </summary>
        private static int TxActiveCommandRange()
            {
            return ((txCmdsNextMessageSeqNo - txCmdsOldestSeqNo) + txCmdsTotalSeqNos) % txCmdsTotalSeqNos;
            }

        /// <summary>
        /// Sends a connect request and returns true once 3 s have passed since the last request,
        /// Init or disconnect, and otherwise returns false. It doesn't look at txCmdConnected, so
        /// the caller decides when to call it; with NoProtocolConnection it never sends.
        /// </summary>
        public static bool TxCmdInitCheck()
            {
            if (NoProtocolConnection)
                return false;

            double TimeSinceRequest = (DateTime.UtcNow - txCmdConnectTimeSent).TotalMilliseconds;
            if (TimeSinceRequest >= 3000.0)
                {
                txCmdConnectTimeSent = DateTime.UtcNow;
                TxCmdSendInitConnection();
                return true;
                }

            return false;
            }

        /// <summary>
        /// Scans live slots oldest first and acts on the first active command at least 3 s old:
        /// with no sends left it disconnects and raises TxCmdMaxRetriesReached, otherwise it
        /// resends that command and stops, so at most one frame is resent per call.
        /// </summary>
        public static void TxCmdResendCheck()
            {
            if (txCmdConnected || NoProtocolConnection)
                {
                int Active;
                for (Active = txCmdsOldestSeqNo; Active != txCmdsNextMessageSeqNo; Active = (++Active) % 64)
                    {
                    if (txCmdsActive[Active])
                        {
                        SerialCommand txCmd = txCmdsSent[Active];
                        TimeSpan SinceSent = DateTime.UtcNow - txCmd.TimeSent;
                        double TimeSinceRequest = SinceSent.TotalMilliseconds;

                        if (TimeSinceRequest >= 3000.0)
                            {
                            if (txCmd.SendsLeft <= 0)
                                {
                                CommentryLogOutput?.WriteLine("Max retries reached");
                                TxCmdDisconnect();
                                TxCmdMaxRetriesReached?.Invoke(null, null);
                                return;
                                }

                            CommentryLogOutput?.WriteLine("Resend"); 
                            txCmd.CommandResent();
                            SerialFrame.SendMessage(theirDest, ourSource, txCmd.TxCommandId,
                                ourMessageNumberCmdSource, txCmd.MessageSeqNo, txCmd.CmdParams);
                            break;
                            }
                        }
                    }
                }
            }

        /// <summary>
        /// Drops all outstanding commands and restarts numbering at 0, and resetting
        /// txCmdConnectTimeSent delays the next connect request by 3 s. The saved commands in
        /// txCmdsSent stay in place but are no longer active.
        /// </summary>
        public static void TxCmdDisconnect()
            {
            if (!NoProtocolConnection)
                CommentryLogOutput?.WriteLine("Protocol TxCmd Disconnected");
            txCmdConnected = false;
            txCmdConnectTimeSent = DateTime.UtcNow;
            txCmdsNextMessageSeqNo = 0;
            txCmdsOldestSeqNo = 0;
            for (int i = 0; i < txCmdsTotalSeqNos; i++)
                txCmdsActive[i] = false;
            }

        //  Send a response to a received command
        public static void SendResponse(int CommandId, int messageSeqNo, byte[] CmdParams)
            {
            // Without the protocol the response is sent without being recorded, so no repeat can
            // be answered from it.
            if (NoProtocolConnection)
                {
                SerialFrame.SendMessage(theirDest, ourSource, CommandId, theirMessageNumberCmdSource, messageSeqNo, CmdParams);
                return;
                }

            // Associate response with command content and response sent
            RxCmdSetSentResponse(CommandId, messageSeqNo, CmdParams);
            SerialFrame.SendMessage(theirDest, ourSource, CommandId, theirMessageNumberCmdSource, messageSeqNo, CmdParams);

            }

        /// <summary>
        /// Completes the SerialResponse stored when the command arrived and marks its sequence
        /// number for duplicate answering. Precondition: the command with this number came through
        /// RxCmdHandleProtocolForAppCommand, which creates the entry read here.
        /// </summary>
        private static void RxCmdSetSentResponse(int CommandId, int MessageSeqNo, byte[] CmdParams)
            {
            SerialResponse Rxcmd = rxCmdslastReplies[MessageSeqNo];

            Rxcmd.TxCommandId = CommandId;
            Rxcmd.MessageSeqNo = MessageSeqNo;
            Rxcmd.CmdParams = CmdParams;
            rxCmdsPossiblyActive[MessageSeqNo] = true;
            }

        /// <summary>
        /// The connect request carries the current next sequence number and an empty payload.
        /// </summary>
        private static void TxCmdSendInitConnection()
            {
            byte[] Params = new byte[0];
            SerialFrame.SendMessage(theirDest, ourSource, txCmdConnect, ourMessageNumberCmdSource, txCmdsNextMessageSeqNo, Params);
            }

        //  Return if we are connected - either we are ignoring connection - or we really do have a connetion
        public static bool TxCmdIsConnected()
            {
            if (NoProtocolConnection)
                return true;
            else
                return txCmdConnected;
            }
        }
    }
