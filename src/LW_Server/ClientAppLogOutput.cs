/*
 * Sends each log message to a debug log file, to the console, to both or to neither. Two flags
 * fixed at construction choose the outputs, and console output also requires an interactive
 * session. Write and WriteLine apply the same rules and differ only in the line ending.
 */
using System;
using BRATEVEL.BTD.Common;

namespace LW_Server
{
    public class ClientAppLogOutput : IAnyLogOutput
    {
        private readonly DebugLogFile curLogFile;
        private readonly bool _consoleOutput;
        private readonly bool _logOutput;

        public ClientAppLogOutput(DebugLogFile CurLogFile, bool logOutput, bool consoleOutput)
        {
            curLogFile = CurLogFile;
            _consoleOutput = consoleOutput;
            _logOutput = logOutput;
        }

        public void Write(string Message)
        {
            if (_logOutput)
            {
                // A null log file is accepted, so the message is quietly dropped even when file
                // logging is enabled.
                curLogFile?.Write(Message);
            }

            if (_consoleOutput && Environment.UserInteractive) //Write to console if not running from Service.
            {
                Console.Write(Message);
            }
        }

        public void WriteLine(string Message)
        {
            if (_logOutput)
            {
                curLogFile?.WriteLine(Message);
            }

            if (_consoleOutput && Environment.UserInteractive) //Write to console if not running from Service.
            {
                Console.WriteLine(Message);
            }
        }
    }
}
