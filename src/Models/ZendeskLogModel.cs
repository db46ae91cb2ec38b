/*
 * One row of the plugin's activity log as shown in the admin grid. Each referenced item is kept
 * both as a raw id and as display text such as a name, email, number or URL.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Zendesk.Models
{
    /// <summary>
    /// Id, inherited from BaseNopEntityModel, identifies the log row itself.
    /// </summary>
    public record ZendeskLogModel : BaseNopEntityModel
    {
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Log.Store")]
        public string StoreName { get; set; }

        /// <summary>
        /// Raw type id, with the text the grid shows held in LogType.
        /// </summary>
        public int LogTypeId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Log.LogType")]
        public string LogType { get; set; }

        /// <summary>
        /// Raw level id, paired with the display text in LogLevel.
        /// </summary>
        public int LogLevelId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Log.LogLevel")]
        public string LogLevel { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Log.CustomerId")]
        public int CustomerId { get; set; }
        public string CustomerEmail { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Log.OrderId")]
        public int OrderId { get; set; }
        /// <summary>
        /// Order number text shown beside the numeric OrderId.
        /// </summary>
        public string CustomOrderNumber { get; set; }

        /// <summary>
        /// A long, unlike the store-side int ids, with ZendeskTicketUrl holding the matching link.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Log.TicketId")]
        public long ZendeskTicketId { get; set; }
        public string ZendeskTicketUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Log.Message")]
        public string Message { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Log.Details")]
        public string Details { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Log.CreatedOn")]
        public DateTime CreatedOn { get; set; }
    }
}
