/*
 * Injects test faults into byte frames. For each kind of fault the caller sets a count of frames
 * to affect, and every call to CorruptFrame or KeepFrame uses up one unit of each active count.
 * CorruptFrame modifies, then inserts, then deletes, so one frame can take all three faults, while
 * KeepFrame decides whether a frame is dropped whole. With every count at zero, frames pass
 * through unchanged.
 */
using System;


namespace BRATEVEL.BTD.Common
{
    public class Corruption
    {
        /// <summary>
        /// Frames still to be altered or dropped. Each count drops by one for each frame it
        /// affects.
        /// </summary>
        public int CorruptModify { get; set; } = 0;
        public int CorruptInsert { get; set; } = 0;
        public int CorruptDelete { get; set; } = 0;
        public int CorruptLose { get; set; } = 0;

        /// <summary>
        /// Bytes changed, inserted or removed within each affected frame.
        /// </summary>
        public int CorruptModifyNBytes { get; set; } = 1;
        public int CorruptInsertNBytes { get; set; } = 1;
        public int CorruptDeleteNBytes { get; set; } = 1;

        public byte[] CorruptFrame(byte[] GoodFrame)
        {
            int Temp;

            byte[] FrameToCorrupt;
            byte[] RandomBytes = new byte[1];
            Random randomFrameLoc = new Random();

            // The modify step writes into the caller's own array, while the insert and delete
            // steps build new arrays.
            FrameToCorrupt = GoodFrame;

            if (CorruptModify > 0)
            {
                if (FrameToCorrupt.Length > 0)
                {
                    for (int i = 0; i < CorruptModifyNBytes; i++)
                    {
                        // Positions are picked independently, so the same byte can be overwritten
                        // more than once.
                        Temp = randomFrameLoc.Next(0, FrameToCorrupt.Length);
                        randomFrameLoc.NextBytes(RandomBytes);

                        FrameToCorrupt[Temp] = RandomBytes[0];
                    }
                }
                // The count drops even for an empty frame that could not be modified.
                CorruptModify--;
            }

            if (CorruptInsert > 0)
            {
                int i;
                int LoopCount = 0;
                byte[] CurFrame;

                while (LoopCount < CorruptInsertNBytes)
                {
                    CurFrame = FrameToCorrupt;
                    FrameToCorrupt = new byte[CurFrame.Length + 1];

                    // The insert position runs from 0 to Length inclusive, so a byte can be
                    // appended at the end. For example, [A,B,C] with Temp = 1 becomes [A,X,B,C].
                    Temp = randomFrameLoc.Next(0, CurFrame.Length + 1);
                    for (i = 0; i < Temp; i++)
                    {
                        FrameToCorrupt[i] = CurFrame[i];
                    }
                    randomFrameLoc.NextBytes(RandomBytes);

                    FrameToCorrupt[Temp] = RandomBytes[0];
                    for (i = Temp + 1; i < CurFrame.Length + 1; i++)
                    {
                        FrameToCorrupt[i] = CurFrame[i - 1];
                    }
                    LoopCount++;
                }
                CorruptInsert--;
            }

            if (CorruptDelete > 0)
            {
                int i;
                int LoopCount = 0;
                byte[] CurFrame;

                while (LoopCount < CorruptDeleteNBytes)
                {
                    if (FrameToCorrupt.Length > 0)
                    {
                        CurFrame = FrameToCorrupt;
                        FrameToCorrupt = new byte[CurFrame.Length - 1];

                        // For example, [A,B,C] with Temp = 1 becomes [A,C]. Once the frame is
                        // empty, the remaining deletions are skipped.
                        Temp = randomFrameLoc.Next(0, CurFrame.Length);
                        for (i = 0; i < Temp; i++)
                        {
                            FrameToCorrupt[i] = CurFrame[i];
                        }
                        for (i = Temp; i < CurFrame.Length - 1; i++)
                        {
                            FrameToCorrupt[i] = CurFrame[i + 1];
                        }
                    }
                    LoopCount++;
                }
                CorruptDelete--;
            }
            return FrameToCorrupt;
        }

        /// <summary>
        /// Returns false for the next CorruptLose calls, then true for every later call.
        /// </summary>
        public bool KeepFrame()
        {
            if (CorruptLose > 0)
            {
                CorruptLose--;
                return false;
            }
            return true;
        }
    }
}
