/*
 * Writes a timestamped text log to the file chosen by Open. Every write locks the object, prefixes
 * the UTC time in "u" format and flushes at once, so writes from several threads do not interleave
 * and each line reaches the file as it is written. While no file is open, writes only print a
 * notice to the console in interactive sessions.
 */
using System;
using System.Globalization;
using System.IO;

namespace BRATEVEL.BTD200_Common
{
    public class DebugLogFile : IDisposable, IAnyLogOutput
    {
        private StreamWriter TW;

        public bool Open(string FolderPath, string prefix, DateTime LogFileTime, out string ErrMessage)
        {
            ErrMessage = "";
            if (prefix != "")
                prefix += ".";
            // The name is the prefix, a dot only when the prefix is non-empty, then the "u" time
            // with its colons removed, since colons are not allowed in Windows file names, then
            // ".log".
            string filename = prefix +
                              LogFileTime.ToString("u", CultureInfo.InvariantCulture);
            filename = filename.Replace(":", "");
            filename = Path.Combine(FolderPath, filename + ".log");
            try
            {
                // With append set to false, an existing file of the same name is overwritten.
                TW = new StreamWriter(filename,false);
            }
            catch (Exception e)
            {
                // On failure the caller gets the path and the reason in ErrMessage.
                ErrMessage = "Unable to open new log file '" + filename + "':\n\rError " + e.Message;
                return false;
            }

            WriteMessage("Starting Capture");
            return true;
        }

        public void Close()
        {
            // Written before the writer is closed, so the stop marker is the last line in the
            // file.
            WriteMessage("Stopping Capture");
            lock (this)
            {
                if (TW != null)
                {
                    TW.Close();
                    TW = null;
                }
            }
        }

        /// <summary>
        /// PacketStart is written in lowercase hex, so 255 becomes ff.
        /// </summary>
        public void Write(long PacketStart, string Message)
        {
            lock (this)
            {
                if (TW != null)
                {
                    TW.WriteLine(DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) +
                                 ", Packet Start hex, " + PacketStart.ToString("x", CultureInfo.InvariantCulture) + ", " +
                                 Message);

                    TW.Flush();
                }
                else
                {
                    if (Environment.UserInteractive) Console.WriteLine("Logfile handle null!");
                }
            }
        }

        public void WriteMessage(string Message)
        {
            lock (this)
            {
                if (TW != null)
                {
                    TW.WriteLine(DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) + ", " + Message);
                    TW.Flush();
                }
                else
                {
                    if (Environment.UserInteractive) Console.WriteLine("Logfile handle null!");
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The writer is closed only when disposing is true.
            if (disposing) TW?.Close();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        //write without newline
        public void Write(string Message)
        {
            // The text is not ended with a newline, so the next write continues on the same line.
            lock (this)
            {
                if (TW != null)
                {
                    TW.Write(DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) + ", " + Message);
                    TW.Flush();
                }
                else
                {
                    if (Environment.UserInteractive) Console.WriteLine("Logfile handle null!");
                }
            }
        }

        public void WriteLine(string Message)
        {
            lock (this)
            {
                if (TW != null)
                {
                    TW.WriteLine(DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) + ", " + Message);
                    TW.Flush();
                }
                else
                {
                    if (Environment.UserInteractive) Console.WriteLine("Logfile handle null!");
                }
            }
        }
    }
}
