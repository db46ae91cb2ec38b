/*
 * One page of ZendeskUserField definitions, plus a NextPage string for paging.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskUserFieldsWrapper
    {
        public List<ZendeskUserField> UserFields { get; set; }
        public string NextPage { get; set; }
    }
}
