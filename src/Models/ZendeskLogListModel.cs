using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Zendesk.Models
{
    /// <summary>
    /// Represents a log list model
    /// </summary>
    public record ZendeskLogListModel : BasePagedListModel<ZendeskLogModel>
    {
    }
}
