// Stand-in for the nopCommerce host: the admin pages the plugin hooks into (plugin list, scheduled tasks,
// menu, system warnings, store scope, customer and order pages with their widget zones).
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Areas.Admin.Models.Customers;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace NopWebStandIn.Controllers;

public class HomeController(IEventPublisher eventPublisher, IScheduleTaskService taskService, ScheduleTaskRunner taskRunner,
    PluginManager pluginManager, Nop.Services.Plugins.PluginDescriptor descriptor) : BaseAdminController
{
    /// <summary>The menu, the system warnings, the plugin list and the scheduled tasks</summary>
    public async Task<IActionResult> Index()
    {
        var menu = new AdminMenuItem { SystemName = "Home" };
        menu.ChildNodes.Add(new AdminMenuItem { SystemName = "Third-party plugins", Title = "Plugins" });
        await eventPublisher.PublishAsync(new AdminMenuCreatedEvent(menu));
        var warnings = new List<SystemWarningModel>();
        await eventPublisher.PublishAsync(new SystemWarningCreatedEvent(warnings));
        ViewBag.Menu = menu;
        ViewBag.Warnings = warnings;
        ViewBag.Tasks = await taskService.GetAllTasksAsync();
        return View(descriptor);
    }

    [HttpPost]
    public async Task<IActionResult> Plugin(string operation)
    {
        await (operation switch
        {
            "install" => pluginManager.InstallAsync(),
            "uninstall" => pluginManager.UninstallAsync(),
            _ => pluginManager.UpdateAsync()
        });
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    public async Task<IActionResult> RunTask(int id)
    {
        var task = (await taskService.GetAllTasksAsync()).First(t => t.Id == id);
        await taskRunner.ExecuteAsync(task);
        return RedirectToAction(nameof(Index));
    }
}

public class SettingController(IWorkContext workContext, IGenericAttributeService genericAttributeService) : BaseAdminController
{
    /// <summary>Chooses the store whose settings the admin pages show and save (0 = all stores)</summary>
    public async Task<IActionResult> ChangeStoreScopeConfiguration(int storeid, string returnUrl = "")
    {
        // Saves any store id, unlike nopCommerce, which saves the scope only for an existing store
        // or 0.
        await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(), WebStoreContext.StoreScopeAttribute, storeid);
        return Redirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "/Admin");
    }
}

public class CustomerController(IRepository<Customer> customers, ICustomerService customerService) : BaseAdminController
{
    public async Task<IActionResult> List() => View(await customers.Table.Where(customer => !customer.Deleted).ToListAsync());

    public async Task<IActionResult> Edit(int id)
    {
        ViewBag.Customer = await customerService.GetCustomerByIdAsync(id);
        // Gives 404 for an unknown id and opens deleted customers, unlike nopCommerce, which
        // redirects both to the list.
        return ViewBag.Customer == null ? NotFound() : View(new CustomerModel { Id = id });
    }
}

public class OrderController(IOrderService orderService) : BaseAdminController
{
    public async Task<IActionResult> Edit(int id)
    {
        ViewBag.Order = await orderService.GetOrderByIdAsync(id);
        // Gives 404 for an unknown id, unlike nopCommerce, which redirects a missing or deleted
        // order to the list.
        return ViewBag.Order == null ? NotFound() : View(new OrderModel { Id = id });
    }
}
