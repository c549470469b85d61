// BratevelCRC.cs: implementation of the BratevelCRC class.

namespace BTD200BinaryInterface
{
    /// <summary>
    /// Table-driven CRC-16 with polynomial 0x1021, processed most significant bit first.
    /// </summary>
    internal class BratevelCRC
    {
        private readonly ushort[] table = new ushort[256];

        public BratevelCRC()
        {
            // Each entry is the remainder of one byte value shifted into the high byte, so MakeFcs
            // handles a whole byte with one lookup.
            for (uint I = 0; I < 256; I++)
            {
                uint fcs;
                uint J;
                fcs = 0;
                uint j = I << 8;
                for (J = 0; J < 8; J++)
                {
                    if (((fcs ^ j) & 0x8000) != 0)
                        fcs = (fcs << 1) ^ 0x1021;
                    else
                        fcs <<= 1;
                    j <<= 1;
                }

                table[I] = (ushort) fcs;
            }
        }

        /// <summary>
        /// Checksums the first Count bytes from index 0, starting at 0xFFFF with no final XOR; a
        /// Count of 0 returns 0xFFFF. The array is only read.
        /// </summary>
        public ushort MakeFcs(ref byte[] data, uint Count)
        {
            uint I, T;
            // data has the fcs at the end, 2 bytes
            uint fcs = 0xffff;
            for (I = 0; I < Count; I++)
            {
                T = fcs;
                byte tableIndex = (byte) ((T >> 8) ^ data[I]);
                fcs = table[tableIndex];
                fcs ^= ((T << 8) & 0xffff);
            }

            return (ushort) fcs;
        }
    }
}
