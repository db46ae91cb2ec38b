/*
 * One page of ZendeskTicketField definitions, plus a NextPage string for paging.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskTicketFieldsWrapper
    {
        public List<ZendeskTicketField> TicketFields { get; set; }
        public string NextPage { get; set; }
    }
}
