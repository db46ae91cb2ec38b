/*
 * Holds an error response body. Error is a JToken, so it can take a plain string or a nested JSON
 * object.
 */
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskApiError
    {
        public JToken Error { get; set; }

        public string Description { get; set; }

        public JObject Details { get; set; }

        public string ErrorDescription { get; set; }
    }
}
