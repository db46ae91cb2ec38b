namespace MelveVo.Plugin.Misc.Zendesk.Domain
{
    /// <summary>
    /// Represents an integration log mode
    /// </summary>
    public enum IntegrationLogMode
    {
        /// <summary>
        /// All
        /// </summary>
        All = 0,

        /// <summary>
        /// Warnings and errors
        /// </summary>
        WarningsAndErrors = 10,

        /// <summary>
        /// Errors only
        /// </summary>
        ErrorsOnly = 20
    }
}
