/*
 * Runs one reader connection from the server's side. It reads ASCII text from a TCP stream, strips
 * connection banners, parses each chunk into a reader packet and answers according to a small
 * state machine. Incoming text flows from networkReadLoop to processIncoming to
 * _handleIncomingCommand, which checks the current state before dispatching to a handler. Handlers
 * call back into the owning server for authentication, vend approval, balance updates and boot
 * records, then send replies through processOutgoing. _conversationState holds the machine's state
 * and _currentUser the user whose balance is quoted and charged, and four events report every
 * parsed packet, every sent packet, errors and notes.
 */
using System;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Text;
using System.Threading;

namespace VendconnectTestApp
{
    public class VendconnectServerConversation
    {

        /// <summary>
        /// Legal transitions are enforced in _handleIncomingCommand: Identity only from initial or
        /// sessionComplete, VendRequest only once authenticated, VendSuccess only during
        /// vendSession, VendFailed during vendSession or, once a user is set, error.
        /// </summary>
        private enum ConversationStates
        {
            initial,
            authenticated,
            authentication_fail,
            error,
            vendSession,
            sessionComplete
        };

        /// <summary>
        /// Display texts used in the out-of-sequence error message; the default branch applies only
        /// to an undefined cast value.
        /// </summary>
        private static string ConversationStateToString(ConversationStates state)
        {
            switch (state)
            {
                case ConversationStates.initial:
                    return "Pre authentication";
                case ConversationStates.error:
                    return "Error";
                case ConversationStates.authenticated:
                    return "Authentication success";
                case ConversationStates.authentication_fail:
                    return "Authentication failure";
                case ConversationStates.sessionComplete:
                    return "Session complete";
                case ConversationStates.vendSession:
                    return "Vend in session";
                default:
                    return "Invalid conversation state";
            }
        }

        private TcpClient _currentTCPclient = null;
        private NetworkStream _networkStream = null;
        /// <summary>
        /// Built by the constructor from the local endpoint; a chunk that starts with it has that
        /// prefix removed before parsing.
        /// </summary>
        private string _xPortString = null;
        private User _currentUser = null;

        private VendconnectTestServer _serverInstance;

        private ConversationStates _conversationState;   

        /// <summary>
        /// Cleared by End; networkReadLoop tests it before each Read, so a handler that ends the
        /// session stops the loop after the current chunk.
        /// </summary>
        public bool conversationActive = true;

        public event InformationalEvent ErrorEvent;

        public event InformationalEvent InformationalEvent;

        public event IncomingPacket PacketRecievedEvent;

        public event OutgoingPacket PacketSentEvent;





        /// <summary>
        /// Needs an already connected client, because GetStream and the local endpoint are read at
        /// once. The expected banner is 'C', the local address, '/', the port and a newline.
        /// Registering with the server replaces its currentConversation, so only the newest
        /// conversation is reachable from there.
        /// </summary>
        public VendconnectServerConversation(TcpClient clientConnection, VendconnectTestServer serverInstance)
        {
            _currentTCPclient = clientConnection;
            _networkStream = _currentTCPclient.GetStream();
            string addr = ((System.Net.IPEndPoint)_currentTCPclient.Client.LocalEndPoint).Address.ToString();
            string port = ((System.Net.IPEndPoint)_currentTCPclient.Client.LocalEndPoint).Port.ToString();
            _xPortString = "C"+addr+"/"+port + '\n';
            _conversationState = ConversationStates.initial;
            _serverInstance = serverInstance;
            _serverInstance.RegisterConversation(this);
        }

        /// <summary>
        /// Presets the user; a successful Identity later overwrites it with whatever
        /// AuthenticateUser returns.
        /// </summary>
        public void setUser(User currentUser)
        {
            _currentUser = currentUser;
        }


        // Entry point to deal with network IO -------------------------------------------

        public void networkReadLoop()
        {
            // Each Read returns up to 256 bytes, and each chunk is decoded and handled as one
            // string, so the parser sees exactly what a single Read returned.
            Byte[] bytes = new Byte[256];
            string data = null;

            // Loop to receive all the data sent by the client.
            try
            {
                int i;
                // The flag is tested before Read, so once a handler calls End the loop exits
                // without reading again; a Read returning 0 means the peer closed the connection.
                while (conversationActive && (i = _networkStream.Read(bytes, 0, bytes.Length)) != 0)
                {
                    // Translate data bytes to a ASCII string.
                    data = System.Text.Encoding.ASCII.GetString(bytes, 0, i);
                    Console.WriteLine("Received: {0}", data);
                    processIncoming(data);
                }
            }
            catch (System.IO.IOException e)
            {
                Console.WriteLine("Caught exception {0}", e.Message);
            }
            finally
            {
                Console.WriteLine("Connection closed");
                // Runs on every exit path, including after End has already closed the client.
                _currentTCPclient.Close();
            }
            
        }

        /// <summary>
        /// Stops the read loop and closes the socket; the handlers that finish or reject a session
        /// call it, so nothing more is processed on this connection.
        /// </summary>
        public void End()
        {
            conversationActive = false;
            _currentTCPclient.Close();            
        }
        // End Entry Point ---------------------------------------------

        public void processIncoming(string rawString)
        {
            //check for TCP associated signals
            if (rawString == "C0.0.0.0/0")
            {
                // The reset banner must match the whole chunk exactly, and it is reported and
                // dropped without parsing or any change of state.
                Console.WriteLine("xPort reset recieved");
                _serverInstance.log.WriteInformation("xPort reset recieved");
                ExecInformationalEvent("xPort reset recieved");
                return;
            }
            else if (rawString.StartsWith(_xPortString))
            {
                Console.WriteLine("xPort string recieved");
                // Only the banner prefix is removed; whatever follows the newline in the same
                // chunk goes on to the parser.
                rawString = rawString.Remove(0, _xPortString.Length);
                _serverInstance.log.WriteInformation("xPort string recieved");
            }

            // Parse as normal
            _handleIncomingCommand(rawString);            
        }

        private void _handleIncomingCommand(string rawString)
        {
            try
            {
                // Parse failures surface as ArgumentException and land in the catch below, which
                // sets the error state but leaves the connection open.
                PacketFromReader packet = Parser.ParseStringFromReader(rawString);

                // Raised before the state check, so subscribers also see packets that are then
                // rejected as out of sequence.
                ExecPacketRecievedEvent(packet);

                switch (packet._command)
                {
                    case CommandsFromReader.Identity:
                        // Identity starts a new session only from initial or sessionComplete; from
                        // authentication_fail or any other state it ends the connection.
                        if (_conversationState == ConversationStates.initial || _conversationState == ConversationStates.sessionComplete)
                        {
                            IdentityRecieved(packet);
                        }
                        else
                        {
                            CommandOutOfSequence(packet);
                        }
                        break;
                    case CommandsFromReader.VendRequest:
                        // A vend request needs the authenticated state, so a second request after
                        // the first has moved the state to vendSession is rejected.
                        if (_conversationState == ConversationStates.authenticated)
                        {
                            VendRequest(packet);
                        }
                        else
                        {
                            CommandOutOfSequence(packet);
                        }
                        break;
                    // BootRecord, CancelSession, ConfirmCancel, Error and the three enable and
                    // disable notices are accepted in any state.
                    case CommandsFromReader.BootRecord:
                        BootRecord(packet);
                        break;
                    case CommandsFromReader.VendFailed:
                        // VendFailed is also allowed from error so that a reader that reported a
                        // fault mid-vend can still close the session with EndSession; an error
                        // before identifying leaves no user, so that VendFailed is out of sequence.
                        if(_conversationState == ConversationStates.vendSession || (_conversationState == ConversationStates.error && _currentUser != null))
                        {
                            VendFailed(packet);
                        }
                        else
                        {
                            CommandOutOfSequence(packet);
                        }
                        break;
                    case CommandsFromReader.VendSuccess:
                        // Only vendSession allows VendSuccess, and that state follows any
                        // VendRequest reply, whether the vend was approved or denied.
                        if(_conversationState == ConversationStates.vendSession)
                        {
                            VendSuccess(packet);
                        }
                        else
                        {
                            CommandOutOfSequence(packet);
                        }
                        break;
                    case CommandsFromReader.CancelSession:
                        CancelSession(packet);
                        break;
                    case CommandsFromReader.ConfirmCancel:
                        ConfirmCancel(packet);
                        break;
                    case CommandsFromReader.Error:
                        ReaderError(packet);
                        break;
                    case CommandsFromReader.VendingMachineEnable:
                        ExecInformationalEvent("Vending machine enable packet received");
                        break;
                    case CommandsFromReader.VendingMachineDisable:
                        ExecInformationalEvent("Vending machine disable packet received");
                        break;
                    case CommandsFromReader.VendingMachineDisableByHealthControl:
                        ExecInformationalEvent("Vending machine disabled by health control");
                        break;
                    default:
                        // Reached only for an enum value that has no case above, and the session
                        // is then closed.
                        _serverInstance.log.WriteCritical("Unknown command recieved");
                        ExecErrorEvent("Unknown command recieved");
                        End();
                        break;
                }
            }
            catch (ArgumentException e)
            {
                // Any ArgumentException from parsing or from a handler, such as ProcessBootRecord,
                // is logged together with the raw text. The state then becomes error, so later
                // Identity, VendRequest and VendSuccess packets are rejected as out of sequence.
                ExecErrorEvent(e.ToString() + "packet: "+rawString);
                _serverInstance.log.WriteCritical(e.ToString() + "packet: " + rawString);
                _conversationState = ConversationStates.error;
            }
        }


        public void processOutgoing(PacketToReader packet)
        {
            string rawString = packet.ToString();
            // The exact wire text is stored in RawData, and the sent event fires before the write,
            // so subscribers see the packet even if the write then fails.
            packet.RawData = rawString;
            ExecPacketSentEvent(packet);

            Byte[] data = System.Text.Encoding.ASCII.GetBytes(rawString);
            // Pauses the read-loop thread by the configured TxDelay before every send, which also
            // delays handling of the next incoming chunk.
            Thread.Sleep(_serverInstance.settings.TxDelay);
            // ASCII gives one byte per character, so the string length equals the byte count.
            _networkStream.Write(data, 0, rawString.Length);  
        }


        public void ReaderError(PacketFromReader packet)
        {
            // Moves to error without ending the connection; if a user was already set, a later
            // VendFailed can still close the session.
            _conversationState = ConversationStates.error;
            Errors error = Parser.GetVendConnectErrorCode(packet);
            string errorMsg = "Reader error: " + VendConnenctUtil.ErrorCodeToString(error);
            ExecErrorEvent(errorMsg);
            _serverInstance.log.WriteError(errorMsg);
        }


        

        public void CommandOutOfSequence(PacketFromReader packet)
        {
            // Formatted before the state changes, so the message names the state that rejected the
            // command.
            string errorMsg = string.Format("Command out of sequence, current command: {0}, current conversation state: {1}",
                                            VendConnenctUtil.CommandToString(packet._command), 
                                            ConversationStateToString(_conversationState));
            _conversationState = ConversationStates.error;
            ExecErrorEvent(errorMsg);
            _serverInstance.log.WriteCritical(errorMsg);
            End();

        }


        public void CancelSession(PacketFromReader packet)
        {
            // Cancel and ConfirmCancel both mark the session complete and close the connection,
            // and neither sends a reply.
            _conversationState = ConversationStates.sessionComplete;
            End();
        }

        public void ConfirmCancel(PacketFromReader packet)
        {
            _conversationState = ConversationStates.sessionComplete;
            End();
        }


        public void IdentityRecieved(PacketFromReader packet)
        {            
            try
            {
                // AuthenticateUser refuses by throwing InvalidCredentialException. On success the
                // reply is StartSession with the user's balance, and the state advances only after
                // that send returns.
                _currentUser = _serverInstance.AuthenticateUser();
                PacketToReader responsePacket = new PacketToReader(packet._readerID, CommandsToReader.StartSession, _currentUser.Balance);
                processOutgoing(responsePacket);
                _conversationState = ConversationStates.authenticated;
            }
            catch(InvalidCredentialException)
            {
                // A refusal answers VendDenied with balance 0 and no text. From
                // authentication_fail, both Identity and VendRequest are then out of sequence.
                _conversationState = ConversationStates.authentication_fail;
                ExecInformationalEvent("Authentication failed");
                PacketToReader responsePacket = new PacketToReader(packet._readerID, CommandsToReader.VendDenied, 0);
                processOutgoing(responsePacket);
            }
        }

        public void VendRequest(PacketFromReader packet)
        {
            int motorId = Parser.MotorID(packet);
            int selectionPrice = Parser.SelectionPrice(packet);

            // The packet's reader ID is passed as the machine ID.
            bool approved = _serverInstance.ApproveVend(_currentUser, packet._readerID, motorId ,selectionPrice);

            PacketToReader responsePacket = new PacketToReader();
            responsePacket._readerID = packet._readerID;

            if (approved)
            {
                responsePacket._command = CommandsToReader.VendApproved;
                responsePacket._balance = _currentUser.Balance;
                responsePacket._message = null;                 
            }
            else
            {
                responsePacket._command = CommandsToReader.VendDenied;
                responsePacket._balance = _currentUser.Balance;
                // A denial while DenyNextVendOverride is set can only come from that override,
                // because ApproveVend checks it straight after AllowNextVendOverride; the override
                // text then replaces the normal denial text.
                if (_serverInstance.settings.DenyNextVendOverride)
                {
                    responsePacket._message = _serverInstance.settings.VendDenyOverrideMessage;
                }
                else
                {
                    responsePacket._message = _serverInstance.settings.VendDeniedMessage;                    
                }
                // Written as "10"; together with the text it forms the message part counted in
                // ExpectedMessageLength(VendDenied).
                responsePacket._timeToDisplay = 10;
            }
            
            // Set for both outcomes and before the send, so the reader's next VendSuccess or
            // VendFailed is accepted even after a denial.
            _conversationState = ConversationStates.vendSession;
            processOutgoing(responsePacket);
            
        }



        public void VendSuccess(PacketFromReader packet)
        {
            int motorId = Parser.MotorID(packet);
            int selectionPrice = Parser.SelectionPrice(packet);

            // The server deducts its item cost from the user object. With a balance of 500 and a
            // VendPrice of 120, the reply is EndSession with 380, written as "+00380", and the
            // connection then closes.
            int newUserBalance = _serverInstance.UpdateUserBalance(_currentUser, packet._readerID, motorId , selectionPrice);

            PacketToReader responsePacket = new PacketToReader(packet._readerID, CommandsToReader.EndSession, newUserBalance);
            processOutgoing(responsePacket);

            End();
        }


        public void VendFailed(PacketFromReader packet)
        {
            // A failed vend is not charged, so EndSession repeats the current balance.
            // _currentUser is set here because vendSession is reachable only after authentication,
            // and the error path checks it for null.
            PacketToReader responsePacket = new PacketToReader(packet._readerID, CommandsToReader.EndSession, _currentUser.Balance);
            processOutgoing(responsePacket);

            End();
        }

        public void BootRecord(PacketFromReader packet)
        {
            // The parsed record is stored first. If this throws an ArgumentException, no
            // acknowledgement is sent and the catch in _handleIncomingCommand sets the error
            // state.
            _serverInstance.ProcessBootRecord(packet);

            // The acknowledgement is a Message with balance 0 and display time 3, which is sent as
            // "03".
            PacketToReader responsePacket = new PacketToReader(packet._readerID, CommandsToReader.Message, 0,
                                                                _serverInstance.settings.BootRecordReceivedMessage, 3);
            processOutgoing(responsePacket);
        }




        /////////////// Events ////////////////////////////


        public void ExecErrorEvent(string s)
        {
            // Each public Exec method forwards to a private Raise method, which skips the call
            // when there are no subscribers.
            RaiseErrorEvent(s);
        }

        private void RaiseErrorEvent(string s)
        {
            if (ErrorEvent != null)
            {
                ErrorEvent(s);
            }
        }

        public void ExecInformationalEvent(string s)
        {
            RaiseInformationalEvent(s);
        }

        private void RaiseInformationalEvent(string s)
        {
            if (InformationalEvent != null)
            {
                InformationalEvent(s);
            }
        }

        public void ExecPacketSentEvent(PacketToReader packet)
        {
            RaisePacketSentEvent(packet);
        }

        private void RaisePacketSentEvent(PacketToReader packet)
        {
            if (PacketSentEvent != null)
            {
                PacketSentEvent(packet);
            }
        }

        public void ExecPacketRecievedEvent(PacketFromReader packet)
        {
            RaisePacketRecievedEvent(packet);
        }

        private void RaisePacketRecievedEvent(PacketFromReader packet)
        {
            if (PacketRecievedEvent != null)
            {
                PacketRecievedEvent(packet);
            }
        }


    }

}
