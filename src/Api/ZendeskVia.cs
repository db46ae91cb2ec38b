/*
 * Holds only the Channel string of a ticket's Via value.
 */
namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    public class ZendeskVia
    {
        public string Channel { get; set; }
    }
}
