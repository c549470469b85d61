/*
 * Tracks one outgoing command: its sequence number, command id, parameter bytes, how many resends
 * remain and when it was last sent. CommandResent is called on each resend to spend one attempt
 * and restart the send time.
 */
using System;

namespace BRATEVEL.BTD.Protocol
{
    public class SerialCommand
    {
        public int TxCommandId { get; set; }

        /// <summary>
        /// Fixed at construction, so a command keeps its sequence number across every resend.
        /// </summary>
        public int MessageSeqNo { get; }

        public byte[] CmdParams { get; set; }

        public int SendsLeft { get; set; }

        /// <summary>
        /// Stored in UTC and first set in the constructor, so the timing starts at creation rather
        /// than at the first send.
        /// </summary>
        public DateTime TimeSent { get; set; }

        public SerialCommand(int MessageSeqNo, int TxCommandId, byte[] CmdParams, int SendsLeft)
        {
            this.MessageSeqNo = MessageSeqNo;
            this.TxCommandId = TxCommandId;
            this.CmdParams = CmdParams;
            this.SendsLeft = SendsLeft;
            TimeSent = DateTime.UtcNow;
        }

        /// <summary>
        /// Counts down only while SendsLeft is above zero. With SendsLeft 2, two calls reach 0, and
        /// a third changes neither the count nor TimeSent.
        /// </summary>
        public void CommandResent()
        {
            if (SendsLeft > 0)
            {
                SendsLeft--;
                TimeSent = DateTime.UtcNow;
            }
        }
    }
}
