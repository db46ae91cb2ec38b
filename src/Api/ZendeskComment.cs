/*
 * Describes one ticket comment: its body in three forms, the author, visibility, creation time and
 * any ZendeskAttachment entries.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskComment
    {
        public long? Id { get; set; }
        public string Type { get; set; }
        public long? AuthorId { get; set; }
        public string Body { get; set; }
        public string HtmlBody { get; set; }
        public string PlainBody { get; set; }
        /// <summary>
        /// Nullable, so an unset visibility stays distinct from false.
        /// </summary>
        public bool? Public { get; set; }
        /// <summary>
        /// Kept as a raw string; no date parsing happens here.
        /// </summary>
        public string CreatedAt { get; set; }
        public List<ZendeskAttachment> Attachments { get; set; }
    }
}
