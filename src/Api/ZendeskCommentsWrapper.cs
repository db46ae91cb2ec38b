/*
 * Pairs a list of comments with a list of users, so each AuthorId can be matched against
 * ZendeskUser entries.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskCommentsWrapper
    {
        public List<ZendeskComment> Comments { get; set; }
        public List<ZendeskUser> Users { get; set; }
    }
}
