/*
 * Tests the server's startup, shutdown and settings handling through ServiceHost, plus the INI
 * reader on its own. The first test lets the service create Settings.xml and complete the INI,
 * then reads both back after SIGTERM. The last shows that a schema-failing Settings.xml makes the
 * service terminate instead of running.
 */
using System.IO;
using BRATEVEL.Common;
using BRATEVEL.XMLServerSettings;
using Xunit;

namespace LW_Server.Tests
{
    // Run as a service under mono-service, stopped by SIGTERM
    public class ServiceTests
    {
        [Fact]
        public void ServiceStartsWritesItsFilesAndStops()
        {
            ServiceHost.Prepare(ServiceHost.NoPortIni + "[Logging]\nWriteAppDebugLogFile=True\n");
            // With Settings.xml deleted, the service must write its own defaults, which are
            // checked below.
            File.Delete(ServiceHost.SettingsPath);

            using (new ServiceHost())
            {
                // Waiting for "Server Started" makes the stop happen only after a full start.
                ServiceHost.WaitFor(() => ServiceHost.Logs("Client App Logs"), "Server Started");
            }

            string ini = File.ReadAllText(ServiceHost.IniPath);
            Assert.Contains("BroadcastPeriodSecs=10", ini);
            Assert.Contains("WriteServiceDebugLogFile=True", ini);
            Assert.Contains("ServiceDebugLogFileMonthly=True", ini);
            Assert.Contains("WriteAppDebugLogFile=True", ini);
            // The test's own True must survive alongside the keys the server adds.
            Assert.DoesNotContain("WriteAppDebugLogFile=False", ini);

            ClientSetParams settings = ServiceHost.ReadSettings(out NetworkSettings network, out _);
            // These coordinates differ from the 50.5 and -1.25 that Prepare writes, so they can
            // only come from the server's own defaults.
            Assert.Equal(new object[] { 51.485836, -2.756419, ServiceHost.AdminHash, true, 25267 },
                new object[] { settings.latitude, settings.longitude, settings.AdminPasswordHash, network.AutoChooseSubnet, network.ConnectionPort });

            string log = ServiceHost.ServiceLog;
            Assert.Contains("Lightning Works Server Settings.XML missing", log);
            Assert.True(log.IndexOf("Service Running") < log.IndexOf("Service Stopped"), log);
        }

        [Fact]
        public void IniReadsBackNegativeNumbers()
        {
            ServiceHost.Prepare();
            var ini = new IniFile(ServiceHost.IniPath);
            ini.WriteInt("Test", "Int", -5);
            ini.WriteLong("Test", "Long", -6000000000);

            // Each default is 1, so a value that fails to parse shows as 1 instead of the negative
            // number; -6000000000 lies outside int range.
            Assert.Equal(new long[] { -5, -5, -6000000000 },
                new long[] { ini.ReadInt("Test", "Int", 1, false), ini.ReadIntHex("Test", "Int", 1, false), ini.ReadLong("Test", "Long", 1, false) });
        }

        [Fact]
        public void SettingsFailingTheSchemaStopTheService()
        {
            ServiceHost.Prepare();
            // The replacement relies on Prepare having written exactly "<Latitude>50.5<".
            File.WriteAllText(ServiceHost.SettingsPath, File.ReadAllText(ServiceHost.SettingsPath).Replace("<Latitude>50.5<", "<Latitude>north<"));

            using (new ServiceHost())
            {
                // OnStop runs; the host, mono-service, stays until it is ended
                string log = ServiceHost.WaitFor(() => ServiceHost.ServiceLog, "Service Stopped");
                Assert.Contains("Terminating Service. Bad Xml file.", log);
                // "Service Running" must never appear, because the service stops before reaching
                // it.
                Assert.DoesNotContain("Service Running", log);
            }
        }
    }
}
