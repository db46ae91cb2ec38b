namespace MelveVo.Plugin.Misc.Zendesk.Domain
{
    /// <summary>
    /// Represents a Zendesk log level
    /// </summary>
    public enum ZendeskLogLevel
    {
        /// <summary>
        /// Success
        /// </summary>
        Success = 10,

        /// <summary>
        /// Warning
        /// </summary>
        Warning = 20,

        /// <summary>
        /// Error
        /// </summary>
        Error = 30
    }
}
