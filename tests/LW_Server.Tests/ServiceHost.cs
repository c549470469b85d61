/*
 * Runs LW_Server.exe under mono-service as a child process and controls it from outside: its
 * folder, INI and Settings.xml are prepared beforehand, and readiness is judged by polling its log
 * files. Prepare must run before a host is constructed, because it deletes the whole folder. The
 * constructor blocks until a start or terminate marker appears, and Dispose sends SIGTERM and
 * waits for the exit. The static helpers (WaitFor, Logs, ReadShared, ReadSettings) are shared by
 * all the tests for polling logs and reading back what the service wrote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using BRATEVEL.BTD.Common;
using BRATEVEL.BTD200.Common;
using BRATEVEL.XMLServerSettings;
using Xunit;

namespace LW_Server.Tests
{
    // Runs the real server as its users do here: LW_Server.exe under mono-service, stopped by SIGTERM.
    // Its files live in BTD200.ServerExtraFilesFolderPath(), a tmpfs of the test run's own (tests/run).
    sealed class ServiceHost : IDisposable
    {
        public static readonly string Folder = BTD200.ServerExtraFilesFolderPath();
        public static readonly string IniPath = Path.Combine(Folder, "Lightning Works Server.ini");
        public static readonly string SettingsPath = XMLServerSettings.XMLFilePath(Folder);
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The hash of "admin" is computed once, so Prepare's default and the tests' comparisons
        /// use the same value.
        /// </summary>
        public static readonly string AdminHash = PasswordHash.GenerateHash("admin");

        // The serial port is always named: /dev/ttyS0 of these machines is never tried
        public const string NoPortIni = "[BTDComPort]\nSpecifyComPort=True\nComPortName=/dev/ttyUSB-none\n";

        readonly Process host;
        /// <summary>
        /// A fresh lock file per host, passed to mono-service with -l:, keeps each host's lock
        /// apart; Dispose deletes it.
        /// </summary>
        readonly string lockPath = Path.Combine(Path.GetTempPath(), "LW_Server.test." + Guid.NewGuid() + ".lock");

        // Empties the server's folder, then writes the INI text and Settings.xml (through the server's own writer)
        public static void Prepare(string ini = NoPortIni, List<Subnet> subnets = null, List<User> users = null, string adminHash = null)
        {
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
            Directory.CreateDirectory(Folder);
            File.WriteAllText(IniPath, ini);
            WriteSettings(subnets ?? new List<Subnet> { Net("127.0.0.1") }, users ?? new List<User>(), adminHash ?? AdminHash);
        }

        public static void WriteSettings(List<Subnet> subnets, List<User> users, string adminHash)
        {
            // Latitude 50.5 and longitude -1.25 are what SerialTests expects in BTD-CONFIG and
            // what ServiceTests edits to break the schema.
            new XMLServerSettings(Folder).Write(new ClientSetParams(50.5, -1.25, adminHash),
                new NetworkSettings(false, false, false, 25267, 25267, subnets), users);
        }

        public static Subnet Net(string address) => new Subnet { IPAddress = IPAddress.Parse(address) };

        public static ClientSetParams ReadSettings(out NetworkSettings network, out List<User> users)
        {
            var settings = new ClientSetParams(0, 0, "");
            network = new NetworkSettings { UserSelectedSubnets = new List<Subnet>() };
            users = new List<User>();
            // Read fills the objects passed by ref, so they are created first; missing must be
            // false, meaning the file was there.
            new XMLServerSettings(Folder).Read(ref settings, ref network, ref users, out bool missing);
            Assert.False(missing);
            return settings;
        }

        public ServiceHost(bool modemLines = false)
        {
            var start = new ProcessStartInfo("mono-service", "--debug -l:" + lockPath + " LW_Server.exe")
            {
                UseShellExecute = false,
                WorkingDirectory = Bin,
            };
            if (modemLines)
            {
                // The preloaded library is loaded into mono-service and the server it runs, and
                // only when modemLines is set.
                start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Bin, "libmodemlines.so");
            }
            host = Process.Start(start);
            // "Terminating Service" is also accepted, so a service that refuses to start still
            // ends the wait instead of timing out.
            WaitFor(() => ServiceLog + Logs("Client App Logs"), "Service Running|Terminating Service|Server Started");
        }

        public static string Logs(string folder)
        {
            string path = Path.Combine(Folder, folder);
            // Files are joined in name order; a missing folder yields "", so WaitFor keeps polling
            // until the service creates it.
            return Directory.Exists(path) ? string.Concat(Directory.GetFiles(path).OrderBy(f => f).Select(ReadShared)) : "";
        }

        public static string ServiceLog => Logs("Service Logs");

        public static string ReadShared(string path)
        {
            // FileShare.ReadWrite allows opening logs that the running service still holds open
            // for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        // Waits until read() holds one of the |-separated texts
        public static string WaitFor(Func<string> read, string texts, int seconds = 15)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            string now = read();
            // Each '|'-separated text is tried as a substring. The check runs before any sleep, so
            // text already present returns at once, and the whole read text is returned.
            while (!texts.Split('|').Any(now.Contains))
            {
                // On timeout the message carries the last text read, which shows what the service
                // did log.
                Assert.True(DateTime.UtcNow < end, "Timed out waiting for \"" + texts + "\" in:\n" + now);
                Thread.Sleep(100);
                now = read();
            }
            return now;
        }

        public void Dispose()
        {
            if (!host.HasExited)
            {
                // SIGTERM is sent by the kill command, and the service has up to 30 seconds to
                // exit; an already exited process is skipped.
                Process.Start("kill", "-TERM " + host.Id).WaitForExit();
                Assert.True(host.WaitForExit(30000), "the service did not stop on SIGTERM");
            }
            // Runs whether or not the process was still running, since File.Delete does not fail
            // on an absent file.
            File.Delete(lockPath);
        }
    }
}
