/*
 * Models protocol packets in both directions and renders them as the text that is sent or logged.
 * The abstract base holds the reader ID, the raw text and the hardware type that both directions
 * share. PacketFromReader holds a reader command with an optional data string, and PacketToReader
 * holds a server command with a signed balance and optional display text and time. ToString builds
 * the wire form from VendConnenctUtil's command characters and the shared terminator.
 * PacketInfoToString builds a readable summary, and for incoming packets it does this by calling
 * Parser on the packet itself.
 */
using System;
using System.Linq;
using System.Text;

namespace VendconnectTestApp
{
    #region Packet base class

    public abstract class Packet
    {
        /// <summary>
        /// Static and writable, so every packet of either direction appends the same terminator;
        /// its two characters match VendConnenctUtil.terminatorLength.
        /// </summary>
        public static string Terminator = "\r\n";
        public string _readerID;
        /// <summary>
        /// The conversation sets this from ToString just before sending, so for outgoing packets it
        /// holds the exact text written to the stream.
        /// </summary>
        public string RawData;
        public ReaderHardwareType HardwareVersion;

    }
    #endregion

    public class PacketFromReader : Packet
    {
        public CommandsFromReader _command;
        public string _data;

        public PacketFromReader()
        {
            _readerID = null;
            _data = null;
        }


        public PacketFromReader(string ReaderID, CommandsFromReader command, string data)
        {
            _readerID = ReaderID;
            _command = command;
            _data = data;
        }



        /// <summary>
        /// Rebuilds wire text as reader ID, comma, command character, then an optional comma and
        /// data, then the terminator; for example "R1", Identity and data "ABC" give
        /// "R1,I,ABC\r\n", and a null _data also drops the second comma.
        /// </summary>
        public override string ToString()
        {
            StringBuilder returnString = new StringBuilder();
            returnString.Append(_readerID);
            returnString.Append(',');
            returnString.Append(VendConnenctUtil.CommandToChar(_command));
            if (_data != null)
            {
                returnString.Append(',');
                returnString.Append(_data);               
            }
            returnString.Append(PacketFromReader.Terminator);

            return returnString.ToString();
        }

        public string PacketInfoToString()
        {
            StringBuilder returnString = new StringBuilder();
            returnString.Append("Reader ID: " + _readerID);
           

            if (_command == CommandsFromReader.VendFailed
             || _command == CommandsFromReader.VendSuccess
             || _command == CommandsFromReader.VendRequest)
            {
                returnString.Append(" MotorID: " + Parser.MotorID(this));
                returnString.Append(" SelectionPrice: " + Parser.SelectionPrice(this));
            }

            
            // The number of auth fields shown follows NumberAuthTypesProvided, and any count other
            // than 1, 2 or 3 adds nothing beyond the reader ID.
            if (_command == CommandsFromReader.Identity)
            {
                switch (Parser.NumberAuthTypesProvided(this))
                {
                    case 1:
                        returnString.Append(" Auth1: " + Parser.ExtractPrimaryAuth(this)); 
                        break;
                    case 2:
                        returnString.Append(" Auth1: " + Parser.ExtractPrimaryAuth(this));
                        returnString.Append(" Auth2: " + Parser.ExtractSecondaryAuth(this));
                        break;
                    case 3:
                        returnString.Append(" Auth1: " + Parser.ExtractPrimaryAuth(this));
                        returnString.Append(" Auth2: " + Parser.ExtractSecondaryAuth(this));
                        returnString.Append(" Auth3: " + Parser.ExtractTertiaryAuth(this));
                        break;
                }
            }
            

            return returnString.ToString();
        }
    }



    public class PacketToReader : Packet
    {
        public CommandsToReader _command;
        public int _balance;
        public string _message;
        public int _timeToDisplay;


        /// <summary>
        /// Leaves _command at its default enum value. VendRequest in the conversation uses this
        /// constructor and then assigns every field directly, which bypasses the command checks the
        /// other two constructors make.
        /// </summary>
        public PacketToReader()
        {
            _readerID = null;
            _balance = 0;
            _message = null;
            _timeToDisplay = 0;
        }

        /// <summary>
        /// For commands sent without display text. Message is rejected because it needs text, while
        /// VendDenied is allowed here and then goes out with only a balance.
        /// </summary>
        public PacketToReader(string readerID, CommandsToReader command, int balance)
        {
            if (command == CommandsToReader.Message)
            {
                throw new ArgumentException("Invalid packet constructor, this command requires a message");
            }

            _readerID = readerID;
            _command = command;
            _balance = balance;
            _message = null;
            _timeToDisplay = 0;
        }

        /// <summary>
        /// For commands that carry display text; the three commands rejected here are exactly those
        /// for which CommandContainsMessage returns false.
        /// </summary>
        public PacketToReader(string readerID, CommandsToReader command, int balance, string message, int timeToDisplayMessage)
        {
            if(command == CommandsToReader.StartSession 
            || command == CommandsToReader.VendApproved
            || command == CommandsToReader.EndSession)
            {
                throw new ArgumentException("Invalid packet constructor, this command has no message");
            }

            _readerID = readerID;
            _command = command;
            _balance = balance;
            _message = message;
            _timeToDisplay = timeToDisplayMessage;
        }

        /// <summary>
        /// Writes the reader ID, ';', the command character, a sign and the balance padded to at
        /// least five digits, then optional text and a two-digit display time. For example ("R1",
        /// StartSession, 250) gives "R1;S+00250\r\n", a balance of -42 is written as "-00042", and
        /// a Message with time 3 ends in its text followed by "03".
        /// </summary>
        public override string ToString()
        {
            StringBuilder returnString = new StringBuilder();
            returnString.Append(_readerID);
            returnString.Append(';');
            returnString.Append(VendConnenctUtil.CommandToChar(_command));
            
            // Zero counts as non-negative, so a balance of 0 is sent as "+00000".
            if (_balance >= 0)
            {
                returnString.Append('+');
                returnString.Append(_balance.ToString("D5"));
            }
            else
            {
                returnString.Append('-');
                returnString.Append((-_balance).ToString("D5"));
            }

            // The text is appended as given, with no padding or trimming to dislpayMessageLength,
            // so its length depends on the string the caller supplies.
            if (_message != null)
            {
                returnString.Append(_message);
                returnString.Append(_timeToDisplay.ToString("D2"));
            }

            returnString.Append(Packet.Terminator);

            return returnString.ToString();
        }


        public string PacketInfoToString()
        {
            StringBuilder returnString = new StringBuilder();
            returnString.Append("Reader ID: " + _readerID);
            returnString.Append(" Command: " + _command);
            returnString.Append(" Balance: " + _balance);
            if (_message != null)
            {
                returnString.Append(" Message: " + _message);
                returnString.Append(" Display time: " + _timeToDisplay);
            }
            
            return returnString.ToString();
        }
    }

}
