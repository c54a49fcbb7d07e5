/*
 * Integration tests that start a real server through TestRig on a loopback port and drive it with
 * a Reader over TCP, asserting on the exact reply strings. Each test uses its own port, so servers
 * left listening by other tests do not collide. A conversation runs in order: identify with I,
 * request a vend with R, then report success with Y or failure with F, which the server answers
 * with E and the balance. Errors are checked through NextError and in the log file.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace VendconnectTestApp.Tests
{
    public class ServerTests
    {
        [Fact]
        public void PaidVendDebitsTheVendPriceAndEndsTheSession()
        {
            var rig = new TestRig(47101, balance: 500);
            using (Reader reader = rig.Connect())
            {
                Assert.Equal("001;S+00500\r\n", reader.Ask("001,I,12345\r\n"));
                // The approval shows the current 500; nothing is debited until the reader reports
                // that the vend succeeded.
                Assert.Equal("001;A+00500\r\n", reader.Ask("001,R,001.50,1A\r\n"));
                // 500 minus TestRig's VendPrice of 150 leaves 350 in both the reply and the user.
                Assert.Equal("001;E+00350\r\n", reader.Ask("001,Y,001.50,1A\r\n"));
                Assert.Equal(350, rig.User.Balance);
                // An empty read means the server closed the connection after ending the session.
                Assert.Equal("", reader.Read());
            }
        }

        [Fact]
        public void VendTheBalanceDoesNotCoverIsDeniedAndLeavesTheBalance()
        {
            var rig = new TestRig(47102, balance: 100);
            using (Reader reader = rig.Connect())
            {
                Assert.Equal("001;S+00100\r\n", reader.Ask("001,I,12345\r\n"));
                // The denial carries the balance, Settings.VendDeniedMessage and a two-digit
                // display time of 10.
                Assert.Equal("001;D+00100" + rig.Settings.VendDeniedMessage + "10\r\n", reader.Ask("001,R,001.50,1A\r\n"));
                // Reporting failure ends the session without changing the balance.
                Assert.Equal("001;E+00100\r\n", reader.Ask("001,F,001.50,1A\r\n"));
                Assert.Equal(100, rig.User.Balance);
            }
        }

        [Fact]
        public void DeniedAuthenticationAnswersVendDeniedWithZeroBalance()
        {
            var rig = new TestRig(47103, balance: 500);
            rig.Settings.DenyNextAuthenticationOverride = true;
            using (Reader reader = rig.Connect())
            {
                // The override makes identification fail despite the balance of 500, and the reply
                // shows zero.
                Assert.Equal("001;D+00000\r\n", reader.Ask("001,I,12345\r\n"));
            }
        }

        [Fact]
        public void BootRecordIsStoredAndAcknowledged()
        {
            var rig = new TestRig(47104, balance: 500);
            using (Reader reader = rig.Connect())
            {
                // The acknowledgement is an m packet with zero balance, a fixed message and a
                // display time of 03.
                Assert.Equal("001;m+00000Boot record received by server  03\r\n", reader.Ask("001,B,1.00YNNNNN4NNNNN\r\n"));
            }
            // Assert.Single fails unless exactly one boot record was stored; the flags then give
            // ShowPIN and a PIN length of 4, with every other flag off.
            BootRecord record = Assert.Single(rig.Server.bootRecords);
            Assert.Equal("001", record.ReaderID);
            Assert.Equal("1.00", record.ReaderVersion);
            Assert.True(record.ShowPIN);
            Assert.Equal(4, record.PINLength);
            Assert.False(record.ShowBalance || record.StartDisable || record.RS232CardReader || record.PINRequired
                || record.PINOnly || record.UseTransactionNumbers || record.ShortBirthDayFormat || record.BirthDayEntry
                || record.AllowMDBDisable || record.SendEnableDisable);
        }

        [Fact]
        public void ErrorsAreRaisedAndOnlyOutOfSequenceCommandsClose()
        {
            var rig = new TestRig(47105, balance: 500);
            using (Reader reader = rig.Connect())
            {
                // A vend request before identification gets no reply: the connection is closed and
                // an error is raised.
                reader.Send("001,R,001.50,1A\r\n");
                Assert.Equal("", reader.Read());
                Assert.Contains("Command out of sequence", rig.NextError());
            }
            // The same error is also written to the log file handed to Logging.
            Assert.Contains("Command out of sequence", File.ReadAllText(rig.LogFile));

            using (Reader reader = rig.Connect())
            {
                Assert.Equal("001;S+00500\r\n", reader.Ask("001,I,12345\r\n"));
                // A reader error with code B raises a readable error but sends no reply and leaves
                // the connection open.
                reader.Send("001,X,B\r\n");
                Assert.Equal("Reader error: Balance out of bounds", rig.NextError());
                // An unknown command letter raises an error without closing the connection.
                reader.Send("001,Z\r\n");
                Assert.Contains(VendConnenctUtil.BadCommandCharMessage, rig.NextError());
                // Still open: VendFailed closes a session that is in the error state.
                Assert.Equal("001;E+00500\r\n", reader.Ask("001,F,001.50,1A\r\n"));
            }

            using (Reader reader = rig.Connect())
            {
                // An error before identifying leaves no session for VendFailed to close.
                reader.Send("001,X,B\r\n");
                // Takes the reader error from the queue so the next NextError returns the
                // out-of-sequence one.
                rig.NextError();
                reader.Send("001,F,001.50,1A\r\n");
                Assert.Equal("", reader.Read());
                Assert.Contains("Command out of sequence", rig.NextError());
            }
        }

        [Fact]
        public void StoppedServerRefusesNewConnectionsAndKeepsOpenOnes()
        {
            var rig = new TestRig(47106, balance: 500);
            using (Reader reader = rig.Connect())
            {
                Assert.Equal("001;S+00500\r\n", reader.Ask("001,I,12345\r\n"));
                // Lets the accept loop block before the listener stops.
                Thread.Sleep(200);
                // Stop closes the listener, so a new connection attempt throws SocketException.
                rig.Server.Stop();
                Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, 47106));
                // The reader that was already connected keeps its conversation.
                Assert.Equal("001;A+00500\r\n", reader.Ask("001,R,001.50,1A\r\n"));
            }
        }
    }
}
