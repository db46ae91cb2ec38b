/*
 * Serves the admin screens for Zendesk tickets: a searchable grid of stored ticket link records, a
 * retry action, ticket creation from customer and order pages, and a card embedded in the order
 * details page. List builds the search model with its dropdowns, and the grid posts back to
 * TicketList. TicketList pages the link records and batch-loads their orders, store names and
 * per-store settings before the model factory shapes each row. CreateTicket works out the
 * requester email, name and store, then passes a new link record to the Zendesk service and
 * reports the outcome as JSON. OrderCard merges live Zendesk tickets for an order with its link
 * records that are not in the Created status.
 */
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Factories;
using MelveVo.Plugin.Misc.Zendesk.Models;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.Zendesk.Controllers;

/// <summary>
/// List, TicketList and Retry require the settings-management permission through attributes,
/// OrderCard requires order view, and CreateTicket checks its permission inside the method.
/// </summary>
public class ZendeskTicketController : BaseAdminController
{
    #region Fields

    private readonly IAddressService _addressService;
    private readonly ICustomerService _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderService _orderService;
    private readonly IPermissionService _permissionService;
    private readonly ISettingService _settingService;
    private readonly IStoreService _storeService;
    private readonly IWorkContext _workContext;
    private readonly IZendeskService _zendeskService;
    private readonly IZendeskTicketLinkService _ticketLinkService;
    private readonly ZendeskModelFactory _modelFactory;

    #endregion

    #region Ctor

    public ZendeskTicketController(IAddressService addressService,
        ICustomerService customerService,
        ILocalizationService localizationService,
        IOrderService orderService,
        IPermissionService permissionService,
        ISettingService settingService,
        IStoreService storeService,
        IWorkContext workContext,
        IZendeskService zendeskService,
        IZendeskTicketLinkService ticketLinkService,
        ZendeskModelFactory modelFactory)
    {
        _addressService = addressService;
        _customerService = customerService;
        _localizationService = localizationService;
        _orderService = orderService;
        _permissionService = permissionService;
        _settingService = settingService;
        _storeService = storeService;
        _workContext = workContext;
        _zendeskService = zendeskService;
        _ticketLinkService = ticketLinkService;
        _modelFactory = modelFactory;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Resolves a view inside the plugin folder, so "TicketList" becomes
    /// ~/{folder}/Views/TicketList.cshtml.
    /// </summary>
    private static string ViewPath(string viewName)
        => $"~/{PluginLog.Folder}/Views/{viewName}.cshtml";

    /// <summary>
    /// Each dropdown starts with an "All" entry valued "0". TicketList treats that as no filter
    /// because it only passes on values above zero.
    /// </summary>
    private async Task PrepareSearchModelAsync(ZendeskTicketSearchModel searchModel)
    {
        var allString = await _localizationService.GetResourceAsync("Admin.Common.All");

        searchModel.SetGridPageSize();

        searchModel.AvailableStores.Add(new SelectListItem(allString, "0"));
        foreach (var store in await _storeService.GetAllStoresAsync())
            searchModel.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

        // The Pending value only selects which enum is listed, and false leaves no item marked as
        // selected.
        searchModel.AvailableStatuses = (await ZendeskTicketLinkStatus.Pending.ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        searchModel.AvailableStatuses.Insert(0, new SelectListItem(allString, "0"));

        searchModel.AvailableSources = (await ZendeskTicketSource.ContactForm.ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        searchModel.AvailableSources.Insert(0, new SelectListItem(allString, "0"));
    }

    #endregion

    #region List

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List(int? orderId = null)
    {
        // A missing, zero or negative order id becomes null, so the grid is not filtered by order;
        // List(0) shows every record.
        var model = new ZendeskTicketSearchModel { OrderId = orderId > 0 ? orderId : null };

        await PrepareSearchModelAsync(model);

        return View(ViewPath("TicketList"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> TicketList(ZendeskTicketSearchModel searchModel)
    {
        // Each zero filter is sent as null, meaning unfiltered. Grid pages are 1-based while the
        // service takes a 0-based index, so page 1 is sent as index 0.
        var links = await _ticketLinkService.SearchAsync(storeId: searchModel.StoreId > 0 ? searchModel.StoreId : null,
            statusId: searchModel.StatusId > 0 ? searchModel.StatusId : null,
            sourceId: searchModel.SourceId > 0 ? searchModel.SourceId : null,
            orderId: searchModel.OrderId > 0 ? searchModel.OrderId : null,
            email: searchModel.Email,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // Loads the orders for the whole page in one call. Links with OrderId 0 are skipped and
        // duplicate ids are removed, so a row whose order is not found gets null from
        // GetValueOrDefault.
        var orders = (await _orderService.GetOrdersByIdsAsync(links.Where(link => link.OrderId > 0)
            .Select(link => link.OrderId).Distinct().ToArray())).ToDictionary(order => order.Id);

        // Maps store ids to names; a row whose store id is not in this map gets a null name.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

        //Pre-fetch settings per store to avoid a per-row DB call
        var settingsByStore = new Dictionary<int, ZendeskSettings>();
        // Runs one settings load per distinct store on the page. Every link's store becomes a key
        // here, so the indexer in the row lambda cannot miss.
        foreach (var storeId in links.Select(link => link.StoreId).Distinct())
            settingsByStore[storeId] = await _settingService.LoadSettingAsync<ZendeskSettings>(storeId);

        // PrepareToGridAsync takes the paged links for the grid's paging data and the lambda to
        // build the row models.
        var model = await new ZendeskTicketListModel().PrepareToGridAsync(searchModel, links, () =>
        {
            return links.SelectAwait(async link =>
                await _modelFactory.PrepareTicketLinkModelAsync(link, orders.GetValueOrDefault(link.OrderId),
                    stores.GetValueOrDefault(link.StoreId), settingsByStore[link.StoreId]));
        });

        return Json(model);
    }

    #endregion

    #region Actions

    /// <summary>
    /// The id is the link record to retry; RetryTicketAsync returns a null or empty string on
    /// success and error text otherwise.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Retry(int id)
    {
        var error = await _zendeskService.RetryTicketAsync(id);

        return Json(new
        {
            success = string.IsNullOrEmpty(error),
            message = string.IsNullOrEmpty(error)
                ? await _localizationService.GetResourceAsync("Plugins.MelveVo.Zendesk.Tickets.Retry.Success")
                : error
        });
    }

    /// <summary>
    /// Creates a Zendesk ticket from the Customer / Order edit pages
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateTicket(ZendeskCreateTicketModel model)
    {
        // The permission depends on where the call comes from: order edit when an order id is
        // posted, customer edit otherwise. This check is the only permission gate on this action.
        var permission = model.OrderId > 0 ? StandardPermission.Orders.ORDERS_EDIT : StandardPermission.Customers.CUSTOMERS_EDIT;
        if (!await _permissionService.AuthorizeAsync(permission))
            return Json(new
            {
                success = false,
                message = await _localizationService.GetResourceAsync("Admin.AccessDenied.Description")
            });

        if (string.IsNullOrWhiteSpace(model.Message))
            return Json(new
            {
                success = false,
                message = await _localizationService.GetResourceAsync("Plugins.MelveVo.Zendesk.Tickets.Create.MessageRequired")
            });

        // If an order is found, its customer takes precedence over the posted CustomerId. If the
        // posted order id is not found, the posted CustomerId is used instead.
        var order = model.OrderId > 0 ? await _orderService.GetOrderByIdAsync(model.OrderId) : null;
        var customer = await _customerService.GetCustomerByIdAsync(order?.CustomerId ?? model.CustomerId);
        // The request continues when only one of the two is found, for example a guest order whose
        // customer record is missing.
        if (order is null && customer is null)
            return Json(new { success = false, message = "Customer or order not found" });

        // Only a registered customer supplies email and name. Otherwise both stay null and the
        // link stores CustomerId 0.
        var isRegistered = customer is not null && await _customerService.IsRegisteredAsync(customer);
        var email = isRegistered ? customer.Email : null;
        var name = isRegistered ? await _customerService.GetCustomerFullNameAsync(customer) : null;

        //Fall back to the order billing address for details (also covers guest orders)
        if (string.IsNullOrWhiteSpace(email) && order is not null)
        {
            // This fallback runs only when there is an order. It replaces the name even for a
            // registered customer whose email is blank, and missing address names trim down to an
            // empty string.
            var billing = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
            email = billing?.Email;
            name = $"{billing?.FirstName} {billing?.LastName}".Trim();
        }

        // A requester email is needed to create the ticket, so the request stops here when none
        // was found.
        if (string.IsNullOrWhiteSpace(email))
            return Json(new
            {
                success = false,
                message = await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Zendesk.Admin.Customer.NoEmail")
            });

        //Ensure the ticket is created in the related order's store, with relation to the order
        var storeId = order?.StoreId
            ?? (customer.RegisteredInStoreId > 0 ? customer.RegisteredInStoreId : (await _storeService.GetAllStoresAsync()).FirstOrDefault()?.Id)
            ?? 0;

        // The default subject, built from the custom order number, is used only when the posted
        // subject is blank and an order exists. Otherwise the posted subject is kept, even if
        // blank.
        var subject = string.IsNullOrWhiteSpace(model.Subject) && order is not null
            ? string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Zendesk.Admin.Order.CreateTicket.Subject.Default"), order.CustomOrderNumber)
            : model.Subject;

        // A subject that is still blank becomes the trimmed message cut to at most 80 characters.
        // The service returns the saved link and an error string, and the link can be present even
        // when an error is returned.
        var (link, error) = await _zendeskService.CreateTicketNowAsync(new ZendeskTicketLink
        {
            StoreId = storeId,
            CustomerId = isRegistered ? customer.Id : 0,
            OrderId = order?.Id ?? 0,
            RequesterEmail = email,
            RequesterName = name,
            Subject = string.IsNullOrWhiteSpace(subject) ? CommonHelper.EnsureMaximumLength(model.Message.Trim(), 80) : subject,
            Body = model.Message,
            IsPublic = !model.IsInternal,
            Source = ZendeskTicketSource.Admin,
            CreatedByCustomerId = (await _workContext.GetCurrentCustomerAsync()).Id
        });

        if (string.IsNullOrEmpty(error))
        {
            // The localized format receives the Zendesk ticket id of the created link.
            var createdMessage = await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Zendesk.Admin.Order.CreateTicket.Created");

            return Json(new { success = true, message = string.Format(createdMessage, link.ZendeskTicketId) });
        }

        var message = string.Format(
            await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Zendesk.Admin.Order.CreateTicket.Error"), error);
        // When a link record was kept and is not Abandoned, the localized "queued" text is
        // appended so the admin knows another attempt may follow.
        if (link is not null && link.Status != ZendeskTicketLinkStatus.Abandoned)
            message += " " + await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Zendesk.Admin.Order.CreateTicket.Queued");

        return Json(new { success = false, message = message });
    }

    /// <summary>
    /// Renders the Zendesk ticket section embedded in the order details page
    /// </summary>
    [CheckPermission(StandardPermission.Orders.ORDERS_VIEW)]
    public async Task<IActionResult> OrderCard(int orderId)
    {
        // An unknown order renders empty content, so the host page shows no card.
        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order == null)
            return Content(string.Empty);

        // Settings come from the order's store, not the current admin store, because the ticket
        // belongs to that store.
        var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(order.StoreId);
        var model = new ZendeskOrderCardModel
        {
            OrderId = order.Id,
            CustomOrderNumber = order.CustomOrderNumber,
            CustomerId = order.CustomerId,
            IsEnabled = await _zendeskService.IsEnabledAndConfiguredAsync(settings, order.StoreId),
            CanEdit = await _permissionService.AuthorizeAsync(StandardPermission.Orders.ORDERS_EDIT)
        };

        // Any exception while fetching or shaping tickets is shown as the card's error so the
        // order page still renders. Tickets added before the failure stay in the model.
        try
        {
            if (model.IsEnabled)
            {
                //Zendesk tickets of this order
                var (tickets, error) = await _zendeskService.GetOrderTicketsAsync(order);
                // The service may return some tickets together with an error, and both are
                // displayed.
                foreach (var ticket in tickets)
                    model.Tickets.Add(await _modelFactory.PrepareTicketSummaryAsync(ticket, settings));

                if (!string.IsNullOrEmpty(error))
                    model.Error = string.Format(
                        await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Zendesk.Admin.Order.Tickets.Error"), error);
            }

            //and unsuccessful ticket attempts related to the order
            var links = await _ticketLinkService.GetByOrderIdAsync(order.Id);
            // Link records are listed even when the integration is disabled. Created ones are
            // skipped because they appear as live tickets, and the store name is passed as null.
            foreach (var link in links.Where(link => link.Status != ZendeskTicketLinkStatus.Created))
                model.QueuedTickets.Add(await _modelFactory.PrepareTicketLinkModelAsync(link, order, null, settings));
        }
        catch (Exception exception)
        {
            model.Error = string.Format(
                await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Zendesk.Admin.Order.Tickets.Error"), exception.Message);
        }

        // Returned as a partial so it can be embedded in the order details page.
        return PartialView(ViewPath("_OrderCard"), model);
    }

    #endregion
}
