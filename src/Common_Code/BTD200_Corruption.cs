/*
 * Damages frames on demand for testing. Each counter is the number of further frames to damage in
 * that way. Each CorruptFrame call applies every kind whose counter is positive, then decrements
 * that counter. Modify overwrites random bytes, insert adds random bytes at random places and
 * delete removes random ones. KeepFrame drops whole frames while CorruptLose lasts.
 */
using System;

namespace BRATEVEL.BTD200_Common
{
    public class Corruption
    {
        public int CorruptModify { get; set; }
        public int CorruptInsert { get; set; }
        public int CorruptDelete { get; set; }
        public int CorruptLose { get; set; }

        public int CorruptModifyNBytes { get; set; } = 1;
        public int CorruptInsertNBytes { get; set; } = 1;
        public int CorruptDeleteNBytes { get; set; } = 1;

        public byte[] CorruptFrame(byte[] GoodFrame)
        {
            byte[] CurFrame;
            byte[] OldFrame;
            int Loc;
            Random random = new Random();
            byte[] OneByte = new byte[1];
            int i;

            // Modify writes into the caller's own array, while insert and delete build new arrays,
            // so the caller must use the returned frame. Example: CorruptInsert 2 with
            // CorruptInsertNBytes 3 adds 3 random bytes to each of the next two frames.
            CurFrame = GoodFrame;

            if (CorruptModify > 0)
            {
                if (CurFrame.Length != 0)
                {
                    for (i = 0; i < CorruptModifyNBytes; i++)
                    {
                        // The same position can be picked twice, so fewer than CorruptModifyNBytes
                        // bytes may change.
                        Loc = random.Next(0, CurFrame.Length);
                        random.NextBytes(OneByte);
                        CurFrame[Loc] = OneByte[0];
                    }
                }

                CorruptModify--;
            }

            if (CorruptInsert > 0)
            {
                for (i = 0; i < CorruptInsertNBytes; i++)
                {
                    OldFrame = CurFrame;
                    CurFrame = new byte[OldFrame.Length + 1];
                    // The upper bound is exclusive, so the new byte can land anywhere from the
                    // front to just after the last byte.
                    Loc = random.Next(0, OldFrame.Length + 1);
                    int j;
                    for (j = 0; j < Loc; j++)
                        CurFrame[j] = OldFrame[j];

                    random.NextBytes(OneByte);
                    CurFrame[Loc] = OneByte[0];
                    for (j = Loc + 1; j < OldFrame.Length + 1; j++)
                        CurFrame[j] = OldFrame[j - 1];
                }

                CorruptInsert--;
            }

            if (CorruptDelete > 0)
            {
                for (i = 0; i < CorruptDeleteNBytes; i++)
                {
                    // An empty frame is left as it is, but the counter still decreases.
                    if (CurFrame.Length != 0)
                    {
                        OldFrame = CurFrame;
                        CurFrame = new byte[OldFrame.Length - 1];
                        Loc = random.Next(0, OldFrame.Length);
                        int j;
                        for (j = 0; j < Loc; j++)
                            CurFrame[j] = OldFrame[j];

                        for (j = Loc; j < OldFrame.Length - 1; j++)
                            CurFrame[j] = OldFrame[j + 1];
                    }
                }

                CorruptDelete--;
            }

            return CurFrame;
        }

        public bool KeepFrame()
        {
            // Returns false for the next CorruptLose calls, then true.
            if (CorruptLose > 0)
            {
                CorruptLose--;
                return false;
            }

            return true;
        }
    }
}
