using BRATEVEL.BTD200_Common;
using System;
using System.Configuration.Install;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Data.SQLite;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace UICS_Server_Service
{
    public class DataBase
    {
        /// <summary>
        /// Data base connection and path.
        /// </summary>
        private string dataBasePath;
        private SQLiteConnection dbConnection;

        /// <summary>
        /// Creation of database, with path that can be read in code, 
        /// run at the very start of the program to ensure all are created before running anything else
        /// </summary>
        public void Start_DataBase()
        {
            Check_DB();
        }

        private void Check_DB()
        {
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bratevel", "Lightning Works Server");
            // The folder path must match wherever the service expects its data; a fresh file is
            // created here only when this exact path is missing.
            dataBasePath = Path.Combine(folderPath, "btd200.sqlite");

            // If database file(BTD200.sqlite) doesnt exist
            if (!(File.Exists(dataBasePath)))
            {

                //Creates the file with the given path
                SQLiteConnection.CreateFile(dataBasePath);

                // Open connection
                dbConnection = new SQLiteConnection("Data Source=" + dataBasePath + ";Version=3;");

                // The table is only created together with a new file; an existing file is used as
                // it is.
                if (Open_DB())
                {
                    
                    // Create the database structure, first a table
                    new SQLiteCommand("CREATE TABLE btdData (msgNum INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, timeStamp DATETIME NOT NULL, message CHAR(200))", dbConnection).ExecuteNonQuery();
                    
                }

                // Close Connection
                Close_DB();
            }
            else
            {

                // The file exists so create a connection which is accessible by the other methods
                dbConnection = new SQLiteConnection("Data Source=" + dataBasePath + ";Version=3;");
            }
        }
        /// <summary>
        /// Logs and returns false instead of throwing, so callers skip their work when the file
        /// cannot be opened.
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
                RunAsApp.WriteLine("Database open failed: " + ex.Message);
                return false;
            }
        }
        private bool Close_DB()
        {

            /*
             * Connections/queries need to be closed and disposed of when no longer used,
             * otherwise it can lead to locked files and/or the file being in use by other 
             * processes.  Once this occurs it is significantly more difficult to dispose of 
             * the connection.
            */
            try
            {
                dbConnection.Close();
                // Forces the finalizers of commands and readers that still hold the file to run,
                // so the file is released after every call.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Inserts a new message into the database, marked with the time it was received.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="timeStamp"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]   // one connection for the serial and the client threads
        public void Insert_Command(string msg, DateTime timeStamp)
        {
            try
            {
                if (Open_DB())
                {
                    //defines the insert command on the database connection
                    SQLiteCommand command = new SQLiteCommand("INSERT INTO btdData (timeStamp, message) VALUES(@timeStamp, @message)", dbConnection);
                    // Times are stored as text in this fixed format, so text order matches time
                    // order and Read_DB can compare them with BETWEEN; both methods must keep the
                    // same format.
                    command.Parameters.AddWithValue("@timeStamp", timeStamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("@message", msg);

                    command.ExecuteNonQuery();

                    Close_DB();
                }
            }
            catch (Exception ex)
            {
                RunAsApp.WriteLine("Database insert failed: " + ex.Message);
                Close_DB();
            }
        }

        /// <summary>
        /// Reads the messages stored between the given times, each followed by a '%'
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]   // one connection for the serial and the client threads
        public string Read_DB(DateTime startTime, DateTime endTime)
        {
            try
            {

                string readData = "";
                if (Open_DB())
                {
                    //defines the select command on the database connection
                    using SQLiteCommand command = new SQLiteCommand("SELECT * FROM `btdData` WHERE(timestamp BETWEEN @startTime AND @endTime)", dbConnection);
                    // BETWEEN includes both ends, so a message stamped exactly at the start or end
                    // time is returned.
                    command.Parameters.AddWithValue("@startTime", startTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("@endTime", endTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

                    //instances an SQL reader
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // Callers split the result on '%', so a '%' inside a stored message would
                        // split it in two.
                        readData = readData + DatesToSortableFormat(reader["message"].ToString()) + "%";
                    }

                    Close_DB();
                }
                return readData;
                
            }
            catch
            {
                Close_DB();
                // Any failure gives an empty string, the same result as a range with no messages.
                return "";
            }
        }

        private string DatesToSortableFormat(String Message)
        {
            //fix date format in messages so they can be sorted as text.
            //Format from 30/01/19 -> 2019-01-30 to
            //put year before month and day, which are now sortable
            var rgx = new Regex(@",(\d\d)/(\d\d)/(\d\d),");
            
            // Only dates between commas are changed, and the century is always 20, e.g.
            // ",30/01/19," becomes ",2019-01-30,".
            return rgx.Replace(Message, ",20$3-$2-$1,");
        }


    }
}
