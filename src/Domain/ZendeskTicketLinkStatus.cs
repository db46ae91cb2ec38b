namespace MelveVo.Plugin.Misc.Zendesk.Domain
{
    /// <summary>
    /// Represents a Zendesk ticket link status
    /// </summary>
    public enum ZendeskTicketLinkStatus
    {
        /// <summary>
        /// Pending
        /// </summary>
        Pending = 10,

        /// <summary>
        /// Created
        /// </summary>
        Created = 20,

        /// <summary>
        /// Failed
        /// </summary>
        Failed = 30,

        /// <summary>
        /// Abandoned
        /// </summary>
        Abandoned = 40
    }
}
