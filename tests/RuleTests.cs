/*
 * Unit tests that call the vend rules, the packet parser and formatter, the command-character
 * mapping and the conversation log directly, with no network connection. Each test builds its own
 * Settings, User and packets, so no state carries from one test to the next. ServerWith creates a
 * server only to reach its ApproveVend and UpdateUserBalance rules. The assertions check returned
 * values, thrown exception types and message prefixes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace VendconnectTestApp.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Builds a server for the given settings and user, logging to a fresh temporary file; it
        /// is not started here, because these tests only call its vend-rule methods.
        /// </summary>
        static VendconnectTestServer ServerWith(Settings settings, User user)
        {
            return new VendconnectTestServer(settings.ListeningPort, settings, user, new Logging(Path.GetTempFileName()));
        }

        [Fact]
        public void ApproveVendOverridesComeBeforeTheBalanceAndNegativeVendsGoBelowZero()
        {
            var settings = new Settings { VendPrice = 120 };
            var poor = new User("TestUser", 50);
            var rich = new User("TestUser", 1000);
            VendconnectTestServer server = ServerWith(settings, poor);

            // With a balance of 50 against a price of 120 and no override set, the vend is
            // refused.
            Assert.False(server.ApproveVend(poor, "001", 26, 150));
            settings.AllowNextVendOverride = true;
            Assert.True(server.ApproveVend(poor, "001", 26, 150));
            // Setting DenyNextVendOverride clears AllowNextVendOverride, so both overrides are
            // never pending at once, and the deny refuses even a user with 1000 who could pay.
            settings.DenyNextVendOverride = true;
            Assert.False(settings.AllowNextVendOverride);
            Assert.False(server.ApproveVend(rich, "001", 26, 150));

            settings.DenyNextVendOverride = false;
            settings.AllowNegativeVend = true;
            // With both overrides off, AllowNegativeVend lets the balance of 50 approve a vend it
            // cannot cover.
            Assert.True(server.ApproveVend(poor, "001", 26, 150));
            // The debit uses Settings.VendPrice, not the 150 selection price passed in: 50 - 120 =
            // -70.
            Assert.Equal(-70, server.UpdateUserBalance(poor, "001", 26, 150));
            // A negative balance is written as a minus sign and five zero-padded digits.
            Assert.Equal("001;E-00070\r\n", new PacketToReader("001", CommandsToReader.EndSession, poor.Balance).ToString());
        }

        [Fact]
        public void ParseStringFromReaderRejectsBadTerminatorCommandAndLength()
        {
            // The tests match only the start of each message, so any text after the prefix can
            // change without breaking them.
            ArgumentException noTerminator = Assert.Throws<ArgumentException>(() => Parser.ParseStringFromReader("001,R,001.50,1A"));
            Assert.StartsWith(Parser.NoTerminatorFoundMessage, noTerminator.Message);
            // A two-character command field is rejected even though R alone is valid.
            ArgumentException longCommand = Assert.Throws<ArgumentException>(() => Parser.ParseStringFromReader("001,RR,001.50,1A\r\n"));
            Assert.StartsWith(Parser.InvalidCommandMessage, longCommand.Message);
            // A price with two integer digits instead of three makes the vend request too short.
            ArgumentException shortVend = Assert.Throws<ArgumentException>(() => Parser.ParseStringFromReader("001,R,01.50,1A\r\n"));
            Assert.StartsWith("Invalid message length", shortVend.Message);
            // A packet with no data field after the command parses with _data left null.
            Assert.Null(Parser.ParseStringFromReader("001,c\r\n")._data);
        }

        [Fact]
        public void ParseStringToReaderReadsMessagePacketsAndSignedBalances()
        {
            // Round trip: a denial built with a message and a display time is serialized and
            // parsed back, and every field must come through unchanged.
            string denied = new PacketToReader("001", CommandsToReader.VendDenied, 150, "Denied; Sorry...Balance Too Low ", 10).ToString();
            PacketToReader packet = Parser.ParseStringToReader(denied);
            Assert.Equal(CommandsToReader.VendDenied, packet._command);
            Assert.Equal(150, packet._balance);
            Assert.Equal("Denied; Sorry...Balance Too Low ", packet._message);
            Assert.Equal(10, packet._timeToDisplay);

            Assert.Equal(-70, Parser.ParseStringToReader("001;E-00070\r\n")._balance);
            // Signs other than + or -, and a balance of four digits instead of five, are rejected.
            Assert.Throws<ArgumentException>(() => Parser.ParseStringToReader("001;E*00070\r\n"));
            Assert.Throws<ArgumentException>(() => Parser.ParseStringToReader("001;E+0070\r\n"));
        }

        [Fact]
        public void MotorIdIsHexAndPriceDropsThePoint()
        {
            PacketFromReader vend = Parser.ParseStringFromReader("001,R,001.50,1A\r\n");
            // The motor field is read as hexadecimal: 1A = 26.
            Assert.Equal(26, Parser.MotorID(vend));
            // Removing the point turns 001.50 into 150, so prices are held in hundredths.
            Assert.Equal(150, Parser.SelectionPrice(vend));
            // An identity packet has no motor field, so MotorID refuses it.
            Assert.Throws<ArgumentException>(() => Parser.MotorID(Parser.ParseStringFromReader("001,I,12345\r\n")));
        }

        /// <summary>
        /// Upper and lower case of the same letter map to different errors, so error codes must not
        /// be case-folded.
        /// </summary>
        [Theory]
        [InlineData('B', Errors.InvalidBalanceCharacter)]
        [InlineData('s', Errors.BalanceSignMissing)]
        [InlineData('T', Errors.InvalidTimeCharacter)]
        [InlineData('t', Errors.TimeOutOfBounds)]
        public void ErrorCodesAreCaseSensitive(char code, Errors expected)
        {
            Assert.Equal(expected, Parser.GetVendConnectErrorCode(new PacketFromReader("001", CommandsFromReader.Error, code.ToString())));
        }

        [Fact]
        public void UnknownErrorCodeIsAnArgumentError()
        {
            // A letter outside the error table throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => Parser.GetVendConnectErrorCode(new PacketFromReader("001", CommandsFromReader.Error, "Z")));
        }

        [Fact]
        public void IdentityInfoListsOneToThreeAuthFields()
        {
            Assert.Equal("Reader ID: 001 Auth1: 12345 Auth2: 4321 Auth3: 0101",
                Parser.ParseStringFromReader("001,I,12345|4321|0101\r\n").PacketInfoToString());
            Assert.Equal("Reader ID: 001 Auth1: 12345 Auth2: 4321",
                Parser.ParseStringFromReader("001,I,12345|4321\r\n").PacketInfoToString());
            // Auth fields are separated by pipes; with four fields none are listed, only the
            // reader ID.
            Assert.Equal("Reader ID: 001", Parser.ParseStringFromReader("001,I,1|2|3|4\r\n").PacketInfoToString());
        }

        [Fact]
        public void CommandCharactersMapBothWays()
        {
            // Every enum member must map to its character and back, so a command added without a
            // character mapping fails here.
            foreach (CommandsFromReader command in Enum.GetValues(typeof(CommandsFromReader)))
                Assert.Equal(command, VendConnenctUtil.CharFromReaderToCommand(VendConnenctUtil.CommandToChar(command)));
            // Each direction has its own character-to-command lookup, so each is checked
            // separately.
            foreach (CommandsToReader command in Enum.GetValues(typeof(CommandsToReader)))
                Assert.Equal(command, VendConnenctUtil.CharToReaderToCommand(VendConnenctUtil.CommandToChar(command)));
        }

        [Fact]
        public void ConversationLogKeepsOrderAndDirection()
        {
            var log = new ConversationLog();
            var time = new DateTime(2026, 12, 13, 9, 30, 0);
            log.AddNewEvent(new ConversationEvent(Parser.ParseStringFromReader("001,I,12345\r\n").ToString(), LogEventType.RxPacket, time));
            log.AddNewEvent(new ConversationEvent("001;S+00500\r\n", LogEventType.TxPacket, time));
            // Events keep the order they were added; each prints as the bracketed time, then Rx or
            // Tx for its direction, then the raw packet.
            Assert.Equal(new[] { "[" + time + "]Rx: 001,I,12345\r\n", "[" + time + "]Tx: 001;S+00500\r\n" },
                log.Select(e => e.ToString()));
        }
    }
}
