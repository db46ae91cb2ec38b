/*
 * Holds one ZendeskTicketField as the TicketField property of an outer object.
 */
namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskTicketFieldWrapper
    {
        public ZendeskTicketField TicketField { get; set; }
    }
}
