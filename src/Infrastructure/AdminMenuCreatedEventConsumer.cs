/*
 * Adds a settings menu to the admin menu when that menu is built. It first checks that a root menu
 * exists and that the current user holds the configure permission. It then finds or creates a
 * group node under the root, inserts one item for this module and re-sorts that group by title.
 * Finally it attaches four localized links: connection settings, customer links, ticket links and
 * logs.
 */
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.Zendesk.Infrastructure;

/// <summary>
/// Represents an admin menu events subscriber
/// </summary>
public class AdminMenuCreatedEventConsumer :
    IConsumer<AdminMenuCreatedEvent>
{
    #region Fields

    private readonly ILocalizationService _localizationService;
    private readonly IPermissionService _permissionService;

    #endregion

    #region Ctor

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="localizationService">Localization service</param>
    public AdminMenuCreatedEventConsumer(ILocalizationService localizationService,
        IPermissionService permissionService
        )
    {
        _localizationService = localizationService;
        _permissionService = permissionService;
    }

    #endregion

    #region Methods    

    /// <summary>
    /// Handle admin menu created event
    /// <param name="eventMessage"></param>
    /// </summary>
    public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
    {
        // Without a root there is nowhere to attach items, so the handler does nothing.
        if (eventMessage.RootMenuItem is null)
            return;

        // Users lacking the configure permission never see any of the items added below.
        if (!await _permissionService.AuthorizeAsync(ZendeskPermissionProvider.ConfigureZendeskPermission))
            return;

        var root = eventMessage.RootMenuItem;

        // Items go under the shared third-party plugins group when one exists; otherwise a
        // separate group node is created and appended to the root.
        var companyNode = root.ChildNodes
            .FirstOrDefault(x => x.SystemName == "Third-party plugins");

        if (companyNode is null)
        {
            companyNode = new AdminMenuItem
            {
                Visible = true,
                SystemName = "ZENDATRA Plugins",
                Title = "ZENDATRA Plugins",
                IconClass = "far fa-copy"
            };
            root.ChildNodes.Add(companyNode);
        }

        var pluginMenuItem = new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Zendesk"),
            Visible = true,
            SystemName = "Zendesk.Settings",
            IconClass = "far fa-copy",
        };

        companyNode.ChildNodes.Add(pluginMenuItem);

        // Sorting by title places this item alphabetically among its siblings; because ChildNodes
        // is replaced by a new list, any reference to the old list does not see the new order.
        companyNode.ChildNodes = companyNode.ChildNodes.OrderBy(p => p.Title).ToList();

        #region ZendeskSettings

        // The four links below are added after the sort, so they keep the order written here; each
        // title comes from a localization resource key and each URL is an admin route.
        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Zendesk.Menu.Credentials"),
            Url = "Admin/ZendeskSettings/Configure",
            Visible = true,
            SystemName = "Zendesk.Settings.ZendeskConnection",
            IconClass = "far fa-dot-circle"
        });

        #endregion

        #region CustomerLinks

        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Zendesk.Menu.CustomerLinks"),
            Url = "Admin/ZendeskCustomerSync/List",
            Visible = true,
            SystemName = "Zendesk.Settings.CustomerLinks",
            IconClass = "far fa-dot-circle"
        });
        #endregion

        #region TicketLinks

        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Zendesk.Menu.TicketLinks"),
            Url = "Admin/ZendeskTicket/List",
            Visible = true,
            SystemName = "Zendesk.Settings.TicketLinks",
            IconClass = "far fa-dot-circle"
        });
        #endregion

        #region Logs

        pluginMenuItem.ChildNodes.Add(new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Zendesk.Menu.Logs"),
            Url = "Admin/ZendeskLog/List",
            Visible = true,
            SystemName = "Zendesk.Settings.Logs",
            IconClass = "far fa-dot-circle"

        });
        #endregion
    }

    #endregion
}
