/*
 * TestRig builds the settings, user, log and server, points the server at loopback and starts it.
 * Reader acts as the card reader: a TCP client that sends and reads ASCII packets. Errors raised
 * by the server's networking are queued so a test can wait for them in the order they were raised.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace VendconnectTestApp.Tests
{
    /// <summary>
    /// Joins the classes as MainWindow's constructor does, listening on loopback.
    /// </summary>
    sealed class TestRig
    {
        public readonly Settings Settings;
        public readonly User User;
        public readonly VendconnectTestServer Server;
        public readonly string LogFile = Path.GetTempFileName();
        /// <summary>
        /// Filled by ErrorEvent and drained by NextError; BlockingCollection lets NextError wait
        /// until an error arrives.
        /// </summary>
        readonly BlockingCollection<string> _errors = new BlockingCollection<string>();

        public TestRig(int port, int balance)
        {
            // VendPrice 150 is the amount a paid vend debits in ServerTests.
            Settings = new Settings { ListeningPort = port, VendPrice = 150 };
            User = new User("TestUser", balance);
            Server = new VendconnectTestServer(Settings.ListeningPort, Settings, User, new Logging(LogFile));
            // Handlers and ipAddress are set before Start, so they already apply to the first
            // connection.
            Server.networking.ErrorEvent += _errors.Add;
            // MainWindow.DisplayPacket describes every packet for the window.
            Server.networking.PacketRecievedEvent += packet => packet.PacketInfoToString();
            Server.networking.PacketSentEvent += packet => packet.PacketInfoToString();
            Server.networking.ipAddress = IPAddress.Loopback;
            Server.Start();
        }

        public Reader Connect()
        {
            return new Reader(Settings.ListeningPort);
        }

        public string NextError()
        {
            // Waits up to five seconds; a timeout fails the test instead of letting it hang.
            Assert.True(_errors.TryTake(out string error, 5000), "no ErrorEvent raised");
            return error;
        }
    }

    /// <summary>
    /// Plays the card reader on a loopback TCP connection.
    /// </summary>
    sealed class Reader : IDisposable
    {
        readonly TcpClient _client = new TcpClient();
        readonly NetworkStream _stream;

        public Reader(int port)
        {
            _client.Connect(IPAddress.Loopback, port);
            // A read that gets nothing for five seconds throws instead of blocking the test.
            _client.ReceiveTimeout = 5000;
            _stream = _client.GetStream();
        }

        public void Send(string packet)
        {
            byte[] data = Encoding.ASCII.GetBytes(packet);
            _stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Reads one reply up to its terminator; an empty string means the server closed the connection.
        /// </summary>
        public string Read()
        {
            var reply = new StringBuilder();
            var buffer = new byte[256];
            // A reply may arrive over several reads, so bytes are appended until the text ends
            // with CRLF; replies that arrive in one read are returned together.
            while (!reply.ToString().EndsWith("\r\n"))
            {
                int count = _stream.Read(buffer, 0, buffer.Length);
                // Zero bytes means the server closed the connection; whatever has been read so
                // far, possibly nothing, is returned.
                if (count == 0)
                    break;
                reply.Append(Encoding.ASCII.GetString(buffer, 0, count));
            }
            return reply.ToString();
        }

        public string Ask(string packet)
        {
            Send(packet);
            return Read();
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
