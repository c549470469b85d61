/*
 * Stores and retrieves timestamped text messages in a SQLite file named btd200.sqlite inside the
 * server's extra-files folder. Start_DataBase must run first: it creates the file and the btdData
 * table when they are missing, and in either case it builds the connection that later calls reuse.
 * Each insert or read opens that single connection, runs one parameterised command and closes it
 * again, so nothing stays open between calls. Timestamps are written and queried as invariant
 * yyyy-MM-dd HH:mm:ss text, and exceptions are caught and passed to a rate-limited error logger.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace LW_Server
{
    public class DataBase
    {
        /// <summary>
        /// Full path of the database file, set by Check_DB.
        /// </summary>
        string dataBasePath;

        /// <summary>
        /// Created by Check_DB and null until Start_DataBase has run, so Insert_Command and Read_DB
        /// depend on that call coming first; otherwise Open_DB fails and logs.
        /// </summary>
        SQLiteConnection dbConnection;

        public void Start_DataBase()
        {                              
            Check_DB(); //Checks if dataBase exists, if not creates one
        }

        private void Check_DB()
        {
            string serverFolderPath = BTD200.ServerExtraFilesFolderPath();
            dataBasePath = Path.Combine(serverFolderPath, "btd200.sqlite");          

            // A new file gets its table created right away, while an existing file is assumed to
            // hold the table already and only gets a connection object, which is not opened here.
            if (!File.Exists(dataBasePath))
            {
                try
                {
                    SQLiteConnection.CreateFile(dataBasePath);
                    dbConnection = new SQLiteConnection("Data Source=" + dataBasePath + ";Version=3;");
                    if (Open_DB())
                    {
                        // msgNum autoincrements, so rows keep their insertion order.
                        SQLiteCommand command = new SQLiteCommand("CREATE TABLE btdData (msgNum INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, timeStamp DATETIME NOT NULL, message CHAR(200))", dbConnection);
                        command.ExecuteNonQuery();
                    }
                    Close_DB();
                }
                catch (Exception ex)
                {
                    LogError(ex, "DBCheck");
                }
            }
            else
            {
                dbConnection = new SQLiteConnection("Data Source=" + dataBasePath + ";Version=3;");
            }
        }

        /// <summary>
        /// Returns false instead of throwing, so callers skip their command when the open fails.
        /// </summary>
        private bool Open_DB()
        {
            try
            {
                dbConnection.Open();
                return true;
            }
            catch (Exception ex)
            {
                LogError(ex, "DBOpen");
                return false;
            }
        }

        private bool Close_DB()
        {
            try
            {
                dbConnection.Close();
                // Forcing a collection and waiting for finalizers means undisposed objects tied to
                // the connection, such as the insert command, are finalized before this returns.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                return true;
            }
            catch (Exception ex)
            {
                LogError(ex, "DBClose");
                return false;
            }
        }

        /// <summary>
        /// Stores one row, with a null message stored as an empty string. The timestamp uses the
        /// same text format as Read_DB's bounds, so the text comparison there lines up. If the open
        /// fails, the message is dropped and no exception reaches the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]   // one connection for the serial and the client threads
        public void Insert_Command(string msg, DateTime timeStamp)
        {          
            try
            {
                if (Open_DB())
                {
                    SQLiteCommand command = new SQLiteCommand("INSERT INTO btdData (timeStamp, message) VALUES(@timeStamp, @message)", dbConnection);
                    command.Parameters.AddWithValue("@timeStamp", timeStamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("@message", msg ?? "");
                    command.ExecuteNonQuery();
                    Close_DB();
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "DBInsert");
                // Closes again here because the exception may come after a successful open.
                Close_DB();
            }
        }

        /// <summary>
        /// Returns the message of each row whose timestamp lies inclusively between the bounds,
        /// passed through DatesToSortableFormat and followed by '%'. For example, rows "a" and "b"
        /// give "a%b%". No matches, a failed open or an exception all give "".
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]   // one connection for the serial and the client threads
        public string Read_DB(DateTime startTime, DateTime endTime)
        {
            string logContent = "";
            try
            {
                if (Open_DB())
                {
                    using SQLiteCommand readCommand = new SQLiteCommand("SELECT * FROM `btdData` WHERE(timestamp BETWEEN @startTime AND @endTime)", dbConnection);
                    readCommand.Parameters.AddWithValue("@startTime", startTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    readCommand.Parameters.AddWithValue("@endTime", endTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    using SQLiteDataReader DBReader = readCommand.ExecuteReader();

                    while (DBReader.Read())
                    {
                        logContent = logContent + DatesToSortableFormat(DBReader["message"].ToString()) + "%";
                    }
                    Close_DB();
                }
                return logContent;
            }
            catch (Exception ex)
            {
                LogError(ex, "DBRead");
                Close_DB();
                return "";
            }
        }

        /// <summary>
        /// Worked example: ",05/03/24," becomes ",2024-03-05,", and a date without a comma on both
        /// sides is left unchanged.
        /// </summary>
        private string DatesToSortableFormat(string Message)
        {
            // Find the occurrence of a DD/MM/YY in the string. There are required to be commas on either side
            Regex dateMatch = new Regex(@",(\d\d)/(\d\d)/(\d\d),");
            // Rearrange the string automatically (and assume a 21st century date...) YYYY-MM-DD
            return dateMatch.Replace(Message, @",20$3-$2-$1,");
        }

        /// <summary>
        /// Time of the last error that was actually written. It holds its default until the first
        /// error, so the first error is always logged.
        /// </summary>
        DateTime _lastDBErrorLogTime;

        private void LogError(Exception eX, string method)
        {
            // Errors that arrive within BTD200.AppLogDBErrorMinIntervalSecs of the last logged one
            // are dropped. Only the exception message is written.
            if (_lastDBErrorLogTime == default || (DateTime.UtcNow - _lastDBErrorLogTime >= new TimeSpan(0, 0, BTD200.AppLogDBErrorMinIntervalSecs)))
            {
                _lastDBErrorLogTime = DateTime.UtcNow;
                BTD200.ClientAppTxRxLogOutput.WriteLine(eX.Message);
            }
        }
    }
}
