/*
 * Builds the server's serial stack without a real port: SerialFrame reads frames from the received
 * queue, each Receive call enqueues one made by FramingTests.Frame and runs MessageProcess, and
 * each frame the server sends is caught through its data log. One HandleClient on a loopback
 * listener is added to BTD200.clients, so what the server forwards reaches the test's TestClient.
 * The serial classes and BTD200 hold static state, so the constructor sets it up afresh and
 * Dispose shuts the layers down and clears the client list.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BRATEVEL.BTD.Common;
using BRATEVEL.BTD.Protocol;
using Xunit;

namespace LW_Server.Tests
{
    // The rules under the serial link: the server's serial layers as SerialComs.Init joins them, fed frames
    // from the BTD-200's side; what they send is read from the frame log, what they forward from a client
    public class SerialRulesTests : IDisposable
    {
        readonly Queue<byte[]> received = new Queue<byte[]>();
        readonly FrameLog frames = new FrameLog();
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly TestClient client;

        /// <summary>
        /// Keeps every line written to the serial data log; Sent returns the TX HEX lines with
        /// their prefix cut off, so a test compares frame bytes as dash-separated hex. Lines are
        /// added and read under one lock so writes from other threads do not clash with reads.
        /// </summary>
        class FrameLog : IAnyLogOutput
        {
            readonly List<string> lines = new List<string>();

            public void Write(string text) { }

            public void WriteLine(string line)
            {
                lock (lines)
                {
                    lines.Add(line);
                }
            }

            public void Clear()
            {
                lock (lines)
                {
                    lines.Clear();
                }
            }

            public string[] Sent()
            {
                lock (lines)
                {
                    return lines.Where(l => l.StartsWith("TX HEX:,", StringComparison.Ordinal)).Select(l => l.Substring(8)).ToArray();
                }
            }
        }

        public SerialRulesTests()
        {
            ServiceHost.Prepare();
            SerialComs.Init(false, false, false, false, false, false, false, false, false, false);
            // The SerialPort is never opened; incoming frames come only from the received queue.
            SerialFrame.Init(new SerialPort(), received, new Corruption(), new Corruption(), 0);
            SerialFrame.DataLogOutput = frames;
            BTD200.dataBase = new DataBase();
            BTD200.dataBase.Start_DataBase();

            listener.Start();
            // Port 0 lets the listener take a free port, and the client connects to it before
            // AcceptTcpClient, which would otherwise block.
            client = new TestClient(port: ((IPEndPoint)listener.LocalEndpoint).Port);
            var handleClient = new HandleClient();
            handleClient.StartClient(listener.AcceptTcpClient(), false, "rules");
            BTD200.clients.Add(handleClient);

            Receive(0x2100, 0x00);      // the detector connects its side
            // Clearing the log after the connect leaves each test with only the frames its own
            // steps cause.
            frames.Clear();
        }

        public void Dispose()
        {
            // Shutting the layers down and clearing the static client list keep one test's serial
            // and client state out of the next.
            SerialComs.Shutdown();
            BTD200.StopClientsRunning();
            BTD200.clients.Clear();
            client.Dispose();
            listener.Stop();
        }

        /// <summary>
        /// The tests read the frame log straight after Receive; what is forwarded to the client
        /// goes over TCP and is read with client.Next.
        /// </summary>
        void Receive(int commandId, int control, params byte[] parameters)
        {
            received.Enqueue(FramingTests.Frame(commandId, control, parameters));
            SerialFrame.MessageProcess();
        }

        /// <summary>
        /// Pads text with zero bytes to a fixed field size; text longer than size makes CopyTo
        /// throw.
        /// </summary>
        static byte[] Text(string text, int size)
        {
            byte[] bytes = new byte[size];
            Encoding.ASCII.GetBytes(text).CopyTo(bytes, 0);
            return bytes;
        }

        /// <summary>
        /// Flattens the parts into parameter bytes: arrays as they are, shorts as two bytes in
        /// BitConverter's order, low byte first on little-endian machines, and anything else
        /// through Convert.ToByte, which throws for values outside 0 to 255.
        /// </summary>
        static byte[] Join(params object[] parts) => parts.SelectMany(p => p is byte[] bytes ? bytes : p is short s ? BitConverter.GetBytes(s) : new[] { Convert.ToByte(p) }).ToArray();

        [Fact]
        public void StatusIsAckedForwardedAndStored()
        {
            // The time bytes are second, minute, hour, day, month and year past 2000, then two
            // more bytes: 5,4,3,2,1,26 gives 2026-01-02 03:04:05.
            byte[] time = { 5, 4, 3, 2, 1, 26, 0, 0 };
            Receive(0x200, 0x07, Join((byte)9, time, (byte)2, (byte)3, (byte)4, (short)0x1234, (short)0xAB, (short)0xF00, (short)1, (short)2,
                (short)-1, (short)2, (short)-3, (short)4, (short)-5, (short)6, (short)-7, (short)8, (short)-9, (byte)77));

            // After the time come three bytes and the hex fields; 0xAB shows as 00AB, and the
            // fifth and sixth shorts, 1 then 2, come out as 0002,0001. The signed shorts are
            // decimal and the last byte is 77.
            const string status = "STATUS:,9,2026-01-02,03:04:05,2,3,4,1234,00AB,0F00,0002,0001,-1,2,-3,4,-5,6,-7,8,-9,77";
            Assert.Equal(status, client.Next());
            // The reply has length 0x16, so 12 parameter bytes, command id 0x0001 and the control
            // byte 07 of the frame it answers.
            Assert.StartsWith("FF-FF-16-00-02-01-00-07-00-02-06-01-", frames.Sent().Last());
            // The same STATUS text is stored, followed by the row separator %.
            Assert.Equal(status + "%", BTD200.Read_From_DB(new DateTime(2026, 1, 2), new DateTime(2026, 1, 3)));
        }

        [Fact]
        public void FlashIsForwardedWithItsTimes()
        {
            // Each time is second, minute 20, hour 10, day 4, month 3, year 26, then a short with
            // milliseconds.
            byte[] Time(int second, short milliseconds) => Join((byte)second, (byte)20, (byte)10, (byte)4, (byte)3, (byte)26, milliseconds);
            Receive(0x400, 0x01, Join((byte)1, Time(30, 0), (byte)5, (byte)6, (byte)7, (byte)8, (byte)15, (short)0x102, (short)0x304, (short)0x506,
                (short)0xA0B, (short)0xC0D, Time(31, 123), (short)100, (short)200, Time(32, 456), (short)300, (short)400, Time(33, 789),
                (short)500, (short)600, Time(34, 1), (short)11, (short)22, (byte)1, (byte)2, (byte)3, (short)258));

            // The first time shows no milliseconds; the others show them in three digits, so 1
            // becomes 001. 0xA0B and 0xC0D come out swapped as 0C0D,0A0B, and the last short 258
            // is decimal.
            Assert.Equal("FDATA:,1,2026-03-04,10:20:30,5,6,7,8,15,0102,0304,0506,0C0D,0A0B,2026-03-04,10:20:31,123,100,200,"
                + "2026-03-04,10:20:32,456,300,400,2026-03-04,10:20:33,789,500,600,2026-03-04,10:20:34,001,11,22,1,2,3,258", client.Next());
        }

        [Fact]
        public void ConfigReplyConnectsTheAppAndReachesClients()
        {
            Receive(0x2200, 0x40);      // the detector accepts the server's connect
            TxMessageSend.SendConfig();
            string request = frames.Sent().Last();
            // The configuration request has length 12, so two parameter bytes, command id 0x0004
            // and control 0x40.
            Assert.StartsWith("FF-FF-0C-00-02-04-00-40-", request);

            float siteCorrection = 1.25f;
            Receive(0x600, 0x40, Join((byte)7, (byte)3, (short)1000, (short)2000, (short)4000, (byte)6, (byte)6, (byte)4, (byte)4, (byte)7,
                (byte)2, (byte)3, (short)600, (byte)2, (short)25, (short)15, (short)600, (short)35, (short)25, (short)600, (short)600, (short)600,
                (short)10, (short)1350, (short)375, (short)120, (short)240, BitConverter.GetBytes(siteCorrection)));

            // Fields 1 to 4 are True and the reply's three shorts 1000, 2000 and 4000.
            string[] config = client.WaitFor("BTD-CONFIG").Split(',');
            Assert.Equal(new[] { "True", "1000", "2000", "4000" }, config.Skip(1).Take(4));
            // After 120 and 240, the shorts 1350 and 375 are minutes turned into hhmmss: 1350 is
            // 22:30:00, giving 223000, and 375 is 06:15:00, giving 061500.
            Assert.Equal(new[] { "120", "240", "2", "25", "15", "600", "35", "25", "600", "600", "600", "10", "223000", "061500", "7", "", "3" },
                config.Skip(17).Take(17));
            // The float site correction ends the fields; the frame sent next has control 0x41, one
            // past the configuration request's 0x40.
            Assert.Equal("1.25", config.Last());
            Assert.StartsWith("FF-FF-0C-00-02-03-00-41-", frames.Sent().Last());     // then it asks the status
        }

        [Theory]
        [InlineData(1, new byte[] { 200 }, "200")]
        [InlineData(2, new byte[] { 0xFE, 0xFF }, "65534")]
        [InlineData(3, new byte[] { 0xFE, 0xFF }, "-2")]
        [InlineData(4, new byte[] { 0xFE, 0xFF, 0xFF, 0xFF }, "4294967294")]
        [InlineData(5, new byte[] { 0xFE, 0xFF, 0xFF, 0xFF }, "-2")]
        [InlineData(6, new byte[] { 0x00, 0x00, 0xC0, 0x3F }, "1.5")]
        public void EepromValueIsReadByItsType(byte type, byte[] value, string text)
        {
            // The parameters are 12, the type, the value low byte first and four zero bytes, and
            // 12 comes back as the second field. FE-FF reads as 65534 unsigned and -2 signed, and
            // 00-00-C0-3F is the float 1.5.
            Receive(0xB00, 0x03, Join((byte)12, type, value, new byte[4]));

            Assert.Equal("EEPROM,12," + type + "," + text, client.Next());
        }

        [Fact]
        public void ModuleInfoIsKeptExceptTheServersOwnAndANakGivesNotPresent()
        {
            // Module 1's version is read first to show that the reply for module 1 below leaves it
            // alone.
            string serverVersion = ModuleInfo.ModuleInfos[1].Version;
            byte[] Info(byte module) => Join(module, (byte)1, (byte)2, (byte)3, (byte)4, Text("2026-01-02", 12), Text("03:04:05", 12), Text("SER-" + module, 20), Text("PART", 20));
            Receive(0x1E00, 0x01, Info(3));
            Receive(0x1E00, 0x02, Info(1));
            // The frame with command id 0x700 is the NAK; module 4, named in it, gets N/P in every
            // field.
            Receive(0x700, 0x04, Join((byte)49, (byte)0, (byte)0x15, (byte)4, new byte[8]));

            ModuleInfo three = ModuleInfo.ModuleInfos[3], four = ModuleInfo.ModuleInfos[4];
            Assert.Equal(new[] { "1.2.3.4", "SER-3", "2026-01-02 03:04:05", "PART" }, new[] { three.Version, three.SerialNumber, three.BuildDate, three.PartNumber });
            Assert.Equal(new[] { "N/P", "N/P", "N/P", "N/P" }, new[] { four.Version, four.SerialNumber, four.BuildDate, four.PartNumber });
            Assert.Equal(serverVersion, ModuleInfo.ModuleInfos[1].Version);
            // Both the module that answered and the one that was refused count as collected.
            Assert.True(SerialComs.ModuleCollected(3) && SerialComs.ModuleCollected(4));
        }

        [Fact]
        public void DuplicateCommandGetsTheSameReplyAgain()
        {
            // The same control byte twice makes the second frame a duplicate.
            Receive(0x100, 0x05);
            Receive(0x100, 0x05);

            string[] sent = frames.Sent();
            Assert.Equal(2, sent.Length);
            // The answer has length 0x12, command id 0x0002 and the control 05 of the frame it
            // answers; the duplicate is answered with the very same bytes.
            Assert.StartsWith("FF-FF-12-00-02-02-00-05-", sent[0]);
            Assert.Equal(sent[0], sent[1]);
            Assert.Equal("HEARTBEAT", client.Next());
            // The client sees HEARTBEAT once and the short wait of Next(1) finds nothing more, so
            // the duplicate was not forwarded again.
            Assert.Null(client.Next(1));
        }

        [Fact]
        public void UnansweredCommandIsResentThenTheLinkRestarts()
        {
            // The detector's connect accept puts the link into the connected state that
            // TxCmdIsConnected reports.
            Receive(0x2200, 0x40);
            bool maxRetriesReached = false;
            EventHandler reached = (sender, e) => maxRetriesReached = true;
            SerProtocol.TxCmdMaxRetriesReached += reached;
            // Command 12 goes out as a 10-byte frame with control 0x40, and no answer is ever fed
            // back.
            TxMessageSend.SendCommandFromUICS(12, new byte[0]);

            // TxCmdResendCheck runs every 100 ms, for at most 20 s in all, until the link drops;
            // the test then waits until TxCmdInitCheck reports the link started again.
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            while (SerProtocol.TxCmdIsConnected() && DateTime.UtcNow < end)
            {
                SerProtocol.TxCmdResendCheck();
                System.Threading.Thread.Sleep(100);
            }
            while (!SerProtocol.TxCmdInitCheck() && DateTime.UtcNow < end)
            {
                System.Threading.Thread.Sleep(100);
            }
            SerProtocol.TxCmdMaxRetriesReached -= reached;

            string[] sent = frames.Sent();
            Assert.True(maxRetriesReached);
            // Four equal frames: the first send and three resends before the retries run out.
            Assert.Equal(4, sent.Count(f => f.StartsWith("FF-FF-0A-00-02-0C-00-40-", StringComparison.Ordinal)));
            Assert.Single(sent.Take(4).Distinct());
            Assert.StartsWith("FF-FF-0A-00-02-34-00-40-", sent.Last());     // the protocol connect again
        }

        [Fact]
        public void WithoutTheConnectProtocolACommandPastTheSequenceWrapIsStillResent()
        {
            // The static flag is turned back off in finally so it does not carry into other tests.
            SerProtocol.NoProtocolConnection = true;
            try
            {
                SerProtocol.TxCmdDisconnect();
                // Sequences 0 to 62 are each answered by a reply whose control 0x40 | seq matches,
                // so none of them is left for resending.
                for (int seq = 0; seq < 63; seq++)
                {
                    TxMessageSend.SendCommandFromUICS(12, new byte[0]);
                    Receive(0x900, 0x40 | seq, 0, 0, 12, 1, 1, 26);     // its date-time reply
                }
                TxMessageSend.SendCommandFromUICS(12, new byte[0]);     // sequence 63, the last before 0
                // 3.1 s without an answer lets the resend time of sequence 63 pass, and the log is
                // cleared so only the resend is left in it.
                System.Threading.Thread.Sleep(3100);
                frames.Clear();
                SerProtocol.TxCmdResendCheck();

                // Control 0x7F is 0x40 | 63, so the frame resent is the one at the end of the
                // sequence range.
                Assert.StartsWith("FF-FF-0A-00-02-0C-00-7F-", Assert.Single(frames.Sent()));
            }
            finally
            {
                SerProtocol.NoProtocolConnection = false;
            }
        }
    }
}
