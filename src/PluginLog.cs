using System;

namespace MelveVo.Plugin.Misc.Zendesk;

/// <summary>
/// Plugin identity constants shared across the plugin.
/// </summary>
public static class PluginLog
{
    /// <summary>
    /// Release version number.
    /// </summary>
    public const int ReleaseVersion = 101;

    /// <summary>
    /// Full plugin system name.
    /// </summary>
    public static string SystemName => "MelveVo.Misc.Zendesk";

    /// <summary>
    /// Short system name.
    /// </summary>
    public static string SystemName2 => "Zendesk";

    /// <summary>
    /// Combined system name.
    /// </summary>
    public static string SystemName2All => SystemName + "." + SystemName2;

    /// <summary>
    /// Third level system name.
    /// </summary>
    public static string SystemName3 => "SystemName";

    /// <summary>
    /// Plugin folder path.
    /// </summary>
    public static string Folder => "Plugins/Misc/Zendesk";

    /// <summary>
    /// The nopCommerce release date this plugin was built for.
    /// </summary>
    public static DateTime NopCommerceReleaseDate => new DateTime(2025, 10, 20);
}
