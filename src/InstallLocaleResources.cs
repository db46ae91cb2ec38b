namespace MelveVo.Plugin.Misc.Zendesk;

/// <summary>
/// The plugin's locale resources
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// The default resource texts
    /// </summary>
    public static Dictionary<string, string> Resources { get; } = new(StringComparer.InvariantCultureIgnoreCase)
    {
        ["Plugins.MelveVo.Zendesk.Error.UserValidation"] = "Zendesk did not accept the requester.",
        ["Plugins.MelveVo.Zendesk.Error.GuestUserCreation"] = "Zendesk did not create the guest requester.",
    };

    /// <summary>
    /// Restores the default resources (placeholder: the full installer replaces it)
    /// </summary>
    public static Task InstallAsync() => Task.CompletedTask;
}
