/*
 * Describes one user field definition. It carries a string Key alongside the numeric Id, and
 * Active is nullable.
 */
namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskUserField
    {
        public long? Id { get; set; }
        public string Key { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public bool? Active { get; set; }
    }
}
