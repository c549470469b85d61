/*
 * Reassembles frames from raw serial bytes that arrive in chunks of any size. A frame starts with
 * the sync pair 0xFF 0xFF and carries its total length little-endian in bytes 2 and 3. It has a
 * five-byte header and ends with a little-endian CRC, checked with BratevelCRC, over every byte
 * before it. Bytes are buffered in UnusedBytes across calls, so a frame split over several reads
 * is completed when later data arrives. After a bad header, length or CRC, the decoder enters
 * resync mode and discards bytes up to the next 0xFF 0xFF pair.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using BRATEVEL.BTD200_Common;

namespace BTD200BinaryInterface
{
#pragma warning disable 0169, 0219 // unused variables
    /*
     * Decodes input data (in byte arrays) into stream of frames.
     */
    internal class BTDPacket
    {
        private readonly BratevelCRC CRCGen = new BratevelCRC();
        /// <summary>
        /// Number of valid bytes at the front of UnusedBytes; they carry over between NewFrame
        /// calls.
        /// </summary>
        private int NUnusedBytes;

        /// <summary>
        /// Holds at most one frame in progress, so it is sized to the largest accepted frame
        /// length.
        /// </summary>
        private byte[] UnusedBytes = new byte[MaxPacketLen];
        private const int MaxPacketLen = 778;
        private int CurPacketLength; //expected length of frame being reassembled, 5 if not known
        /// <summary>
        /// Starts true so the first data is searched for a sync pair instead of being read as a
        /// header.
        /// </summary>
        private bool PacketReSync = true;
        private DateTime LastDateTime;
        /// <summary>
        /// Running count of bytes consumed or skipped; it is written to the log as the stream
        /// position of each event.
        /// </summary>
        private long totalBytes;
        private long packetErrors;
        private readonly DebugLogFile CurLogFile;

        public BTDPacket(DebugLogFile CurLogFile)
        {
            this.CurLogFile = CurLogFile;
            LastDateTime = DateTime.UtcNow;
        }

        /*
         * Process a new collection of data,
         * return a byte array containing the next complete frame
         * and update the offset, or NULL if there is no complete frame
         * call this repeatedly to get all available frames
         */
        public bool NewFrame(ref byte[] DispBytes, ref int Offset, out byte[] FrameBytes, DateTime RxDateTime,
            out long DateTimeDiffTicks)
        {
            int i, j;

            // False means more input is needed. True means call again: FrameBytes is set only when
            // a whole frame passed its CRC, and true is also returned after a header is accepted
            // or an error forces a resync.
            FrameBytes = null;
            // Measured from the receive time of the last good frame, or from construction;
            // LastDateTime moves only when a frame is completed.
            DateTimeDiffTicks = RxDateTime.Ticks - LastDateTime.Ticks;
            if (PacketReSync)
            {
                // Buffered bytes are searched first, for example those left after a failed CRC;
                // everything before the pair is counted as skipped and the pair is moved to index
                // 0.
                for (i = 0; i < NUnusedBytes - 1; i++)
                    if (UnusedBytes[i] == 0xFF && UnusedBytes[i + 1] == 0xFF)
                        break;
                if (i < NUnusedBytes - 1)
                {
                    j = 0;
                    totalBytes += i;
                    while (i < NUnusedBytes)
                        UnusedBytes[j++] = UnusedBytes[i++];
                    NUnusedBytes = j;
                }
                else
                {
                    // A lone trailing 0xFF may be the first half of a sync pair split across
                    // reads, so it is kept if the input is used up or the next input byte is also
                    // 0xFF.
                    if (NUnusedBytes > 0 && UnusedBytes[NUnusedBytes - 1] == 0xFF && 
                        (Offset >= DispBytes.Length || DispBytes[Offset] == 0xFF))
                    {
                        totalBytes += NUnusedBytes - 1;
                        UnusedBytes[0] = UnusedBytes[NUnusedBytes - 1];
                        NUnusedBytes = 1;
                        if (Offset >= DispBytes.Length)
                            return false;   // no more data yet - the next data may hold the second sync byte
                    }
                    else
                    {
                        // No sync pair is buffered, so the buffer is dropped and the new input is
                        // scanned, leaving Offset on the first byte of a pair.
                        totalBytes += NUnusedBytes;
                        NUnusedBytes = 0;
                        while (Offset < DispBytes.Length - 1)
                        {
                            if (DispBytes[Offset] == 0xFF && DispBytes[Offset + 1] == 0xFF)
                                break;
                            Offset = Offset + 1;
                            totalBytes++;
                        }

                        // No pair was found. The last input byte is kept whatever its value, since
                        // its partner may arrive in the next chunk; the next resync drops it if it
                        // is not 0xFF. Example: input 00 12 FF from Offset 0 ends with FF buffered
                        // and Offset 3.
                        if (Offset >= DispBytes.Length - 1)
                        {
                            if (Offset < DispBytes.Length)
                            {
                                UnusedBytes[0] = DispBytes[Offset++];
                                NUnusedBytes = 1;
                                totalBytes--;
                            }

                            return false;
                        }
                    }
                }

                // 5 means the header is being collected; once the header is read this becomes the
                // full frame length.
                CurPacketLength = 5;
                PacketReSync = false;
                CurLogFile?.Write(totalBytes, "Sync to header");
            }

            // Only the bytes still needed are copied, so input past the current header or frame
            // stays in DispBytes for the next call.
            while (Offset < DispBytes.Length && NUnusedBytes < CurPacketLength)
                UnusedBytes[NUnusedBytes++] = DispBytes[Offset++];
            if (NUnusedBytes < CurPacketLength)
                return false;
            if (CurPacketLength == 5)
            {
                // This can fail when a header directly follows the previous frame, because no sync
                // search was made for it.
                if (UnusedBytes[0] != 0xFF || UnusedBytes[1] != 0xFF)
                {
                    PacketReSync = true;
                    CurLogFile?.Write(totalBytes, "Bad sync bytes");
                    packetErrors++;
                    return true;
                }

                // Length counts the whole frame: bytes 0x10 0x00 give 16, which is 5 header bytes,
                // 9 payload bytes and 2 CRC bytes. 7 is a frame with no payload, and 778 is the
                // buffer size.
                CurPacketLength = ((UnusedBytes[3] << 8) + UnusedBytes[2]);
                if (CurPacketLength < 7 || CurPacketLength > MaxPacketLen)
                {
                    PacketReSync = true;
                    // Spoils the leading 0xFF so that the resync search does not lock onto the
                    // same rejected pair at index 0 again.
                    UnusedBytes[0] = 0;
                    CurLogFile?.Write(totalBytes, "Bad Length bytes");
                    packetErrors++;
                    return true;
                }

                return true;
            }
            else
            {
                // The CRC covers all bytes but the last two; the stored value has its low byte
                // first.
                uint CalcCRC = CRCGen.MakeFcs(ref UnusedBytes, (uint) CurPacketLength - 2);
                uint PacketCRC = ((uint) UnusedBytes[CurPacketLength - 1] << 8) + UnusedBytes[CurPacketLength - 2];
                if (CalcCRC != PacketCRC)
                {
                    PacketReSync = true;
                    CurLogFile?.Write(totalBytes, "Bad CRC for header " + UnusedBytes[5].ToString("X2", CultureInfo.InvariantCulture) + UnusedBytes[6].ToString("X2", CultureInfo.InvariantCulture));
                    CurLogFile?.Write(totalBytes, "CalcCRC " + CalcCRC.ToString("X4", CultureInfo.InvariantCulture) + ",PktCRC " +
                                                  PacketCRC.ToString("X4", CultureInfo.InvariantCulture));
                    CurLogFile?.Write(totalBytes, "Length " + CurPacketLength.ToString(CultureInfo.InvariantCulture));
                    packetErrors++;
                    UnusedBytes[0] = 0;
                    return true;
                }

                /*return CurFrame, and keep the rest*/
                FrameBytes = new byte[CurPacketLength];
                for (i = 0; i < CurPacketLength; i++)
                    FrameBytes[i] = UnusedBytes[i];
                totalBytes += CurPacketLength;
                j = 0;
                // Bytes past the frame are buffered only when a resync moved more than a header's
                // worth into place; they become the start of the next header.
                for (i = CurPacketLength; i < NUnusedBytes; i++)
                    UnusedBytes[j++] = UnusedBytes[i];
                NUnusedBytes = j;
                LastDateTime = RxDateTime;

                CurPacketLength = 5;
                return true;
            }
        }

        public long PacketErrors => packetErrors;

        public byte[] PacketTrim(byte[] FrameBytes)
        {
            byte Ver2 = FrameBytes[4];

            return UnknownPacketTrim(FrameBytes);
        }

        /// <summary>
        /// Drops the 5 header bytes and keeps the payload followed by the 2 CRC bytes, so a 10-byte
        /// frame gives bytes 5 to 9. Needs at least 7 bytes, which every frame from NewFrame has.
        /// </summary>
        public byte[] UnknownPacketTrim(byte[] FrameBytes)
        {
            var IncomingL = FrameBytes.Length - 7;
            byte[] OutPacket = new byte[FrameBytes.Length - 5];
            int j = 0;
            for (var i = 0; i < IncomingL; i++)
                OutPacket[j++] = FrameBytes[i + 5];  // after the 5 header bytes
            OutPacket[j++] = FrameBytes[FrameBytes.Length - 2];
            OutPacket[j++] = FrameBytes[FrameBytes.Length - 1];
            return OutPacket;
        }
    }
}
#pragma warning restore 0169, 0219
