/*
 * Holds one order-to-ticket link as a row for the admin grid: the store, customer and order it
 * belongs to, the help-desk ticket's id, link and subject, who asked, where the link came from,
 * its sync state and its retry details. Only the properties marked with NopResourceDisplayName get
 * localized labels, which are read from the named resource keys.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Zendesk.Models
{
    public record ZendeskTicketLinkModel : BaseNopEntityModel
    {
        #region Properties

        public string StoreName { get; set; }
        public int CustomerId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Order")]
        public int OrderId { get; set; }

        /// <summary>
        /// CustomOrderNumber is kept beside the numeric OrderId, and only OrderId carries a display
        /// label.
        /// </summary>
        public string CustomOrderNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.ZendeskTicketId")]
        public long ZendeskTicketId { get; set; }

        public string ZendeskTicketUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Subject")]
        public string Subject { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Requester")]
        public string RequesterEmail { get; set; }
        public string RequesterName { get; set; }

        /// <summary>
        /// Source and status each come twice, as a numeric id and as a separate display text;
        /// nothing in this record keeps the two in step, so whoever fills the row must set both.
        /// </summary>
        public int SourceId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Source")]
        public string Source { get; set; }

        public int StatusId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Status")]
        public string Status { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.TicketStatus")]
        public string TicketStatus { get; set; }

        /// <summary>
        /// Attempts, LastError and NextAttemptOn are plain values set by whoever builds the row,
        /// and NextAttemptOn stays null unless a time is assigned.
        /// </summary>
        public int Attempts { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.LastError")]
        public string LastError { get; set; }
        public DateTime? NextAttemptOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.CreatedOn")]
        public DateTime CreatedOn { get; set; }

        public bool IsPublic { get; set; }
        public bool CanRetry { get; set; }

        #endregion
    }
}
