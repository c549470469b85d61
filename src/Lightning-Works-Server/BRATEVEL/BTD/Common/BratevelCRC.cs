/*
 * Computes a 16-bit frame check sequence with polynomial 0x1021, most significant bit first,
 * starting from 0xFFFF with no final inversion. The constructor fills a 256-entry table, and
 * MakeFcs then folds in one byte per lookup.
 */
using System;

namespace BRATEVEL.BTD.Common
{
    public class BratevelCRC
    {
        private readonly UInt16[] table = new UInt16[256];

        public UInt16 MakeFcs(byte[] data, UInt32 count)
        {
            UInt32 i;
            UInt32 ljFCST;
            UInt32 fcs = 0xffff;

            for (i = 0; i < count; i++)
            {
                ljFCST = fcs;

                byte tableIndex;

                // The high byte of the running value XOR the data byte picks the entry, and the
                // old low byte, shifted up, is folded back in. count must not exceed data.Length,
                // and a count of 0 returns 0xFFFF.
                tableIndex = (byte)((ljFCST >> 8) ^ data[i]);
                fcs = table[tableIndex];
                fcs ^= (ljFCST << 8) & 0xffff;
            }
            return (UInt16)fcs;
        }
        // End of MakeFcs


        // Precomputed FCS table.
        public BratevelCRC()
        {
            UInt32 i;
            UInt32 j;
            UInt32 ljCRC;
            UInt32 ljData;

            ljData = 0;
            for (i = 0; i < 256; i++)
            {
                ljData = i << 8;
                ljCRC = 0;

                for (j = 0; j < 8; j++)
                {
                    if (((ljCRC ^ ljData) & 0x8000) != 0)
                    {
                        ljCRC = (ljCRC << 1) ^ 0x1021;
                    }
                    else
                    {
                        ljCRC <<= 1;
                    }
                    ljData <<= 1;
                }
                // Example for i = 1: ljData starts at 0x0100 and reaches bit 15 only on the eighth
                // pass, so ljCRC = 0x1021 and table[1] = 0x1021. Bits above 16 that build up in
                // the UInt32 never feed back into the low 16, so the cast keeps the right value.
                table[i] = (ushort)ljCRC;
            }
        }
    }
}
