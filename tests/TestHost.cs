/*
 * Provides in-memory host services that record what the plug-in registers, logs, prints and asks.
 * HostedPlugin plugs them into the static PluginContext, reloads the settings, picks a free
 * loopback port for the plug-in's listener, creates the plug-in and waits for it to listen. Each
 * registration returns an Unsubscribe that removes its entry again, so tests can see what
 * disposing the plug-in undoes. The static helpers read slips as XML "pair" elements whose left
 * and right attributes hold a label and its value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.GlobalPayPlugin;
using Resto.Front.Api.GlobalPayPlugin.Properties;
using Resto.Front.Api.UI;

namespace Tests
{
    // The test's own host: it accepts the registration that the example host refuses, so the tests
    // begin behind the licence check.
    internal class Unsubscribe : IDisposable
    {
        private readonly Action action;
        public Unsubscribe(Action action) { this.action = action; }
        /// <summary>
        /// The stored action runs on every call to Dispose.
        /// </summary>
        public void Dispose() { action(); }
    }

    internal class HostLog : ILog
    {
        public readonly List<string> Lines = new List<string>();
        /// <summary>
        /// The plug-in logs from its own thread while tests read Lines under this same lock.
        /// </summary>
        private void Add(string line) { lock (Lines) Lines.Add(line); }
        public void Info(string message) { Add(message); }
        public void InfoFormat(string format, params object[] args) { Add(string.Format(format, args)); }
        public void Warn(string message) { Add(message); }
        public void WarnFormat(string format, params object[] args) { Add(string.Format(format, args)); }
        public void Error(string message) { Add(message); }
    }

    internal class Table : ITable
    {
        public int Number { get; set; }
    }

    internal class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        /// <summary>
        /// A fixed open time keeps the error cheque's "Opened" line predictable.
        /// </summary>
        public DateTime OpenTime { get; } = new DateTime(2026, 12, 1, 19, 30, 0);
        public IReadOnlyList<ITable> Tables { get; set; }
    }

    internal class HostOperations : IOperationService
    {
        public readonly Dictionary<string, IExternalPaymentProcessor> Processors = new Dictionary<string, IExternalPaymentProcessor>();
        public readonly Dictionary<Guid, IOrder> Orders = new Dictionary<Guid, IOrder>();

        public IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentProcessor, bool isPaymentSystemLocal)
        {
            // A repeated key is refused with the message that the plug-in's log line quotes. The
            // returned handle removes the entry by that key.
            if (Processors.ContainsKey(paymentProcessor.PaymentSystemKey))
                throw new PaymentSystemRegistrationException("Key is already registered.");
            Processors.Add(paymentProcessor.PaymentSystemKey, paymentProcessor);
            return new Unsubscribe(() => Processors.Remove(paymentProcessor.PaymentSystemKey));
        }

        public IOrder GetOrderById(Guid orderId)
        {
            // The indexer throws KeyNotFoundException for an unknown id, which is the failure
            // TryGetOrderById turns into null.
            return Orders[orderId];
        }
    }

    internal class HostNotifications : INotificationService
    {
        public Action<IReceiptPrinter, IViewManager> SessionClosing;

        public IDisposable SubscribeOnCafeSessionClosing(Action<IReceiptPrinter, IViewManager> handler)
        {
            // Only one handler is kept, and a new subscription replaces the old one. Disposing any
            // handle clears it.
            SessionClosing = handler;
            return new Unsubscribe(() => SessionClosing = null);
        }
    }

    internal class HostIntegration : IIntegrationService
    {
        public readonly Dictionary<string, Action<IViewManager, IReceiptPrinter>> Buttons = new Dictionary<string, Action<IViewManager, IReceiptPrinter>>();

        public IDisposable AddButton(string caption, Action<IViewManager, IReceiptPrinter> callback)
        {
            // Dictionary.Add throws ArgumentException if the caption is already there.
            Buttons.Add(caption, callback);
            return new Unsubscribe(() => Buttons.Remove(caption));
        }
    }

    internal class Printer : IReceiptPrinter
    {
        public readonly List<ReceiptSlip> Slips = new List<ReceiptSlip>();
        /// <summary>
        /// Slips are kept by reference, so a slip printed twice appears twice as the same object.
        /// </summary>
        public void Print(ReceiptSlip slip) { Slips.Add(slip); }
    }

    internal class ViewManager : IViewManager
    {
        /// <summary>
        /// Every yes/no popup returns this value, and only its title is recorded.
        /// </summary>
        public bool Answer = true;
        public readonly List<string> Popups = new List<string>();
        public readonly List<string> Progress = new List<string>();

        public bool ShowYesNoPopup(string title, string text)
        {
            Popups.Add(title);
            return Answer;
        }

        public void ChangeProgressBarMessage(string text)
        {
            lock (Progress) Progress.Add(text);
        }
    }

    internal class PaymentContext : IPaymentDataContext
    {
        /// <summary>
        /// These are public fields so tests can read what the plug-in stored.
        /// </summary>
        public string RollbackData;
        public object CustomData;
        public void SetRollbackData(string data) { RollbackData = data; }
        public string GetRollbackData() { return RollbackData; }
        public void SetCustomData(object data) { CustomData = data; }
    }

    /// <summary>
    /// Each test hands PluginContext a new host, then creates the plug-in as the host does.
    /// </summary>
    public abstract class HostedPlugin : IDisposable
    {
        internal readonly HostLog Log = new HostLog();
        internal readonly HostOperations Operations = new HostOperations();
        internal readonly HostNotifications Notifications = new HostNotifications();
        internal readonly HostIntegration Integration = new HostIntegration();
        internal readonly Printer Printer = new Printer();
        internal readonly ViewManager View = new ViewManager();
        internal readonly PaymentContext Context = new PaymentContext();
        internal readonly int Port;
        internal readonly TerminalPlugin Plugin;

        protected HostedPlugin()
        {
            PluginContext.Log = Log;
            PluginContext.Operations = Operations;
            PluginContext.Notifications = Notifications;
            PluginContext.Integration = Integration;
            // Reload drops the in-memory changes earlier tests made, such as Timeout and ComPort.
            Settings.Default.Reload();
            // Port 0 makes the system choose a free port. The probe is stopped so the plug-in can
            // bind that port through the LocalPort setting.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Settings.Default["LocalPort"] = Port.ToString();
            Plugin = new TerminalPlugin();
            // This waits up to 100 × 50 ms, about 5 s, and does not fail on its own; tests check
            // Listening themselves.
            for (int i = 0; i < 100 && !Listening(); i++)
                Thread.Sleep(50);
        }

        internal bool Listening()
        {
            // Any active TCP listener on the machine with this port number counts.
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == Port);
        }

        /// <summary>
        /// The lookup throws KeyNotFoundException if registration failed or the plug-in has been
        /// disposed.
        /// </summary>
        internal IExternalPaymentProcessor Processor => Operations.Processors["GlobalPay"];

        internal Order NewOrder()
        {
            // Order 5 at table 3 gives the "Order 5 " and "Table 3" lines of the error cheque. The
            // order is also added to the host so that GetOrderById finds it.
            var order = new Order { Number = 5, Tables = new[] { new Table { Number = 3 } } };
            Operations.Orders.Add(order.Id, order);
            return order;
        }

        internal void Pay(decimal sum, Order order)
        {
            // Point of sale and cashier are null, and each call gets new payment type and
            // transaction ids. Context is shared by every call in one test.
            Processor.Pay(sum, order, Guid.NewGuid(), Guid.NewGuid(), null, null, Operations, Printer, View, Context);
        }

        internal void PressEndOfDay()
        {
            Integration.Buttons["Global Pay - End of day"](View, Printer);
        }

        /// <summary>
        /// The right side of the slip's pair whose left side is the given word.
        /// </summary>
        internal static string Right(ReceiptSlip slip, string left)
        {
            // Single throws unless exactly one pair has this left text.
            return slip.Doc.Elements("pair").Single(p => (string)p.Attribute("left") == left).Attribute("right").Value;
        }

        internal static string First(ReceiptSlip slip)
        {
            // The tests read the first pair's left text as the slip's kind: SALE, VOID or REFUND.
            return (string)slip.Doc.Elements("pair").First().Attribute("left");
        }

        public void Dispose()
        {
            // Disposing after each test frees the payment key, the button and the port for the
            // next test's plug-in.
            Plugin.Dispose();
        }
    }
}
