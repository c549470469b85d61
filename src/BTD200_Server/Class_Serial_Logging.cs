/*
 * Four log sinks implement IAnyLogOutput, each sending text to the DebugLogFile given at
 * construction and echoing it to the console when the process runs interactively. The four classes
 * have identical code and differ only in type name.
 */
using System;
using BRATEVEL.BTD200_Common;

namespace UICS_Server_Service
{
    internal class RxMessageProcessLogOutput : IAnyLogOutput
    {
        /// <summary>
        /// Set once in the constructor and may be null; with a null file, only the console echo
        /// remains.
        /// </summary>
        private readonly DebugLogFile curLogFile;

        public RxMessageProcessLogOutput(DebugLogFile CurLogFile)
        {
            curLogFile = CurLogFile;
        }

        public void Write(string Message)
        {
            // The null-conditional call skips the file when none was given, so with no file and no
            // interactive session the message goes nowhere.
            curLogFile?.Write(Message);
            // This is the same UserInteractive test Main uses to pick console mode, so the echo
            // happens only in that mode and not under the service control manager.
            if (Environment.UserInteractive) Console.Write(Message);
        }

        public void WriteLine(string Message)
        {
            curLogFile?.WriteLine(Message);
            if (Environment.UserInteractive) Console.WriteLine(Message);
        }
    }

    internal class SerialComsLogOutput : IAnyLogOutput
    {
        private readonly DebugLogFile curLogFile;

        public SerialComsLogOutput(DebugLogFile CurLogFile)
        {
            curLogFile = CurLogFile;
        }

        public void Write(string Message)
        {
            curLogFile?.Write(Message);
            if (Environment.UserInteractive) Console.Write(Message);
        }

        public void WriteLine(string Message)
        {
            curLogFile?.WriteLine(Message);
            if (Environment.UserInteractive) Console.WriteLine(Message);
        }
    }

    internal class SerProtocolLogOutput : IAnyLogOutput
    {
        private readonly DebugLogFile curLogFile;

        public SerProtocolLogOutput(DebugLogFile CurLogFile)
        {
            curLogFile = CurLogFile;
        }

        public void Write(string Message)
        {
            curLogFile?.Write(Message);
            if (Environment.UserInteractive) Console.Write(Message);
        }

        public void WriteLine(string Message)
        {
            curLogFile?.WriteLine(Message);
            if (Environment.UserInteractive) Console.WriteLine(Message);
        }
    }


    internal class SerialFrameLogOutput : IAnyLogOutput
    {
        private readonly DebugLogFile curLogFile;

        public SerialFrameLogOutput(DebugLogFile CurLogFile)
        {
            curLogFile = CurLogFile;
        }

        public void Write(string Message)
        {
            curLogFile?.Write(Message);
            if (Environment.UserInteractive) Console.Write(Message);
        }

        public void WriteLine(string Message)
        {
            curLogFile?.WriteLine(Message);
            if (Environment.UserInteractive) Console.WriteLine(Message);
        }
    }
}
