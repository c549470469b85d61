/*
 * Splits a stream of received bytes into CRC-checked frames. Each frame is two 0xFF sync bytes, a
 * little-endian total length in bytes 2 and 3, a fifth header byte, the payload, and a closing
 * two-byte CRC. NewFrame keeps partial data in one buffer between calls and advances the caller's
 * offset, switching between a resync search and collecting a header and then the rest of the
 * frame. A bad sync, length or CRC counts as a packet error and forces a resync. PacketTrim strips
 * the header from a good frame, and an optional log receives resync and error messages tagged with
 * a running byte count.
 */
using System;
using System.Globalization;
using BRATEVEL.BTD.Protocol;
using BratevelCRC = BRATEVEL.BTD.Common.BratevelCRC;
using BRATEVEL.BTD.Common;

namespace BRATEVEL.BTD.Protocol
{
    class BTDPacket
    {
        public BTDPacket()
        {
            LastDateTime      = DateTime.UtcNow;
        }

        public IAnyLogOutput DebugLogOutput
        {
            set
            {
                CurLogFile      = value;
            }
        }

        /// <summary>
        /// Call repeatedly with the same array while this returns true. True means a step finished:
        /// a header was accepted, an error forced a resync, or a good frame was returned in
        /// FrameBytes. False means all input was used and more data is needed. Example: header FF
        /// FF 0A 00 xx gives length 0x000A = 10 and returns true with no frame; the next call
        /// collects the other five bytes and checks the CRC. DateTimeDiffTicks is measured from the
        /// last good frame, or from construction before the first one.
        /// </summary>
        public bool NewFrame(byte[] DispBytes, ref int Offset, out byte[] FrameBytes, DateTime RxDateTime, out long DateTimeDiffTicks)
        {
            int         i;

            FrameBytes              = null;

            DateTimeDiffTicks       = RxDateTime.Ticks - LastDateTime.Ticks;

            if (PacketReSync)
            {
                // find the sync bytes in the unused
                for (i = 0; i < NUnusedBytes - 1; i++)
                {
                    if (UnusedBytes[i] == 0xff && UnusedBytes[i + 1] == 0xff)
                    {
                        break;
                    }

                }

                // Sync was found at i: the bytes before it are discarded, and the rest, which may
                // already hold a whole frame, are moved to the start of the buffer.
                if (i < NUnusedBytes - 1)
                {
                    int j = 0;

                    totalBytes      = totalBytes + i;

                    while (i < NUnusedBytes)
                    {
                        UnusedBytes[j++]    = UnusedBytes[i++];
                    }

                    NUnusedBytes        = j;
                }
                else
                {
                    // A trailing 0xFF that is followed by 0xFF in the new data, or that has no new
                    // data after it yet, may be the first half of a sync pair, so it is kept
                    // instead of dropped.
                    if (NUnusedBytes > 0 && UnusedBytes[NUnusedBytes-1] == 0xff && (Offset >= DispBytes.Length ||
                            DispBytes[Offset] == 0xff))
                    {
                        // only unused byte is the sync byte - save it
                        totalBytes          = totalBytes + NUnusedBytes - 1;

                        UnusedBytes[0]      = UnusedBytes[NUnusedBytes-1];
                        NUnusedBytes        = 1;

                        if (Offset >= DispBytes.Length)
                        {
                            return false;   // no more data yet - the next data may hold the second sync byte
                        }
                    }
                    else
                    {
                        totalBytes  = totalBytes + NUnusedBytes;
                        NUnusedBytes= 0;

                        while (Offset < DispBytes.Length - 1)
                        {
                            if (DispBytes[Offset] == 0xff && DispBytes[Offset+1] == 0xff)
                            {
                                break;
                            }

                            Offset          = Offset + 1;
                            totalBytes      = totalBytes + 1;
                        }

                        // Offset stops at the last byte when the new data holds no pair; returning
                        // false asks for more input.
                        if (Offset >= DispBytes.Length - 1)
                        {
                            // not found - restore a possible Sync byte
                            if (Offset < DispBytes.Length)
                            {
                                UnusedBytes[0]  = DispBytes[Offset++];
                                NUnusedBytes    = 1;
                                totalBytes      = totalBytes - 1;
                            }

                            return false;
                        }
                    }
                }

                // Collection restarts at header length; the header check below replaces this with
                // the frame length once that length is accepted.
                CurPacketLength     = 5;    //  expect at least the sync field
                PacketReSync        = false;

                if (CurLogFile != null)
                {
                    LogFileWrite("Sync to header");
                }
            }

            // add the new display bytes to the packet
            while (Offset < DispBytes.Length && NUnusedBytes < CurPacketLength)
            {
                UnusedBytes[NUnusedBytes++]     = DispBytes[Offset++];
            }

            if (NUnusedBytes < CurPacketLength)
            {
                return false;
            }

            // A length of 5 marks the header stage; accepted frames are at least 7 bytes, so a
            // frame length never takes this value.
            if (CurPacketLength == 5)
            {
                // first block received - check the sync header
                if (UnusedBytes[0] != 0xff || UnusedBytes[1] != 0xff)
                {
                    PacketReSync        = true;

                    if (CurLogFile != null)
                    {
                        LogFileWrite("Bad sync bytes");
                    }

                    packetErrors++;
                    return true;
                }

                // get the frame length
                CurPacketLength     = (UnusedBytes[3] << 8) + UnusedBytes[2];
                // The minimum of 7 is the five header bytes plus the CRC; the maximum equals the
                // buffer size, so an accepted frame always fits.
                if (CurPacketLength < 7 || CurPacketLength > MaxPacketLen)
                {
                    PacketReSync        = true;

                    // Clearing byte 0 stops the next resync from matching this same pair at index
                    // 0 and reading the same bad header again and again.
                    UnusedBytes[0]      = 0;    // lost sync - drop the first 0xff

                    if (CurLogFile != null)
                    {
                        LogFileWrite("Bad Length bytes");
                    }

                    packetErrors++;
                    return true;
                }

                return true;
            }

            // full frame received - check the crc

            uint    CalcCRC     = CRCGen.MakeFcs(UnusedBytes, (uint) CurPacketLength - 2);
            uint    PacketCRC;

            // The CRC is stored low byte first in the last two bytes and covers every byte before
            // them, sync bytes included.
            PacketCRC           = (((uint) UnusedBytes[CurPacketLength - 1]) << 8) +
                                    UnusedBytes[CurPacketLength - 2];

            if (CalcCRC != PacketCRC)
            {
                PacketReSync        = true;

                if (CurLogFile != null)
                {
                    LogFileWrite("Bad CRC for header " + (UnusedBytes[5].ToString("X2",CultureInfo.InvariantCulture) + UnusedBytes[6].ToString("X2",CultureInfo.InvariantCulture)));
                    LogFileWrite("CalcCRC " + CalcCRC.ToString("X4",CultureInfo.InvariantCulture) + ",PktCRC " + PacketCRC.ToString("X4",CultureInfo.InvariantCulture));
                    LogFileWrite("Length " + CurPacketLength.ToString(CultureInfo.InvariantCulture));
                }

                packetErrors++;

                UnusedBytes[0]          = 0;        // lost sync - drop the first sync byte

                return true;
            }


            // have a good frame - return it to the calling module
            FrameBytes              = new byte[CurPacketLength];

            for (i = 0; i < CurPacketLength; i++)
            {
                FrameBytes[i]       = UnusedBytes[i];
            }

            totalBytes              = totalBytes + CurPacketLength;

            // move the unused data down the buffer
            int     Down    = 0;

            // Bytes past the frame, left when a resync moved a longer buffer down, become the
            // start of the next frame.
            for (i = CurPacketLength; i < NUnusedBytes; i++)
            {
                UnusedBytes[Down++] = UnusedBytes[i];
            }

            NUnusedBytes            = Down;

            LastDateTime            = RxDateTime;

            CurPacketLength         = 5;    // reset for the next header

            return true;
        }


        /// <summary>
        /// Every type byte currently takes the default branch.
        /// </summary>
        public byte[] PacketTrim(byte[] FrameBytes)
        {
            switch (FrameBytes[4])
            {
                default:
                    return UnknownPacketTrim(FrameBytes);
            }
        }

        public byte[] UnknownPacketTrim(byte[] FrameBytes)
        {
            // Drops the five header bytes and keeps the payload plus the CRC; a 10-byte frame
            // yields bytes 5 to 7 followed by bytes 8 and 9, five bytes in all.
            int         TNewLen     = FrameBytes.Length - 5;
            byte[]      NewFrame;

            unchecked
            {
                uint        TOldLen     = (uint) (FrameBytes.Length - 7);
                
                NewFrame        = new byte[TNewLen];

                int         Down    = 0;
                int         i;

                for (i = 0; i < TOldLen; i++)
                {
                    NewFrame[Down++]   = FrameBytes[i + 5];  // after the 5 header bytes
                }

                NewFrame[Down++]   = FrameBytes[FrameBytes.Length - 2];
                NewFrame[Down++]   = FrameBytes[FrameBytes.Length - 1];
            }

            return NewFrame;
        }

        public long PacketErrors
        {
            get
            {
                return packetErrors;
            }
        }

        /// <summary>
        /// Prefixes each message with the running byte count in hex, which covers bytes consumed
        /// and discarded so far.
        /// </summary>
        private void LogFileWrite(string Message)
        {
            if (CurLogFile != null)
            {
                string  WriteStr;

                WriteStr        = "Packet Start hex, " + totalBytes.ToString("x", CultureInfo.InvariantCulture) + ", " + Message;
                CurLogFile.WriteLine(WriteStr);
            }
        }

        /// <summary>
        /// Upper bound on a frame and the size of the single buffer, so one frame can never
        /// overflow it.
        /// </summary>
        const   int     MaxPacketLen    = 778;

        byte[]          UnusedBytes     = new byte[MaxPacketLen];
        int             NUnusedBytes;
        /// <summary>
        /// Holds 5 while a header is being collected; otherwise it holds the accepted total length
        /// of the current frame.
        /// </summary>
        int             CurPacketLength;
        /// <summary>
        /// Starts true so the first call searches for sync before collecting a header.
        /// </summary>
        bool            PacketReSync    = true;

        readonly BratevelCRC       CRCGen  = new BratevelCRC();

        DateTime        LastDateTime;

        long            totalBytes;
        long            packetErrors;

        IAnyLogOutput   CurLogFile;
    }
}
