/*
 * Describes one attached file. Id and Size are nullable, so an unset value stays distinct from
 * zero.
 */
namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskAttachment
    {
        public long? Id { get; set; }
        public string FileName { get; set; }
        public string ContentUrl { get; set; }
        public long? Size { get; set; }
        public string ContentType { get; set; }
    }
}
