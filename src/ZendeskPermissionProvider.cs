/*
 * Holds the plugin's four permission system names as string constants; nothing in this file
 * registers them or checks a customer against them.
 */
namespace MelveVo.Plugin.Misc.Zendesk;

/// <summary>
/// The plugin's permission system names
/// </summary>
public static class ZendeskPermissionProvider
{
    public const string ZendeskView = "MelveVo.Zendesk.View";
    public const string ZendeskManage = "MelveVo.Zendesk.Manage";
    public const string ZendeskViewLog = "MelveVo.Zendesk.ViewLog";
    public const string ConfigureZendeskPermission = "MelveVo.Zendesk.Configure";
}
