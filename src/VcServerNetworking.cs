/*
 * Accepts TCP connections from readers and turns each one into a conversation that runs on its own
 * background thread. The constructor picks a local address. StartListening opens a listener on the
 * port from settings and starts a background loop that accepts clients. Each accepted client
 * becomes a VendconnectServerConversation, whose error, packet and information events are
 * forwarded through this object's own events before NewConnection is raised. StopListening clears
 * the flag and stops the listener, which ends the blocked accept.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;

namespace VendconnectTestApp
{
    public class VcServerNetworking 
    {
        VendconnectTestServer _currentServer;
        Settings _settings;
        public IPAddress ipAddress = null;
        TcpListener _listener = null;
        bool _listeningEnabled = false;
        int listeningPort;

        public event DoTextUpdate ErrorEvent;
        public event DoTextUpdate NetworkInformationEvent;
        public event IncomingPacket PacketRecievedEvent;
        public event OutgoingPacket PacketSentEvent;
        public event ConnectionCreatedEvent NewConnection;

        public VcServerNetworking(int listeningPort, VendconnectTestServer currentServer)
        {
            _currentServer = currentServer;
            _settings = currentServer.settings;
            // With no network or no IPv4 address, the server listens on loopback.
            ipAddress = LocalIPAddress() ?? IPAddress.Loopback;
            Console.WriteLine("Local IP address detected as: {0} ", ipAddress.ToString());
        }

        private IPAddress LocalIPAddress()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return null;
            }

            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            Console.WriteLine(host.ToString());
            // IPv6 entries are skipped. When there are several IPv4 addresses, the first one
            // listed is used, so listening binds to that interface only.
            return host.AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
        }

        public bool StartListening()
        {
            // The port is read from settings each time listening starts.
            listeningPort = _settings.ListeningPort;
            IPEndPoint endPoint = new IPEndPoint(ipAddress, listeningPort);

            string loggingString = String.Format("Started listening on IP {0} port {1}",ipAddress, _settings.ListeningPort);            
            ExecNetworkInformationEvent(loggingString);
            _listeningEnabled = true;

            _listener = new TcpListener(ipAddress, listeningPort);
            try
            {
                _listener.Start();
            }
            catch (SocketException e)
            {
                // A port already in use, or an address that does not belong to this machine,
                // surfaces here as SocketException. The failure goes to the log, the console and
                // NetworkInformationEvent, the flag is cleared, and no loop thread is created.
                _currentServer.log.WriteCritical("Failed to open listening socket");
                Console.WriteLine("Socket exception while attemping to open listening port");
                RaiseNetworkInformationEvent("Failed to open listening socket");
                _listeningEnabled = false;
                return false;
            }
            Thread listenerThread = new Thread(ListeningLoop);
            // A background thread does not keep the process alive, so closing the application ends
            // the loop even without StopListening.
            listenerThread.IsBackground = true;
            listenerThread.Start();

            return true;
        }

        public void ListeningLoop()
        {
            TcpClient socket = null;
            // A local copy is used because StopListening sets _listener to null; the copy still
            // refers to the stopped listener.
            TcpListener listener = _listener;
            try
            { 
                    VendconnectServerConversation conversation = null;
                    while (_listeningEnabled)
                    {
                        Console.WriteLine("waiting for incoming connection");
                        // Blocks until a client connects. StopListening's call to Stop makes this
                        // throw SocketException, which is caught below and ends the loop.
                        socket = listener.AcceptTcpClient();
                        Console.WriteLine("Connection established");
                        conversation = new VendconnectServerConversation(socket, _currentServer);
                        // The conversation owns the client from here, so stopping leaves it open.
                        socket = null;
                        // The handlers are attached before the read thread starts, so events from
                        // the very first packet are not missed.
                        conversation.ErrorEvent += ExecErrorEvent;
                        conversation.PacketRecievedEvent += ExecPacketRecievedEvent;
                        conversation.PacketSentEvent += ExecPacketSentEvent;
                        conversation.InformationalEvent += ExecNetworkInformationEvent;
                        Thread networkThread = new Thread(conversation.networkReadLoop);
                        networkThread.IsBackground = true;
                        networkThread.Start();
                        // NewConnection handlers run on this listener thread, not on the UI
                        // thread.
                        ExecConversationCreatedEvent(conversation);
                    }
                    // Reached only when the loop condition turns false after an accept, and it
                    // ends only the most recent conversation.
                    conversation.End();
            }
            catch (SocketException e)
            {
                Console.WriteLine("SocketException: {0}", e);
            }
            catch (InvalidOperationException e)
            {
                // StopListening ran between the flag check and the accept call.
                Console.WriteLine("InvalidOperationException: {0}", e);
            }
            finally
            {
                // Closes a client that was accepted but not handed to a conversation.
                if (socket != null)
                    socket.Close();
            }
        }

        public void StopListening()
        {
            _listeningEnabled = false;

            if (_listener != null)
            {
                _listener.Stop();
            }
            _listener = null;

            // Reports the port from the last StartListening call.
            string loggingString = String.Format("Listening stopped on IP {0} port {1}", ipAddress, listeningPort);
            ExecNetworkInformationEvent(loggingString);

        }
	
        /// <summary>
        /// These Exec methods are public so they can serve as handlers for conversation events;
        /// each one raises the matching event on this object.
        /// </summary>
        public void ExecErrorEvent(string s)
        {
            RaiseErrorEvent(s);
        }

        void RaiseErrorEvent(string s)
        {
            if (ErrorEvent != null)
                ErrorEvent(s);
        }

        public void ExecNetworkInformationEvent(string s)
        {
            RaiseNetworkInformationEvent(s);
        }

        void RaiseNetworkInformationEvent(string s)
        {
            if (NetworkInformationEvent != null)
                NetworkInformationEvent(s);
        }

        public void ExecPacketSentEvent(PacketToReader packet)
        {
            RaisePacketSentEvent(packet);
        }

        void RaisePacketSentEvent(PacketToReader packet)
        {
            if (PacketSentEvent != null)
                PacketSentEvent(packet);
        }

        public void ExecPacketRecievedEvent(PacketFromReader packet)
        {
            RaisePacketRecievedEvent(packet);
        }

        void RaisePacketRecievedEvent(PacketFromReader packet)
        {
            if (PacketRecievedEvent != null)
            {
                PacketRecievedEvent(packet);
            }
        }


        public void ExecConversationCreatedEvent(VendconnectServerConversation conversation)
        {
            RaiseConversationCreatedEvent(conversation);
        }

        void RaiseConversationCreatedEvent(VendconnectServerConversation conversation)
        {
            if (NewConnection != null)
                NewConnection(conversation);
        }
    }
}
