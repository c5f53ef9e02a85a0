// Stand-in for the front's plug-in API: the data a plug-in reads from the front.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProductCategory
    {
        string Name { get; }
    }

    public interface IProduct
    {
        IProductCategory Category { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum PaymentStatus
    {
        New,
        Processed
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        Guid LastChangedTerminalId { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IOrderItem
    {
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal ResultSum { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
        bool IsPrepay { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
    }

    /// <summary>
    /// IPointOfSale, IReceiptPrinter, IPaymentDataContext and the other member-less interfaces here
    /// expose nothing in this stub. Front passes null wherever the API takes them, whereas the
    /// front passes its own objects.
    /// </summary>
    public interface IPointOfSale
    {
    }

    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        bool IsEnabled { get; }
        bool IsHidden { get; }
        bool PrintCheque { get; }
        bool IsCombinable { get; }
        bool FiscalizeAsDiscount { get; }
    }

    public interface IPaymentDataContext
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
    }
}

namespace Resto.Front.Api.Data.View
{
    public interface IInputDialogResult
    {
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public string Track2 { get; set; }
    }

    public class ExtendedInputDialogSettings
    {
        public bool EnableCardSlider { get; set; }
        public string TabTitleBarcode { get; set; }
    }
}
