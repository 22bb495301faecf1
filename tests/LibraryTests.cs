/*
 * Tests the serial terminal library's static calls directly. They cover checks on the request
 * record's constructor, opening and closing a session, a sale read back through the receive
 * record, the driver's file log, status broadcast to a loopback TCP port, and cancelling from a
 * second thread. Every call acts on one open session that the calls themselves share, so each
 * exchange test first opens it with the same serial settings and stops it afterwards. The assembly
 * attribute turns off xUnit parallel runs so that no two tests share that session at once.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static com.sybeno.cli.comconcert.COMConcertLibrary;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Only the amount and the text vary between requests. The log test shows how both come
        /// back out: text "ON" with amount 500 is written as "ON 00000500".
        /// </summary>
        private static SerialPortSend Sale(int amount, string text = "123456789")
        {
            // The 7 and 978 given here are what the exchange test later reads back as the EPOS
            // number and the currency.
            return new SerialPortSend(7, amount, true, PAYMENT_MODE_EFT_HANDLING, PAYMENT_TYPE_SALE, 978, text, false, false);
        }

        private static ConcertErrMsg Start()
        {
            return ConcertStart_(1, SERIAL_BAUD_9600, SERIAL_DATABITS_7, SERIAL_PARITY_EVEN, SERIAL_STOPBITS_1, SERIAL_FLOWCONTROL_NONE);
        }

        [Fact]
        public void RequestFieldsOutsideTheirRangesAreRefused()
        {
            // Each call pushes a single field just past an edge while the rest stay valid, so each
            // refusal comes from that one field: first 0 and 100 in the first field, then -1 and
            // 100000000 as amount, then -1 and 1000 as currency.
            Assert.Throws<ArgumentException>(() => new SerialPortSend(0, 100, true, 0, PAYMENT_TYPE_SALE, 978, null, false, false));
            Assert.Throws<ArgumentException>(() => new SerialPortSend(100, 100, true, 0, PAYMENT_TYPE_SALE, 978, null, false, false));
            Assert.Throws<ArgumentException>(() => new SerialPortSend(1, -1, true, 0, PAYMENT_TYPE_SALE, 978, null, false, false));
            Assert.Throws<ArgumentException>(() => new SerialPortSend(1, 100000000, true, 0, PAYMENT_TYPE_SALE, 978, null, false, false));
            Assert.Throws<ArgumentException>(() => new SerialPortSend(1, 100, true, 0, PAYMENT_TYPE_SALE, -1, null, false, false));
            Assert.Throws<ArgumentException>(() => new SerialPortSend(1, 100, true, 0, PAYMENT_TYPE_SALE, 1000, null, false, false));
        }

        [Fact]
        public void SessionOpensAndClosesWithTheDriverStatus()
        {
            // 1234 matches none of the baud constants, so the call reports WrongParameter instead
            // of throwing.
            Assert.Equal(ConcertErrMsg.WrongParameter, ConcertStart_(1, 1234, SERIAL_DATABITS_8, SERIAL_PARITY_NONE, SERIAL_STOPBITS_1, SERIAL_FLOWCONTROL_NONE));
            Assert.Equal(ConcertErrMsg.None, Start());
            Assert.Equal(ConcertErrMsg.None, ConcertStop_());
            // A second stop with no session open reports PortNotOpen instead of None.
            Assert.Equal(ConcertErrMsg.PortNotOpen, ConcertStop_());
        }

        [Fact]
        public void ExchangeIsReadBackThroughTheReceiveGetters()
        {
            Start();
            var send = Sale(1234);
            var receive = new SerialPortReceive();
            // Both records are passed by ref, and the receive record is filled in by the exchange.
            // The last argument is the timeout.
            Assert.Equal(ConcertErrMsg.None, ConcertTransaction_(ref send, ref receive, 10000));
            Assert.Equal(7, receive.getEposNumber());
            Assert.Equal(1234, receive.getAmount());
            Assert.Equal(978, receive.getCurrency());
            Assert.Equal(ConcertTxnStatus.TxnSuccessful, receive.getTransactionStatus());

            // The receive record is reused. For 1207 the call itself still returns None: a
            // declined sale shows up only in the transaction status.
            send = Sale(1207);
            Assert.Equal(ConcertErrMsg.None, ConcertTransaction_(ref send, ref receive, 10000));
            Assert.Equal(ConcertTxnStatus.TxnFailed, receive.getTransactionStatus());
            ConcertStop_();
        }

        [Fact]
        public void DriverLogIsWrittenOnlyWhileOn()
        {
            // A new folder under the temp path for each run means the absence check cannot find a
            // file from an earlier run.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "ComConcert.log");
            try
            {
                Start();
                ConcertLog_SetPath_(folder);
                ConcertLog_(0);
                var send = Sale(500, "OFF");
                var receive = new SerialPortReceive();
                ConcertTransaction_(ref send, ref receive, 10000);
                Assert.False(File.Exists(file));

                // With logging on, one exchange adds exactly one line, which starts with the
                // request text followed by the amount padded to eight digits.
                ConcertLog_(1);
                send = Sale(500, "ON");
                ConcertTransaction_(ref send, ref receive, 10000);
                string line = Assert.Single(File.ReadAllLines(file));
                Assert.StartsWith("ON 00000500", line);
            }
            finally
            {
                // Logging is turned off and the session stopped even after a failed assertion, so
                // later tests start without a log path or an open port.
                ConcertLog_(0);
                ConcertStop_();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void StatusIsBroadcastToTheLocalPort()
        {
            // Port 0 lets the system pick a free port. The listener is started before the exchange
            // so the library's connection has somewhere to go.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                Start();
                ConcertBroadCastMode_(1, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
                var send = Sale(800);
                var receive = new SerialPortReceive();
                Assert.Equal(ConcertErrMsg.None, ConcertTransaction_(ref send, ref receive, 10000));
                // The connection waits in the listen queue until it is accepted here, after the
                // exchange has returned. ReadToEnd returns only once the library closes its side.
                using (var client = listener.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream()))
                {
                    Assert.Equal("<BROADCAST CODE=\"A0\"/><BROADCAST CODE=\"A1\"/><BROADCAST CODE=\"A9\"/><BROADCAST CODE=\"A2\"/>", reader.ReadToEnd());
                }
            }
            finally
            {
                // Broadcast mode is switched off again so that later exchanges do not try to reach
                // this listener after it has stopped.
                ConcertBroadCastMode_(0, "0");
                ConcertStop_();
                listener.Stop();
            }
        }

        [Fact]
        public async Task CancelEndsTheRunningExchange()
        {
            Start();
            // The cancel is started before the blocking exchange and waits 100 before it fires.
            // The exchange is then interrupted and reports TransactionCancelled, while the cancel
            // call itself reports None.
            var cancel = Task.Run(() => { Thread.Sleep(100); return ConcertCancel_(); });
            var send = Sale(900);
            var receive = new SerialPortReceive();
            Assert.Equal(ConcertErrMsg.TransactionCancelled, ConcertTransaction_(ref send, ref receive, 10000));
            Assert.Equal(ConcertErrMsg.None, await cancel);
            ConcertStop_();
        }
    }
}
