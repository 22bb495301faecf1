// Stand-in for the POS host: it does the host's part of loading the plug-in and no more. It holds
// no licence for the plug-in, so the payment system registration is refused.
using System;
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.GlobalPayPlugin;

namespace Resto.Front.Api.Example
{
    internal class ConsoleLog : ILog
    {
        public void Info(string message) { Console.WriteLine("INFO  " + message); }
        public void InfoFormat(string format, params object[] args) { Info(string.Format(format, args)); }
        public void Warn(string message) { Console.WriteLine("WARN  " + message); }
        public void WarnFormat(string format, params object[] args) { Warn(string.Format(format, args)); }
        public void Error(string message) { Console.WriteLine("ERROR " + message); }
    }

    internal class UnlicensedOperations : IOperationService
    {
        public IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentProcessor, bool isPaymentSystemLocal)
        {
            throw new LicenseRestrictionException("No licence is held for this plug-in's module.");
        }

        public IOrder GetOrderById(Guid orderId)
        {
            throw new KeyNotFoundException("Order " + orderId + " not found.");
        }
    }

    internal static class Program
    {
        private static void Main()
        {
            PluginContext.Log = new ConsoleLog();
            PluginContext.Operations = new UnlicensedOperations();
            using (new TerminalPlugin())
            {
            }
        }
    }
}
