using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BRATEVEL.BTD.Common;
using Xunit;

namespace LW_Server.Tests
{
    // A Lightning Works client over TCP, framing its messages with the server's own HandleClient code
    sealed class TestClient : IDisposable
    {
        TcpClient tcp;
        readonly HandleClient reader = new HandleClient();
        readonly Queue<string> received = new Queue<string>();
        /// <summary>
        /// One read may hold several messages or only part of one.
        /// </summary>
        readonly byte[] buffer = new byte[65536];
        bool closed;

        /// <summary>
        /// The local address is bound with port 0, so a test can connect from another loopback
        /// address.
        /// </summary>
        public TestClient(string server = "127.0.0.1", int port = 25267, string from = "127.0.0.1")
        {
            // The listeners start at the service's first broadcast tick
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                // A new TcpClient each try, as one whose connect failed is closed and not reused.
                tcp = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0));
                try
                {
                    tcp.Connect(IPAddress.Parse(server), port);
                    return;
                }
                catch (SocketException) when (DateTime.UtcNow < end)
                {
                    tcp.Close();
                    System.Threading.Thread.Sleep(200);
                }
            }
        }

        // Connects with a request "BTD-200-CLIENT,<kind>,<id>,<base64 user>,<hash of password>" and returns the first reply
        public static TestClient Connect(out string reply, string id = "client-1", string kind = "PC-CLIENT",
            string user = "", string password = "", string server = "127.0.0.1")
        {
            var client = new TestClient(server);
            // The user goes as base64 of its UTF-8 and the password only as its hash. Both are
            // empty by default.
            client.Send("BTD-200-CLIENT," + kind + "," + id + "," + Convert.ToBase64String(Encoding.UTF8.GetBytes(user)) + "," + PasswordHash.GenerateHash(password));
            reply = client.Next();
            return client;
        }

        public static TestClient Connected(string id = "client-1", string kind = "PC-CLIENT")
        {
            TestClient client = Connect(out string reply, id, kind);
            // The config follows an accepted connect. Waiting for it leaves later reads past the
            // connect.
            Assert.Equal("CONNECT-ACCEPT", reply);
            client.WaitFor("BTD-CONFIG");
            return client;
        }

        // Waits for the answer to a command sent after the ones before: these have been handled
        public void Sync()
        {
            Send("MODULE-INFO,1");
            WaitFor("MODULE-INFO,1");
        }

        public void Send(string text)
        {
            byte[] bytes = HandleClient.NetMessageEncode(text);
            tcp.GetStream().Write(bytes, 0, bytes.Length);
        }

        // The next message; null when the server closed the connection or nothing came in time
        public string Next(double seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (received.Count == 0)
            {
                // ReceiveTimeout is set to the time left before each read, so the whole call keeps
                // within the given seconds.
                int wait = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                if (wait <= 0)
                {
                    return null;
                }
                tcp.ReceiveTimeout = wait;
                int count;
                try
                {
                    count = tcp.GetStream().Read(buffer, 0, buffer.Length);
                }
                catch (IOException e) when ((e.InnerException as SocketException)?.SocketErrorCode == SocketError.TimedOut)
                {
                    return null;
                }
                catch (IOException)
                {
                    count = 0;
                }
                if (count == 0)
                {
                    closed = true;
                    return null;
                }
                int used = 0;
                // Every byte read is passed on, as NetProcessBytes moves used forward. A read may
                // end several messages or none.
                while (used < count)
                {
                    if (reader.NetProcessBytes(buffer, count, ref used, out string message))
                    {
                        received.Enqueue(message);
                    }
                }
            }
            return received.Dequeue();
        }

        // Skips messages until one that starts with the text
        public string WaitFor(string start, int seconds = 15)
        {
            string message;
            do
            {
                message = Next(seconds);
                // A timeout or a close fails the test, naming the awaited start.
                Assert.True(message != null, "no " + start);
            }
            while (!message.StartsWith(start, StringComparison.Ordinal));
            return message;
        }

        // True when the server ends the connection before a quiet spell of the given time (messages are skipped)
        public bool IsClosed(int seconds = 5)
        {
            // Messages are skipped. Only a close, not a quiet spell, sets closed.
            while (Next(seconds) != null)
            {
            }
            return closed;
        }

        public void Dispose() => tcp.Close();
    }
}
