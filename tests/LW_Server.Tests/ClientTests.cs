/*
 * Each test writes settings with ServiceHost.Prepare, optionally with its own subnets, users or
 * INI text, and runs the service only inside a using block, so anything the service saves can be
 * read back once the block has stopped it. Clients speak over TCP through TestClient, whose
 * Connect hands back the server's first reply and whose Next, WaitFor and Sync deal with the
 * messages after it. Discovery is checked on plain UDP sockets. The tests rely on values in the
 * settings Prepare writes, such as the location 50.5, -1.25 that reaches clients in BTD-CONFIG.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BRATEVEL.BTD.Common;
using BRATEVEL.BTD200.Common;
using BRATEVEL.XMLServerSettings;
using Xunit;

namespace LW_Server.Tests
{
    // Discovery, connection, client commands, data store and kept settings,
    // through the service under mono-service on this namespace's loopback
    public class ClientTests
    {
        /// <summary>
        /// Waits for one UDP datagram for at most the socket's ReceiveTimeout. A timeout, or any
        /// other socket error, gives null, which lets a test assert that nothing was broadcast; the
        /// sender's address is filled into from but not used.
        /// </summary>
        static byte[] NextDatagram(UdpClient udp)
        {
            IPEndPoint from = null;
            try
            {
                return udp.Receive(ref from);
            }
            catch (SocketException)
            {
                return null;
            }
        }

        [Fact]
        public void DiscoveryBroadcastsTheListener()
        {
            ServiceHost.Prepare();
            // The UDP socket is bound to 25267 before ServiceHost starts the service, so a
            // broadcast sent just after start already has a socket to arrive at.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 25267)))
            using (new ServiceHost())
            {
                udp.Client.ReceiveTimeout = 15000;
                // The announcement uses the same encoding as client messages and carries BTD-200
                // and the address clients should connect to.
                Assert.Equal(HandleClient.NetMessageEncode("BTD-200,127.0.0.1"), NextDatagram(udp));
                using (TestClient.Connect(out string reply))
                {
                    Assert.Equal("CONNECT-ACCEPT", reply);
                }
            }
        }

        [Fact]
        public void DiscoveryKeepsEachSubnetsPortsAndNoBroadcast()
        {
            // The loopback subnet moves both its broadcast and its connection port, each value set
            // together with its Override flag; the second subnet keeps the default ports but is
            // told not to broadcast.
            Subnet own = ServiceHost.Net("127.0.0.1");
            own.OverrideDefaultBroadcastPort = own.OverrideDefaultConnectionPort = true;
            own.BroadcastPort = 25300;
            own.ConnectionPort = 25301;
            Subnet quiet = ServiceHost.Net("127.1.0.1");
            quiet.OverrideDefaultNoBroadcast = quiet.NoBroadcast = true;
            ServiceHost.Prepare(subnets: new List<Subnet> { own, quiet });

            using (var defaultPort = new UdpClient(new IPEndPoint(IPAddress.Any, 25267)))
            using (var ownPort = new UdpClient(new IPEndPoint(IPAddress.Any, 25300)))
            using (new ServiceHost())
            {
                ownPort.Client.ReceiveTimeout = 15000;
                Assert.Equal(HandleClient.NetMessageEncode("BTD-200,127.0.0.1"), NextDatagram(ownPort));
                // Two seconds of silence on the default port show that neither subnet announced
                // there: the first moved away and the second is quiet.
                defaultPort.Client.ReceiveTimeout = 2000;
                Assert.Null(NextDatagram(defaultPort));
                new TestClient(port: 25301).Dispose();
                new TestClient("127.1.0.1").Dispose();
            }
        }

        [Fact]
        public void IPv6SubnetIsComparedFromItsTopBit()
        {
            // With a /60 prefix the first 48 bits and the top 12 bits of the fourth group count:
            // 0x0005 has 0x000 there, like the subnet's 0x0000, so it is inside, while 0x0010 has
            // 0x001, so it is outside.
            Assert.True(BRATEVEL.IPTools.IPTools.IsInSubnet("2001:db8:0:5::1", "2001:db8::/60"));
            Assert.False(BRATEVEL.IPTools.IPTools.IsInSubnet("2001:db8:0:10::1", "2001:db8::/60"));
        }

        [Fact]
        public void ClientIsAcceptedAndGetsTheConfiguration()
        {
            ServiceHost.Prepare();
            using (new ServiceHost())
            using (var silent = new TestClient())     // a peer that sends nothing holds up no one
            using (TestClient client = TestClient.Connect(out string reply))
            {
                Assert.Equal("CONNECT-ACCEPT", reply);
                // The configuration follows the accept unasked. Its first field is False here,
                // with no detector, where SerialRulesTests sees True after the detector's
                // configuration reply; 50.5 and -1.25 are the location from the settings Prepare
                // wrote.
                Assert.StartsWith("BTD-CONFIG,False,800,1600,3500,,50.5,-1.25,", client.Next());
                // The peer that never sent a request has been closed by the server, while the
                // client that did was answered.
                Assert.True(silent.IsClosed());
                System.Threading.Thread.Sleep(6000);    // a client that is quiet a while stays connected
                client.Sync();
            }
        }

        [Fact]
        public void RequestsThatAreNotClientRequestsAreClosed()
        {
            ServiceHost.Prepare();
            using (new ServiceHost())
            {
                // Each request fails in one way: a wrong first field, a client type other than
                // PC-CLIENT, an id of a single space, and one field too few.
                foreach (string request in new[] { "HELLO,PC-CLIENT,id,,x", "BTD-200-CLIENT,PRINTER,id,,x", "BTD-200-CLIENT,PC-CLIENT, ,,x", "BTD-200-CLIENT,PC-CLIENT,id" })
                {
                    using (var client = new TestClient())
                    {
                        client.Send(request);
                        Assert.True(client.IsClosed(), request);
                    }
                }
            }
        }

        [Fact]
        public void ClientsPastTheLimitsAreRejectedCountingEachIdOnce()
        {
            ServiceHost.Prepare();
            using (new ServiceHost())
            using (TestClient first = TestClient.Connected("one"))
            {
                // With SET-CLIENTS,1,1,1 the limits are reached by one client of each kind; the
                // replies below show that a second connection with the same id is not counted
                // again and that messengers are counted apart from PC clients.
                first.Send("SET-CLIENTS,1,1,1");
                // Sync is called so the new limits are in force before the next clients connect.
                first.Sync();
                using (TestClient.Connect(out string again, "one"))
                using (TestClient.Connect(out string other, "two"))
                using (TestClient.Connect(out string messenger, "m1", "MESSENGER"))
                using (TestClient.Connect(out string otherMessenger, "m2", "MESSENGER"))
                {
                    Assert.Equal(new[] { "CONNECT-ACCEPT", "CONNECT-REJECT,MAX-CLIENTS", "CONNECT-ACCEPT", "CONNECT-REJECT,MAX-CLIENTS" },
                        new[] { again, other, messenger, otherMessenger });
                }

                // Clients that close without DISCONNECT give their place up
                first.Dispose();
                // The wait gives the server time to notice the closed socket and free the place of
                // id one.
                System.Threading.Thread.Sleep(1000);
                using (TestClient.Connect(out string afterClose, "two"))
                {
                    Assert.Equal("CONNECT-ACCEPT", afterClose);
                }
            }
        }

        [Fact]
        public void ClientFromAnotherSubnetNeedsAUserOfTheSettings()
        {
            var users = new List<User> { new User { UserName = "bob", PasswordHash = PasswordHash.GenerateHash("secret") } };
            var subnets = new List<Subnet> { ServiceHost.Net("127.0.0.1"), ServiceHost.Net("127.1.0.1") };
            ServiceHost.Prepare(subnets: subnets, users: users);
            using (new ServiceHost())
            {
                string[] replies = new string[4];
                // Out arguments fill the array in place. bob with a wrong password is rejected and
                // BOB with the right one accepted, so the user name is matched without regard to
                // case.
                using (TestClient.Connect(out replies[0], "a", user: "bob", password: "wrong", server: "127.1.0.1"))
                using (TestClient.Connect(out replies[1], "b", user: "BOB", password: "secret", server: "127.1.0.1"))
                using (TestClient.Connect(out replies[2], "c", user: "eve", password: "new", server: "127.1.0.1"))
                {
                    // Users are read again at each connection
                    users.Add(new User { UserName = "eve", PasswordHash = PasswordHash.GenerateHash("new") });
                    // Only the settings file changes here and the service keeps running, so eve's
                    // later acceptance shows the list is taken from the file without a restart.
                    ServiceHost.WriteSettings(subnets, users, ServiceHost.AdminHash);
                    using (TestClient.Connect(out replies[3], "d", user: "eve", password: "new", server: "127.1.0.1"))
                    {
                        Assert.Equal(new[] { "CONNECT-REJECT,BAD-USER", "CONNECT-ACCEPT", "CONNECT-REJECT,BAD-USER", "CONNECT-ACCEPT" }, replies);
                    }
                }
            }
        }

        [Fact]
        public void AdminPlaceIsTakenByTheRightHashUntilFreed()
        {
            ServiceHost.Prepare();
            using (new ServiceHost())
            using (TestClient first = TestClient.Connected("one"))
            using (TestClient second = TestClient.Connected("two"))
            {
                // A hash of another password gives BAD-PASSWORD and leaves the admin place free
                // for the right hash.
                first.Send("ADMIN-REQUEST," + PasswordHash.GenerateHash("wrong"));
                Assert.Equal("ADMIN-REJECT,BAD-PASSWORD", first.Next());
                first.Send("ADMIN-REQUEST," + ServiceHost.AdminHash);
                Assert.Equal("ADMIN-ACCEPT", first.Next());
                second.Send("ADMIN-REQUEST," + ServiceHost.AdminHash);
                // Only one admin is allowed at a time, so even the right hash from a second client
                // gets MAX-ADMINS.
                Assert.Equal("ADMIN-REJECT,MAX-ADMINS", second.Next());

                // KICK-ADMIN frees the place held by the first client; no reply to it is read, and
                // the next message the second client gets is the answer to its own request.
                second.Send("KICK-ADMIN");
                second.Send("ADMIN-REQUEST," + ServiceHost.AdminHash);
                Assert.Equal("ADMIN-ACCEPT", second.Next());

                // The holder can give its place up too; Sync lets that land before the first
                // client asks again.
                second.Send("ADMIN-DISABLE");
                second.Sync();
                first.Send("ADMIN-REQUEST," + ServiceHost.AdminHash);
                Assert.Equal("ADMIN-ACCEPT", first.Next());
            }
        }

        [Fact]
        public void PasswordAndLocationAreBroadcastAndKeptInTheSettings()
        {
            // The user with hash h is there only to show, after the service stops, that saving the
            // password and location leaves the users list in place.
            var users = new List<User> { new User { UserName = "bob", PasswordHash = "h" } };
            ServiceHost.Prepare(users: users);
            string newHash = PasswordHash.GenerateHash("new");
            using (new ServiceHost())
            using (TestClient first = TestClient.Connected("one"))
            using (TestClient second = TestClient.Connected("two"))
            {
                // PASSWORD takes the current admin hash and then the new one.
                first.Send("PASSWORD," + PasswordHash.GenerateHash("wrong") + "," + newHash);
                Assert.Equal("PASSWORD-REJECT,BAD-PASSWORD", first.Next());
                first.Send("PASSWORD," + ServiceHost.AdminHash + "," + newHash);
                // The accept goes to both clients, so the second client, which sent nothing, gets
                // it as well.
                Assert.Equal("PASSWORD-ACCEPT,", second.Next());
                Assert.Equal("PASSWORD-ACCEPT,", first.Next());

                first.Send("LOCATION,12.5,-3.75");
                Assert.Equal("LOCATION,12.5,-3.75", second.Next());

                // WaitFor skips any other messages waiting, such as a LOCATION broadcast, and
                // finds the answer to this request, which the new hash now wins.
                first.Send("ADMIN-REQUEST," + newHash);
                Assert.Equal("ADMIN-ACCEPT", first.WaitFor("ADMIN-"));
            }

            // Read after the service has stopped: the location and the new hash were saved, and
            // the subnet and user given to Prepare were kept beside them.
            ClientSetParams settings = ServiceHost.ReadSettings(out NetworkSettings network, out List<User> kept);
            Assert.Equal(new object[] { 12.5, -3.75, newHash, "127.0.0.1", "bob" },
                new object[] { settings.latitude, settings.longitude, settings.AdminPasswordHash, network.UserSelectedSubnets[0].IPAddress.ToString(), kept[0].UserName });
        }

        [Fact]
        public void ModuleInfoAndDisconnectAnswerWhileBadCommandsAreIgnored()
        {
            ServiceHost.Prepare();
            using (new ServiceHost())
            using (TestClient client = TestClient.Connected())
            {
                // Neither the unknown command nor MODULE-INFO without an index gets an answer, so
                // the first reply read belongs to MODULE-INFO,1.
                client.Send("NO-SUCH-COMMAND,1");
                client.Send("MODULE-INFO");
                client.Send("MODULE-INFO,1");
                // Index 1 is the server's own entry: its version and build date come from the
                // server itself, with N/A in the third field and an empty last field.
                Assert.Equal("MODULE-INFO,1," + BTD200.GetServerVersion() + ",N/A," + BTD200.GetServerBuildDate() + ",", client.Next());
                client.Send("MODULE-INFO,0");
                Assert.Equal("MODULE-INFO,0,SN/C,SN/C,SN/C,SN/C", client.Next());

                client.Send("DISCONNECT");
                Assert.True(client.IsClosed());
            }
            // The build date has the form yyyy-MM-dd HH:mm:ss, the same text that reached the
            // client in the MODULE-INFO,1 reply above.
            Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d", BTD200.GetServerBuildDate());
        }

        [Fact]
        public void ReadReturnsTheStoredRowsOfTheWindow()
        {
            ServiceHost.Prepare();
            BTD200.ClientAppTxRxLogOutput = new ClientAppLogOutput(null, true, false);     // where the service's DataBase logs its errors
            // The DataBase is used here outside the service, on the btd200.sqlite file in
            // ServiceHost.Folder that the service reads later for READ.
            var dataBase = new DataBase();
            dataBase.Start_DataBase();

            // Reads beside the stores, as clients make them while the detector's messages come in, lose no store
            var stored = new System.Threading.ManualResetEventSlim();
            // The reader thread runs Read_DB over the same day in a loop until the stores are
            // done, so reads and inserts overlap.
            var reads = new System.Threading.Thread(() => { while (!stored.IsSet) dataBase.Read_DB(new DateTime(2026, 11, 1), new DateTime(2026, 11, 2)); });
            reads.Start();
            for (int second = 0; second < 100; second++)
            {
                dataBase.Insert_Command("HEARTBEAT", new DateTime(2026, 11, 1, 0, 0, 0).AddSeconds(second));
            }
            stored.Set();
            reads.Join();
            // Each stored row ends with a '%', so 100 rows split into 101 parts; a store lost to a
            // clash with a read would show as a lower count.
            Assert.Equal(100, dataBase.Read_DB(new DateTime(2026, 11, 1), new DateTime(2026, 11, 2)).Split('%').Length - 1);

            // While another program holds the file, a store and a read fail; the ones after it still work
            using (var other = new SQLiteConnection("Data Source=" + Path.Combine(ServiceHost.Folder, "btd200.sqlite")))
            {
                other.Open();
                // BEGIN EXCLUSIVE on a second connection holds the whole file until ROLLBACK, so
                // the insert and the read on dataBase fail and the read gives an empty string.
                new SQLiteCommand("BEGIN EXCLUSIVE", other).ExecuteNonQuery();
                dataBase.Insert_Command("STATUS:,0,01/12/26,09:30:00,7", new DateTime(2026, 12, 1, 9, 30, 0));
                Assert.Equal("", dataBase.Read_DB(new DateTime(2026, 12, 1), new DateTime(2026, 12, 2)));
                new SQLiteCommand("ROLLBACK", other).ExecuteNonQuery();
            }
            // These rows are stored after the lock is gone. READ gives the STATUS date in dd/MM/yy
            // form back as yyyy-MM-dd, 01/12/26 as 2026-12-01, while the FDATA row's date comes
            // back as it was stored.
            dataBase.Insert_Command("STATUS:,1,01/12/26,10:00:00,7", new DateTime(2026, 12, 1, 10, 0, 0));
            dataBase.Insert_Command("FDATA:,2,2026-12-01,11:30:00,3", new DateTime(2026, 12, 1, 11, 30, 0));
            dataBase.Insert_Command("STATUS:,3,02/12/26,09:00:00,7", new DateTime(2026, 12, 2, 9, 0, 0));

            using (new ServiceHost())
            using (TestClient client = TestClient.Connected())
            {
                // The window 09:00 to 12:00 on 1 December leaves out the 09:30 row lost under the
                // lock and the row of 2 December, so two rows come back, each after READ, then
                // READ-END.
                client.Send("READ,2026-12-01 09:00:00,2026-12-01 12:00:00");
                Assert.Equal(new[] { "READ,STATUS:,1,2026-12-01,10:00:00,7", "READ,FDATA:,2,2026-12-01,11:30:00,3", "READ-END" },
                    new[] { client.Next(), client.Next(), client.Next() });
            }
        }
    }
}
