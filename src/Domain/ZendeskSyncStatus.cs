namespace MelveVo.Plugin.Misc.Zendesk.Domain
{
    /// <summary>
    /// Represents a Zendesk sync status
    /// </summary>
    public enum ZendeskSyncStatus
    {
        /// <summary>
        /// Pending
        /// </summary>
        Pending = 10,

        /// <summary>
        /// Synced
        /// </summary>
        Synced = 20,

        /// <summary>
        /// Failed
        /// </summary>
        Failed = 30,

        /// <summary>
        /// Abandoned
        /// </summary>
        Abandoned = 40,

        /// <summary>
        /// Skipped
        /// </summary>
        Skipped = 50
    }
}
