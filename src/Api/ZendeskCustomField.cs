/*
 * One custom field entry: a required Id and a Value typed as object, so it can hold any value
 * type.
 */
namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskCustomField
    {
        public long Id { get; set; }
        public object Value { get; set; }
    }
}
