namespace MelveVo.Plugin.Misc.Zendesk.Domain
{
    /// <summary>
    /// Represents a Zendesk sync source
    /// </summary>
    public enum ZendeskSyncSource
    {
        /// <summary>
        /// Event
        /// </summary>
        Event = 10,

        /// <summary>
        /// Admin
        /// </summary>
        Admin = 20,

        /// <summary>
        /// Initial sync
        /// </summary>
        InitialSync = 30,

        /// <summary>
        /// Task
        /// </summary>
        Task = 40
    }
}
