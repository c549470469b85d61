/*
 * Runs a connection-based command and response exchange over a serial link, keeping all state in
 * static fields. Init must run first, and SerialFrame.Init must run before anything is sent.
 * Received frames enter through MessageSort, which either handles the connect handshake or routes
 * peer commands through the duplicate check and our replies through the outstanding-command table,
 * then hands them to the registered delegate. Each outgoing command takes a sequence number from a
 * 64-slot ring and stays active until a reply with that number arrives, and repeated calls to
 * TxCmdInitCheck and TxCmdResendCheck send connect requests and resend overdue commands. No
 * locking is done, so calls must come from one thread at a time.
 */
using BRATEVEL.BTD.Common;
using System;
using System.Linq;

namespace BRATEVEL.BTD.Protocol
{
    /// <summary>
    /// Class encapsulating the command and response transmit and receive protocol over the serial link.
    /// 
    /// The protocol provides resending of unanswered commands, duplicate detection and detection of dropped messages.
    /// </summary>
    public static class SerProtocol
    {
        /// <summary>
        /// Receives the command ID, the sequence number and the whole received frame, header
        /// included.
        /// </summary>
        public delegate void RxMessageProcessDelegate(UInt16 CommandID, int messageSeqNo, byte[] Message);

        private static RxMessageProcessDelegate rxMessageProcessDlgt = null;

        /// <summary>
        /// Raised with null sender and arguments: on each connect accept, on giving up after
        /// retries, on too many outstanding commands, and on each connect from the peer.
        /// </summary>
        public static EventHandler TxCmdConnectEvent = null;
        public static EventHandler TxCmdMaxRetriesReached = null;
        public static EventHandler TxCmdBufferOverflow = null;
        public static EventHandler RxCmdConnectEvent = null;

        // Types of Command Sequence Number
        private const int rxCmdsTotalSeqNos = 64;            // Greater than max commands permitted.
        private const int rxCmdsMaxSeqNosActive = 32;        // Maximum number of commands which can be outstanding
        /// <summary>
        /// For each received sequence number, true once a response has been sent and not yet
        /// forgotten. A repeat of that number is then answered from rxCmdslastReplies and doesn't
        /// reach the application.
        /// </summary>
        private static readonly Boolean[] rxCmdsPossiblyActive = new Boolean[rxCmdsTotalSeqNos];
        private static readonly SerialResponse[] rxCmdslastReplies = new SerialResponse[rxCmdsTotalSeqNos];
        private static Boolean rxCmdConnected = false;

        private const int txCmdsTotalSeqNos = 64;    // Greater than max commands permitted.
        private const int txCmdsMaxSeqNosActive = 32;        // Maximum number of commands which can be outstanding
        /// <summary>
        /// Marks the sequence numbers still awaiting a reply. These lie from txCmdsOldestSeqNo
        /// (inclusive) to txCmdsNextMessageSeqNo (exclusive), wrapping modulo 64.
        /// </summary>
        private static readonly Boolean[] txCmdsActive = new Boolean[txCmdsTotalSeqNos];
        private static readonly SerialCommand[] txCmdsSent = new SerialCommand[txCmdsTotalSeqNos];
        private static int txCmdsNextMessageSeqNo = 0;
        private static int txCmdsOldestSeqNo = 0;
        /// <summary>
        /// Passed to each SerialCommand as its send allowance.
        /// </summary>
        private static readonly int txCmdsMaxResends = 3;
        private static Boolean txCmdConnected = false;
        /// <summary>
        /// Time of the last connect request, Init or disconnect, from which TxCmdInitCheck measures
        /// 3000 ms.
        /// </summary>
        private static DateTime txCmdConnectTimeSent;

        // Commentary output for tracking the serial command protocol.
        public static IAnyLogOutput CommentryLogOutput { get; set; } = null;

        public static bool NoProtocolConnection { get; set; } = false;

        /// <summary>
        /// Values OR'ed into the message-number byte to mark whether a frame belongs to a command
        /// we started or one the peer started. Replies carry the starter's value.
        /// </summary>
        private static int ourMessageNumberCmdSource;
        private static int theirMessageNumberCmdSource;

        private static int ourDest;
        private static int theirDest;
        private static int ourSource;
        private static int theirSource;

        /// <summary>
        /// Command IDs of the two handshakes: we send txCmdConnect and expect txCmdConnectAccept,
        /// and the peer sends rxCmdConnect, which we answer with rxCmdConnectAccept.
        /// </summary>
        private static UInt16 txCmdConnect;
        private static UInt16 txCmdConnectAccept;
        private static UInt16 rxCmdConnect;
        private static UInt16 rxCmdConnectAccept;

        public static void Init(int OurMessageNumberCmdSource,
            int TheirMessageNumberCmdSource,
            int OurDest,
            int TheirDest,
            int OurSource,
            int TheirSource,
            UInt16 TxCmdConnect,
            UInt16 TxCmdConnectAccept,
            UInt16 RxCmdConnect,
            UInt16 RxCmdConnectAccept,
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
            // Starts the connect timer, so the first connect request goes out about 3000 ms after
            // Init.
            txCmdConnectTimeSent = DateTime.UtcNow;
        }

        // Received Message destination, source, messageCmd and sequence number decoded and passed in here
        // Each serial command frame received is actioned within this function.
        public static void MessageSort(
            int destAddress,
            int sourceAddress,
            UInt16 commandID,
            int messageCmdSource,
            int messageSeqNo,
            byte[] Message)
        {
            // Broadcast commands.
            if (destAddress == Constants.DEST_BROADCAST)
            {
                // Broadcasts skip the address, connection and duplicate checks.
                RxCmdHandleProtocolForAppCommandBroadcast(commandID, messageSeqNo, Message);
            }
            // Commands to us from the module
            else if (destAddress == ourDest &&
                sourceAddress == theirSource &&
                ProtocolLevelCommand(commandID, messageCmdSource) == false)
            {
                // Commands
                if (messageCmdSource == theirMessageNumberCmdSource)
                {
                    // ProtocolLevelCommand runs only when both addresses match, because && stops
                    // early, and it both tests and acts on connect frames. Frames addressed
                    // elsewhere, or carrying neither message-number value, are dropped without a
                    // log line.
                    RxCmdHandleProtocolForAppCommand(commandID, messageSeqNo, Message);
                }
                // Replies from a command we sent.
                else if (messageCmdSource == ourMessageNumberCmdSource)
                {
                    // Replies are matched to our outstanding commands by sequence number only, not
                    // by command ID.
                    TxCmdHandleProtocolForAppReply(commandID, messageSeqNo, Message);
                }
            }
        }

        // Protocol level connection
        //
        // Send txCmdConnect until replied with txCmdConnectAccept
        // If rxCmdConnect, then reply with rxCmdConnectAccept
        private static bool ProtocolLevelCommand(UInt16 commandID, int messageCmdSource)
        {
            // With no protocol connection, connect frames are not consumed and reach the
            // application like any other command or reply.
            if (NoProtocolConnection)
            {
                return false;
            }
            // Module wants to connect
            if (commandID == rxCmdConnect)
            {
                RxCmdSendConnectAccept(messageCmdSource);
                return true;
            }
            // Received response to our command to connect.
            else if (commandID == txCmdConnectAccept)
            {
                TxCmdConnectionAccepted(messageCmdSource);
                return true;
            }
            else if (commandID == txCmdConnect)
            {
                // Our own connect request and our own accept are consumed and ignored if they come
                // back.
                return true;
            }
            else if (commandID == rxCmdConnectAccept)
            {
                return true;
            }
            return false;
        }

        private static void RxCmdHandleProtocolForAppCommandBroadcast(UInt16 commandID, int messageSeqNo, byte[] Message)
        {
            // The delegate is invoked directly, so Init must have registered one first.
            rxMessageProcessDlgt(commandID, messageSeqNo, Message);
        }

        private static void RxCmdHandleProtocolForAppCommand(UInt16 commandID, int messageSeqNo, byte[] Message)
        {
            if (NoProtocolConnection)
            {
                rxMessageProcessDlgt(commandID, messageSeqNo, Message);
                return;
            }
            // Commands that arrive before the peer has connected are dropped without a log line.
            if (rxCmdConnected)
            {
                // Forgets the sequence number half the ring behind this one, so a number reused
                // after wrapping counts as new. For example, messageSeqNo 5 clears (5 - 32 + 64) %
                // 64 = 37.
                int possibleProtocolNoActive = messageSeqNo - rxCmdsMaxSeqNosActive;
                possibleProtocolNoActive = (possibleProtocolNoActive + rxCmdsTotalSeqNos) % rxCmdsTotalSeqNos;

                rxCmdsPossiblyActive[possibleProtocolNoActive] = false;

                // The flag is set only by SendResponse, so a repeat that arrives before the
                // application has answered is passed on again as a new command.
                if (rxCmdsPossiblyActive[messageSeqNo])
                {
                    // Duplicate.
                    CommentryLogOutput?.WriteLine("Duplicate");
                    SerialResponse r = rxCmdslastReplies[messageSeqNo];
                    // The cached reply is resent with its original response ID, sequence number
                    // and parameters.
                    SerialFrame.SendMessage(theirDest, ourSource, r.TxCommandId, theirMessageNumberCmdSource, r.MessageSeqNo, r.CmdParams);
                }
                else
                {
                    // Application command.
                    rxCmdslastReplies[messageSeqNo] = new SerialResponse(commandID);
                    // The reply record created just before dispatch gives SendResponse, whether
                    // called from the delegate or later, a record to fill.
                    rxMessageProcessDlgt(commandID, messageSeqNo, Message);
                }
            }
        }

        private static void TxCmdHandleProtocolForAppReply(UInt16 commandID, int messageSeqNo, byte[] Message)
        {
            if (NoProtocolConnection)
            {
                // Replies are matched the same way here, but no connection is required.
                if (txCmdsActive[messageSeqNo])
                {
                    TxCmdMarkCommandRepliedTo(messageSeqNo);
                    rxMessageProcessDlgt(commandID, messageSeqNo, Message);
                }
                else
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
                    rxMessageProcessDlgt(commandID, messageSeqNo, Message);
                }
                else
                {
                    CommentryLogOutput?.WriteLine("Reply to command already received");
                }
            }
            else
            {
                CommentryLogOutput?.WriteLine("Reply when not connected");
            }
        }

        private static void TxCmdMarkCommandRepliedTo(int messageSeqNo)
        {
            txCmdsActive[messageSeqNo] = false;
            // Moves the oldest pointer past numbers already answered. For example, with oldest 3,
            // next 6, 4 answered earlier and 5 still active, a reply to 3 moves oldest to 4, then
            // to 5, and stops there.
            while (txCmdsOldestSeqNo != txCmdsNextMessageSeqNo && !txCmdsActive[txCmdsOldestSeqNo])
            {
                txCmdsOldestSeqNo = (txCmdsOldestSeqNo + 1) % txCmdsTotalSeqNos;
            }
        }

        private static void TxCmdConnectionAccepted(int messageCmdSource)
        {
            // A connect accept carrying the peer's message-number value is ignored.
            if (messageCmdSource == theirMessageNumberCmdSource)
            {
                // Connect responses should always be command seq no OUR
                return;
            }

            CommentryLogOutput?.WriteLine("Protocol TxCmd Connected");
            // Sequence state is not reset here, because TxCmdDisconnect does that. The event is
            // raised on every accept received.
            txCmdConnected = true;
            TxCmdConnectEvent?.Invoke(null, null);
        }

        private static void RxCmdSendConnectAccept(int messageCmdSource)
        {
            byte[] cmdParams = new byte[0];

            if (messageCmdSource != theirMessageNumberCmdSource)
            {
                // Connect commands should always be command seq no THEIRS
                return;
            }
            // The module is doing a connect, so clear the rx active counts and remember we've
            // had a connection.
            for (int i = 0; i < rxCmdsTotalSeqNos; i++)
            {
                // Clears the duplicate window so that a restarted peer reusing sequence numbers is
                // not answered from stale cached replies.
                rxCmdsPossiblyActive[i] = false;
            }
            
            // Nothing in this class sets this back to false; a later connect only clears the
            // window again.
            rxCmdConnected = true;

            RxCmdConnectEvent?.Invoke(null, null);
            CommentryLogOutput?.WriteLine("Protocol RxCmd Connect accepted");
            // The accept is sent every time a connect arrives, with sequence number 0 and no
            // parameters.
            SerialFrame.SendMessage(theirDest, ourSource, rxCmdConnectAccept, theirMessageNumberCmdSource, 0, cmdParams);
        }


        /// <summary>
        /// Sends a serial command using the serial protocol to send/resend until response received/not received.
        /// Each time a command is sent from an application a command sequence number is allocated and a tracking
        /// structure is allocated for the command.
        /// Range is 0 to txCmdsTotalSeqNos - 1 inclusive.
        /// 
        /// The protocol class internally retrys the command a few times and internally handles the mechanics
        /// so the application is freed from retry/timeouts.
        /// </summary>
        public static Boolean SendCommand(int CommandId, byte[] CmdParams)
        {
            if (NoProtocolConnection)
            {
                // Without the handshake, the limit is a full ring: overflow happens only when the
                // next slot still awaits a reply, which means 64 commands are outstanding.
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
                txCmdsNextMessageSeqNo = (txCmdsNextMessageSeqNo + 1) % txCmdsTotalSeqNos;
                return true;
            }
            if (txCmdConnected)
            {
                // With a connection, at most 32 commands may be outstanding. For example, oldest
                // 10 and next 42 give a range of 32, so the next send is refused.
                if (TxActiveCommandRange() >= txCmdsMaxSeqNosActive)
                {
                    CommentryLogOutput?.WriteLine("Transmit resend buffer overflow");
                    // Overflow drops every outstanding command and restarts numbering at 0 before
                    // the event is raised.
                    TxCmdDisconnect();
                    TxCmdBufferOverflow?.Invoke(null, null);
                    return false;
                }
                txCmdsSent[txCmdsNextMessageSeqNo] = new SerialCommand(txCmdsNextMessageSeqNo, CommandId, CmdParams, txCmdsMaxResends);
                txCmdsActive[txCmdsNextMessageSeqNo] = true;
                SerialFrame.SendMessage(theirDest, ourSource, CommandId, ourMessageNumberCmdSource, txCmdsNextMessageSeqNo, CmdParams);
                txCmdsNextMessageSeqNo = (txCmdsNextMessageSeqNo + 1) % txCmdsTotalSeqNos;
                return true;
            }
            // When not connected, nothing is sent and no event is raised.
            return false;
        }

        // A check that the move between the oldest used and newest SequenceNo has not got dangerously
        // large, overlapping the range of Sequence numbers allocated to Rx Commands. If this overlap
        // happens, then the Rx Commands wont get responses.
        private static int TxActiveCommandRange()
        {
            // The distance from oldest to next, wrapping modulo 64. For example, oldest 60 and
            // next 4 give (4 - 60 + 64) % 64 = 8.
            return ((txCmdsNextMessageSeqNo - txCmdsOldestSeqNo + txCmdsTotalSeqNos) % txCmdsTotalSeqNos);
        }

        #region Cyclic processing

        public static Boolean TxCmdInitCheck()
        {
            if (NoProtocolConnection)
            {
                return false;
            }
            // txCmdConnected is not checked, so a connect request goes out every 3000 ms for as
            // long as the caller keeps calling. Returns true only when a request was sent.
            TimeSpan tspan = DateTime.UtcNow - txCmdConnectTimeSent;
            if (tspan.TotalMilliseconds >= 3000)
            {
                txCmdConnectTimeSent = DateTime.UtcNow;
                TxCmdSendInitConnection();
                return true;
            }

            return false;
        }

        public static void TxCmdResendCheck()
        {
            if (txCmdConnected || NoProtocolConnection)
            {
                for (int txconseqno = txCmdsOldestSeqNo; txconseqno != txCmdsNextMessageSeqNo; txconseqno = (txconseqno + 1) % txCmdsTotalSeqNos)
                {
                    if (txCmdsActive[txconseqno])
                    {
                        SerialCommand cmd = txCmdsSent[txconseqno];
                        TimeSpan tspan = DateTime.UtcNow - cmd.TimeSent;

                        // At most one overdue command is handled per call, the first active one
                        // past 3000 ms counting from the oldest. Any others wait for later calls.
                        if (tspan.TotalMilliseconds >= 3000)
                        {
                            // When a command has no sends left, the connection and all outstanding
                            // commands are dropped and nothing is resent.
                            if (cmd.SendsLeft <= 0)
                            {
                                CommentryLogOutput?.WriteLine("Max retries reached");
                                TxCmdDisconnect();
                                TxCmdMaxRetriesReached?.Invoke(null, null);
                                return;
                            }
                            else
                            {
                                CommentryLogOutput?.WriteLine("Resend");
                                cmd.CommandResent();
                                SerialFrame.SendMessage(theirDest, ourSource, cmd.TxCommandId, ourMessageNumberCmdSource, cmd.MessageSeqNo, cmd.CmdParams);
                                return;
                            }
                        }
                    }
                }
            }
        }

        #endregion


        public static void TxCmdDisconnect()
        {
            if (!NoProtocolConnection)
            {
                CommentryLogOutput?.WriteLine("Protocol TxCmd Disconnected");
            }
            // Resetting the timer delays the next connect request by 3000 ms. Receive-side state
            // is left as it is.
            txCmdConnected = false;
            txCmdConnectTimeSent = DateTime.UtcNow;
            txCmdsNextMessageSeqNo = 0;
            txCmdsOldestSeqNo = 0;
            for (int i = 0; i < txCmdsTotalSeqNos; i++)
            {
                txCmdsActive[i] = false;
            }
        }


        // Send the response - call via a callback in the processing of the received command.
        // Re-send using the sequence number id of the command being replied to.

        public static void SendResponse(int CommandId, int messageSeqNo, byte[] CmdParams)
        {
            // Without the protocol the reply isn't cached, so a repeated command can't be answered
            // from it.
            if (NoProtocolConnection)
            {
                SerialFrame.SendMessage(theirDest, ourSource, CommandId, theirMessageNumberCmdSource, messageSeqNo, CmdParams);
                return;
            }

            // The reply is cached before sending so that a repeat of the command can still be
            // answered if this frame is lost.
            RxCmdSetSentResponse(CommandId, messageSeqNo, CmdParams);
            SerialFrame.SendMessage(theirDest, ourSource, CommandId, theirMessageNumberCmdSource, messageSeqNo, CmdParams);
        }

        private static void RxCmdSetSentResponse(int CommandId, int MessageSeqNo, byte[] CmdParams)
        {
            // Expects the record created when the command arrived through
            // RxCmdHandleProtocolForAppCommand. For any other sequence number, r may be null or
            // may belong to an earlier command.
            SerialResponse r = rxCmdslastReplies[MessageSeqNo];

            r.TxCommandId = CommandId;
            r.MessageSeqNo = MessageSeqNo;
            r.CmdParams = CmdParams;
            rxCmdsPossiblyActive[MessageSeqNo] = true;
        }

        #region Connection

        private static void TxCmdSendInitConnection()
        {
            byte[] cmdparams = new byte[0];

            // The connect request carries the next sequence number and no parameters.
            SerialFrame.SendMessage(theirDest, ourSource, txCmdConnect, ourMessageNumberCmdSource, txCmdsNextMessageSeqNo, cmdparams);
        }

        public static Boolean TxCmdIsConnected()
        {
            if (NoProtocolConnection)
            {
                // Always reported as connected when the handshake is bypassed.
                return true;
            }
            return txCmdConnected;
        }

        #endregion
    }
}
