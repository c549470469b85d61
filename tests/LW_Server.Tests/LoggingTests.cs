/*
 * Each test writes an INI through ServiceHost.Prepare, runs the service and then looks at the log
 * folders under ServiceHost.Folder once it has stopped. The first joins the detector program on
 * its port so the serial log has frames to show; the second switches the service log off and
 * deletes the settings file first.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace LW_Server.Tests
{
    // The service, client app and serial logs as the INI's [Logging] switches set them
    public class LoggingTests
    {
        [Fact]
        public void LogsFollowTheirSwitches()
        {
            ServiceHost.Prepare("[BTDComPort]\nSpecifyComPort=True\nComPortName=" + Detector.Port + "\n[Logging]\nServiceDebugLogFileMonthly=False\n"
                + "WriteAppDebugLogFile=True\nWriteSerialDebugLogFile=True\nSerialLogFrameData=True\n");
            using (new Detector())
            using (new ServiceHost(modemLines: true))
            using (TestClient.Connected())
            {
                ServiceHost.WaitFor(() => ServiceHost.Logs("Serial Logs"), "App Connected");
            }

            // The monthly name would use the first of the month at 00:00:00, written with format u
            // and its colons taken out; with monthly files off the log's name must differ from it.
            string monthly = "Service." + new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1).ToString("u", CultureInfo.InvariantCulture).Replace(":", "") + ".log";
            string serviceLog = Assert.Single(Directory.GetFiles(Path.Combine(ServiceHost.Folder, "Service Logs")));
            Assert.Matches(@"Service\.\d{4}-\d\d-\d\d \d{6}Z\.log$", serviceLog);
            Assert.NotEqual(monthly, Path.GetFileName(serviceLog));
            Assert.Contains("Client connected on 127.0.0.1 port 25267", ServiceHost.Logs("Client App Logs"));
            string serialLog = ServiceHost.Logs("Serial Logs");
            Assert.Contains("Opened port " + Detector.Port, serialLog);
            // The TX frame is the server's 10-byte frame with command id 0x34, the same one
            // SerialRulesTests sees when the link restarts; the RX frame has command id 0x2200 and
            // control 0x40, which SerialRulesTests feeds as the detector accepting the server's
            // connect.
            Assert.Contains("TX HEX:,FF-FF-0A-00-02-34-00-40-", serialLog);
            Assert.Contains("RX HEX:,FF-FF-0A-00-20-00-22-40-", serialLog);
        }

        [Fact]
        public void ServiceRunsWithItsOwnLogSwitchedOff()
        {
            ServiceHost.Prepare(ServiceHost.NoPortIni + "[Logging]\nWriteServiceDebugLogFile=False\nWriteAppDebugLogFile=True\n");
            File.Delete(ServiceHost.SettingsPath);

            using (new ServiceHost())
            {
                ServiceHost.WaitFor(() => ServiceHost.Logs("Client App Logs"), "Server Started");
            }

            Assert.False(Directory.Exists(Path.Combine(ServiceHost.Folder, "Service Logs")));
            // The settings file deleted before the start is written again by the service.
            Assert.True(File.Exists(ServiceHost.SettingsPath));
        }
    }
}
