namespace MelveVo.Plugin.Misc.Zendesk.Domain
{
    /// <summary>
    /// Represents a customer service widget type
    /// </summary>
    public enum ZendeskWidgetType
    {
        /// <summary>
        /// Messaging widget
        /// </summary>
        Messaging = 0,

        /// <summary>
        /// Classic widget
        /// </summary>
        Classic = 10
    }
}
