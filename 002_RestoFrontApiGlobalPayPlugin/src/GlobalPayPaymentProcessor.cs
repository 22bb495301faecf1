/*
 * Runs card payments, refunds and reversals on a payment terminal over a serial port, driven
 * through the COMConcertLibrary wrapper. Pay and ReturnPayment gather the order number, the amount
 * in minor units, the currency, the date and the table, then call PayOrRefund. PayOrRefund opens
 * the port, sends one transaction, checks its status and calls PrintCheque, which fetches the slip
 * XML, prints it and extracts the transaction number, auth code and card text. Pay stores that
 * number as rollback data for EmergencyCancelPayment, and both Pay and ReturnPayment pass it
 * straight to Reversal when the cashier says a required signature was not given. Each session here
 * follows the same order: LoadLibrary, ConcertStart_, logging and broadcast setup, one or more
 * ConcertTransaction_ calls, then ConcertStop_, with the progress bar shown in between. Settings
 * supply the COM port, local port, currency, timeout, log path, EPOS number, error cheque template
 * and the print-twice flag.
 */
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using com.sybeno.cli.comconcert;
using System;
using Newtonsoft.Json;
using System.Linq;
using Resto.Front.Api.Extensions;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Resto.Front.Api.GlobalPayPlugin
{
    /// <summary>
    /// Implements the external payment processor contract and derives from MarshalByRefObject so it
    /// can be used through a remoting proxy from another application domain. It holds no instance
    /// state, so every call reads its configuration from the settings afresh.
    /// </summary>
    public sealed class GlobalPayPaymentProcessor : MarshalByRefObject, IExternalPaymentProcessor, IDisposable {
        /// <summary>
        /// Returned unchanged by PaymentSystemKey and PaymentSystemName; the two constants hold the
        /// same text.
        /// </summary>
        private const string paymentSystemKey = "GlobalPay";
        private const string paymentSystemName = "GlobalPay";
         
        //
        //  Default lease configuration for MarshalByRefObject time out (5 min).
        //  We override that with an infinite life for this class, allowing us to use one remote object for the full life of resto.
        //
        public override object InitializeLifetimeService() {
            return null;
        }

        public string PaymentSystemKey { get { return paymentSystemKey; } }
        public string PaymentSystemName { get { return paymentSystemName; } }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) {
            // Not used, but must be uncommented
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) {
            // Not used, but must be uncommented
        }

        /// <summary>
        /// Charges the card for sum. With no order the terminal call still runs, using order number
        /// 1, the current time and table "1"; these three values are only used on the error cheque.
        /// Any exception from PayOrRefund propagates to the caller, so a declined or failed
        /// terminal call fails the payment.
        /// </summary>
        public void Pay(decimal sum, IOrder order, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) {
            //To process payment from card
            //Do what you need (go to a separate thread if this takes lots of time) and return success or fail
            int order_number = order == null ? 1 : order.Number;
            // Converts to minor units. decimal.ToInt32 truncates toward zero, so 12.345 becomes
            // 1234.5 and then 1234. A value beyond the int range throws OverflowException.
            int amount = decimal.ToInt32(sum * 100);
            int currencycode = Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.Currency;
            DateTime orderdate = order == null ? DateTime.Now : order.OpenTime;
            // Takes the first table's number as text; a null order or an order with no tables
            // falls back to "1".
            string ordertable = order?.Tables.FirstOrDefault()?.Number.ToString() ?? "1";

            bool receipt_signature_verification;
            // refund is false here, so PayOrRefund sends a sale. receipt_signature_verification
            // comes back true when a slip carried a SIGNATURE VERIFIED line.
            string result = PayOrRefund(order_number, amount, currencycode, printer, orderdate, ordertable, viewManager,  false, out receipt_signature_verification, context);

            // The transaction number is logged before it is stored, even when no number was found
            // and it is empty.
            PluginContext.Log.InfoFormat("TXN:{0}", result);
            // Stored so that EmergencyCancelPayment can read it back with GetRollbackData and hand
            // it to Reversal.
            context.SetRollbackData(result);
            // The cashier sees the Signed? prompt only when the terminal reported a signature
            // line. Answering No starts a reversal of the transaction that was just approved.
            if ((receipt_signature_verification==true) && viewManager.ShowYesNoPopup("Signed?", "Signed")==false) //payment cancalled by user
            {
                //reversal again and again until done or the user gives up
                while (Reversal(result, PluginContext.Operations.GetOrderById(order.Id).Number, printer, viewManager, Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.Currency) == false)
                {
                    // Reversal returns false instead of throwing, so this loop retries until it
                    // succeeds. If the cashier answers No, the method returns without throwing.
                    if (viewManager.ShowYesNoPopup("Reversal error", "Press Yes to continue trying") == false)
                    {
                        return;
                    }
                }
                // Reached only after a successful reversal; the exception reports the payment as
                // failed to the caller.
                throw new PaymentActionFailedException("Purchase cancelled. Reversal done");
            }
        }

        /// <summary>
        /// Reverses transaction txn on the terminal and returns true on success. Every exception,
        /// including the ones this method throws itself, is caught, logged and turned into false,
        /// so callers decide whether to retry. It sends two requests in one port session. The first
        /// is "REV" plus txn with amount 0, whose reply must contain REV_DONE in the non-concert
        /// data. The second is "TICKET", which fetches and prints the reversal slip.
        /// </summary>
        private Boolean Reversal(string txn, int order, IReceiptPrinter printer, IViewManager vm, int currency)
        {
            try
            {
                // A fixed 240000 ms, that is 240 s, for both requests, independent of the Timeout
                // setting that PayOrRefund uses.
                uint timeout = 240000; //inakshe nie zdazy zrobic

                COMConcertLibrary.LoadLibrary("ComConcert.dll");
                // Opens the configured COM port at 9600 baud, 7 data bits, even parity, one stop
                // bit and hardware flow control; PayOrRefund uses the same line settings.
                COMConcertLibrary.ConcertErrMsg retStart = COMConcertLibrary.ConcertStart_((uint)Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.ComPort, COMConcertLibrary.SERIAL_BAUD_9600, COMConcertLibrary.SERIAL_DATABITS_7, COMConcertLibrary.SERIAL_PARITY_EVEN, COMConcertLibrary.SERIAL_STOPBITS_1, COMConcertLibrary.SERIAL_FLOWCONTROL_HARDWARE);
                // Any result other than None throws, which lands in the catch below: the port is
                // stopped and false is returned.
                switch (retStart)
                {
                    case COMConcertLibrary.ConcertErrMsg.None:
                        PluginContext.Log.Info("Open COM OK");
                        break;
                    case COMConcertLibrary.ConcertErrMsg.CannotOpenPort:
                        PluginContext.Log.Info(Properties.Resources.CannotOpenPort);
                        throw new PaymentActionFailedException(Properties.Resources.CannotOpenPort);
                    case COMConcertLibrary.ConcertErrMsg.WrongParameter:
                        PluginContext.Log.Info(Properties.Resources.WrongParameter);
                        throw new PaymentActionFailedException(Properties.Resources.WrongParameter);
                    default:
                        PluginContext.Log.Info("UNKNOWN ERROR");
                        throw new PaymentActionFailedException("UNKNOWN ERROR");
                }

            
                // The EPOS number is fixed at 1 here, while PayOrRefund reads it from settings.
                int eposNumber = 1;
                bool needResponse = true;
                byte paymentMode = COMConcertLibrary.PAYMENT_MODE_EFT_HANDLING;

                PluginContext.Log.Info("Reversal");
                Byte paymentType = COMConcertLibrary.PAYMENT_TYPE_REFUND;
                bool immediate_answer = false;
                bool force_online = false;
                // Logs the exact private data that is sent: REV followed by the transaction
                // number.
                PluginContext.Log.InfoFormat("REV{0}", txn);

                // Sends amount 0 with the refund payment type. The terminal learns which
                // transaction to reverse only from the private data "REV" + txn; for example, txn
                // "000123" gives "REV000123".
                COMConcertLibrary.SerialPortSend dataSend = new COMConcertLibrary.SerialPortSend(eposNumber,
                                           0,
                                           needResponse,
                                           paymentMode,
                                           paymentType,
                                           currency,
                                           "REV"+txn,
                                           immediate_answer,
                                           force_online);

                string log = Properties.Settings.Default.LogPath;
                uint nLog_level = 1;
                // Logging path and level are set before each session, as in PayOrRefund.
                COMConcertLibrary.ConcertLog_SetPath_(log);      // Set the path name to save log.
                COMConcertLibrary.ConcertLog_(nLog_level);      //  Enable logging

                string local_port = Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.LocalPort;
                // Broadcast mode 1 with the configured local port is set in every session, as
                // PayOrRefund also does.
                COMConcertLibrary.ConcertBroadCastMode_(1, local_port);

                // Shown before the blocking transaction call. The finally block hides it on every
                // exit path, including the false return from the catch.
                TerminalPlugin.SetProgressBar(vm);

                COMConcertLibrary.SerialPortReceive dataReceive = new COMConcertLibrary.SerialPortReceive();
                // Blocks until the terminal answers or the timeout expires; dataReceive is passed
                // by reference and read afterwards.
                COMConcertLibrary.ConcertErrMsg retTransaction1 = COMConcertLibrary.ConcertTransaction_(ref dataSend, ref dataReceive, timeout);

                switch (retTransaction1)
                {
                    case COMConcertLibrary.ConcertErrMsg.None:
                        PluginContext.Log.Info(Properties.Resources.None);
                        break;
                    case COMConcertLibrary.ConcertErrMsg.PortNotOpen:
                        PluginContext.Log.Info(Properties.Resources.PortNotOpen);
                        throw new PaymentActionFailedException(Properties.Resources.PortNotOpen);
                    case COMConcertLibrary.ConcertErrMsg.CorruptedData:
                        PluginContext.Log.Info(Properties.Resources.CorruptedData);
                        throw new PaymentActionFailedException(Properties.Resources.CorruptedData);
                    case COMConcertLibrary.ConcertErrMsg.SendFailed:
                        PluginContext.Log.Info(Properties.Resources.SendFailed);
                        throw new PaymentActionFailedException(Properties.Resources.SendFailed);
                    case COMConcertLibrary.ConcertErrMsg.SendAborted:
                        PluginContext.Log.Info(Properties.Resources.SendAborted);
                        throw new PaymentActionFailedException(Properties.Resources.SendAborted);
                    case COMConcertLibrary.ConcertErrMsg.ReceiveFailed:
                        PluginContext.Log.Info(Properties.Resources.ReceiveFailed);
                        throw new PaymentActionFailedException(Properties.Resources.ReceiveFailed);
                    case COMConcertLibrary.ConcertErrMsg.TimeoutError:
                        PluginContext.Log.Info(Properties.Resources.TimeoutError);
                        throw new PaymentActionFailedException(Properties.Resources.TimeoutError);
                    default:
                        PluginContext.Log.Info("UNKNOWN ERROR");
                        throw new PaymentActionFailedException("UNKNOWN ERROR");
                }

                // The raw reply text is logged before the REV_DONE check, so a failed reversal
                // still leaves its reply in the log.
                PluginContext.Log.InfoFormat("Non concert data:{0}", dataReceive.nonConcertData);

                // A transport success is not enough: the reply text must contain REV_DONE.
                // Otherwise the reversal counts as failed and the catch returns false.
                if (!dataReceive.nonConcertData.Contains("REV_DONE"))
                {
                    throw new PaymentActionFailedException("Reversal failed");
                }


                // A second request in the same open session fetches the slip, reusing dataReceive
                // from the first request as the receive buffer.
                dataSend = new COMConcertLibrary.SerialPortSend(eposNumber,
                                           0,
                                           needResponse,
                                           paymentMode,
                                           paymentType,
                                           currency,
                                           "TICKET",
                                           immediate_answer,
                                           force_online);

                COMConcertLibrary.ConcertErrMsg retTransaction = COMConcertLibrary.ConcertTransaction_(ref dataSend, ref dataReceive, timeout);
                // Print receipt
                PrintReceipt(printer, dataReceive);
                // PrintReceipt has already run at this point; on empty or unparsable data it
                // prints nothing and returns false, without throwing.
                switch (retTransaction)
                {
                    case COMConcertLibrary.ConcertErrMsg.None:
                        PluginContext.Log.Info(Properties.Resources.None);
                        break;
                    case COMConcertLibrary.ConcertErrMsg.PortNotOpen:
                        PluginContext.Log.Info(Properties.Resources.PortNotOpen);
                        throw new PaymentActionFailedException(Properties.Resources.PortNotOpen);
                    case COMConcertLibrary.ConcertErrMsg.CorruptedData:
                        PluginContext.Log.Info(Properties.Resources.CorruptedData);
                        throw new PaymentActionFailedException(Properties.Resources.CorruptedData);
                    case COMConcertLibrary.ConcertErrMsg.SendFailed:
                        PluginContext.Log.Info(Properties.Resources.SendFailed);
                        throw new PaymentActionFailedException(Properties.Resources.SendFailed);
                    case COMConcertLibrary.ConcertErrMsg.SendAborted:
                        PluginContext.Log.Info(Properties.Resources.SendAborted);
                        throw new PaymentActionFailedException(Properties.Resources.SendAborted);
                    case COMConcertLibrary.ConcertErrMsg.ReceiveFailed:
                        PluginContext.Log.Info(Properties.Resources.ReceiveFailed);
                        throw new PaymentActionFailedException(Properties.Resources.ReceiveFailed);
                    case COMConcertLibrary.ConcertErrMsg.TimeoutError:
                        PluginContext.Log.Info(Properties.Resources.TimeoutError);
                        throw new PaymentActionFailedException(Properties.Resources.TimeoutError);
                    default:
                        PluginContext.Log.Info("UNKNOWN ERROR");
                        throw new PaymentActionFailedException("UNKNOWN ERROR");
                }

                // A throw above skips ConcertStop_ and goes straight to the catch, which closes the
                // port.
                COMConcertLibrary.ConcertErrMsg retStop = COMConcertLibrary.ConcertStop_();
                // A stop result other than None is only logged; the reversal still counts as
                // successful.
                if (retStop == COMConcertLibrary.ConcertErrMsg.None)
                {
                    PluginContext.Log.Info("Close COM OK");
                }
                else
                {
                    PluginContext.Log.Info("UNKNOWN ERROR");
                }

            }
            catch (Exception oEx)
            {
                // Logs the message only, without the stack trace, whereas PayOrRefund logs the
                // whole exception.
                PluginContext.Log.Error(oEx.Message);
                COMConcertLibrary.ConcertStop_();
                return false;
            }
            finally
            {
                TerminalPlugin.UnsetProgressBar();
            }
            // Reached only when both requests succeeded and REV_DONE was seen.
            return true;
        }

        /// <summary>
        /// Prints the reversal slips from the terminal's XML reply and returns whether any line
        /// with ID "16" read SIGNATURE VERIFIED. Null or empty data prints nothing and returns
        /// false. A parse failure or any other exception is logged and also yields false, so a
        /// missing slip and an unsigned one look the same to the caller.
        /// </summary>
        static Boolean PrintReceipt(IReceiptPrinter printer, COMConcertLibrary.SerialPortReceive dataReceive)
        {
            try
            {
                string receipt_data = dataReceive.nonConcertData;
                if (receipt_data != null && receipt_data != "")
                {
                    PluginContext.Log.Info("Receipt: " + receipt_data);

                    // The reply must deserialize into CREDIT_CARD_RECEIPT: a RECEIPT list of
                    // slips, each with an STYPE and LF lines that carry ID, ID_NAME, LEN and Text.
                    XmlSerializer serializer = new XmlSerializer(typeof(CREDIT_CARD_RECEIPT));

                    CREDIT_CARD_RECEIPT receipt;
                    try
                    {
                        receipt = (CREDIT_CARD_RECEIPT)serializer.Deserialize(new StringReader(receipt_data));
                    }
                    catch (Exception oEx)
                    {
                        PluginContext.Log.Error(oEx.Message);
                        // Rethrown after logging the message, so the outer catch logs the full
                        // exception and the method returns false.
                        throw;
                    }

                    PluginContext.Log.Info("Parsing succesful");

                    bool receipt_signature_verification = false;
                    foreach (RECEIPT slip in receipt.RECEIPT)
                    {
                        // Each slip gets its own document and print job.
                        ReceiptSlip receiptslip = new ReceiptSlip();
                        XElement doc = new XElement("doc");
                        receiptslip.Doc = doc;

                        PluginContext.Log.Info("We have Slip for " + slip.STYPE);

                        // A slip without LF lines is skipped entirely, not printed blank.
                        if (slip.LF != null)
                        {
                            foreach (LF line in slip.LF)
                            {
                                if (line.Text != null)
                                {
                                    // ID is trimmed before the comparison, and ToUpper makes the
                                    // text match case-insensitive.
                                    if (line.ID.Trim() == "16")
                                    {
                                        if (line.Text.ToUpper() == "SIGNATURE VERIFIED")
                                        {
                                            receipt_signature_verification = true;
                                        }
                                    }

                                    //adjust PAN, fill existing with * up to length specified in LEN tag
                                    if (line.Text.Contains("*") && !line.Text.Contains(" "))
                                    {
                                        // For example, Text "1234*5678" (9 characters) with LEN
                                        // "16" gives pad 7, and inserting seven stars at index 4
                                        // gives "1234********5678", 16 characters. A LEN shorter
                                        // than the text makes pad negative and new string throw;
                                        // here that aborts the whole receipt through the outer
                                        // catch.
                                        var pos = line.Text.IndexOf("*");
                                        var pad = int.Parse(line.LEN) - line.Text.Length;
                                        line.Text = line.Text.Insert(pos, new string('*', pad));
                                    }

                                    // On the reversal slip these two fields are rewritten whatever
                                    // the terminal sent, so the printed slip shows VOID and
                                    // SIGNATURE INVALID.
                                    if (line.ID_NAME == "TRANSACTION TYPE") line.Text = "VOID";
                                    if (line.ID_NAME == "CVM RESULT") line.Text = "SIGNATURE INVALID";

                                    PluginContext.Log.Info("Adding line " + line.ID_NAME + "-" + line.Text);

                                    // Each line becomes a pair, with the first space-separated
                                    // word on the left and the remaining words rejoined with
                                    // single spaces on the right. For example, "AMOUNT 12.50 EUR"
                                    // gives left "AMOUNT" and right "12.50 EUR". A one-word line
                                    // gets an empty right side, and consecutive spaces produce
                                    // empty words that keep an extra space on the right.
                                    doc.Add(new XElement("pair",
                                        new XAttribute("left", line.Text.Split(' ')[0]),
                                        new XAttribute("right", line.Text.Split(' ').Length > 1 ? line.Text.Split(' ').Skip(1).Aggregate((string a, string b) => { return a = a + " " + b; }) : ""),
                                        new XAttribute("fit", "right")
                                  ));
                                }
                            }
                            // Printed once per slip; the PrintTwice setting is not consulted here,
                            // unlike in PrintCheque.
                            printer.Print(receiptslip);
                        }
                    }

                    // Returned after all slips are printed, so a signature line on any slip sets
                    // the result.
                    return receipt_signature_verification;
                }
            }
            catch (Exception err)
            {
                PluginContext.Log.Error(err.ToString());
            }
            // Reached for null or empty data, or after a caught exception.
            return false;
        }


        /// <summary>
        /// Reverses a payment that already succeeded, using the transaction number that Pay stored
        /// as rollback data. orderId is cast with (Guid), so a null value throws
        /// InvalidOperationException before any terminal call. A false from Reversal becomes an
        /// exception at once, with no retry prompt, unlike the loops in Pay and ReturnPayment.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) {
            //To process cancellation of an already successful payment
            //Do what you need (go to a separate thread if this takes lots of time) and return success or fail

            string txn = context.GetRollbackData();
            if (Reversal(txn, PluginContext.Operations.GetOrderById((Guid)orderId).Number, printer, viewManager, Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.Currency)==false)
            {
                throw new PaymentActionFailedException("Reverse failed");
            }
        }

        /// <summary>
        /// Refunds sum as a separate terminal transaction of refund type. When no order is found,
        /// it falls back to order number 1, the current time and table "1", as in Pay.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) {
            //To process refund
            //Do what you need (go to a separate thread if this takes lots of time) and return success or fail
            IOrder order = PluginContext.Operations.TryGetOrderById(orderId.GetValueOrDefault());
            int order_number = order == null ? 1 : order.Number;
            int amount = decimal.ToInt32(sum * 100);
            int currencycode = Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.Currency;
            DateTime orderdate = order == null ? DateTime.Now : order.OpenTime;
            string ordertable = order?.Tables.FirstOrDefault()?.Number.ToString() ?? "1";
            bool receipt_signature_verification;

            // refund is true, which selects the refund payment type; the returned transaction
            // number feeds the reversal below.
            string result = PayOrRefund(order_number, amount, currencycode, printer, orderdate, ordertable, viewManager, true ,out receipt_signature_verification, context);

            // Unlike in Pay, a null viewManager skips the prompt and keeps the refund.
            if (receipt_signature_verification == true && viewManager != null && viewManager.ShowYesNoPopup("Signed?", "Signed") == false)
            {
                // This retry loop matches the one in Pay. Declining to retry returns without
                // throwing, and a successful reversal ends in the exception below.
                while (Reversal(result, PluginContext.Operations.GetOrderById((Guid)orderId).Number, printer, viewManager, Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.Currency) == false)
                {
                    if (viewManager.ShowYesNoPopup("Reverse error", "Press Yes to continue trying") == false)
                    {
                        return;
                    }
                }
                throw new PaymentActionFailedException("Reverse");
            }
        }

        /// <summary>
        /// There is nothing to release: each call opens and stops the port itself.
        /// </summary>
        public void Dispose() {
        }

        /// <summary>
        /// Runs one sale or refund session on the terminal and returns the transaction number
        /// parsed from the slip. The steps are: load the library, start the port, build the
        /// request, set logging and broadcast, run a first ConcertTransaction_ for the payment,
        /// check its status, call PrintCheque for the slip, put the auth data in the context and
        /// stop the port. Unlike Reversal, every exception is logged and rethrown after
        /// ConcertStop_. signature_verification is assigned only on the success path.
        /// </summary>
        public string PayOrRefund(int order, int amount, int currency_code, IReceiptPrinter printer, DateTime date, string table, IViewManager vm, Boolean refund, out bool signature_verification, IPaymentDataContext context)
        {
            try
            {
                // The Timeout setting is in seconds; for example, 60 becomes 60000 ms.
                uint timeout = (uint)Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.Timeout * 1000;
                COMConcertLibrary.LoadLibrary("ComConcert.dll");
                COMConcertLibrary.ConcertErrMsg retStart = COMConcertLibrary.ConcertStart_((uint)Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.ComPort, COMConcertLibrary.SERIAL_BAUD_9600, COMConcertLibrary.SERIAL_DATABITS_7, COMConcertLibrary.SERIAL_PARITY_EVEN, COMConcertLibrary.SERIAL_STOPBITS_1, COMConcertLibrary.SERIAL_FLOWCONTROL_HARDWARE);
                switch (retStart)
                {
                    case COMConcertLibrary.ConcertErrMsg.None:
                        PluginContext.Log.Info("Open COM OK");
                        break;
                    case COMConcertLibrary.ConcertErrMsg.CannotOpenPort:
                        PluginContext.Log.Info(Properties.Resources.CannotOpenPort);
                        throw new PaymentActionFailedException(Properties.Resources.CannotOpenPort);
                    case COMConcertLibrary.ConcertErrMsg.WrongParameter:
                        PluginContext.Log.Info(Properties.Resources.WrongParameter);
                        throw new PaymentActionFailedException(Properties.Resources.WrongParameter);
                    default:
                        PluginContext.Log.Info("UNKNOWN ERROR");
                        throw new PaymentActionFailedException("UNKNOWN ERROR");
                }

                // Taken from settings here, while Reversal always sends 1.
                int eposNumber = Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.EposNumber;
                bool needResponse = true;
                byte paymentMode = COMConcertLibrary.PAYMENT_MODE_EFT_HANDLING;
                

                byte paymentType;
                if (refund)
                {
                    PluginContext.Log.Info("REFUND");
                    paymentType = COMConcertLibrary.PAYMENT_TYPE_REFUND;
                }
                else
                {
                    PluginContext.Log.Info("PAY");
                    paymentType = COMConcertLibrary.PAYMENT_TYPE_SALE;
                }

                // Fixed private data for every sale and refund, whereas Reversal sends "REV" plus
                // the transaction number and slip requests send "TICKET".
                string privateData = "123456789";
                bool immediate_answer = false;
                bool force_online = false;

                COMConcertLibrary.SerialPortSend dataSend = new COMConcertLibrary.SerialPortSend(eposNumber,
                                            amount,
                                            needResponse,
                                            paymentMode,
                                            paymentType,
                                            currency_code,
                                            privateData,
                                            immediate_answer,
                                            force_online);

                string log = Properties.Settings.Default.LogPath;
                uint nLog_level = 1;
                COMConcertLibrary.ConcertLog_SetPath_(log);
                COMConcertLibrary.ConcertLog_(nLog_level);

                string local_port = Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.LocalPort;
                COMConcertLibrary.ConcertBroadCastMode_(1, local_port);

                // The progress bar goes up after setup and is removed in finally, so it disappears
                // whether the method returns or throws.
                TerminalPlugin.SetProgressBar(vm);
                COMConcertLibrary.SerialPortReceive dataReceive = new COMConcertLibrary.SerialPortReceive();
                COMConcertLibrary.ConcertErrMsg retTransaction1 = COMConcertLibrary.ConcertTransaction_(ref dataSend, ref dataReceive, timeout);
                switch (retTransaction1)
                {
                    case COMConcertLibrary.ConcertErrMsg.None:
                        PluginContext.Log.Info(Properties.Resources.None);
                        break;
                    case COMConcertLibrary.ConcertErrMsg.PortNotOpen:
                        PluginContext.Log.Info(Properties.Resources.PortNotOpen);
                        throw new PaymentActionFailedException(Properties.Resources.PortNotOpen);
                    case COMConcertLibrary.ConcertErrMsg.CorruptedData:
                        PluginContext.Log.Info(Properties.Resources.CorruptedData);
                        throw new PaymentActionFailedException(Properties.Resources.CorruptedData);
                    case COMConcertLibrary.ConcertErrMsg.SendFailed:
                        PluginContext.Log.Info(Properties.Resources.SendFailed);
                        throw new PaymentActionFailedException(Properties.Resources.SendFailed);
                    case COMConcertLibrary.ConcertErrMsg.SendAborted:
                        PluginContext.Log.Info(Properties.Resources.SendAborted);
                        throw new PaymentActionFailedException(Properties.Resources.SendAborted);
                    case COMConcertLibrary.ConcertErrMsg.ReceiveFailed:
                        PluginContext.Log.Info(Properties.Resources.ReceiveFailed);
                        throw new PaymentActionFailedException(Properties.Resources.ReceiveFailed);
                    case COMConcertLibrary.ConcertErrMsg.TimeoutError:
                        PluginContext.Log.Info(Properties.Resources.TimeoutError);
                        throw new PaymentActionFailedException(Properties.Resources.TimeoutError);
                    default:
                        PluginContext.Log.Info("UNKNOWN ERROR");
                        throw new PaymentActionFailedException("UNKNOWN ERROR");
                }

                // Amount and currency from the reply are logged for diagnosis only.
                PluginContext.Log.Info("AMOUNT "+dataReceive.getAmount().ToString());
                PluginContext.Log.Info("CURRENCY "+ dataReceive.getCurrency().ToString());
                COMConcertLibrary.ConcertTxnStatus retTXNStatus = dataReceive.getTransactionStatus();
                // A transport success can still carry a declined or unfinished transaction. Any
                // status other than TxnSuccessful prints the error cheque and throws, so no slip
                // is requested.
                if (retTXNStatus != COMConcertLibrary.ConcertTxnStatus.TxnSuccessful)
                {
                    XElement doc = new XElement("doc");
                    // The error cheque template comes from settings. It is split on CR and LF
                    // separately, so a CRLF pair yields an empty entry that the blank check drops.
                    // {order}, {date} and {table} are filled in: for example, "Order {order} table
                    // {table}" with 42 and "5" gives "Order 42 table 5".
                    foreach (string line in Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.ErrorCheque.Split(new string[] { "\r", "\n" }, StringSplitOptions.None))
                    {
                        if (!string.IsNullOrEmpty(line.Trim()))
                        {
                            // Each non-blank template line becomes a left element; the date is
                            // formatted with DateTime.ToString in the current culture.
                            doc.Add(new XElement("left", line.Replace("{order}", order.ToString()).Replace("{date}",date.ToString()).Replace("{table}",table)));
                        }
                    }
                    var receiptCopy1 = new ReceiptSlip {Doc = doc};
                    printer.Print(receiptCopy1);
                    // Only TxnFailed and TxnCancelled get their own messages; every other
                    // non-successful status is reported as not complete.
                    if (retTXNStatus == COMConcertLibrary.ConcertTxnStatus.TxnFailed)
                    {
                        throw new PaymentActionFailedException("Transaction failed");
                    }
                    else  if (retTXNStatus == COMConcertLibrary.ConcertTxnStatus.TxnCancelled)
                    {
                        throw new PaymentActionFailedException("Transaction cancelled");
                    }
                    else
                    {
                        throw new PaymentActionFailedException("Transaction is not complete - RequestReceived");
                    }
                }
                if (retTXNStatus == COMConcertLibrary.ConcertTxnStatus.TxnSuccessful)
                {
                    PluginContext.Log.Info("Transaction Status - succesful");
                }
                else
                {
                    throw new PaymentActionFailedException("Error");
                }

                // A second request in the same session fetches and prints the slip and yields the
                // transaction number, the signature flag, the auth code and the card text.
                string txn =PrintCheque(amount, currency_code, printer, eposNumber, needResponse, paymentMode, paymentType, immediate_answer, force_online, dataReceive, timeout, out signature_verification, out string auth_code, out string card);
                
                // For example, auth_code "CODE:123456" becomes "123456", and card
                // "************1111" gives lastFour "1111". A card text shorter than four
                // characters is kept whole, and an empty one gives "".
                var authdata = new AuthData {authCode = auth_code.Replace("CODE:", ""), lastFour = card.Length >= 4 ? card.Substring(card.Length - 4) : card};
                PluginContext.Log.Info(JsonConvert.SerializeObject(authdata));
                // Logged as JSON, then stored in the payment context as custom data.
                context.SetCustomData(authdata);
                
                // A stop error is only logged, and the transaction number is still returned.
                if (COMConcertLibrary.ConcertStop_() == COMConcertLibrary.ConcertErrMsg.None)
                {
                    PluginContext.Log.Info("Close COM OK");
                }
                else
                {
                    PluginContext.Log.Info("UNKNOWN ERROR");
                }

                return txn;
            }
            catch (Exception oEx)
            {
                PluginContext.Log.Info(oEx.ToString());
                // A failure after the port was opened must still close it for the next payment.
                COMConcertLibrary.ConcertStop_();
                // The rethrow keeps the original exception, so PaymentActionFailedException
                // messages from the switches reach the caller unchanged.
                throw;
            }
            finally
            {
                TerminalPlugin.UnsetProgressBar();
            }
        }


        /// <summary>
        /// Requests the slip for the transaction that just ran, using private data "TICKET" and
        /// repeating the original amount and payment type. It then parses the XML reply, prints
        /// each slip and pulls out the values the caller needs. Transport errors throw, and a parse
        /// error yields an empty slip list. A failure on one line is logged, and the rest of that
        /// slip still prints. Every out value starts empty or false and ends up holding the value
        /// from the last matching line.
        /// </summary>
        private static string PrintCheque(int amount, int currency_code, IReceiptPrinter printer, int eposnumber, bool needresponse, byte paymentMode, byte paymentType, bool immediate_answer, bool force_online, COMConcertLibrary.SerialPortReceive dataReceive, uint timeout, out bool signature_verification, out string auth_code, out string card)
        {
            COMConcertLibrary.SerialPortSend dataSend = new COMConcertLibrary.SerialPortSend(eposnumber,
                                            amount,
                                            needresponse,
                                            paymentMode,
                                            paymentType,
                                            currency_code,
                                            "TICKET",
                                            immediate_answer,
                                            force_online);

            // dataReceive from the payment request is passed by reference again and read
            // afterwards for the slip text.
            COMConcertLibrary.ConcertErrMsg retTransaction = COMConcertLibrary.ConcertTransaction_(ref dataSend, ref dataReceive, timeout);
            // Processing end
            switch (retTransaction)
            {
                case COMConcertLibrary.ConcertErrMsg.None:
                    PluginContext.Log.Info(Properties.Resources.None);
                    break;
                case COMConcertLibrary.ConcertErrMsg.PortNotOpen:
                    PluginContext.Log.Info(Properties.Resources.PortNotOpen);
                    throw new PaymentActionFailedException(Properties.Resources.PortNotOpen);
                case COMConcertLibrary.ConcertErrMsg.CorruptedData:
                    PluginContext.Log.Info(Properties.Resources.CorruptedData);
                    throw new PaymentActionFailedException(Properties.Resources.CorruptedData);
                case COMConcertLibrary.ConcertErrMsg.SendFailed:
                    PluginContext.Log.Info(Properties.Resources.SendFailed);
                    throw new PaymentActionFailedException(Properties.Resources.SendFailed);
                case COMConcertLibrary.ConcertErrMsg.SendAborted:
                    PluginContext.Log.Info(Properties.Resources.SendAborted); 
                    throw new PaymentActionFailedException(Properties.Resources.SendAborted);
                case COMConcertLibrary.ConcertErrMsg.ReceiveFailed:
                    PluginContext.Log.Info(Properties.Resources.ReceiveFailed); 
                    throw new PaymentActionFailedException(Properties.Resources.ReceiveFailed);
                case COMConcertLibrary.ConcertErrMsg.TimeoutError:
                    PluginContext.Log.Info(Properties.Resources.TimeoutError); 
                    throw new PaymentActionFailedException(Properties.Resources.TimeoutError);
                default:
                    PluginContext.Log.Info("UNKNOWN ERROR"); 
                    throw new PaymentActionFailedException("UNKNOWN ERROR");
            }
            // get non concert data and print a receipt

            string receipt = dataReceive.nonConcertData;
            PluginContext.Log.Info("Receipt: " + receipt);

            XmlSerializer serializer = new XmlSerializer(typeof(CREDIT_CARD_RECEIPT));

            CREDIT_CARD_RECEIPT receiptxml;
            try
            { 
                // As with the reversal slip, an empty or malformed reply is only logged: the
                // terminal has already approved, so the payment stands with no slip printed.
                receiptxml = (CREDIT_CARD_RECEIPT)serializer.Deserialize(new StringReader(receipt)); 
            }
            catch (Exception oEx)
            {
                PluginContext.Log.Error(oEx.Message);
                // Replaced with an empty slip list, so the loop below runs zero times and all out
                // values stay empty.
                receiptxml = new CREDIT_CARD_RECEIPT { RECEIPT = new List<RECEIPT>() };
            }

            // Stays empty when no TRANSACTION NUMBER line is found, and that empty string is what
            // Pay then stores as rollback data.
            string transaction_number = "";
            PluginContext.Log.Info("Parsing succesful");
            signature_verification = false;
            auth_code = "";
            card = "";
            foreach (RECEIPT slip in receiptxml.RECEIPT)
            {
                ReceiptSlip receiptslip = new ReceiptSlip();
                XElement doc = new XElement("doc");
                receiptslip.Doc = doc;

                PluginContext.Log.Info("We have Slip for " + slip.STYPE);

                if (slip.LF != null) { 
                    foreach (LF line in slip.LF)
                    {
                        // The per-line try stops one bad line, such as a LEN shorter than the text
                        // or a missing second word, from dropping the rest of the slip.
                        try
                        {
                            if (line.Text != null)
                            {
                                PluginContext.Log.Info("Adding line " + line.ID_NAME + "-" + line.Text);

                                // The same signature check as in PrintReceipt: ID "16" with the
                                // text SIGNATURE VERIFIED in any case.
                                if (line.ID.Trim() == "16")
                                {
                                    if (line.Text.ToUpper() == "SIGNATURE VERIFIED")
                                    {
                                        signature_verification = true;
                                    }
                                }

                                //adjust PAN, fill existing with * up to length specified in LEN tag
                                if (line.Text.Contains("*") && !(line.Text.Contains(" ")) )
                                {
                                    // The same padding as in PrintReceipt, but here a negative pad
                                    // only loses this line, because the exception is caught per
                                    // line.
                                    var pos = line.Text.IndexOf("*");
                                    var pad = int.Parse(line.LEN) - line.Text.Length;
                                    line.Text = line.Text.Insert(pos, new string('*', pad));
                                }
                                if (line.ID_NAME == "TRANSACTION NUMBER")
                                {
                                    // Takes the second space-separated word; for example, "TXN
                                    // 000123" gives "000123". A text with no space throws, and the
                                    // line is skipped.
                                    transaction_number = line.Text.Split(' ')[1];
                                }
                                // Matches text whose part before the first colon is exactly AUTH
                                // CODE, then takes the second space-separated word. For example,
                                // "AUTH CODE:123456" gives "CODE:123456", which PayOrRefund strips
                                // to "123456".
                                if (line.ID_NAME == "MESSAGE" && line.Text.Split(':')[0] == "AUTH CODE")
                                {
                                    auth_code = line.Text.Split(' ')[1];
                                }
                                if (line.ID_NAME == "PAN")
                                {
                                    // Captured after the star padding above, so lastFour in
                                    // PayOrRefund comes from the padded text.
                                    card = line.Text;
                                }

                                // The same left and right split as in PrintReceipt, but without
                                // the fit attribute and without rewriting any field.
                                doc.Add(new XElement("pair",
                                        new XAttribute("left", line.Text.Split(' ')[0]),
                                        new XAttribute("right", line.Text.Split(' ').Length>1? line.Text.Split(' ').Skip(1).Aggregate((string a, string b) => { return a = a + " " + b; }) : "")
                                      ));
                            }
                        }

                        catch (Exception err)
                        {
                            PluginContext.Log.Error(err.ToString());
                        }
                    }

                    // Only slips that have LF lines reach this print call.
                    printer.Print(receiptslip);
                    // When PrintTwice is set, the same slip object is printed a second time.
                    if (Resto.Front.Api.GlobalPayPlugin.Properties.Settings.Default.PrintTwice)
                    {
                        printer.Print(receiptslip);
                    }
                }
            }
            return transaction_number;
        }


        public void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager) {
            // Not used, but must be uncommented
        }

        public  void PaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) {
            // Not used, but must be uncommented
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) {
            // Not used, but must be uncommented
        }

        /// <summary>
        /// Always false, so this processor reports that it cannot pay silently.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context) {
            return false;
        }

        public void PaySilently(decimal sum, Guid orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) {
            // Not used, but must be uncommented
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) {
            // Always returns false and changes nothing.
            return false;
        }
    }
}
