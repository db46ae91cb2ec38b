/*
 * Holds what the admin customer card shows. That covers the customer, the flags for editing and
 * log access, the sync link and the linked help-desk user. It also covers recent and queued
 * tickets and an error text.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Zendesk.Models
{
    public record ZendeskCustomerCardModel : BaseNopModel
    {
        public ZendeskCustomerCardModel()
        {
            // Both ticket lists start empty, so a card with no tickets has empty lists instead of
            // null ones.
            Tickets = new List<ZendeskTicketSummaryModel>();
            QueuedTickets = new List<ZendeskTicketLinkModel>();
        }

        public int CustomerId { get; set; }
        public string CustomerEmail { get; set; }
        public bool IsEnabled { get; set; }
        public bool CanEdit { get; set; }
        public bool CanViewLog { get; set; }

        public ZendeskCustomerSyncModel Link { get; set; }

        /// <summary>
        /// A long, like the ticket ids in the log model.
        /// </summary>
        public long ZendeskUserId { get; set; }
        public string ZendeskUserUrl { get; set; }

        public IList<ZendeskTicketSummaryModel> Tickets { get; set; }
        public IList<ZendeskTicketLinkModel> QueuedTickets { get; set; }

        public string Error { get; set; }
    }
}
