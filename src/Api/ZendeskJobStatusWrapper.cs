/*
 * Holds one ZendeskJobStatus as the only JobStatus property of an outer object.
 */
namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskJobStatusWrapper
    {
        public ZendeskJobStatus JobStatus { get; set; }
    }
}
