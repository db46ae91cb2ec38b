/*
 * Admin endpoints that sync store customers to Zendesk and show a Zendesk card on the customer
 * page. List builds a search model with store and status filters, and the grid then posts to
 * SyncList, which pages the customer link records and joins them with customers, store names and
 * per-store settings. SyncNow, QueueSelected and RetryFailed hand the work to the Zendesk service
 * and return JSON messages built from localized format strings. CustomerCard finds the customer's
 * store, loads that store's settings and fills a partial view with remote tickets and locally
 * stored ticket links.
 */
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Factories;
using MelveVo.Plugin.Misc.Zendesk.Models;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Areas.Admin.Controllers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.Zendesk.Controllers;

public class ZendeskCustomerSyncController : BaseAdminController
{
    private readonly ICustomerService  _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly IPermissionService _permissionService;
    private readonly ISettingService _settingService;
    private readonly IStoreService _storeService;
    private readonly IZendeskCustomerLinkService _customerLinkService;
    private readonly IZendeskService _zendeskService;
    private readonly IZendeskTicketLinkService _ticketLinkService;
    private readonly ZendeskModelFactory _modelFactory;

    public ZendeskCustomerSyncController(
        ICustomerService customerService,
        ILocalizationService localizationService,
        IPermissionService permissionService,
        ISettingService settingService,
        IStoreService storeService,
        IZendeskCustomerLinkService customerLinkService,
        IZendeskService zendeskService,
        IZendeskTicketLinkService ticketLinkService,
        ZendeskModelFactory modelFactory)
    {
        _customerService = customerService;
        _localizationService = localizationService;
        _permissionService = permissionService;
        _settingService = settingService;
        _storeService = storeService;
        _customerLinkService = customerLinkService;
        _zendeskService = zendeskService;
        _ticketLinkService = ticketLinkService;
        _modelFactory = modelFactory;
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List()
    {
        // Only the empty search model and its filter lists are prepared here; the grid rows are
        // loaded later by posting to SyncList.
        var model = new ZendeskCustomerSyncSearchModel();
        await PrepareSearchModelAsync(model);

        return View($"{ZendeskViewPaths.VIEWS_FOLDER_PATH}{ZendeskViewPaths.ADMIN_CUSTOMER_SYNC_LIST_VIEW_NAME}", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> SyncList(ZendeskCustomerSyncSearchModel searchModel)
    {
        // A store or status of 0 comes from the "All" option and becomes null, which means no
        // filter. The grid's page number starts at one, so one is subtracted to get the page
        // index, e.g. page 1 becomes index 0.
        var links = await _customerLinkService.SearchAsync(
            storeId: searchModel.StoreId > 0 ? searchModel.StoreId : null,
            statusId: searchModel.StatusId > 0 ? searchModel.StatusId : null,
            email: searchModel.Email,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // Customers are fetched in one call by distinct id and keyed by id. A link whose customer
        // no longer exists gets null from GetValueOrDefault instead of throwing.
        var customerIds = links.Select(link => link.CustomerId).Distinct().ToArray();
        var customers = (await _customerService.GetCustomersByIdsAsync(customerIds)).ToDictionary(customer => customer.Id);
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);
        // Settings are loaded once per distinct store on the current page, so fifteen links spread
        // over two stores cost two loads. The settingsByStore indexer in the row projection cannot
        // miss, because every link's StoreId is added in this loop.
        var settingsByStore = new Dictionary<int, ZendeskSettings>();
        foreach (var storeId in links.Select(link => link.StoreId).Distinct())
            settingsByStore[storeId] = await _settingService.LoadSettingAsync<ZendeskSettings>(storeId);

        // PrepareToGridAsync receives the paged links and a function that builds the row models,
        // and SelectAwait awaits the factory for each link in turn.
        var model = await new ZendeskCustomerSyncListModel().PrepareToGridAsync(searchModel, links, () =>
            links.SelectAwait(async link => await _modelFactory.PrepareCustomerSyncModelAsync(
                link,
                customers.GetValueOrDefault(link.CustomerId),
                stores.GetValueOrDefault(link.StoreId),
                settingsByStore[link.StoreId])));

        return Json(model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Customers.CUSTOMERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> SyncNow(int customerId)
    {
        // An empty error means the sync succeeded. The success text formats the Zendesk user id,
        // and link?. gives null instead of throwing when no link comes back.
        var (link, error) = await _zendeskService.SyncCustomerNowAsync(customerId);
        var message = string.IsNullOrEmpty(error)
            ? string.Format(await _localizationService.GetResourceAsync("MelveVo.ZendeskIntegration.CustomerSync.Sync.Now.Success"), link?.ZendeskUserId)
            : string.Format(await _localizationService.GetResourceAsync("MelveVo.ZendeskIntegration.CustomerSync.Sync.Now.Error"), error);

        return Json(new { success = string.IsNullOrEmpty(error), message });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Customers.CUSTOMERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> QueueSelected(string selectedIds)
    {
        // If no valid id remains, only a message is returned and the success flag is left out.
        var customerIds = ParseIds(selectedIds);
        if (!customerIds.Any())
            return Json(new { message = await _localizationService.GetResourceAsync("MelveVo.ZendeskIntegration.CustomerSync.Select.Error") });

        // Only the queued count is reported, and the second tuple value is discarded.
        var (queued, _) = await _zendeskService.QueueCustomersAsync(customerIds, ZendeskSyncSource.Admin);
        return Json(new { message = string.Format(await _localizationService.GetResourceAsync("MelveVo.ZendeskIntegration.CustomerSync.Queue.Success"), queued) });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RetryFailed(int storeId)
    {
        // A store id of 0 or less becomes null, which retries failed customers without a store
        // filter.
        var queued = await _zendeskService.RetryFailedCustomersAsync(storeId > 0 ? storeId : null);
        return Json(new { message = string.Format(await _localizationService.GetResourceAsync("MelveVo.ZendeskIntegration.CustomerSync.Retry.Success"), queued) });
    }

    [CheckPermission(StandardPermission.Customers.CUSTOMERS_VIEW)]
    public async Task<IActionResult> CustomerCard(int customerId)
    {
        var customer = await _customerService.GetCustomerByIdAsync(customerId);
        // An unknown customer gets empty content, so the widget renders nothing rather than an
        // error page.
        if (customer == null)
            return Content(string.Empty);

        var storeId = await GetStoreIdAsync(customer);
        var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(storeId);
        var model = new ZendeskCustomerCardModel
        {
            CustomerId = customer.Id,
            CustomerEmail = customer.Email,
            IsEnabled = await _zendeskService.IsEnabledAndConfiguredAsync(settings, storeId),
            CanEdit = await _permissionService.AuthorizeAsync(StandardPermission.Customers.CUSTOMERS_CREATE_EDIT_DELETE)
        };

        // Both the remote ticket call and the local link lookup are wrapped, so any exception
        // becomes a localized message on the model. The partial view still renders with whatever
        // was filled in before the failure.
        try
        {
            if (model.IsEnabled)
            {
                // At most 10 remote tickets are requested. A returned error is not fatal: the id,
                // URL and any tickets received are still shown, and the error is added to the
                // card.
                var (zendeskUserId, tickets, error) = await _zendeskService.GetCustomerTicketsForAdminAsync(customer, 10);
                model.ZendeskUserId = zendeskUserId;
                model.ZendeskUserUrl = _zendeskService.GetUserUrl(settings, zendeskUserId);
                foreach (var ticket in tickets)
                    model.Tickets.Add(await _modelFactory.PrepareTicketSummaryAsync(ticket, settings));

                if (!string.IsNullOrEmpty(error))
                    model.Error = string.Format(await _localizationService.GetResourceAsync("MelveVo.ZendeskIntegration.CustomerCard.Tickets.Error"), error);
            }

            // Up to 20 local ticket links are read, and only those whose status is not Created are
            // listed as queued. This lookup runs even when the integration is disabled.
            var ticketLinks = await _ticketLinkService.GetByCustomerIdAsync(customer.Id, 20);
            foreach (var link in ticketLinks.Where(link => link.Status != ZendeskTicketLinkStatus.Created))
                model.QueuedTickets.Add(await _modelFactory.PrepareTicketLinkModelAsync(link, null, null, settings));
        }
        catch (Exception exception)
        {
            model.Error = string.Format(await _localizationService.GetResourceAsync("MelveVo.ZendeskIntegration.CustomerCard.Tickets.Error"), exception.Message);
        }

        return PartialView($"{ZendeskViewPaths.VIEWS_FOLDER_PATH}{ZendeskViewPaths.ADMIN_CUSTOMER_CARD_WIDGET_VIEW_NAME}", model);
    }

    /// <summary>
    /// A customer with no registration store falls back to the first store returned, or to 0 when
    /// there are no stores.
    /// </summary>
    private async Task<int> GetStoreIdAsync(Customer customer)
    {
        if (customer.RegisteredInStoreId > 0)
            return customer.RegisteredInStoreId;

        return (await _storeService.GetAllStoresAsync()).FirstOrDefault()?.Id ?? 0;
    }

    private async Task PrepareSearchModelAsync(ZendeskCustomerSyncSearchModel searchModel)
    {
        var allText = await _localizationService.GetResourceAsync("Admin.Common.All");

        // The grid page size is set before the filter lists are filled.
        searchModel.SetGridPageSize();

        searchModel.AvailableStores.Add(new SelectListItem(allText, "0"));
        foreach (var store in await _storeService.GetAllStoresAsync())
            searchModel.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

        // ToSelectListAsync on Pending lists the values of ZendeskSyncStatus. "All" with value "0"
        // is then put first, which matches the checks for values above zero in SyncList.
        searchModel.AvailableStatuses = (await ZendeskSyncStatus.Pending.ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        searchModel.AvailableStatuses.Insert(0, new SelectListItem(allText, "0"));
    }

    /// <summary>
    /// A null input gives an empty list. For example, "3, 5,,x,3,-2" splits and trims to 3, 5, x, 3
    /// and -2. The unparsable x becomes 0, the values that are not positive are dropped and the
    /// duplicate goes, which leaves [3, 5].
    /// </summary>
    private static IList<int> ParseIds(string ids)
    {
        return (ids ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(id => int.TryParse(id, out var parsedId) ? parsedId : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
    }
}
