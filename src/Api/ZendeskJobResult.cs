/*
 * One entry of ZendeskJobStatus.Results. Every field may be unset, so callers must null-check
 * Success, Id and Index before using them.
 */
namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskJobResult
    {
        public long? Id { get; set; }
        public int? Index { get; set; }
        public string Action { get; set; }
        public string Status { get; set; }
        public bool? Success { get; set; }
        public string Email { get; set; }
        public string ExternalId { get; set; }
        public string Error { get; set; }
        public string Details { get; set; }
    }
}
