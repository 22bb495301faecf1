// Stand-in for the POS host's API: its attribute, exceptions and extension methods.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.Attributes
{
    /// <summary>
    /// The licence module the host checks before it registers the plug-in's payment system.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message) { }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        /// <summary>
        /// Null for an order that GetOrderById does not know.
        /// </summary>
        public static IOrder TryGetOrderById(this IOperationService operations, Guid orderId)
        {
            try
            {
                return operations.GetOrderById(orderId);
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }
    }
}
