/*
 * Starts the btd200-detector program from ServiceHost.Bin with the port path as its argument,
 * gathers its standard output as a log, lets a test type lines into its standard input and ends it
 * with SIGTERM.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace LW_Server.Tests
{
    // The BTD-200 stand-in (stubs/btd200_detector.c) on a pseudo-terminal linked as /dev/ttyUSB9
    sealed class Detector : IDisposable
    {
        public const string Port = "/dev/ttyUSB9";
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public Detector()
        {
            process = Process.Start(new ProcessStartInfo(Path.Combine(ServiceHost.Bin, "btd200-detector"), Port)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            // Output lines arrive on other threads, so every append to the builder and every read
            // of it goes through the same lock.
            process.OutputDataReceived += (sender, line) =>
            {
                lock (output)
                {
                    output.AppendLine(line.Data);
                }
            };
            process.BeginOutputReadLine();
            // The constructor returns only once the program has printed its start line, so the
            // port exists before the service opens it.
            ServiceHost.WaitFor(() => Log, "BTD-200 stand-in on");
        }

        // Every frame the detector sent and received
        public string Log
        {
            get
            {
                lock (output)
                {
                    return output.ToString();
                }
            }
        }

        public void Type(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        public void Dispose()
        {
            // kill -TERM asks the program to end; it is then given up to five seconds to exit.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit(5000);
        }
    }
}
