/*
 * Writes timestamped text lines to a log file opened in append mode, flushing each line as it is
 * written. Open must succeed before writes reach the file; until then, and after Close, messages
 * are dropped, with a console notice in interactive sessions. Write, WriteLine and Close lock on
 * the instance so that lines from different threads don't interleave.
 */
using System;
using System.IO;
using System.Globalization;

namespace BRATEVEL.BTD.Common
{
    public class DebugLogFile : IDisposable, IAnyLogOutput
    {
        private StreamWriter TW;

        public Boolean Open(string FolderPath, string prefix, DateTime LogFileTime, out string ErrMessage)
        {
            ErrMessage = "";

            if (prefix != "")
            {
                prefix += ".";
            }

            // The name is the prefix, a dot and LogFileTime in the "u" pattern yyyy-MM-dd
            // HH:mm:ssZ. Colons are removed because Windows file names can't contain them, then
            // .log is added and the result is placed under FolderPath.
            String FPath = prefix + LogFileTime.ToString("u", CultureInfo.InvariantCulture);
            FPath = FPath.Replace(":", "");
            FPath = Path.Combine(FolderPath, FPath + ".log");

            try
            {
                // true means append, so opening again with the same time continues the existing
                // file.
                TW = new StreamWriter(FPath, true);
            }
            catch (Exception e)
            {
                ErrMessage = "Unable to open new log file '" + FPath + "':\n\rError " + e.Message;
                return false;
            }

            WriteLine("Logging Started");

            return true;
        }

        public void Close()
        {
            // Written before the writer is closed, so this line still reaches the file.
            WriteLine("Logging Stopped");
            lock (this)
            {
                if (TW != null)
                {
                    TW.Close();
                    TW = null;
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                TW?.Close();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Write(string Message)
        {
            lock (this)
            {
                if (TW != null)
                {
                    // Each entry starts with the current UTC time in the same "u" pattern,
                    // followed by a comma and a space.
                    TW.Write(System.DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) + ", " + Message);
                    TW.Flush();
                }
                else
                {
                    if (Environment.UserInteractive)
                    {
                        Console.WriteLine("Logfile handle null!");
                    }
                }
            }
        }

        public void WriteLine(string Message)
        {
            lock (this)
            {
                if (TW != null)
                {
                    TW.WriteLine(System.DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) + ", " + Message);
                    TW.Flush();
                }
                else
                {
                    if (Environment.UserInteractive)
                    {
                        Console.WriteLine("Logfile handle null!");
                    }
                }
            }
        }
    }
}
