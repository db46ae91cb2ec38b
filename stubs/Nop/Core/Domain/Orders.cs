// Stand-in for the nopCommerce host: order entities.
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;

namespace Nop.Core.Domain.Orders
{
    public enum OrderStatus
    {
        Pending = 10,
        Processing = 20,
        Complete = 30,
        Cancelled = 40
    }

    public enum ReturnRequestStatus
    {
        Pending = 0,
        Received = 10,
        ReturnAuthorized = 20,
        ItemsRepaired = 30,
        ItemsRefunded = 40,
        RequestRejected = 50,
        Cancelled = 60
    }

    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public string CustomOrderNumber { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public int OrderStatusId { get; set; }
        public int PaymentStatusId { get; set; }
        public int ShippingStatusId { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string ShippingMethod { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; }
        public int CustomerTaxDisplayTypeId { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }

        public OrderStatus OrderStatus { get => (OrderStatus)OrderStatusId; set => OrderStatusId = (int)value; }
        public PaymentStatus PaymentStatus { get => (PaymentStatus)PaymentStatusId; set => PaymentStatusId = (int)value; }
        public ShippingStatus ShippingStatus { get => (ShippingStatus)ShippingStatusId; set => ShippingStatusId = (int)value; }
        public TaxDisplayType CustomerTaxDisplayType { get => (TaxDisplayType)CustomerTaxDisplayTypeId; set => CustomerTaxDisplayTypeId = (int)value; }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceInclTax { get; set; }
        public decimal UnitPriceExclTax { get; set; }
        public decimal PriceInclTax { get; set; }
        public decimal PriceExclTax { get; set; }
        public string AttributeDescription { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ReturnRequest : BaseEntity
    {
        public string CustomNumber { get; set; }
        public int StoreId { get; set; }
        public int OrderId { get; set; }
        public int OrderItemId { get; set; }
        public int CustomerId { get; set; }
        public int Quantity { get; set; }
        public string ReasonForReturn { get; set; }
        public string RequestedAction { get; set; }
        public string CustomerComments { get; set; }
        public int ReturnRequestStatusId { get; set; }
        public DateTime CreatedOnUtc { get; set; }

        public ReturnRequestStatus ReturnRequestStatus { get => (ReturnRequestStatus)ReturnRequestStatusId; set => ReturnRequestStatusId = (int)value; }
    }

    /// <summary>An order was placed</summary>
    public class OrderPlacedEvent(Order order)
    {
        public Order Order { get; } = order;
    }

    /// <summary>An order was paid</summary>
    public class OrderPaidEvent(Order order)
    {
        public Order Order { get; } = order;
    }

    /// <summary>An order's status changed</summary>
    public class OrderStatusChangedEvent(Order order, OrderStatus previousOrderStatus)
    {
        public Order Order { get; } = order;
        public OrderStatus PreviousOrderStatus { get; } = previousOrderStatus;
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus
    {
        Pending = 10,
        Authorized = 20,
        Paid = 30,
        PartiallyRefunded = 35,
        Refunded = 40,
        Voided = 50
    }
}

namespace Nop.Core.Domain.Shipping
{
    public enum ShippingStatus
    {
        ShippingNotRequired = 10,
        NotYetShipped = 20,
        PartiallyShipped = 25,
        Shipped = 30,
        Delivered = 40
    }

    public class Shipment : BaseEntity
    {
        public int OrderId { get; set; }
        public string TrackingNumber { get; set; }
        public DateTime? ShippedDateUtc { get; set; }
        public DateTime? DeliveryDateUtc { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ShipmentItem : BaseEntity
    {
        public int ShipmentId { get; set; }
        public int OrderItemId { get; set; }
        public int Quantity { get; set; }
    }
}

namespace Nop.Core.Domain.Tax
{
    public enum TaxDisplayType
    {
        IncludingTax = 0,
        ExcludingTax = 10
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
    }

    public class CurrencySettings : Nop.Core.Configuration.ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }
}
