namespace MelveVo.Plugin.Misc.Zendesk.Api
{
    /// <summary>
    /// Error codes returned by the Zendesk API
    /// </summary>
    public static class ZendeskErrorCodes
    {
        /// <summary>
        /// The record failed Zendesk's validation
        /// </summary>
        public const string RecordInvalid = "RecordInvalid";
    }
}
