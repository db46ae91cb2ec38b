namespace MelveVo.Plugin.Misc.Zendesk
{
    /// <summary>
    /// Represents Zendesk for nopCommerce plugin license statuses
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>
        /// Unregistered
        /// </summary>
        Unregistered,

        /// <summary>
        /// Registered
        /// </summary>
        Registered,

        /// <summary>
        /// Expired
        /// </summary>
        Expired = 3,

        /// <summary>
        /// Bad proof
        /// </summary>
        BadProof,

        /// <summary>
        /// Bad serial number
        /// </summary>
        BadSerialNumber,

        /// <summary>
        /// Development mode license
        /// </summary>
        Development,

        /// <summary>
        /// Contact support to resolve license issues
        /// </summary>
        ContactToSupport,

        /// <summary>
        /// Trial expired
        /// </summary>
        TrialExpired
    }
}
