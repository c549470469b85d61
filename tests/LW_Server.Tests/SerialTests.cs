/*
 * Starts the server as a service with an INI naming the serial port, connects a loopback client,
 * and only then brings up the detector on its pseudo-terminal. WithLink fixes that order, and the
 * usings dispose in reverse: detector, then client, then the service, which is stopped by SIGTERM.
 * Each test drives the detector by typing commands into it and reads the results on both sides:
 * lines the client receives, frames in the detector's log, rows read back from the store, and the
 * INI left behind after the service stops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Xunit;

namespace LW_Server.Tests
{
    // The BTD-200 serial link and the store of its data, through the service under mono-service, the detector
    // stand-in on a pseudo-terminal and a client over loopback
    public class SerialTests
    {
        // The port is named in another case: the server finds it and keeps the name it has in the INI
        const string Ini = "[BTDComPort]\nSpecifyComPort=True\nComPortName=/DEV/TTYUSB9\n";

        // The service starts first and a client connects, then the detector appears
        static void WithLink(Action<TestClient, Detector> test, string ini = Ini)
        {
            // Prepare wipes the server folder and writes this INI, so nothing from an earlier test
            // is left for the waits below to match.
            ServiceHost.Prepare(ini);
            using (new ServiceHost(modemLines: true))
            using (TestClient client = TestClient.Connected())
            using (var detector = new Detector())
            {
                test(client, detector);
            }
        }

        /// <summary>
        /// Midnight of today plus the given days, in invariant culture; Today(0) to Today(1) spans
        /// every row stored since midnight, which is all this test writes.
        /// </summary>
        static string Today(int days) => DateTime.Now.Date.AddDays(days).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        [Fact]
        public void DetectorConnectsAndItsMessagesReachTheClientAndTheStore()
        {
            WithLink((client, detector) =>
            {
                string config = client.WaitFor("BTD-CONFIG,True");
                Assert.StartsWith("BTD-CONFIG,True,1000,2000,4000,,50.5,-1.25,6,6,", config);
                Assert.Contains(",223000,061500,7,,3,", config);
                // The first STATUS line arrives without any typing, so it is kept for comparison
                // with the typed one and for the store check.
                string requested = client.WaitFor("STATUS:,");

                detector.Type("status");
                string status = client.WaitFor("STATUS:,");
                // Inequality shows that the second wait returned a newly sent line, not the first
                // STATUS line again.
                Assert.NotEqual(requested, status);
                Assert.StartsWith("STATUS:,", status);
                detector.Type("flash");
                Assert.Contains("," + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ",", client.WaitFor("FDATA:,"));
                detector.Type("warning");
                Assert.StartsWith("WARNING:,", client.WaitFor("WARNING:,"));
                detector.Type("df");
                Assert.StartsWith("DF OFFSET,1,", client.WaitFor("DF OFFSET"));
                client.WaitFor("HEARTBEAT", 10);

                client.Send("READ," + Today(0) + "," + Today(1));
                var rows = new List<string>();
                // Every stored row comes back prefixed "READ,", and the terminator "READ-END" also
                // starts with "READ", so the one wait serves both and ends the loop.
                for (string row = client.WaitFor("READ"); row != "READ-END"; row = client.WaitFor("READ"))
                {
                    rows.Add(row);
                }
                Assert.Contains("READ," + requested, rows);
                Assert.Contains("READ," + status, rows);
                Assert.Contains(rows, row => row.StartsWith("READ,FDATA:,", StringComparison.Ordinal));
                Assert.DoesNotContain(rows, row => row.StartsWith("READ,WARNING:,", StringComparison.Ordinal));
            });

            // Read after WithLink returns, when the service has been stopped, so the INI shows the
            // port name the server found.
            Assert.Contains("ComPortName=" + Detector.Port, File.ReadAllText(ServiceHost.IniPath));
        }

        /// <summary>
        /// Polls up to 50 times, 200 ms apart (about 10 seconds), while the reply still holds
        /// "SN/C". After the last try it returns that reply anyway, so the caller's assertion shows
        /// what was last seen.
        /// </summary>
        static string Collected(TestClient client, int module)
        {
            string moduleInfo;
            int tries = 0;
            do
            {
                System.Threading.Thread.Sleep(200);
                client.Send("MODULE-INFO," + module);
                moduleInfo = client.WaitFor("MODULE-INFO," + module);
            }
            while (moduleInfo.Contains("SN/C") && ++tries < 50);
            return moduleInfo;
        }

        [Fact]
        public void ClientCommandsAndModuleInfoCrossTheLink()
        {
            WithLink((client, detector) =>
            {
                client.WaitFor("BTD-CONFIG,True");
                // The two payload bytes travel Base64-encoded and must reappear as "11-22-" at the
                // end of the frame the detector logs.
                client.Send("CMD-ASCII,0,24,2," + Convert.ToBase64String(new byte[] { 0x11, 0x22 }));
                Assert.Equal("ACK,24,6,1,0,0,0", client.WaitFor("ACK,"));
                // One byte of the frame is matched by a range rather than a fixed value, so only
                // the rest of the bytes are pinned.
                Assert.Matches("RX 0018 ctl [4-7][0-9A-F] len 12: FF-FF-0C-00-02-18-00-[4-7][0-9A-F]-11-22-", detector.Log);

                // The server collects the detector's module info: modules it has, and N/P for the others
                Assert.Matches(@"^MODULE-INFO,0,2\.1\.0\.5,BTD200-00042-0,\d{4}-\d\d-\d\d \d\d:\d\d:\d\d,BTD-200-STANDIN$", Collected(client, 0));
                Assert.Equal("MODULE-INFO,2,N/P,N/P,N/P,N/P", Collected(client, 2));

                // The detector asks for module info: the server's own (module 1) or a NAK
                detector.Type("modinfo 1");
                detector.Type("modinfo 3");
                // Waits on the detector's log rather than the client, because this reply goes only
                // to the detector.
                ServiceHost.WaitFor(() => detector.Log, "RX 0032");
                byte[] version = BTD200.GetServerVersionBytes();
                byte[] built = Encoding.ASCII.GetBytes(BTD200.GetServerBuildDate());
                // The expected frame holds the first ten characters of the build date, two zero
                // bytes in place of character 10, and then nine characters from index 11. The
                // build date must therefore be at least 20 ASCII bytes, or BitConverter.ToString
                // throws.
                Assert.Matches("RX 0032 ctl [0-3][0-9A-F] len 81: FF-FF-51-00-02-32-00-[0-3][0-9A-F]-01-" + BitConverter.ToString(version) + "-"
                    + BitConverter.ToString(built, 0, 10) + "-00-00-" + BitConverter.ToString(built, 11, 9) + "-", detector.Log);
                ServiceHost.WaitFor(() => detector.Log, "-00-1D-15-04-");
            });
        }
    }
}
