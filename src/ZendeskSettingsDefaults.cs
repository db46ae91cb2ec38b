namespace MelveVo.Plugin.Misc.Zendesk;

/// <summary>
/// Names used by the configuration page
/// </summary>
public static class ZendeskSettingsDefaults
{
    /// <summary>The prefix of the configuration page's locale resources</summary>
    public const string PluginLocalesPrefix = "FNSMisc.Zendesk.";
}

/// <summary>
/// Locale resource names of the configuration page's messages
/// </summary>
public static class Msc
{
    public static class Zendesk
    {
        public static class MessageAsset
        {
            /// <summary>The subdomain entered is not a Zendesk subdomain</summary>
            public const string SubdomainInvalidFormat = ZendeskSettingsDefaults.PluginLocalesPrefix + "Fields.Subdomain.InvalidFormat";
        }
    }
}
