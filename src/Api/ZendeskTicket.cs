/*
 * Full ticket shape. Every scalar is nullable or a string, so any field can be left unset.
 * Comment, Requester, CustomFields and Via reuse the other API types.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskTicket
    {
        public long? Id { get; set; }
        public string Url { get; set; }
        public string Subject { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public string Priority { get; set; }
        public string Type { get; set; }
        public long? RequesterId { get; set; }
        public long? SubmitterId { get; set; }
        public long? AssigneeId { get; set; }
        public long? GroupId { get; set; }
        public long? BrandId { get; set; }
        public string ExternalId { get; set; }
        /// <summary>
        /// Tags and CustomFields default to null, not to empty lists, so check them before
        /// iterating.
        /// </summary>
        public List<string> Tags { get; set; }
        public List<ZendeskCustomField> CustomFields { get; set; }
        public ZendeskComment Comment { get; set; }
        public ZendeskRequester Requester { get; set; }
        /// <summary>
        /// CreatedAt and UpdatedAt stay raw strings and are not parsed into dates.
        /// </summary>
        public string CreatedAt { get; set; }
        public string UpdatedAt { get; set; }
        public ZendeskVia Via { get; set; }
    }
}
