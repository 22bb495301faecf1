/*
 * Registers GlobalPayPaymentProcessor as a payment system and offers an end-of-day routine that
 * drives a card terminal through the ComConcert library over a serial port. The constructor pushes
 * each registration onto the subscriptions stack, which Dispose unwinds, and starts a loopback TCP
 * listener on LocalPort in the background. PrintReport opens the port, sends an EOD request and
 * then a REPORT request, deserializes the report XML into CREDIT_CARD_RECEIPT and prints each
 * receipt as left/right pairs. While PrintReport runs, the static vm field holds its view manager,
 * and the listener threads use it to show terminal status codes as progress-bar messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using com.sybeno.cli.comconcert;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.GlobalPayPlugin.Properties;
using Resto.Front.Api.UI;
using static com.sybeno.cli.comconcert.COMConcertLibrary;

namespace Resto.Front.Api.GlobalPayPlugin
{
    /// <summary>
    /// Terminal plugin
    /// </summary>
    [PluginLicenseModuleId(21017508)]
    public class TerminalPlugin : IFrontPlugin
    {
        /// <summary>
        /// Holds the disposables in registration order. Because it is a stack, Dispose releases
        /// them last in, first out.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        /// <summary>
        /// Static so that the background listener task and Dispose share it. It is set to null to
        /// end ListenBroadCast's accept loop.
        /// </summary>
        private static TcpListener listener = null;
        /// <summary>
        /// Non-null only while PrintReport runs. Listener threads read it to update the progress
        /// bar and skip the update while it is null.
        /// </summary>
        private static IViewManager vm = null;

        /// <summary>
        /// Освобождение ресурсов плагина.
        /// </summary>
        public void Dispose()
        {
            // An exception stops the remaining disposals as well. It is logged and not rethrown.
            try
            {
                while (subscriptions.Count > 0)
                    subscriptions.Pop().Dispose();

                // Stopping makes the pending AcceptSocket on the listener task throw. That
                // exception is caught and logged in ListenBroadCast, whose loop exits once it sees
                // the null assigned next.
                listener?.Stop();
                listener = null;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }
        }

        /// <summary>
        /// A registration failure shuts the plugin down and returns early, so neither the button
        /// nor the listener is set up.
        /// </summary>
        public TerminalPlugin()
        {
            subscriptions = new Stack<IDisposable>();

            var slipPaymentSystem = new GlobalPayPaymentProcessor();

            PluginContext.Log.Info("TerminalPlugin Payment Type Initialization started.");
            try
            {
                // The registration handle is pushed first, so it is disposed last.
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(slipPaymentSystem, false));
            }
            catch (LicenseRestrictionException ex)
            {
                PluginContext.Log.Warn(ex.Message);
                // Nothing has been pushed at this point, so a later Dispose finds an empty stack.
                PluginContext.Shutdown("Not inited");
                return;
            }
            catch (PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.WarnFormat("Payment system '{0}': '{1}' wasn't registered. Reason: {2}",
                    slipPaymentSystem.PaymentSystemKey, slipPaymentSystem.PaymentSystemName, ex.Message);
                PluginContext.Shutdown("Not inited");
                return;
            }

            // The processor sits above its registration handle, so Dispose disposes the processor
            // before the registration is removed.
            subscriptions.Push(slipPaymentSystem);

            // The session-closing handler and the button both lead into PrintReport.
            if (Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.CafeSessionClosingReport)
            {
                subscriptions.Push(PluginContext.Notifications.SubscribeOnCafeSessionClosing(
                    CafeSessionClosing));
            }

            // The button callback supplies the view manager first and the printer second, so the
            // arguments are swapped to match PrintReport's order.
            subscriptions.Push(PluginContext.Integration.AddButton("Global Pay - End of day", (v, rp) => PrintReport(rp, v)));
            // Runs on a pool task. A non-numeric LocalPort or a failed bind throws there, not in the
            // constructor, and is logged.
            Task.Run(() => ListenBroadCast(Settings.Default.LocalPort)).ContinueWith(t => PluginContext.Log.Error(t.Exception.ToString()), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Runs EOD and REPORT as two transactions within one port session, opened by ConcertStart_
        /// and closed by ConcertStop_ on both the success path and the failure path.
        /// </summary>
        private void PrintReport(IReceiptPrinter rp, IViewManager vm)
        {
            try
            {
                UInt32 timeout = (UInt32)Settings.Default.Timeout * 1000;
                // Any result below other than None throws, so nothing later runs without an
                // open port.
                LoadLibrary("ComConcert.dll");
                COMConcertLibrary.ConcertErrMsg ret = ConcertStart_((UInt32)Properties.Settings.Default.ComPort, SERIAL_BAUD_9600, SERIAL_DATABITS_7, SERIAL_PARITY_EVEN, SERIAL_STOPBITS_1, SERIAL_FLOWCONTROL_NONE);
                switch (ret)
                {
                    case ConcertErrMsg.None:
                        PluginContext.Log.Info("Open COM OK");
                        break;
                    case ConcertErrMsg.CannotOpenPort:          //System error
                        PluginContext.Log.Info(Resources.CannotOpenPort);
                        throw new PaymentActionFailedException(Resources.CannotOpenPort);
                    case ConcertErrMsg.WrongParameter:  //wrong parameters
                        PluginContext.Log.Info(Resources.WrongParameter);
                        throw new PaymentActionFailedException(Resources.WrongParameter);
                    default:                                       //unknown error
                        PluginContext.Log.Info("UNKNOWN ERROR");
                        throw new PaymentActionFailedException("UNKNOWN ERROR");
                }

                SerialPortSend sendSdt;
                int eposNumber = Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.EposNumber;
                bool needResponse = true;
                byte paymentMode = PAYMENT_MODE_EFT_HANDLING;
                PluginContext.Log.Info("End of day");
                byte paymentType = PAYMENT_TYPE_SALE;
                bool immediateAnswer = false;
                bool forceOnline = false;
                // End-of-day request with the sale payment type and the configured currency.
                sendSdt = new SerialPortSend(eposNumber, 0x00, needResponse, paymentMode, paymentType, Properties.Settings.Default.Currency, "EOD", immediateAnswer, forceOnline);
                // Logs the request as text. getBytes gives the marshalled bytes of the struct, and
                // each byte is shown as the char with the same code.
                PluginContext.Log.Info($"Request:{getBytes(sendSdt).Select(a => ((char)a).ToString()).Aggregate((a, b) => a = a + b)}");


                // The library log path and the enable flag are set before any transaction is sent.
                string logpath = string.IsNullOrEmpty(Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.LogPath) ? Environment.ExpandEnvironmentVariables(@"%appdata%\iiko\CashServer\Logs") : Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.LogPath;
                int enableLogs = Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.EnableLogs ? 1 : 0;
                ConcertLog_SetPath_(logpath);
                ConcertLog_((uint)enableLogs);
                string port = Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.LocalPort;
                // Enables broadcast mode with the same LocalPort string that ListenBroadCast binds
                // on the loopback address.
                ConcertBroadCastMode_(1, port);
                
                // The view is published just before the blocking transaction so that status codes
                // arriving during it can change the progress-bar text.
                SetProgressBar(vm);

                SerialPortReceive receiveSdt = new SerialPortReceive();
                // Blocks until the library returns. Only None lets the routine continue; every
                // other result is logged and thrown.
                ret = ConcertTransaction_(ref sendSdt, ref receiveSdt, timeout);

                switch (ret)
                {
                    case ConcertErrMsg.None:
                        PluginContext.Log.Info(Resources.None);
                        break;
                    case ConcertErrMsg.PortNotOpen:
                        PluginContext.Log.Info(Resources.PortNotOpen);
                        throw new PaymentActionFailedException(Resources.PortNotOpen);
                    case ConcertErrMsg.CorruptedData:
                        PluginContext.Log.Info(Resources.CorruptedData);
                        throw new PaymentActionFailedException(Resources.CorruptedData);
                    case ConcertErrMsg.SendFailed:
                        PluginContext.Log.Info(Resources.SendFailed);
                        throw new PaymentActionFailedException(Resources.SendFailed);
                    case ConcertErrMsg.SendAborted:
                        PluginContext.Log.Info(Resources.SendAborted);
                        throw new PaymentActionFailedException(Resources.SendAborted);
                    case ConcertErrMsg.ReceiveFailed:
                        PluginContext.Log.Info(Resources.ReceiveFailed);
                        throw new PaymentActionFailedException(Resources.ReceiveFailed);
                    case ConcertErrMsg.TimeoutError:
                        PluginContext.Log.Info(Resources.TimeoutError);
                        throw new PaymentActionFailedException(Resources.TimeoutError);
                    default:
                        PluginContext.Log.Info("UNKNOWN ERROR");
                        throw new PaymentActionFailedException("UNKNOWN ERROR");
                }
                PluginContext.Log.Info($"Status:{receiveSdt.getTransactionStatus().ToString()}");
                PluginContext.Log.Info($"Response: {receiveSdt.privateData}");
                PluginContext.Log.Info($"NonConcert: {receiveSdt.nonConcertData}");
                // A new receive struct and a new request are built for the REPORT step. It keeps
                // the same EPOS number and flags but sends currency 0.
                receiveSdt = new SerialPortReceive();
                sendSdt = new SerialPortSend(eposNumber, 0x00, needResponse, paymentMode, paymentType, 0, "REPORT", immediateAnswer, forceOnline);
                ret = ConcertTransaction_(ref sendSdt, ref receiveSdt, timeout);

                switch (ret)
                {
                    case ConcertErrMsg.None:
                        PluginContext.Log.Info(Resources.None);
                        break;
                    case ConcertErrMsg.PortNotOpen:
                        PluginContext.Log.Info(Resources.PortNotOpen);
                        throw new PaymentActionFailedException(Resources.PortNotOpen);
                    case ConcertErrMsg.CorruptedData:
                        PluginContext.Log.Info(Resources.CorruptedData);
                        throw new PaymentActionFailedException(Resources.CorruptedData);
                    case ConcertErrMsg.SendFailed:
                        PluginContext.Log.Info(Resources.SendFailed);
                        throw new PaymentActionFailedException(Resources.SendFailed);
                    case ConcertErrMsg.SendAborted:
                        PluginContext.Log.Info(Resources.SendAborted);
                        throw new PaymentActionFailedException(Resources.SendAborted);
                    case ConcertErrMsg.ReceiveFailed:
                        PluginContext.Log.Info(Resources.ReceiveFailed);
                        throw new PaymentActionFailedException(Resources.ReceiveFailed);
                    case ConcertErrMsg.TimeoutError:
                        PluginContext.Log.Info(Resources.TimeoutError);
                        throw new PaymentActionFailedException(Resources.TimeoutError);
                    default:
                        PluginContext.Log.Info("UNKNOWN ERROR");
                        throw new PaymentActionFailedException("UNKNOWN ERROR");
                }
                // Only the REPORT answer is parsed and printed. Its nonConcertData holds the
                // receipt XML.
                string nonconcert = receiveSdt.nonConcertData;
                PluginContext.Log.Info($"Receipt: {nonconcert}");

                var serializer = new XmlSerializer(typeof(CREDIT_CARD_RECEIPT));
                CREDIT_CARD_RECEIPT obj;
                try
                {
                    // A parse error is logged here and rethrown to the outer catch, which closes
                    // the port.
                    obj = (CREDIT_CARD_RECEIPT)serializer.Deserialize(new StringReader(nonconcert));
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.Message);
                    throw;
                }
                PluginContext.Log.Info("Parsing succesful");
                // Each RECEIPT element becomes a separate printed slip, and its STYPE is only
                // logged.
                foreach (var receipt in obj.RECEIPT)
                {
                    var doc = new ReceiptSlip();
                    doc.Doc = new XElement("doc");
                    PluginContext.Log.Info($"We have Slip for {receipt.STYPE}");

                    if (receipt.LF != null)
                    {
                        foreach (var pair in receipt.LF)
                        {
                            if (pair.Text != null)
                            {
                                PluginContext.Log.Info("Adding line " + pair.Text);
                                // The first space-separated token goes on the left and the rest,
                                // rejoined with single spaces, on the right. For example, "AMOUNT
                                // 12.50 GBP" gives "AMOUNT" and "12.50 GBP", and "TOTAL" alone
                                // gives an empty right side. Double spaces produce empty tokens,
                                // so "A  B" gives right " B".
                                doc.Doc.Add(new XElement("pair", new XAttribute("left", pair.Text.Split(' ')[0]),
                                        new XAttribute("right", (pair.Text.Split(' ').Length > 1 ? pair.Text.Split(' ').Skip(1).Aggregate((a, b) => a = a + " " + b) : ""))));
                            }
                        }

                        // A slip prints whenever the LF list exists. A list whose lines all lack
                        // text still prints a slip with no pairs.
                        rp.Print(doc);
                    }
                }

                // Closes the port after printing. A non-None result is only logged and does not
                // fail the routine.
                var ret2 = ConcertStop_();
                if (ret2 == ConcertErrMsg.None)
                {
                    PluginContext.Log.Info("Close COM OK");
                }
                else
                {
                    PluginContext.Log.Info("UNKNOWN ERROR");
                }


            }
            catch (Exception e)
            {
                // The port is closed and the failure rethrown so the caller sees it. The finally
                // block still clears the progress bar.
                PluginContext.Log.Error(e.ToString());
                ConcertStop_();
                throw;
            }
            finally
            {
                UnsetProgressBar();
            }
        }

        /// <summary>
        /// Only one view manager is held at a time, so a later call replaces an earlier one.
        /// </summary>
        public static void SetProgressBar(IViewManager _vm)
        {
            vm = _vm;
        }

        public static void UnsetProgressBar()
        {
            vm = null;
        }

        /// <summary>
        /// Binds to the loopback address only, so only processes on the same machine can connect.
        /// The accept loop runs until Dispose nulls the listener. Each accepted socket is read on
        /// its own thread, and text carrying CODE="xx" is mapped through the table below to a
        /// progress-bar message.
        /// </summary>
        public static void ListenBroadCast(string port)
        {
            listener = new TcpListener(IPAddress.Loopback, int.Parse(port));
            listener.Start();
            
            // Maps the two-character status codes that appear inside CODE="..." to display text. A
            // code missing from this table shows the raw received text instead.
            Dictionary<string, string> messages = new Dictionary<string, string>();

            messages.Add("A0", "CONNECTING");
            messages.Add("A1", "CONNECTION MADE");
            messages.Add("A2", "APPROVED");
            messages.Add("A3", "DECLINED");
            messages.Add("A4", "INSERT CARD");
            messages.Add("A5", "CARD ERROR");
            messages.Add("A6", "PROCESSING ERROR");
            messages.Add("A7", "REMOVE CARD");
            messages.Add("A8", "TRY AGAIN");
            messages.Add("A9", "PRESENT CARD");
            messages.Add("AA", "RE-PRESENT CARD");
            messages.Add("AB", "CARD NOT SUPPORTED");
            messages.Add("AC", "PRESENT ONLY ONE CARD");
            messages.Add("AD", "PLEASE WAIT");
            messages.Add("AE", "BAD SWIPE");
            messages.Add("AF", "CARD EXPIRED");
            messages.Add("B0", "DECLINED BY CARD");
            messages.Add("B1", "PIN ENTRY");
            messages.Add("B2", "CASHBACK AMOUNT ENTRY");
            messages.Add("B3", "PAPER OUT");

            while (listener != null)
            {
                try
                {
                    // Blocks until a connection arrives. Any exception, including the one Stop
                    // causes in Dispose, is caught below, and the loop then checks listener again.
                    Socket client = listener.AcceptSocket();
                    PluginContext.Log.Info("Connection accepted.");
                    // Each connection gets its own thread, which runs until the terminal closes or
                    // resets its side.
                    Thread clientThread = new Thread(() =>
                    {
                        while (client.Connected)
                        {
                            // Read from the client stream
                            Byte[] buffer = new Byte[1000];
                            int readOutNo;
                            try
                            {
                                // Reads at most 1000 bytes at a time. A longer message arrives
                                // over several reads, and each read is handled on its own.
                                readOutNo = client.Receive(buffer);
                            }
                            catch (SocketException e)
                            {
                                // A reset connection ends this thread only, not the host process.
                                PluginContext.Log.Error(e.ToString());
                                readOutNo = 0;
                            }

                            string dataToSave = "";
                            for (int i = 0; i < readOutNo; i++)
                            {
                                // Each byte maps to the char of the same value, so the bytes 0x41
                                // 0x31 give "A1".
                                dataToSave += Convert.ToChar(buffer[i]).ToString();
                            }

                            if (!string.IsNullOrEmpty(dataToSave))
                            {
                                PluginContext.Log.Info(dataToSave);
                                // Read once, as PrintReport's finally block may clear it meanwhile.
                                IViewManager view = vm;
                                if (view != null)
                                {
                                    // Non-greedy, so only the first quoted value is captured. For
                                    // example, CODE="A2" yields A2, which the table maps to
                                    // APPROVED.
                                    Regex regex = new Regex(@"CODE=""(.*?)""");
                                    if (regex.Match(dataToSave).Success)
                                    {
                                        string res = regex.Match(dataToSave).Groups[1].Value;
                                        PluginContext.Log.Info(res);
                                        PluginContext.Log.Info(messages.ContainsKey(res) ? messages[res] : dataToSave);
                                        view.ChangeProgressBarMessage(messages.ContainsKey(res) ? messages[res] : dataToSave);
                                    }
                                }
                            }
                            else
                            {
                                // A read returns nothing only once the terminal closed or reset
                                // its side, so the socket is closed and the thread ends.
                                client.Close();
                                break;
                            }
                        }
                    });
                    clientThread.Start();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }
            }
        }

        /// <summary>
        /// Runs the same end-of-day routine as the button. Exceptions from PrintReport propagate to
        /// the notification caller.
        /// </summary>
        private void CafeSessionClosing(IReceiptPrinter printer, IViewManager vm)
        {
            PrintReport(printer, vm);
        }

        /// <summary>
        /// Sizes the array from Marshal.SizeOf, so it matches the struct's native layout. The
        /// struct is copied through a temporary unmanaged buffer that is freed before returning.
        /// </summary>
        private byte[] getBytes(COMConcertLibrary.SerialPortSend str)
        {
            int size = System.Runtime.InteropServices.Marshal.SizeOf(str);
            byte[] arr = new byte[size];

            IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
            System.Runtime.InteropServices.Marshal.StructureToPtr(str, ptr, true);
            System.Runtime.InteropServices.Marshal.Copy(ptr, arr, 0, size);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
            return arr;
        }
    }
}
