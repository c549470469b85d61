using System;

namespace BTD200BinaryInterface
{
    /// <summary>
    /// Represents a serial command to be sent to a module.
    /// </summary>
    public class SerialCommand
    {
        /// <summary>
        /// Gets or sets the transmitted command identifier.
        /// </summary>
        public int TxCommandId { get; set; }

        /// <summary>
        /// Gets the message sequence number.
        /// </summary>
        public int MessageSeqNo { get; }

        /// <summary>
        /// Gets or sets the command parameters.
        /// </summary>
        public byte[] CmdParams { get; set; }

        /// <summary>
        /// Gets or sets the number of sends left.
        /// </summary>
        public int SendsLeft { get; set; }

        /// <summary>
        /// Gets or sets the time sent.
        /// </summary>
        public DateTime TimeSent { get; set; }

        /// <summary>
        /// Initialises a new instance of the <see cref="SerialCommand"/> class.
        /// </summary>
        /// <param name="MessageSeqNo">The message sequence number.</param>
        /// <param name="TxCommandId">The transmit command identifier.</param>
        /// <param name="CmdParams">The command parameters.</param>
        /// <param name="SendsLeft">The number of sends left.</param>
        public SerialCommand(int MessageSeqNo, int TxCommandId, byte[] CmdParams, int SendsLeft)
        {
            // MessageSeqNo is set only here and stays fixed for the command's life.
            this.MessageSeqNo = MessageSeqNo;
            this.TxCommandId = TxCommandId;
            // The array is stored by reference, so later changes by the caller alter these
            // parameters.
            this.CmdParams = CmdParams;
            this.SendsLeft = SendsLeft;
            // Construction counts as the first send time. UTC keeps elapsed-time comparisons clear
            // of daylight-saving shifts.
            this.TimeSent = DateTime.UtcNow;
        }

        /// <summary>
        /// Resends the command.
        /// </summary>
        public void CommandResent()
        {
            // Prevent SendsLeft going negative
            if (SendsLeft > 0)
            {
                SendsLeft--;
                // Once SendsLeft reaches zero, further calls change nothing, so TimeSent keeps the
                // time of the last counted send.
                TimeSent = DateTime.UtcNow;
            }
        }
    }
}
