/*
 * Holds the form for opening a help ticket: subject, message, the chosen order id, the orders the
 * customer can pick from, and an error text to show back.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Zendesk.Models
{
    public record NewTicketModel : BaseNopModel
    {
        [NopResourceDisplayName("MelveVo.Plugin.Misc.Zendesk.Account.New.Subject")]
        public string Subject { get; set; }

        [NopResourceDisplayName("MelveVo.Plugin.Misc.Zendesk.Account.New.Message")]
        public string Message { get; set; }

        [NopResourceDisplayName("MelveVo.Plugin.Misc.Zendesk.Account.New.Order")]
        public int OrderId { get; set; }

        /// <summary>
        /// Starts as an empty list, never null, so a view can loop over it even when no orders were
        /// loaded.
        /// </summary>
        public IList<SelectListItem> AvailableOrders { get; set; } = new List<SelectListItem>();

        public string? Error { get; set; }
    }
}
