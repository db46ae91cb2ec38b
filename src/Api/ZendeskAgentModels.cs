/*
 * Plain data classes for a ping reply, an error reply, a customer lookup with its orders, detailed
 * order contents and a note submission. They have no behaviour of their own: callers fill them and
 * read them. AgentOrderDetails extends AgentOrderSummary, so a detailed order carries every
 * summary field as well. Collection properties start as empty lists, so readers can enumerate them
 * without a null check unless a caller assigns null.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class AgentPingResponse
    {
        public bool Ok { get; set; }
        public string Store { get; set; }
        public string Version { get; set; }
    }

    public class AgentErrorResponse
    {
        public string Error { get; set; }
        public string Message { get; set; }
    }

    public class AgentCustomerResponse
    {
        public bool Found { get; set; }
        public AgentCustomer Customer { get; set; }
        /// <summary>
        /// Orders starts empty, so a lookup that finds no customer still yields an empty list
        /// rather than null, while OrderByNumber stays null unless it is set.
        /// </summary>
        public List<AgentOrderSummary> Orders { get; set; } = new List<AgentOrderSummary>();
        public AgentOrderDetails OrderByNumber { get; set; }
        public string Message { get; set; }
    }

    public class AgentCustomer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Company { get; set; }
        public string RegisteredOn { get; set; }
        public string LastActivity { get; set; }
        public int OrdersCount { get; set; }
        /// <summary>
        /// TotalSpent holds the numeric amount and TotalSpentFormatted a display string; they are
        /// set separately, and nothing here keeps them in step.
        /// </summary>
        public decimal TotalSpent { get; set; }
        public string TotalSpentFormatted { get; set; }
        public string Currency { get; set; }
        public string AdminUrl { get; set; }
        /// <summary>
        /// ZendeskUserId is a non-nullable long, so a customer without a Zendesk user reads as 0
        /// rather than null.
        /// </summary>
        public long ZendeskUserId { get; set; }
        public string SyncStatus { get; set; }
        public bool IsGuest { get; set; }
        public List<string> Roles { get; set; } = new List<string>();
    }

    public class AgentOrderSummary
    {
        public int Id { get; set; }
        public string Number { get; set; }
        public string CreatedOn { get; set; }
        public string Store { get; set; }
        public string Status { get; set; }
        public string PaymentStatus { get; set; }
        public string ShippingStatus { get; set; }
        /// <summary>
        /// Total is numeric and TotalFormatted is its display text; dates such as CreatedOn are
        /// kept as strings, so no parsing or time zone handling happens here.
        /// </summary>
        public decimal Total { get; set; }
        public string TotalFormatted { get; set; }
        public string Currency { get; set; }
        public string AdminUrl { get; set; }
    }

    public class AgentOrderDetails : AgentOrderSummary
    {
        public string PaymentMethod { get; set; }
        public string ShippingMethod { get; set; }
        public string CustomerEmail { get; set; }
        public string BillingAddress { get; set; }
        public string ShippingAddress { get; set; }
        public bool CanAddNote { get; set; }
        public List<AgentOrderItem> Items { get; set; } = new List<AgentOrderItem>();
        public List<AgentShipment> Shipments { get; set; } = new List<AgentShipment>();
        public List<AgentOrderNote> Notes { get; set; } = new List<AgentOrderNote>();
        public List<AgentReturnRequest> ReturnRequests { get; set; } = new List<AgentReturnRequest>();
    }

    public class AgentOrderItem
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public int Quantity { get; set; }
        /// <summary>
        /// Unlike the order totals, item prices are held only as already formatted strings, with no
        /// numeric counterpart.
        /// </summary>
        public string UnitPrice { get; set; }
        public string Total { get; set; }
        public string Attributes { get; set; }
    }

    public class AgentShipment
    {
        public int Id { get; set; }
        public string TrackingNumber { get; set; }
        public string TrackingUrl { get; set; }
        public string ShippedOn { get; set; }
        public string DeliveredOn { get; set; }
        /// <summary>
        /// Shipped entries are plain strings, not item objects.
        /// </summary>
        public List<string> Items { get; set; } = new List<string>();
    }

    public class AgentOrderNote
    {
        public int Id { get; set; }
        public string CreatedOn { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
    }

    public class AgentReturnRequest
    {
        public string Number { get; set; }
        public string Product { get; set; }
        public int Quantity { get; set; }
        public string Status { get; set; }
        public string CreatedOn { get; set; }
    }

    public class AgentNoteRequest
    {
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public string AgentName { get; set; }
        /// <summary>
        /// TicketId is nullable, so a note request may arrive with no ticket; AgentName is free
        /// text.
        /// </summary>
        public long? TicketId { get; set; }
    }
}
