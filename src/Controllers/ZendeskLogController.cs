/*
 * Serves the admin pages for browsing, opening and deleting Zendesk integration log entries. List
 * builds a search model with store, log type and log level dropdowns, and the grid then posts its
 * filters to LogList. LogList converts the date bounds to UTC, queries the log service, loads
 * related orders, customers, stores and per-store settings for the page in batches, and maps each
 * entry to a row with a ticket link. View shows one entry including its Details, while Delete,
 * DeleteSelected and ClearAll remove entries. Every action requires the manage-settings
 * permission.
 */
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Models;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Configuration;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.Zendesk.Controllers;

public class ZendeskLogController : BaseAdminController
{
    #region Fields

    private readonly ICustomerService _customerService;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IOrderService _orderService;
    private readonly ISettingService _settingService;
    private readonly IStoreService _storeService;
    private readonly IZendeskLogService _logService;
    private readonly IZendeskService _zendeskService;

    #endregion

    #region Ctor

    public ZendeskLogController(ICustomerService customerService,
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IOrderService orderService,
        ISettingService settingService,
        IStoreService storeService,
        IZendeskLogService logService,
        IZendeskService zendeskService)
    {
        _customerService = customerService;
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _orderService = orderService;
        _settingService = settingService;
        _storeService = storeService;
        _logService = logService;
        _zendeskService = zendeskService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Builds a view path under the plugin folder, so "ZendeskLog/List" becomes
    /// "~/{PluginLog.Folder}/Views/ZendeskLog/List.cshtml".
    /// </summary>
    private static string GetViewPath(string viewName)
    {
        return $"~/{PluginLog.Folder}/Views/{viewName}.cshtml";
    }

    /// <summary>
    /// Fills the grid page size and the three filter dropdowns. Each dropdown gets an "All" item
    /// with value "0", and LogList treats 0 as no filter because it passes only values above zero.
    /// </summary>
    private async Task PrepareLogSearchModelAsync(ZendeskLogSearchModel searchModel)
    {
        searchModel.SetGridPageSize();

        var all = await _localizationService.GetResourceAsync("Admin.Common.All");

        //stores
        searchModel.AvailableStores.Add(new SelectListItem { Text = all, Value = "0" });
        // Stores are listed after the "All" item, with the store id as the value.
        foreach (var store in await _storeService.GetAllStoresAsync())
            searchModel.AvailableStores.Add(new SelectListItem { Text = store.Name, Value = store.Id.ToString() });

        //log types
        searchModel.AvailableLogTypes = (await ZendeskLogType.Connection.ToSelectListAsync(false, null, true))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        // The "All" item is inserted after the enum items are mapped so that it sits first in the
        // list.
        searchModel.AvailableLogTypes.Insert(0, new SelectListItem { Text = all, Value = "0" });

        //log levels
        searchModel.AvailableLogLevels = (await ZendeskLogLevel.Success.ToSelectListAsync(false, null, true))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        searchModel.AvailableLogLevels.Insert(0, new SelectListItem { Text = all, Value = "0" });
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List(int? customerId = null, int? orderId = null)
    {
        // A lifted comparison on a null id is false, so null, 0 and negative ids all leave the
        // filter empty.
        ZendeskLogSearchModel model = new()
        {
            CustomerId = customerId > 0 ? customerId : null,
            OrderId = orderId > 0 ? orderId : null
        };

        await PrepareLogSearchModelAsync(model);

        return View(GetViewPath("ZendeskLog/List"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> LogList(ZendeskLogSearchModel searchModel)
    {
        // Dates picked in the admin's time zone are converted to UTC before searching.
        TimeZoneInfo timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        var createdFromValue = searchModel.CreatedFrom.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone)
            : (DateTime?)null;
        // The upper bound moves forward one day, so a To date of day D becomes the start of day
        // D+1. That way entries made during day D still fall inside the range.
        var createdToValue = searchModel.CreatedTo.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZone).AddDays(1)
            : (DateTime?)null;

        // The model's Page is 1-based and the service takes a zero-based page index, so page 1 is
        // sent as 0.
        var logItems = await _logService.SearchAsync(createdFromValue, createdToValue,
            searchModel.StoreId > 0 ? searchModel.StoreId : null,
            searchModel.LogTypeId > 0 ? searchModel.LogTypeId : null,
            searchModel.LogLevelId > 0 ? searchModel.LogLevelId : null,
            searchModel.CustomerId > 0 ? searchModel.CustomerId : null,
            searchModel.OrderId > 0 ? searchModel.OrderId : null,
            searchModel.SearchText,
            searchModel.Page - 1, searchModel.PageSize);

        // Distinct order ids from the current page are fetched in one call and indexed by id,
        // which avoids a lookup per row. Entries with OrderId 0 are skipped.
        var orderIds = logItems.Where(item => item.OrderId > 0)
            .Select(item => item.OrderId)
            .Distinct()
            .ToArray();
        var orders = (await _orderService.GetOrdersByIdsAsync(orderIds))
            .ToDictionary(order => order.Id, order => order);

        // Customers are collected the same way as orders: distinct ids above zero, loaded once,
        // then keyed by id.
        var customerIds = logItems.Where(item => item.CustomerId > 0)
            .Select(item => item.CustomerId)
            .Distinct()
            .ToArray();
        var customers = (await _customerService.GetCustomersByIdsAsync(customerIds))
            .ToDictionary(customer => customer.Id, customer => customer);

        // Maps store ids to names. An id with no matching store yields a null StoreName in the
        // row.
        var stores = (await _storeService.GetAllStoresAsync())
            .ToDictionary(store => store.Id, store => store.Name);

        // Settings are loaded once per distinct StoreId on the page, including 0. This guarantees
        // that the indexer in the row mapping below always finds a key.
        var settingsByStore = new Dictionary<int, ZendeskSettings>();
        foreach (var storeId in logItems.Select(item => item.StoreId).Distinct())
            settingsByStore[storeId] = await _settingService.LoadSettingAsync<ZendeskSettings>(storeId);

        // Rows are built in the callback handed to the grid helper. Order and customer fall back
        // to the raw id text when the record is not found, so a missing customer 15 shows "15".
        // They are null when the id is 0.
        var model = await new ZendeskLogListModel().PrepareToGridAsync(searchModel, logItems, () =>
        {
            return logItems.SelectAwait(async logItem => new ZendeskLogModel
                {
                    Id = logItem.Id,
                    StoreName = stores.GetValueOrDefault(logItem.StoreId),
                    LogTypeId = logItem.LogTypeId,
                    LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
                    LogLevelId = logItem.LogLevelId,
                    LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
                    CustomerId = logItem.CustomerId,
                    CustomerEmail = customers.GetValueOrDefault(logItem.CustomerId)?.Email ?? (logItem.CustomerId > 0 ? logItem.CustomerId.ToString() : null),
                    OrderId = logItem.OrderId,
                    CustomOrderNumber = orders.GetValueOrDefault(logItem.OrderId)?.CustomOrderNumber ?? (logItem.OrderId > 0 ? logItem.OrderId.ToString() : null),
                    ZendeskTicketId = logItem.ZendeskTicketId,
                    ZendeskTicketUrl = _zendeskService.GetTicketUrl(settingsByStore[logItem.StoreId], logItem.ZendeskTicketId),
                    Message = logItem.Message,
                    CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc)
                });
        });

        // The grid receives the prepared page as JSON.
        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> View(int id)
    {
        // An unknown id sends the user back to the list instead of showing an error.
        var logItem = await _logService.GetByIdAsync(id);
        if (logItem == null)
            return RedirectToAction("List");

        // Related records are looked up one by one here, since only one entry is shown. An id of 0
        // skips the lookup.
        var order = logItem.OrderId > 0
            ? await _orderService.GetOrderByIdAsync(logItem.OrderId)
            : null;

        var customer = logItem.CustomerId > 0
            ? await _customerService.GetCustomerByIdAsync(logItem.CustomerId)
            : null;

        var store = logItem.StoreId > 0
            ? await _storeService.GetStoreByIdAsync(logItem.StoreId)
            : null;

        // Settings are loaded for the entry's own store id, even when it is 0, and are used only
        // to build the ticket link.
        var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(logItem.StoreId);

        // The same mapping and fallbacks as the grid rows, but with Details added, which the grid
        // omits.
        var model = new ZendeskLogModel
        {
            Id = logItem.Id,
            StoreName = store?.Name,
            LogTypeId = logItem.LogTypeId,
            LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
            LogLevelId = logItem.LogLevelId,
            LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
            CustomerId = logItem.CustomerId,
            CustomerEmail = customer?.Email ?? (logItem.CustomerId > 0 ? logItem.CustomerId.ToString() : null),
            OrderId = logItem.OrderId,
            CustomOrderNumber = order?.CustomOrderNumber ?? (logItem.OrderId > 0 ? logItem.OrderId.ToString() : null),
            ZendeskTicketId = logItem.ZendeskTicketId,
            ZendeskTicketUrl = _zendeskService.GetTicketUrl(settings, logItem.ZendeskTicketId),
            Message = logItem.Message,
            Details = logItem.Details,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc)
        };

        return View(GetViewPath("ZendeskLog/View"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Delete(int id)
    {
        // A missing id falls through to the redirect with no notification.
        var logItem = await _logService.GetByIdAsync(id);
        if (logItem != null)
        {
            await _logService.DeleteAsync(logItem);

            // The success message reuses an existing localized resource instead of a
            // plugin-specific one.
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Gdpr.DeletedSuccessfully"));
        }

        return RedirectToAction("List");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
    {
        // A null or empty selection returns 204 without calling the service.
        if (selectedIds == null || !selectedIds.Any())
            return NoContent();

        // All selected ids are handed to the service in a single call.
        await _logService.DeleteAsync(selectedIds.ToArray());

        return Json(new { Result = true });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ClearAll()
    {
        // Removes every log entry regardless of the current filters, then answers the grid with a
        // JSON result flag.
        await _logService.ClearAsync();

        return Json(new { Result = true });
    }

    #endregion
}
