/*
 * Identifies a ticket requester by Name and Email, with an optional LocaleId.
 */
namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskRequester
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public long? LocaleId { get; set; }
    }
}
