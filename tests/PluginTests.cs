/*
 * Drives the terminal plug-in through the host that HostedPlugin builds anew for each test. xUnit
 * makes a new instance for each test and disposes it afterwards, so every test starts with the
 * plug-in registered and listening on its own port. Tests call the registered processor's Pay,
 * ReturnPayment and EmergencyCancelPayment, press the end-of-day button, or fire the
 * session-closing handler. They then check the slips the printer kept, the popups and progress
 * messages, the payment context and the log. The amount chooses the terminal's answer: the tests
 * expect 10.07 to be declined, 10.08 approved with no slip, 10.06 cancelled and 10.09 left
 * incomplete.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.GlobalPayPlugin;
using Resto.Front.Api.GlobalPayPlugin.Properties;
using Xunit;

namespace Tests
{
    public class PluginTests : HostedPlugin
    {
        [Fact]
        public void StartSetsUpTheProcessorReportAndListenerAndDisposeUndoesThem()
        {
            // The processor is looked up by its key in the host's registrations. IsType needs that
            // exact type.
            Assert.IsType<GlobalPayPaymentProcessor>(Processor);
            Assert.NotNull(Notifications.SessionClosing);
            Assert.Contains("Global Pay - End of day", Integration.Buttons.Keys);
            Assert.True(Listening());

            // A second plug-in is created while the first still holds the key. The host throws,
            // the plug-in logs the reason and asks to shut down, and no second button is added;
            // the host's AddButton would throw on a repeated caption.
            var refused = new TerminalPlugin();
            Assert.Contains("Payment system 'GlobalPay': 'GlobalPay' wasn't registered. Reason: Key is already registered.", Log.Lines);
            Assert.Contains("Plugin shutdown: Not inited", Log.Lines);
            Assert.Single(Integration.Buttons);

            // Disposing the plug-in undoes every registration: the processor, the session handler
            // and the button are all removed.
            Plugin.Dispose();
            Assert.Empty(Operations.Processors);
            Assert.Null(Notifications.SessionClosing);
            Assert.Empty(Integration.Buttons);
            // Binding the same port succeeds only if the plug-in has released its listener;
            // otherwise Start throws SocketException and the test fails.
            var again = new TcpListener(IPAddress.Loopback, Port);
            again.Start();
            again.Stop();
            // The refused plug-in is disposed last, and the test fails if its Dispose throws even
            // though it registered nothing.
            refused.Dispose();
        }

        [Fact]
        public void PayPrintsTheSlipTwiceAndKeepsTransactionAndAuthData()
        {
            Pay(12.34m, NewOrder());

            // The customer's and the merchant's receipts, each printed twice.
            Assert.Equal(4, Printer.Slips.Count);
            // Same checks identity: one slip object is printed twice, not two copies.
            Assert.Same(Printer.Slips[0], Printer.Slips[1]);
            var slip = Printer.Slips[0];
            Assert.Equal("SALE", First(slip));
            Assert.Equal("12.34", Right(slip, "AMOUNT"));
            // The TXN value kept as rollback data is what a later emergency cancel needs for its
            // reversal.
            Assert.Equal(Right(slip, "TXN"), Context.RollbackData);
            var auth = Assert.IsType<AuthData>(Context.CustomData);
            // AuthData holds the code without the "CODE:" prefix that the slip shows.
            Assert.Equal(Right(slip, "AUTH").Replace("CODE:", ""), auth.authCode);
            Assert.Equal("1111", auth.lastFour);
            Assert.Contains(slip.Doc.Elements("pair"), p => (string)p.Attribute("left") == "4111********1111");

            // Approved with no slip: the payment stands, with nothing to print.
            Printer.Slips.Clear();
            // Context is shared by both payments, so the empty string shows that Pay overwrites
            // the earlier rollback data.
            Pay(10.08m, NewOrder());
            Assert.Empty(Printer.Slips);
            Assert.Equal("", Context.RollbackData);
        }

        [Fact]
        public void DeclinedPaymentPrintsTheErrorChequeAndIsRejected()
        {
            var order = NewOrder();
            var error = Assert.Throws<PaymentActionFailedException>(() => Pay(10.07m, order));

            Assert.Equal("Transaction failed", error.Message);
            var lines = Assert.Single(Printer.Slips).Doc.Elements("left").Select(e => e.Value);
            // The open time comes in through string concatenation, so the expected line uses the
            // same culture formatting as the plug-in.
            Assert.Equal(new[] { "********************", "Order 5 ", "Table 3", "Opened " + order.OpenTime, "Transaction declined.", "Order has not been paid.", "********************" }, lines);
        }

        [Fact]
        public void UnsignedSlipReversesTheSale()
        {
            // Every yes/no popup now returns no, so the signature question rejects the slip.
            View.Answer = false;
            var error = Assert.Throws<PaymentActionFailedException>(() => Pay(150.00m, NewOrder()));

            Assert.Equal("Purchase cancelled. Reversal done", error.Message);
            Assert.Equal(new[] { "Signed?" }, View.Popups);
            var voided = Printer.Slips.Last();
            Assert.Equal("VOID", First(voided));
            Assert.Equal("150.00", Right(voided, "AMOUNT"));
            Assert.Equal("INVALID", Right(voided, "SIGNATURE"));
        }

        [Fact]
        public void RefundOfAnUnknownOrderRunsOnTheTerminal()
        {
            // This order id is not among the host's orders, so GetOrderById would throw. The
            // refund is still carried out on the terminal.
            Processor.ReturnPayment(5.00m, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), null, null, Printer, View, Context);

            Assert.Equal("REFUND", First(Printer.Slips[0]));
            Assert.Equal("5.00", Right(Printer.Slips[0], "AMOUNT"));
        }

        [Fact]
        public void EmergencyCancelReversesThePaymentOnce()
        {
            var order = NewOrder();
            Pay(20.00m, order);
            Printer.Slips.Clear();

            // The reversal uses the rollback data left in Context by the Pay above, and prints two
            // slips, VOID first.
            Processor.EmergencyCancelPayment(20.00m, order.Id, Guid.NewGuid(), Guid.NewGuid(), null, null, Printer, View, Context);
            Assert.Equal(2, Printer.Slips.Count);
            Assert.Equal("VOID", First(Printer.Slips[0]));
            Assert.Equal(Context.RollbackData, Right(Printer.Slips[0], "TXN"));

            // The same reversal asked for a second time is refused by the terminal.
            var error = Assert.Throws<PaymentActionFailedException>(() =>
                Processor.EmergencyCancelPayment(20.00m, order.Id, Guid.NewGuid(), Guid.NewGuid(), null, null, Printer, View, Context));
            Assert.Equal("Reverse failed", error.Message);
            // A payment after the failed reversal still succeeds, so the failure leaves the
            // plug-in usable.
            Pay(1.00m, order);
        }

        [Fact]
        public void EndOfDayButtonPrintsTheBatchTotals()
        {
            // The test relies on this first press closing whatever batch earlier tests left, so
            // the report covers only the two sales: 12.34 + 20.00 = 32.34, shown as "2 32.34".
            PressEndOfDay();
            var order = NewOrder();
            Pay(12.34m, order);
            Pay(20.00m, order);
            Printer.Slips.Clear();

            PressEndOfDay();
            var report = Assert.Single(Printer.Slips);
            Assert.Equal("2 32.34", Right(report, "SALES"));
            Assert.Equal("0 0.00", Right(report, "REFUNDS"));
            Assert.Equal("32.34", Right(report, "NET"));
        }

        [Fact]
        public void SessionClosingPrintsTheReport()
        {
            // The handler stored by the subscription is called just as the host would call it when
            // the session closes.
            Notifications.SessionClosing(Printer, View);

            var report = Assert.Single(Printer.Slips);
            Assert.Equal(new[] { "SALES", "REFUNDS", "REVERSALS", "NET" }, report.Doc.Elements("pair").Select(p => (string)p.Attribute("left")));
        }

        [Fact]
        public void TerminalStatusIsShownOnTheProgressBar()
        {
            PressEndOfDay();

            // Status messages come from the plug-in's own thread, so the list is read under the
            // lock that ViewManager also takes.
            lock (View.Progress)
            {
                Assert.Contains("CONNECTING", View.Progress);
                Assert.Contains("PLEASE WAIT", View.Progress);
            }

            // The terminal closing its side closes the listener's side too; a reset is only logged.
            using (var terminal = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                terminal.Connect(IPAddress.Loopback, Port);
                // Half-closing the send side makes the plug-in see end of stream and close its
                // side. Receive then returns 0 within the 5 s timeout instead of throwing.
                terminal.Shutdown(SocketShutdown.Send);
                terminal.ReceiveTimeout = 5000;
                Assert.Equal(0, terminal.Receive(new byte[1]));
            }
            using (var terminal = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                terminal.Connect(IPAddress.Loopback, Port);
                // The wait gives the plug-in time to accept the connection. A linger of zero then
                // makes the close send a reset instead of a normal shutdown.
                Thread.Sleep(200);
                terminal.LingerState = new LingerOption(true, 0);
            }
            bool logged = false;
            // This polls up to 100 times at 50 ms, about 5 s, under the same lock HostLog takes
            // when it adds a line.
            for (int i = 0; i < 100 && !logged; i++, Thread.Sleep(50))
                lock (Log.Lines) logged = Log.Lines.Any(l => l.Contains("Connection reset"));
            Assert.True(logged);
        }

        [Fact]
        public void TransportAndStatusErrorsRejectThePayment()
        {
            var order = NewOrder();
            Assert.Equal("Transaction cancelled", Assert.Throws<PaymentActionFailedException>(() => Pay(10.06m, order)).Message);
            Assert.Equal("Transaction is not complete - RequestReceived", Assert.Throws<PaymentActionFailedException>(() => Pay(10.09m, order)).Message);

            // A zero timeout fails both a payment and the end-of-day report. It is then set back
            // and the button pressed again to show the terminal still answers.
            Settings.Default["Timeout"] = 0;
            Assert.Equal("Timeout error", Assert.Throws<PaymentActionFailedException>(() => Pay(10.00m, order)).Message);
            Assert.Equal("Timeout error", Assert.Throws<PaymentActionFailedException>(() => PressEndOfDay()).Message);
            Settings.Default["Timeout"] = 240;
            PressEndOfDay();

            // No reset is needed afterwards, because the next test's host reloads the settings.
            Settings.Default["ComPort"] = 0;
            Assert.Equal("CANNOT OPEN PORT", Assert.Throws<PaymentActionFailedException>(() => Pay(10.00m, order)).Message);
        }
    }
}
