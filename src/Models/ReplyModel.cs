/*
 * Binds a customer's reply: the 64-bit id of the ticket it answers and the message text.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Zendesk.Models
{
    public record ReplyModel : BaseNopModel
    {
        public long TicketId { get; set; }

        [NopResourceDisplayName("MelveVo.Plugin.Misc.Zendesk.Account.Details.Reply")]
        public string Message { get; set; }
    }
}
