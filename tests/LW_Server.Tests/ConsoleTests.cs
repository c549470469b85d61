/*
 * Runs the service's console loop on its own thread with Console.In and Console.Out swapped for an
 * in-memory reader and writer, types commands into it one line at a time and checks the printed
 * text, the corruption counters and the stop. Console streams are process-wide, so the finally
 * block puts them back whatever happens.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace LW_Server.Tests
{
    // Console mode: StartWaitConsoleStop reading typed commands as examples/ConsoleHost runs it
    public class ConsoleTests
    {
        /// <summary>
        /// ReadLine blocks on Take until a line is typed, so the console loop waits as it would at
        /// a keyboard instead of meeting end of input.
        /// </summary>
        sealed class TypedLines : TextReader
        {
            readonly BlockingCollection<string> lines = new BlockingCollection<string>();

            public void Type(string line) => lines.Add(line);

            public override string ReadLine() => lines.Take();
        }

        [Fact]
        public void TypedCommandsAreAnswered()
        {
            ServiceHost.Prepare();
            var input = new TypedLines();
            var output = new StringWriter();
            TextReader consoleIn = Console.In;
            TextWriter consoleOut = Console.Out;
            Console.SetIn(input);
            Console.SetOut(output);
            string Shown() => output.ToString();
            // Counts how often the instruction list has been printed, by its S line.
            int Instructions() => Regex.Matches(Shown(), "S = Stop Service").Count;
            try
            {
                var service = new BTD200(new string[0]);
                var console = new Thread(() => service.StartWaitConsoleStop(new string[0]));
                console.Start();

                input.Type("N");
                ServiceHost.WaitFor(Shown, "Subnet: 127.0.0.1, Broadcast Port 25267, Connection Port 25267");
                using (TestClient client = TestClient.Connected())
                {
                    input.Type("L");
                    ServiceHost.WaitFor(Shown, "127.0.0.1:25267" + Environment.NewLine);
                    input.Type("C");
                    ServiceHost.WaitFor(Shown, "Local: 127.0.0.1:25267, Remote: 127.0.0.1:");
                    Assert.Matches(@"Remote: 127\.0\.0\.1:\d+, Client", Shown());
                }

                // The counters are static on BTD200, so the test records them first and expects
                // each to go up by exactly one, not to hold a set value.
                int lose = BTD200.RxCorruption.CorruptLose, modify = BTD200.TxCorruption.CorruptModify;
                int insert = BTD200.TxCorruption.CorruptInsert, delete = BTD200.TxCorruption.CorruptDelete;
                Assert.Equal(1, Instructions());
                foreach (string command in new[] { "X", "F", "A", "R", "what" })
                {
                    input.Type(command);
                }
                // The count is turned into text so the same WaitFor can wait for a second printing
                // of the instructions after the five lines are typed.
                ServiceHost.WaitFor(() => Instructions().ToString(), "2");
                Assert.Equal(new[] { lose + 1, modify + 1, insert + 1, delete + 1 }, new[] { BTD200.RxCorruption.CorruptLose,
                    BTD200.TxCorruption.CorruptModify, BTD200.TxCorruption.CorruptInsert, BTD200.TxCorruption.CorruptDelete });

                input.Type("S");
                // S ends StartWaitConsoleStop, so the thread has to finish within 15 seconds.
                Assert.True(console.Join(15000));
                Assert.Contains("Service Stopped", ServiceHost.ServiceLog);
            }
            finally
            {
                Console.SetIn(consoleIn);
                Console.SetOut(consoleOut);
            }
        }
    }
}
