namespace MelveVo.Plugin.Misc.Zendesk;

/// <summary>
/// The texts the plugin writes into its log and into order notes
/// </summary>
public partial class ZendeskPlugin
{
    public const string LogTicketFailed = "Zendesk ticket not created (subject | requester | attempts): ";
    public const string LogTicketAbandonedSuffix = ", abandoned";
    public const string LogErrorDetailSeparator = ". Error: ";
    public const string LogTicketCreated = "Zendesk ticket #";
    public const string LogAttributeSeparator = " | ";
    public const string LogTicketCreatedSuffix = " created.";
    public const string LogTicketFoundAfterTimeoutSuffix = " (found after a timeout)";
    public const string OrderNoteTicketCreated = "ticket #";
    public const string OrderNoteSourceSeparator = " created (source: ";
    public const string OrderNoteSuffix = ").";

    /// <summary>
    /// Gets the plugin's own text of a resource (the plugin ships its texts in one language)
    /// </summary>
    public static string GetResource(string language, string key)
    {
        return InstallLocaleResources.Resources.TryGetValue(key, out var value) ? value : key;
    }
}
