/*
 * Holds one response record: the received command ID fixed at construction, plus settable transmit
 * ID, sequence number and parameter bytes.
 */
namespace BTD200BinaryInterface
    {
    public class SerialResponse
        {
        public SerialResponse(int RxCommandId)
            {
            this.RxCommandId = RxCommandId;
            }

        public int TxCommandId { get; set; } = 0;
        public int RxCommandId { get; private set; } = 0;
        public int MessageSeqNo { get; set; } = 0;
        public byte[] CmdParams { get; set; } = null;
        }
    }
