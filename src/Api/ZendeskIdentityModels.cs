/*
 * Holds one Zendesk user identity, tied to a user by UserId, with its type, value, and verified
 * and primary flags, plus a list envelope for several identities.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskIdentity
    {
        public long? Id { get; set; }
        public long? UserId { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        public bool? Verified { get; set; }
        public bool? Primary { get; set; }
    }

    public class ZendeskIdentitiesWrapper
    {
        public List<ZendeskIdentity> Identities { get; set; }
    }
}
