// Stand-in for the POS host's API: the data the host passes to a payment processor.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Resto.Front.Api.Data.Cheques
{
    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        DateTime OpenTime { get; }
        IReadOnlyList<ITable> Tables { get; }
    }

    public interface ITable
    {
        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    /// <summary>
    /// Keeps what a processor attaches to one payment.
    /// </summary>
    public interface IPaymentDataContext
    {
        void SetRollbackData(string data);
        string GetRollbackData();
        void SetCustomData(object data);
    }

    public interface IPaymentItem
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        bool ShowYesNoPopup(string title, string text);
        void ChangeProgressBarMessage(string text);
    }
}
