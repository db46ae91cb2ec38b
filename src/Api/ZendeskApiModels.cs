/*
 * Data classes mirroring Zendesk user records and the envelopes they travel in: a single user, a
 * list of users to send, and a returned list with a next-page string and an optional count.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskUser
    {
        /// <summary>
        /// Nearly every property is nullable or a reference type, so an unset field stays null and
        /// can be told apart from false or zero.
        /// </summary>
        public long? Id { get; set; }
        public string Url { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string ExternalId { get; set; }
        public string Phone { get; set; }
        public string Role { get; set; }
        public string Locale { get; set; }
        public bool? Verified { get; set; }
        public bool? SkipVerifyEmail { get; set; }
        public bool? Active { get; set; }
        public bool? Suspended { get; set; }
        public List<string> Tags { get; set; }
        public Dictionary<string, object> UserFields { get; set; }
        public string Notes { get; set; }
        public string Details { get; set; }
        public string CreatedAt { get; set; }
        public string UpdatedAt { get; set; }
    }

    public class ZendeskUserWrapper
    {
        public ZendeskUser User { get; set; }
    }

    public class ZendeskUsersRequest
    {
        public List<ZendeskUser> Users { get; set; }
    }

    public class ZendeskUsersWrapper
    {
        public List<ZendeskUser> Users { get; set; }
        public string NextPage { get; set; }
        public int? Count { get; set; }
    }
}
