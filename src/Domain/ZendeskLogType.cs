namespace MelveVo.Plugin.Misc.Zendesk.Domain
{
    /// <summary>
    /// Represents a Zendesk log type
    /// </summary>
    public enum ZendeskLogType
    {
        /// <summary>
        /// Connection
        /// </summary>
        Connection = 10,

        /// <summary>
        /// Customer sync
        /// </summary>
        CustomerSync = 20,

        /// <summary>
        /// Ticket
        /// </summary>
        Ticket = 30,

        /// <summary>
        /// Custom fields
        /// </summary>
        Fields = 40,

        /// <summary>
        /// Customer service widget
        /// </summary>
        Widget = 50,

        /// <summary>
        /// Agent API
        /// </summary>
        AgentApi = 60,

        /// <summary>
        /// GDPR/CCPA
        /// </summary>
        Gdpr = 70
    }
}
