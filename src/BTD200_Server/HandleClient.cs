/*
 * Runs one TCP client session on a background thread. StartClient stores the socket and flags,
 * then starts DoChat. DoChat reads a request, cuts it at the first '$' and acts on the first
 * keyword it contains, calling BTD200 for database reads, commands, location, password, admin and
 * limit requests. Replies are ASCII text ending in '$', written back on the same stream. The loop
 * stops when the run flag is cleared by KillRun, a DISCONNECT request, a closed connection or an
 * error; the session then removes itself from BTD200's client list and closes its socket.
 */
using BRATEVEL.BTD200_Common;
using System;
using System.Configuration.Install;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace UICS_Server_Service
{
    public class HandleClient
    {
        #region Attributes

        public TcpClient ClientSocket;
        /// <summary>
        /// Set to true when an ADMIN-REQUEST is accepted and back to false by ADMIN-DISABLE.
        /// </summary>
        public bool IsAdmin;
        public bool IsMessenger { get; private set; }
        /// <summary>
        /// Read-only view of the loop flag, so other code can tell whether this session is still
        /// running.
        /// </summary>
        public bool SetToRun { get { return run; } }
        private bool run;

        #endregion

        /// <summary>
        /// This is the thread that interacts with a given client
        /// </summary>
        /// <param name="inClientSocket"></param>
        /// <param name="IsMessenger"></param>
        public void StartClient(TcpClient inClientSocket, bool IsMessenger)
        {
            run = true;
            ClientSocket = inClientSocket;
            this.IsMessenger = IsMessenger;
            Thread ctThread = new Thread(DoChat);
            ctThread.IsBackground = true;
            ctThread.Start();
        }

        /// <summary>
        /// purely for killing the user if forced
        /// </summary>
        public void KillRun()
        {
            // Takes effect only after the pending Read returns, because DoChat checks the flag
            // after each read.
            run = false;
        }

        /// <summary>
        /// Does the actual chatting and performs actions on messages recieved
        /// </summary>
        private void DoChat()
        {
            int requestCount;
            // A single Read fills this buffer, so a longer request is cut short, and anything
            // after the first '$' in the same read is dropped.
            byte[] bytesFrom = new byte[10025];
            while (run)
            {
                try
                {
                    requestCount = 0;
                    NetworkStream networkStream = ClientSocket.GetStream();

                    // Blocks until data arrives, the peer closes the connection, or a receive
                    // timeout raises an IOException.
                    requestCount = networkStream.Read(bytesFrom, 0, bytesFrom.Length);
                    if (!run)
                        break;

                    if (requestCount == 0)
                    {
                        run = false;    // the client closed the connection
                        continue;
                    }

                    string dataFromClient = System.Text.Encoding.ASCII.GetString(bytesFrom, 0, requestCount);
                    // A read with no '$' makes IndexOf return -1, so Substring throws and the
                    // general catch ends the session.
                    dataFromClient = dataFromClient.Substring(0, dataFromClient.IndexOf("$"));


                    // The keywords are tested in order with Contains, so "CMD-ASCII" must come
                    // before "CMD", which it contains. Any request containing "READ" is handled as
                    // a read.
                    if (dataFromClient.Contains("READ"))
                    {
                        /*
                         * Reads the messages between the requested start and end times
                        */

                        var dataComponents = dataFromClient.Split(',');
                        // Expects "READ,start,end" with both times as yyyy-MM-dd HH:mm:ss; a bad
                        // or missing field throws and ends the session.
                        var startTime = DateTime.ParseExact(dataComponents[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        var endTime = DateTime.ParseExact(dataComponents[2], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                        // Runs exactly once.
                        for (int i = 0; i == 0; i++)
                        {
                            string splitString = "%";
                            var messagesToLOC = BTD200.Read_From_DB(startTime, endTime).Split(splitString.ToCharArray());
                            // Splitting a '%'-terminated list leaves an empty last element, which
                            // the Length - 1 bound skips. For example, "a%b%" splits into a, b and
                            // "", so two READ lines are sent.
                            for (int j = 0; j < messagesToLOC.Length - 1; j++)
                            {
                                var messageToLOC = Encoding.ASCII.GetBytes("READ," + messagesToLOC[j] + "$");
                                networkStream.Write(messageToLOC, 0, messageToLOC.Length);
                            }

                            // Sent even when no messages matched, so the client always knows the
                            // reply is complete.
                            var messageEnd = Encoding.ASCII.GetBytes("READ-END$");
                            networkStream.Write(messageEnd, 0, messageEnd.Length);
                        }
                    }
                    else if(dataFromClient.Contains("CMD-ASCII"))
                    {
                        // Expects "CMD-ASCII,device,command,length,payload" with the payload in
                        // Base64.
                        var dataParse = dataFromClient.Split(',');
                        int DID_from_buffer = Int32.Parse(dataParse[1], CultureInfo.InvariantCulture);
                        int commandId = Int32.Parse(dataParse[2], CultureInfo.InvariantCulture);
                        int pack_len = Int32.Parse(dataParse[3], CultureInfo.InvariantCulture);

                        var dataString = Convert.FromBase64String(dataParse[4]);
                        
                        BTD200.Send_Command(DID_from_buffer, commandId, dataString);

                        continue;
                    }
                    else if (dataFromClient.Contains("CMD"))
                    {
                        
                        /*
                        * Takes in the packet from the client and sends
                        * it on as a command
                        */

                        int commandId = bytesFrom[5] + (bytesFrom[6] << 8);
                        // In the binary form, byte 4 is the device, and bytes 5 and 6 are the
                        // command id, low byte first (0x34, 0x12 gives 0x1234). The payload runs
                        // from byte 8 up to the first '$'. ASCII decoding maps one byte to one
                        // character, so a '$' at index 12 gives a 4-byte payload.
                        var message = new Byte[dataFromClient.Length - 8];
                        int j = 0;
                        int i = 8;
                       
                        for (j = 0; j < message.Length; j++)
                        {
                            message[j] = bytesFrom[i++];
                        }

                        BTD200.Send_Command(bytesFrom[4], commandId, message);

                        continue;
                    }
                    else if (dataFromClient.Contains("LOCATION"))
                    {
                        BTD200.Handle_Location(dataFromClient);
                    }
                    else if (dataFromClient.Contains("PASSWORD"))
                    {
                        BTD200.Handle_Password(dataFromClient);
                    }
                    else if (dataFromClient.Contains("ADMIN-REQUEST"))
                    {
                        // Admin rights are granted only while the admin count is below
                        // BTD200.maxAdmins.
                        if (BTD200.AdminsCount() >= BTD200.maxAdmins)
                        {
                            //Admin Reject
                            var rejectMessage = Encoding.ASCII.GetBytes("ADMIN-REJECT$");
                            networkStream.Write(rejectMessage, 0, rejectMessage.Length);
                        }
                        else
                        {
                            IsAdmin = true;
                            //Admin Accept
                            var acceptMessage = Encoding.ASCII.GetBytes("ADMIN-ACCEPT$");
                            networkStream.Write(acceptMessage, 0, acceptMessage.Length);
                        }
                    }
                    else if (dataFromClient.Contains("SERVER-VERSION"))
                    {
                        var versionMessage = Encoding.ASCII.GetBytes("Server version: " + BTD200.GetServerVersion() + "$");
                        networkStream.Write(versionMessage, 0, versionMessage.Length);
                    }
                    else if (dataFromClient.Contains("MODULE-INFO"))
                    {
                        var dataComponents = dataFromClient.Split(',');
                        int moduleId = Int32.Parse(dataComponents[1], CultureInfo.InvariantCulture);
                        // An id outside the ModuleInfos array gets no reply at all.
                        if(moduleId >= ModuleInfo.ModuleInfos.GetLowerBound(0) && moduleId <= ModuleInfo.ModuleInfos.GetUpperBound(0))
                        {
                            string version = @"MODULE-INFO," + moduleId.ToString(CultureInfo.InvariantCulture);
                            // The UICS entry is always answered with its stored values; other
                            // modules are answered only once BTD200 reports them collected.
                            // Otherwise each of the four fields reads SN/C, as in
                            // "MODULE-INFO,3,SN/C,SN/C,SN/C,SN/C$".
                            if (BTD200.ModuleCollected(moduleId) || moduleId == (int)ModuleInfo.InfoModuleIDs.UICS)
                            {
                                version += @"," + ModuleInfo.ModuleInfos[moduleId].Version;
                                version += @"," + ModuleInfo.ModuleInfos[moduleId].SerialNumber;
                                version += @"," + ModuleInfo.ModuleInfos[moduleId].BuildDate;
                                version += @"," + ModuleInfo.ModuleInfos[moduleId].PartNumber;
                            }
                            else
                            {
                                version += @",SN/C";
                                version += @",SN/C";
                                version += @",SN/C";
                                version += @",SN/C";
                            }

                            var moduleInfoMessage = Encoding.ASCII.GetBytes(version + "$");
                            networkStream.Write(moduleInfoMessage, 0, moduleInfoMessage.Length);
                        }
                    }
                    else if (dataFromClient.Contains("KICK_ADMIN") || dataFromClient.Contains("KICK-ADMIN"))
                    {
                        // Clears admin status through BTD200, whereas ADMIN-DISABLE drops only
                        // this session's own flag.
                        BTD200.ClearAdmins();
                    }
                    else if (dataFromClient.Contains("ADMIN-DISABLE"))
                    {
                        IsAdmin = false;
                    }
                    else if (dataFromClient.Contains("Disconnect") || dataFromClient.Contains("DISCONNECT"))
                    {
                        run = false;
                    }
                    else if (dataFromClient.Contains("Set_Clients") || dataFromClient.Contains("SET-CLIENTS"))
                    {
                        var dataComponents = dataFromClient.Split(',');
                        // Expects "SET-CLIENTS,clients,messengers,admins"; with fewer fields the
                        // limits fall back to 30 clients, 10 messengers and 5 admins.
                        if(dataComponents.Length >= 4 )
                        {
                            int set_Max_Clients = Int32.Parse(dataComponents[1], CultureInfo.InvariantCulture);
                            int set_Max_Messengers = Int32.Parse(dataComponents[2], CultureInfo.InvariantCulture);
                            int set_Max_Admins = Int32.Parse(dataComponents[3], CultureInfo.InvariantCulture);
                            BTD200.Set_Max_Clients(set_Max_Clients, set_Max_Messengers, set_Max_Admins);
                        }
                        else
                        {
                            BTD200.Set_Max_Clients(30, 10, 5);
                        }
                    }
                    
                }
                catch (IOException e)
                {
                    // A read timeout arrives as an IOException wrapping a SocketException with
                    // TimedOut. That case keeps the session alive and loops back to check run, so
                    // KillRun can take effect; any other I/O error ends the session.
                    var inner = e.InnerException as SocketException;
                    if (inner == null || inner.ErrorCode != (int)SocketError.TimedOut)
                    {
                        run = false;
                    }
                }    
                catch (Exception)
                {
                    // Any other failure, such as a bad number or bad Base64, ends the session.
                    run = false;
                }
                
            }

            // Runs after the loop exits for any reason, so the session leaves the client list
            // before its socket is closed.
            BTD200.RemoveFromClientList(this);

            ClientSocket.Close();
        }
    }
}
