/*
 * Writes raw byte blocks to a log file named from a timestamp. Open creates the file and the
 * writer that Write depends on, and Close or Dispose releases it. Until Open succeeds, and again
 * after Close, Write stores nothing.
 */
using System;
using System.IO;

namespace BRATEVEL.BTD.Common
{
    public class BinaryLogFile : IDisposable
    {
        private BinaryWriter BW;
        private string FPath = "";

        public BinaryLogFile()
        {

        }

        public Boolean Open(string FolderPath, DateTime LogFileTime, out string ErrMessage)
        {
            ErrMessage = "";

            // The "u" format contains colons, which are removed here because Windows file names
            // cannot contain them; ".RAW.log" is then appended and the name is placed in
            // FolderPath.
            FPath = LogFileTime.ToString("u");
            FPath = FPath.Replace(":", "");
            FPath = Path.Combine(FolderPath, FPath + ".RAW.log");
            try
            {
                // FileMode.Create overwrites any existing file of the same name, which happens
                // when two logs are opened within the same second.
                BW = new BinaryWriter(File.Open(FPath, FileMode.Create));
            }
            catch (Exception e)
            {
                ErrMessage = "Unable to open new log file '" + FPath + "':\n\rError " + e.Message;
                return false;
            }

            return true;
        }

        public void Close()
        {
            if (BW != null)
            {
                BW.Close();
                // Nulling the writer makes a later Write report the missing handle rather than
                // write to a closed stream.
                BW = null;
            }
        }

        public void Write(ref byte[] DispBytes)
        {
            if (BW != null)
            {
                BW.Write(DispBytes);
                // Flushing after every block puts the bytes on disk right away, at the cost of a
                // flush per call.
                BW.Flush();
            }
            else
            {
                // With no open writer the bytes are dropped, and the message only appears when
                // running interactively.
                if (Environment.UserInteractive)
                {
                    Console.WriteLine("Logfile handle null!");
                }
            }
        }

        public String GetPathName()
        {
            return FPath;
        }


        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                BW?.Close();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
