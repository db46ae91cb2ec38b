/*
 * Pairs an order id with the link for opening a new ticket.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Zendesk.Models
{
    public record OrderHelpModel : BaseNopModel
    {
        public int OrderId { get; set; }
        public string NewTicketUrl { get; set; }
    }
}
