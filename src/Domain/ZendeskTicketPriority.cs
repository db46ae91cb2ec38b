namespace MelveVo.Plugin.Misc.Zendesk.Domain
{
    /// <summary>
    /// Represents a Zendesk ticket priority
    /// </summary>
    public enum ZendeskTicketPriority
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,

        /// <summary>
        /// Low
        /// </summary>
        Low = 10,

        /// <summary>
        /// Normal
        /// </summary>
        Normal = 20,

        /// <summary>
        /// High
        /// </summary>
        High = 30,

        /// <summary>
        /// Urgent
        /// </summary>
        Urgent = 40
    }
}
