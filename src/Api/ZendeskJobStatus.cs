/*
 * State of a background job. Progress and Total are nullable counts, and Results holds
 * ZendeskJobResult entries but stays null until it is set.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskJobStatus
    {
        public string Id { get; set; }
        public string Url { get; set; }
        public string Status { get; set; }
        public int? Progress { get; set; }
        public int? Total { get; set; }
        public string Message { get; set; }
        public List<ZendeskJobResult> Results { get; set; }
    }
}
