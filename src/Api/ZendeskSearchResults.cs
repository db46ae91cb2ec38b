/*
 * Search page whose Results is an untyped JArray, with an optional Count and a NextPage string for
 * paging.
 */
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskSearchResults
    {
        public JArray Results { get; set; }
        public int? Count { get; set; }
        public string NextPage { get; set; }
    }
}
