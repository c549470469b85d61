/*
 * Checks both framings in memory, with no sockets or ports: client text through
 * HandleClient.NetMessageEncode and NetProcessBytes, and serial frames built by Frame and found
 * again by BTDPacket.NewFrame. Frame is internal so SerialRulesTests can feed the server's serial
 * layers the same frames.
 */
using System.Linq;
using System.Text;
using BRATEVEL.BTD.Common;
using BRATEVEL.BTD.Protocol;
using LW_Server;
using Xunit;

namespace LW_Server.Tests
{
    // The two framings the server rests on: client messages over TCP and serial frames from the BTD-200
    public class FramingTests
    {
        static byte[] Bytes(string text) => Encoding.ASCII.GetBytes(text);

        /// <summary>
        /// Calls NetProcessBytes until every byte is used, keeping each completed message; the loop
        /// ends only because each call moves used on.
        /// </summary>
        static string[] Decode(HandleClient reader, byte[] bytes)
        {
            var messages = new System.Collections.Generic.List<string>();
            int used = 0;
            while (used < bytes.Length)
            {
                if (reader.NetProcessBytes(bytes, bytes.Length, ref used, out string message))
                {
                    messages.Add(message);
                }
            }
            return messages.ToArray();
        }

        [Fact]
        public void ClientMessageEncodedIsReadBack()
        {
            byte[] wire = HandleClient.NetMessageEncode("READ,2026-12-01 00:00:00,2026-12-02 00:00:00")
                .Concat(HandleClient.NetMessageEncode("DISCONNECT")).ToArray();

            Assert.Equal(new[] { "READ,2026-12-01 00:00:00,2026-12-02 00:00:00", "DISCONNECT" }, Decode(new HandleClient(), wire));
        }

        [Theory]
        [InlineData("KICK-ADMIN,00000$")]          // wrong CRC
        [InlineData("KICK\u0001ADMIN,00000$")]     // control character
        public void BadClientMessageIsDroppedUntilTheNextDollar(string bad)
        {
            // The rest of the read is thrown away and reading starts again after the following '$'
            byte[] wire = Bytes(bad).Concat(Bytes("junk$")).Concat(HandleClient.NetMessageEncode("DISCONNECT")).ToArray();
            var reader = new HandleClient();
            int used = 0;

            // One call takes the whole bad buffer and yields no message.
            Assert.False(reader.NetProcessBytes(wire, wire.Length, ref used, out _));
            // This buffer goes to the same reader, so junk$ is skipped because of what the reader
            // kept from the bad read, not because of anything in this buffer.
            Assert.Equal(new[] { "DISCONNECT" }, Decode(reader, Bytes("junk$").Concat(HandleClient.NetMessageEncode("DISCONNECT")).ToArray()));
        }

        /// <summary>
        /// Builds a frame as the detector sends it: two 0xFF bytes, the total length in byte 2,
        /// 0x20 in byte 4, the command id low byte first, the control byte, the parameters and a
        /// CRC of everything before it, low byte first. With no parameters a frame is 10 bytes, so
        /// Frame(0x100, 0x02) starts FF-FF-0A-00-20-00-01-02.
        /// </summary>
        internal static byte[] Frame(int commandId, int control, params byte[] parameters)
        {
            byte[] frame = new byte[parameters.Length + 10];
            frame[0] = frame[1] = 0xFF;
            frame[2] = (byte)frame.Length;
            frame[4] = 0x20;
            frame[5] = (byte)commandId;
            frame[6] = (byte)(commandId >> 8);
            frame[7] = (byte)control;
            parameters.CopyTo(frame, 8);
            ushort crc = new BratevelCRC().MakeFcs(frame, (uint)frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

        static byte[][] Frames(byte[] bytes)
        {
            var packet = new BTDPacket();
            var frames = new System.Collections.Generic.List<byte[]>();
            int offset = 0;
            // NewFrame returns false when the bytes are used up; a true call may still leave frame
            // null when it moved offset without completing a frame.
            while (packet.NewFrame(bytes, ref offset, out byte[] frame, System.DateTime.UtcNow, out _))
            {
                if (frame != null)
                {
                    frames.Add(frame);
                }
            }
            return frames.ToArray();
        }

        [Fact]
        public void SerialFrameIsFoundInNoise()
        {
            byte[] status = Frame(0x200, 0x05, 1, 2, 3);

            // The stray 0xFF is followed by 0x00, not a second 0xFF, so it starts no frame.
            Assert.Equal(new[] { status }, Frames(new byte[] { 0x12, 0xFF, 0x00 }.Concat(status).ToArray()));
        }

        [Fact]
        public void SerialFrameWithBadCrcIsDroppedAndTheNextOneFound()
        {
            byte[] bad = Frame(0x400, 0x01, 9, 9);
            // The bit is flipped after the CRC was written, so only the CRC check can reject the
            // frame.
            bad[8] ^= 0x10;
            byte[] heartbeat = Frame(0x100, 0x02);

            Assert.Equal(new[] { heartbeat }, Frames(bad.Concat(heartbeat).ToArray()));
        }

        [Fact]
        public void TrimmedFrameLosesItsHeaderAndKeepsItsCrcLast()
        {
            byte[] status = Frame(0x200, 0x05, 1, 2, 3);

            // Skip(5) drops the two 0xFF bytes and bytes 2 to 4 with the length, and keeps the
            // command id, control byte, parameters and CRC.
            Assert.Equal(status.Skip(5).ToArray(), new BTDPacket().PacketTrim(status));
        }
    }
}
