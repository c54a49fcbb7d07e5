/*
 * Maps the protocol's command enums to and from their single wire characters and to display names.
 * It also gives the fixed payload length each command is expected to carry, and turns reader error
 * codes into readable text. There are two enum families, one per direction, and each has its own
 * pair of conversion methods, because the same character means different commands depending on
 * direction. Every mapping is a plain switch, and unmapped enum values or characters throw
 * ArgumentException; ErrorCodeToString instead falls back to a generic text. The class holds only
 * constants and stateless static methods, so calls can happen in any order.
 */
using System;
using System.Xml.Linq;

namespace VendconnectTestApp
{
    public static class VendConnenctUtil
    {
        /// <summary>
        /// Shared exception texts, so a caller catching ArgumentException sees the same message for
        /// a bad character or a bad enum value in any of the methods below that use them.
        /// </summary>
        public const string BadCommandCharMessage = "Invalid command character";
        public const string BadCommandEnumMessage = "Invalid command enum value";
        /// <summary>
        /// Length of the two-character "\r\n" that Packet.Terminator holds and that both packet
        /// ToString methods append.
        /// </summary>
        public const int terminatorLength = 2;
        /// <summary>
        /// Width of the display text in messages sent to the reader; ExpectedMessageLength adds it
        /// for the two commands that carry a message.
        /// </summary>
        public const int dislpayMessageLength = 32;

        /// <summary>
        /// Encodes a reader-to-server command as its wire character, and must stay the inverse of
        /// CharFromReaderToCommand so that text rebuilt by PacketFromReader.ToString parses back to
        /// the same command. Case is significant: 'c' is CancelSession while 'C' is ConfirmCancel,
        /// and 'd' and 'D' are two different disable commands.
        /// </summary>
        public static char CommandToChar(CommandsFromReader command)
        {
            switch (command)
            {
                case CommandsFromReader.Identity:
                    return 'I';
                case CommandsFromReader.VendRequest:
                    return 'R';
                case CommandsFromReader.VendSuccess:
                    return 'Y';
                case CommandsFromReader.VendFailed:
                    return 'F';
                case CommandsFromReader.BootRecord:
                    return 'B';
                case CommandsFromReader.CancelSession:
                    return 'c';
                case CommandsFromReader.ConfirmCancel:
                    return 'C';
                case CommandsFromReader.VendingMachineEnable:
                    return 'e';
                case CommandsFromReader.VendingMachineDisable:
                    return 'd';
                case CommandsFromReader.VendingMachineDisableByHealthControl:
                    return 'D';
                case CommandsFromReader.Error:
                    return 'X';
                default:
                    throw new ArgumentException(VendConnenctUtil.BadCommandEnumMessage);
            }            
        }

        /// <summary>
        /// Encodes a server-to-reader command. This alphabet overlaps the other direction: 'D' here
        /// is VendDenied, while from the reader it means VendingMachineDisableByHealthControl, so
        /// the overload must match the packet's direction.
        /// </summary>
        public static char CommandToChar(CommandsToReader command)
        {
            switch (command)
            {
                case CommandsToReader.StartSession:
                    return 'S';
                case CommandsToReader.VendDenied:
                    return 'D';
                case CommandsToReader.VendApproved:
                    return 'A';
                case CommandsToReader.Message:
                    return 'm';
                case CommandsToReader.EndSession:
                    return 'E';
                default:
                    throw new ArgumentException(VendConnenctUtil.BadCommandEnumMessage);
            }
        }

        /// <summary>
        /// Inverse of the CommandsFromReader overload of CommandToChar. Any character outside its
        /// eleven cases throws ArgumentException with BadCommandCharMessage, including one that is
        /// valid only in the other direction, such as 'S'.
        /// </summary>
        public static CommandsFromReader CharFromReaderToCommand(char ch)
        {
            

            switch (ch)
            {
                case 'I':
                    return CommandsFromReader.Identity;
                case 'R':
                    return CommandsFromReader.VendRequest;
                case 'Y':
                    return CommandsFromReader.VendSuccess;
                case 'F':
                    return CommandsFromReader.VendFailed;
                case 'B':
                    return CommandsFromReader.BootRecord;
                case 'c':
                    return CommandsFromReader.CancelSession;
                case 'C':
                    return CommandsFromReader.ConfirmCancel;
                case 'e':
                    return CommandsFromReader.VendingMachineEnable;
                case 'd':
                    return CommandsFromReader.VendingMachineDisable;
                case 'D':
                    return CommandsFromReader.VendingMachineDisableByHealthControl;
                case 'X':
                    return CommandsFromReader.Error;
                default:
                    throw new ArgumentException(VendConnenctUtil.BadCommandCharMessage);
            }
        }

        /// <summary>
        /// Inverse of the CommandsToReader overload of CommandToChar, covering five characters; for
        /// example 'D' gives VendDenied here, whereas CharFromReaderToCommand('D') gives
        /// VendingMachineDisableByHealthControl.
        /// </summary>
        public static CommandsToReader CharToReaderToCommand(char ch)
        {
            
            switch (ch)
            {
                case 'S':
                    return CommandsToReader.StartSession;
                case 'D':
                    return CommandsToReader.VendDenied;
                case 'A':
                    return CommandsToReader.VendApproved;
                case 'm':
                    return CommandsToReader.Message;
                case 'E':
                    return CommandsToReader.EndSession;
                default:
                    throw new ArgumentException(VendConnenctUtil.BadCommandCharMessage);
            }  
            
        }

        /// <summary>
        /// Tells whether a server-to-reader command carries display text and a display time. Only
        /// VendDenied and Message do, and these are the commands whose ExpectedMessageLength
        /// includes dislpayMessageLength; PacketToReader's five-argument constructor rejects the
        /// three commands that return false.
        /// </summary>
        public static bool CommandContainsMessage(CommandsToReader cmd)
        {
            switch (cmd)
            {
                case CommandsToReader.StartSession:
                    return false;
                case CommandsToReader.EndSession:
                    return false;
                case CommandsToReader.VendApproved:
                    return false;
                case CommandsToReader.VendDenied:
                    return true;
                case CommandsToReader.Message:
                    return true;
                default:
                    throw new ArgumentException(VendConnenctUtil.BadCommandCharMessage);
            }  
        }

        /// <summary>
        /// Reports whether a reader command has a fixed payload length; Identity returns false,
        /// which pairs with the -1 that ExpectedMessageLength returns for it.
        /// </summary>
        public static bool FixedLengthMessage(CommandsFromReader command)
        {
            switch (command)
            {
                case CommandsFromReader.Identity:
                    return false;
                case CommandsFromReader.VendRequest:
                    return true;
                case CommandsFromReader.VendSuccess:
                    return true;
                case CommandsFromReader.VendFailed:
                    return true;
                case CommandsFromReader.BootRecord:
                    return true;
                case CommandsFromReader.CancelSession:
                    return true;
                case CommandsFromReader.ConfirmCancel:
                    return true;
                case CommandsFromReader.VendingMachineEnable:
                    return true;
                case CommandsFromReader.VendingMachineDisable:
                    return true;
                case CommandsFromReader.VendingMachineDisableByHealthControl:
                    return true;
                case CommandsFromReader.Error:
                    return false;
                default:
                    throw new ArgumentException(VendConnenctUtil.BadCommandEnumMessage);
            }    
        }

        // Expected message length excludes terminator and command character, which is 2.
        public static int ExpectedMessageLength(CommandsFromReader command)
        {
            switch (command)
            {
                // -1 is a sentinel, not a usable length, so a caller must check FixedLengthMessage
                // before treating the result as a size.
                case CommandsFromReader.Identity:
                    return -1; // this command has variable characters

                // VendRequest, VendSuccess and VendFailed share the same length, and
                // PacketInfoToString reads MotorID and SelectionPrice from all three alike.
                case CommandsFromReader.VendRequest:
                    return 13;

                case CommandsFromReader.VendSuccess:
                    return 13;

                case CommandsFromReader.VendFailed:
                    return 13;

                case CommandsFromReader.BootRecord:
                    return 20;

                // The six short status commands, from CancelSession through Error, all expect the
                // same three-character payload.
                case CommandsFromReader.CancelSession:
                    return 3;

                case CommandsFromReader.ConfirmCancel:
                    return 3;

                case CommandsFromReader.VendingMachineEnable:
                    return 3;

                case CommandsFromReader.VendingMachineDisable:
                    return 3;

                case CommandsFromReader.VendingMachineDisableByHealthControl:
                    return 3;

                case CommandsFromReader.Error:
                    return 3;
                
                default:
                    throw new ArgumentException(VendConnenctUtil.BadCommandEnumMessage);
            }          
        }

        // Expected message length excludes terminator and command character, which is 2.
        public static int ExpectedMessageLength(CommandsToReader command)
        {
            switch (command)
            {
                // Commands without a message expect 9, and PacketToReader.ToString appends no text
                // for them because their _message stays null.
                case CommandsToReader.StartSession:
                    return 9;

                case CommandsToReader.VendDenied:
                    // 9 + 32 message + 2 display-time digits = 43 characters when a message packet is sent.
                    return 9 + VendConnenctUtil.dislpayMessageLength + 2;

                case CommandsToReader.VendApproved:
                    return 9;

                // Message uses the same 9 + 32 + 2 = 43 as VendDenied, because both append display
                // text followed by a two-digit display time.
                case CommandsToReader.Message:
                    return 9 + VendConnenctUtil.dislpayMessageLength + 2;

                case CommandsToReader.EndSession:
                    return 9;

                default:
                    // Unlike the CommandsFromReader overload, this exception text includes the
                    // offending value, e.g. "Invalid command enum valuegot :7" for an undefined
                    // cast of 7.
                    throw new ArgumentException("Invalid command enum valuegot :"+command);
            }
        }

        /// <summary>
        /// Readable names for logs and errors; CommandOutOfSequence uses this to name the rejected
        /// command, and an undefined value throws with the value appended.
        /// </summary>
        public static string CommandToString(CommandsFromReader command)
        {
            switch (command)
            {
                case CommandsFromReader.Identity:
                    return "Identity";
                    
                case CommandsFromReader.VendRequest:
                    return "VendRequest";
                    
                case CommandsFromReader.VendSuccess:
                    return "VendSuccess";
                    
                case CommandsFromReader.VendFailed:
                    return "VendFailed";
                    
                case CommandsFromReader.BootRecord:
                    return "BootRecord";

                case CommandsFromReader.CancelSession:
                    return "CancelSession";
                    
                case CommandsFromReader.ConfirmCancel:
                    return "ConfirmCancel";
                    
                case CommandsFromReader.VendingMachineEnable:
                    return "VendingMachineEnable";
                    
                case CommandsFromReader.VendingMachineDisable:
                    return "VendingMachineDisable";
                    
                case CommandsFromReader.VendingMachineDisableByHealthControl:
                    return "VendingMachineDisableByHealthControl";
                    
                case CommandsFromReader.Error:
                    return "Error";
                    
                default:
                    throw new ArgumentException("Invalid command enum valuegot :" + command);
            }
        }

        /// <summary>
        /// Turns a reader-reported error code into text for the error event and the log. It never
        /// throws: any code outside the eight listed cases yields the generic unknown-code text, so
        /// an unrecognised code still produces a message.
        /// </summary>
        public static string ErrorCodeToString(Errors errorCode)
        { 
            switch (errorCode)
            {
                case Errors.InvalidBalanceCharacter:
                    return "Balance out of bounds";
                    
                case Errors.BalanceSignMissing:
                    return "Invalid balance sign provided";
                    
                case Errors.InvalidDisplayCharacter:
                    return "Invalid character found in display string";
                    
                case Errors.TimeOutOfBounds:
                    return "Invalid display time, out of bounds";
                    
                case Errors.InvalidTimeCharacter:
                    return "Invalid character found in display time";
                    
                case Errors.IncorrectLength:
                    return "Message length was incorrect";
                    
                case Errors.PIN:
                    return "User was entering PIN, display request could not be processed";
                    
                case Errors.RxOverflow:
                    return "Overflow in reader Rx buffer";
                    
                default:
                    return "Unknown/Invalid error code recieved";
            }
        }


        /// <summary>
        /// Name lookup for server-to-reader commands, throwing with BadCommandEnumMessage on an
        /// undefined value.
        /// </summary>
        public static string CommandToString(CommandsToReader command)
        {
            switch (command)
            {
                case CommandsToReader.StartSession:
                    return "StartSession";

                case CommandsToReader.VendDenied:
                    return "VendDenied";

                case CommandsToReader.VendApproved:
                    return "VendApproved";

                case CommandsToReader.Message:
                    return "Message";

                case CommandsToReader.EndSession:
                    return "EndSession";

                default:
                    throw new ArgumentException(VendConnenctUtil.BadCommandEnumMessage);
            }
        }



    }
}
