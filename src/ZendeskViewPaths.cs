using MelveVo.Plugin.Misc.Zendesk.Domain;

namespace MelveVo.Plugin.Misc.Zendesk;

/// <summary>
/// Paths of the plugin's admin views
/// </summary>
public static class ZendeskViewPaths
{
    public static string VIEWS_FOLDER_PATH => $"~/{PluginLog.Folder}/Views/";
    public const string ADMIN_CUSTOMER_SYNC_LIST_VIEW_NAME = "CustomerSync/List.cshtml";
    public const string ADMIN_CUSTOMER_CARD_WIDGET_VIEW_NAME = "CustomerSync/_CustomerCard.cshtml";
}

/// <summary>
/// Paths of the plugin's admin widget views
/// </summary>
public static class ZendeskTemplates
{
    public static string CustomerCardTemplate => ZendeskViewPaths.VIEWS_FOLDER_PATH + "Widgets/CustomerCard.cshtml";
    public static string OrderCardTemplate => ZendeskViewPaths.VIEWS_FOLDER_PATH + "Widgets/OrderCard.cshtml";
    public static string ButtonTemplate => ZendeskViewPaths.VIEWS_FOLDER_PATH + "Widgets/CustomerListButton.cshtml";
}

/// <summary>
/// Keys of the generic attributes the plugin keeps on customers
/// </summary>
public static class ZendeskCustomerUserAttributes
{
    public const string ShowAdvancedOptionsAttribute = nameof(ZendeskCustomerLink) + ".ShowAdvancedOptions";
}
