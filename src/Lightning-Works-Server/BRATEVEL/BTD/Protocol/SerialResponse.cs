/*
 * Holds one received reply: its receive command id is fixed at construction, and the other fields
 * are filled in afterwards.
 */
namespace BRATEVEL.BTD.Protocol
{
    public class SerialResponse
    {
        public int TxCommandId { get; set; }

        public int MessageSeqNo { get; set; }

        public byte[] CmdParams { get; set; }

        public int RxCommandId { get; }

        public SerialResponse(int RxCommandId)
        {
            this.RxCommandId = RxCommandId;
        }
    }
}
