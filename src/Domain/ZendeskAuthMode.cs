namespace MelveVo.Plugin.Misc.Zendesk.Domain
{
    /// <summary>
    /// Represents an authentication mode for Zendesk API
    /// </summary>
    public enum ZendeskAuthMode
    {
        /// <summary>
        /// API token
        /// </summary>
        ApiToken = 0,

        /// <summary>
        /// OAuth
        /// </summary>
        OAuth = 10
    }
}
