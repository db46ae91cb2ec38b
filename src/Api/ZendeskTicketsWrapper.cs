/*
 * A page of tickets with a NextPage string and an optional Count for paging.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskTicketsWrapper
    {
        public List<ZendeskTicket> Tickets { get; set; }
        public string NextPage { get; set; }
        public int? Count { get; set; }
    }
}
