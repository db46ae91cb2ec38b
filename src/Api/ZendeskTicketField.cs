/*
 * Describes one ticket field definition. Active, Removable and both portal flags are nullable
 * bools, so treat null apart from false.
 */
namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskTicketField
    {
        public long? Id { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public bool? Active { get; set; }
        public bool? Removable { get; set; }
        public bool? VisibleInPortal { get; set; }
        public bool? EditableInPortal { get; set; }
    }
}
