namespace MelveVo.Plugin.Misc.Zendesk.Domain
{
    /// <summary>
    /// Represents a Zendesk ticket type
    /// </summary>
    public enum ZendeskTicketType
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,

        /// <summary>
        /// Question
        /// </summary>
        Question = 10,

        /// <summary>
        /// Incident
        /// </summary>
        Incident = 20,

        /// <summary>
        /// Problem
        /// </summary>
        Problem = 30,

        /// <summary>
        /// Task
        /// </summary>
        Task = 40
    }
}
