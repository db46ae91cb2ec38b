/*
 * Holds one ZendeskTicket as the Ticket property of an outer object.
 */
namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskTicketWrapper
    {
        public ZendeskTicket Ticket { get; set; }
    }
}
