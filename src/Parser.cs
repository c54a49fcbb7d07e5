/*
 * Turns raw reader strings into packet objects and pulls typed fields out of parsed packets.
 * Strings from the reader are comma-separated into a reader ID, one command character and optional
 * data. Strings sent to the reader put ';' after the reader ID and then fixed-position fields.
 * Both parse methods first require the terminator, map the command character to an enum through
 * VendConnenctUtil and compare lengths with ExpectedMessageLength, throwing ArgumentException on a
 * mismatch. The utility methods take an already parsed PacketFromReader, check its command where
 * required and read fields out of its data.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Windows;

namespace VendconnectTestApp
{
    public static class Parser
    {

        public const string NoTerminatorFoundMessage = "String not terminated correctly";
        public const string InvalidCommandMessage = "Invalid command in packet";

        static char[] fromReaderDelimeterChars = new char[] { ',' };
        static char[] toReaderDelimeterChars = new char[] { ';' };
        static char[] AuthDelimeter = new char[] { '|' };


        /// <summary>
        /// Both parse methods run this first; a null string throws NullReferenceException here
        /// rather than returning false.
        /// </summary>
        public static bool CorrectlyTerminated(string vendconnectString)
        {
            return vendconnectString.EndsWith(Packet.Terminator);
        }


        #region Parsing to VendPacket
        public static PacketFromReader ParseStringFromReader(string packetString)
        {

            // packet mut end in '\r' per DEX UCS spec
            if (!CorrectlyTerminated(packetString))
            {
                throw new ArgumentException(NoTerminatorFoundMessage, "packetString");
            }


            // The limit of three keeps commas inside the data: "R1,X,ab,cd" plus the terminator
            // splits into "R1", "X" and "ab,cd" plus the terminator.
            string[] parts = packetString.Split(fromReaderDelimeterChars, 3);

            // get rid of the final push if present
            int final = parts.Length - 1;
            // Stripping comes before the one-character command check, so a packet with no data,
            // such as "R1,X" plus the terminator, still yields the command "X".
            if (parts[final].EndsWith(Packet.Terminator))
            {
                parts[final] = parts[final].Substring(0, (parts[final].LastIndexOf(Packet.Terminator)));
            }

            if (parts[1].Length != 1)
            {
                throw new ArgumentException(InvalidCommandMessage, "packetString");
            }
       
            // convert the command to the corresponding enum
            CommandsFromReader command = VendConnenctUtil.CharFromReaderToCommand(parts[1][0]);

            PacketFromReader packet = new PacketFromReader();
            // RawData keeps the full string, terminator included, while the fields below are
            // trimmed.
            packet.RawData = packetString;
            packet._command = command;
            packet._readerID = parts[0];

            // if the length is 2, then we have no data
            // (do not include dectreader bite or terminator)
            if (parts.Length == 2)
            {
                packet._data = null;
            }
            else // we have a message portion
            {
                
                // if the command has a fixed length (the various vend), ensure message
                // is as expected
                if ((VendConnenctUtil.FixedLengthMessage(command)) &&
                    !(parts[1].Length 
                        + parts[2].Length 
                        + 1 //  account for ',', not in the split string^^
                        + Packet.Terminator.Length 
                    == VendConnenctUtil.ExpectedMessageLength(command)))
                        
                {
                    // ExpectedMessageLength counts from the command character through the
                    // terminator, leaving out the reader ID and its comma. With 10 data characters
                    // and a 1-character terminator, the total is 1 + 10 + 1 + 1 = 13.
                    throw new ArgumentException("Invalid message length", "packetString");
                }

                packet._data = parts[2];
            }

            return packet;
        }


        public static PacketToReader ParseStringToReader(string packetString)
        {

            // packet mut end in '\r' per DEX UCS spec
            if (!CorrectlyTerminated(packetString))
            {
                throw new ArgumentException(NoTerminatorFoundMessage, "packetString");
            }

            // The reader ID is everything before the first ';'. The rest, terminator included,
            // holds all the fixed-position fields.
            string[] parts = packetString.Split(toReaderDelimeterChars, 2);


            string nonReaderIDPart = parts[1];

            // convert the command to the corresponding enum
            CommandsToReader command = VendConnenctUtil.CharToReaderToCommand(nonReaderIDPart[0]);


            // The terminator is not stripped in this direction, so the expected length includes
            // it, and every command is length-checked.
            if (nonReaderIDPart.Length
                != VendConnenctUtil.ExpectedMessageLength(command))
            {
                throw new ArgumentException("Invalid message length", "packetString");
            }

            PacketToReader packet = new PacketToReader();
            packet.RawData = packetString;
            packet._command = command;
            packet._readerID = parts[0];



            // Layout after the reader ID: index 0 is the command, 1 the sign, and 2 to 6 a
            // five-digit balance. Message commands then carry display text from index 7 and a
            // two-digit time at 39.
            char sign = nonReaderIDPart[1]; // index of the sign byte

            int balance = 0;
            if (sign == '+')
            {
                // For example, "+00150" gives 150 and "-00150" gives -150. A non-digit among the
                // five places throws FormatException from Convert.ToInt32.
                balance = Convert.ToInt32(nonReaderIDPart.Substring(2, 5));
            }
            else if (sign == '-')
            {
                balance = -1 * Convert.ToInt32(nonReaderIDPart.Substring(2, 5));
            }
            else
            {
                throw new ArgumentException("Bad balance format", "packetString");
            }

            packet._balance = balance;

            if (VendConnenctUtil.CommandContainsMessage(command))
            {
                // The time field at index 39 directly follows the message only when
                // dislpayMessageLength is 32 (7 + 32 = 39).
                packet._message = nonReaderIDPart.Substring(7, VendConnenctUtil.dislpayMessageLength);
                packet._timeToDisplay = Convert.ToInt32(nonReaderIDPart.Substring(39, 2));
            }
            else
            {
                packet._message = null;
                packet._timeToDisplay = 0;
            }

            return packet;
        }

        #endregion

        #region utility functions
        /// <summary>
        /// Takes the text after the first comma of the data and reads it as hex, so "x,1A" gives
        /// 26. Any command other than the three vend commands throws ArgumentException.
        /// </summary>
        public static int MotorID(PacketFromReader packet)
        {
            if (packet._command != CommandsFromReader.VendRequest
                && packet._command != CommandsFromReader.VendSuccess
                && packet._command != CommandsFromReader.VendFailed)
            {
                throw new ArgumentException(InvalidCommandMessage, "packet");
            }


            string[] parts = packet._data.Split(fromReaderDelimeterChars, 2);

            // the motors IDs are always sent out in hex
            int motorID = Convert.ToInt32(parts[1], 16);

            return motorID;
        }

        public static int SelectionPrice(PacketFromReader packet)
        {
            //we don't check that that the command is correct, because the command column can be
            //multiple things, as long as the data that was preset conforms to the expected
            //Selection Price data


            // the data format is as follows: 
            //selection price in 6 bytes ascii in atm format
            //if the selction price is out of range [-99.9999, 999.9999] it is set so the closest bound
            //it also prints two more decimal places than it needs to 'make it match the display" whatever that means
            string[] parts = packet._data.Split(fromReaderDelimeterChars, 2);

            string selectionPrice = parts[0];

            //remove the decimal
            string numericalDigitsString = selectionPrice.Replace(".", "");
            // Removing the dot keeps whatever scale the digits had: "1.50" gives 150 but "1.5"
            // gives 15. Results are therefore comparable only between packets sent with the same
            // number of decimal places.
            int selPriceInt = Convert.ToInt32(numericalDigitsString);


            return selPriceInt;
        }

        public static BootRecord ParseBootRecord(PacketFromReader packet)
        {
            if (packet._command != CommandsFromReader.BootRecord)
                        {
                throw new ArgumentException(InvalidCommandMessage, "packet");
            }

            string[] parts = packet._data.Split(fromReaderDelimeterChars, 2);
            // Only the text before the first comma is read. It needs at least 16 characters, or
            // the indexing below throws.
            string bootRecordData = parts[0];


            BootRecord bootRecord = new BootRecord();
            bootRecord.ReaderID = packet._readerID;
            bootRecord.ReaderVersion = bootRecordData.Substring(0, 4);
            // Each flag is true only for an uppercase 'Y'; 'y', 'N' or any other character reads
            // as false.
            bootRecord.ShowPIN = (bootRecordData[4] == 'Y');
            bootRecord.ShowBalance = (bootRecordData[5] == 'Y');
            bootRecord.StartDisable = (bootRecordData[6] == 'Y');
            bootRecord.RS232CardReader = (bootRecordData[7] == 'Y');
            bootRecord.PINRequired = (bootRecordData[8] == 'Y');
            bootRecord.PINOnly = (bootRecordData[9] == 'Y');
            // GetNumericValue returns -1 for a non-digit, so a bad length character yields a
            // PINLength of -1 rather than an exception.
            bootRecord.PINLength = (int)(Char.GetNumericValue(bootRecordData[10]));
            bootRecord.UseTransactionNumbers = (bootRecordData[11] == 'Y');
            bootRecord.ShortBirthDayFormat = (bootRecordData[12] == 'Y');
            bootRecord.BirthDayEntry = (bootRecordData[13] == 'Y');
            bootRecord.AllowMDBDisable = (bootRecordData[14] == 'Y');
            bootRecord.SendEnableDisable = (bootRecordData[15] == 'Y');


            return bootRecord;
        }

        public static Errors GetVendConnectErrorCode(PacketFromReader packet)
        {
            if (packet._command != CommandsFromReader.Error)
            {
                throw new ArgumentException(InvalidCommandMessage, "packet");
            }

            // Only the first data character matters, and case is significant, so 'T' and 't' map
            // to different errors. An unknown character is written to the console and then thrown
            // as ArgumentOutOfRangeException.
            switch (packet._data[0])
            {
                case 'B':
                    return Errors.InvalidBalanceCharacter;
                case 'C':
                    return Errors.InvalidDisplayCharacter;
                case 'L':
                    return Errors.IncorrectLength;
                case 'O':
                    return Errors.RxOverflow;
                case 'P':
                    return Errors.PIN;
                case 's':
                    return Errors.BalanceSignMissing;
                case 'T':
                    return Errors.InvalidTimeCharacter;
                case 't':
                    return Errors.TimeOutOfBounds;
                default:
                    Console.WriteLine("Unknown error code received");
                    throw new ArgumentOutOfRangeException();
            }
        }


        public static int NumberAuthTypesProvided(PacketFromReader packet)
        {
            if (packet._command != CommandsFromReader.Identity)
            {
                throw new ArgumentException(InvalidCommandMessage, "packet");
            }

            // Counts the '|'-separated fields: "A|B|C" gives 3, and data with no '|', even empty
            // data, gives 1.
            return packet._data.Split(AuthDelimeter).Length;
        }


        public static string ExtractPrimaryAuth(PacketFromReader packet)
        {
            if (packet._command != CommandsFromReader.Identity)
            {
                throw new ArgumentException(InvalidCommandMessage, "packet");
            }

            string[] parts = packet._data.Split(AuthDelimeter, 2);
            // Also works with a single field, returning the whole data.
            return parts[0];
        }

        public static string ExtractSecondaryAuth(PacketFromReader packet)
        {
            if (packet._command != CommandsFromReader.Identity)
            {
                throw new ArgumentException(InvalidCommandMessage, "packet");
            }

            string[] parts = packet._data.Split(AuthDelimeter, 3);
            // Needs at least one '|' in the data; otherwise parts has one element and this index
            // throws IndexOutOfRangeException.
            return parts[1];
        }
        public static string ExtractTertiaryAuth(PacketFromReader packet)
        {
            if (packet._command != CommandsFromReader.Identity)
            {
                throw new ArgumentException(InvalidCommandMessage, "packet");
            }

            string[] parts = packet._data.Split(AuthDelimeter, 3);
            // Because of the limit of three, any further '|' stays in the last part, so "A|B|C|D"
            // gives "C|D".
            return parts[2];
        }
        #endregion
    }
}
