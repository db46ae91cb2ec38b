/*
 * Holds one ZendeskUserField as the UserField property of an outer object.
 */
namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskUserFieldWrapper
    {
        public ZendeskUserField UserField { get; set; }
    }
}
