/*
 * Describes one customer's sync row for the admin grid and inherits its entity id from
 * BaseNopEntityModel. It holds the customer and store, the linked external user id and link, and
 * the status as both a number and text. It also keeps the last source, the attempt count, the last
 * error and the timing values.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Zendesk.Models
{
    public record ZendeskCustomerSyncModel : BaseNopEntityModel
    {
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Sync.Customer")]
        public int CustomerId { get; set; }
        
        public string CustomerName { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Sync.Email")]
        public string Email { get; set; }
        
        public string StoreName { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Sync.ZendeskUserId")]
        public long ZendeskUserId { get; set; }
        
        public string ZendeskUserUrl { get; set; }
        
        /// <summary>
        /// The numeric status sits beside the Status text below, and only the text has a display
        /// label.
        /// </summary>
        public int StatusId { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Sync.Status")]
        public string Status { get; set; }
        
        public string LastSource { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Sync.Attempts")]
        public int Attempts { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Sync.LastError")]
        public string LastError { get; set; }
        
        /// <summary>
        /// Both timestamps are nullable, so a row may have no scheduled next attempt, no completed
        /// sync, or neither.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Sync.NextAttemptOn")]
        public DateTime? NextAttemptOn { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Sync.SyncedOn")]
        public DateTime? SyncedOn { get; set; }
        
        public bool InJob { get; set; }
    }
}
