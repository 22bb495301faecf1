// Stand-in for the POS host's API: the context and services the host hands to a plug-in.
using System;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// Set by the host before it creates the plug-in.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IIntegrationService Integration { get; set; }

        /// <summary>
        /// The plug-in asks the host to stop it; the host logs the reason.
        /// </summary>
        public static void Shutdown(string reason)
        {
            Log.Warn("Plugin shutdown: " + reason);
        }
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IOperationService
    {
        /// <summary>
        /// Throws LicenseRestrictionException without the plug-in's licence and
        /// PaymentSystemRegistrationException when the key is taken; disposing the result
        /// unregisters the payment system.
        /// </summary>
        IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentProcessor, bool isPaymentSystemLocal);

        /// <summary>
        /// Throws KeyNotFoundException for an order the host does not know.
        /// </summary>
        IOrder GetOrderById(Guid orderId);
    }

    public interface INotificationService
    {
        IDisposable SubscribeOnCafeSessionClosing(Action<IReceiptPrinter, IViewManager> handler);
    }

    public interface IIntegrationService
    {
        IDisposable AddButton(string caption, Action<IViewManager, IReceiptPrinter> callback);
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }

    public interface IExternalPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void Pay(decimal sum, IOrder order, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }
}
