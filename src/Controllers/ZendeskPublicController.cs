/*
 * Serves the storefront pages where registered customers list, read, answer and open Zendesk
 * support tickets, and issues the token for the Messaging chat widget. Each ticket action first
 * sends guests to Challenge and then asks GetTicketSettingsAsync for settings; a null result
 * becomes a 404. Remote work goes through IZendeskService, which hands back an error string next
 * to its result, and GetPublicErrorAsync turns that string into one fixed localized message.
 * ZendeskModelFactory builds the view models, and views are found through the theme path helper.
 */
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Factories;
using MelveVo.Plugin.Misc.Zendesk.Helpers;
using MelveVo.Plugin.Misc.Zendesk.Logger;
using MelveVo.Plugin.Misc.Zendesk.Models;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Web.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Web;

namespace MelveVo.Plugin.Misc.Zendesk.Controllers;

/// <summary>
/// ASP.NET Core validates the antiforgery token only for unsafe methods, so the two POST actions
/// need a token and the GET pages do not.
/// </summary>
[AutoValidateAntiforgeryToken]
public class ZendeskPublicController : BasePublicController
{
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly ICustomerService _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IOrderService _orderService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly IZendeskService _zendeskService;
    private readonly IZendeskTicketLinkService _ticketLinkService;
    /// <summary>
    /// Supplies the license status that is checked before any ticket or token work.
    /// </summary>
    private readonly TestDataPlugin _vsn;
    /// <summary>
    /// Decides whether a widget token can be made and builds it in MessagingToken.
    /// </summary>
    private readonly ZendeskMessagingTokenService _messagingTokenService;
    private readonly ZendeskModelFactory _modelFactory;

    public ZendeskPublicController(
        ZENDATRALogger zendatraLogger,
        ICustomerService customerService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IOrderService orderService,
        ISettingService settingService,
        IStoreContext storeContext,
        IWorkContext workContext,
        IZendeskService zendeskService,
        IZendeskTicketLinkService ticketLinkService,
        TestDataPlugin vsn,
        ZendeskMessagingTokenService messagingTokenService,
        ZendeskModelFactory modelFactory)
    {
        _zendatraLogger = zendatraLogger;
        _customerService = customerService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _orderService = orderService;
        _settingService = settingService;
        _storeContext = storeContext;
        _workContext = workContext;
        _zendeskService = zendeskService;
        _ticketLinkService = ticketLinkService;
        _vsn = vsn;
        _messagingTokenService = messagingTokenService;
        _modelFactory = modelFactory;
    }

    /// <summary>
    /// Returns the current store's settings only when every gate passes: customer tickets are
    /// turned on, Zendesk is enabled and configured for this store, and the license is neither
    /// Expired nor TrialExpired. Otherwise it returns null, and every caller maps null to a 404.
    /// </summary>
    protected virtual async Task<ZendeskSettings> GetTicketSettingsAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(store.Id);

        // The local flag is checked first, so the short-circuit skips the service call when
        // tickets are off.
        if (!settings.EnableCustomerTickets || !await _zendeskService.IsEnabledAndConfiguredAsync(settings, store.Id))
            return null;

        var licenseStatus = await _vsn.GetLicenseStatusAsync();
        if (licenseStatus is LicenseStatus.Expired or LicenseStatus.TrialExpired)
            return null;

        return settings;
    }

    /// <summary>
    /// The raw error is logged only when showDebugInfo is true; the customer always gets the same
    /// localized text whatever went wrong. For example, action "reply" with error "timeout" logs
    /// "Zendesk customer ticket reply failed: timeout". A null settings object counts as debug off.
    /// </summary>
    protected virtual async Task<string> GetPublicErrorAsync(ZendeskSettings settings, string error, string action)
    {
        if (settings?.showDebugInfo == true)
        {
            await _zendatraLogger.LogMessageAsync("Zendesk customer ticket " + action + " failed: " + error);
        }

        return await _localizationService.GetResourceAsync("Zendesk.WidgetUnavailable");
    }

    /// <summary>
    /// Appends to AvailableOrders and never clears it, so callers that redisplay a posted model
    /// must clear it first. The "0" entry stands for no order, which matches the OrderId &gt; 0
    /// checks in NewTicket.
    /// </summary>
    protected virtual async Task PrepareOrdersAsync(NewTicketModel model, Nop.Core.Domain.Customers.Customer customer)
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        model.AvailableOrders.Add(new SelectListItem(await _localizationService.GetResourceAsync("Zendesk.NoOrder"), "0"));

        // Takes at most 25 of this customer's orders in the current store, and preselects the one
        // whose Id equals model.OrderId.
        foreach (var order in await _orderService.SearchOrdersAsync(storeId: store.Id, customerId: customer.Id,
            pageSize: 25))
        {
            // The text is the custom order number and the creation date in the current culture's
            // short date format, such as "#1001 - " followed by that date.
            model.AvailableOrders.Add(new SelectListItem($"#{order.CustomOrderNumber} - {order.CreatedOnUtc:d}",
                order.Id.ToString(), order.Id == model.OrderId));
        }
    }

    [HttpsRequirement(false)]
    public async Task<IActionResult> Tickets()
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        if (!await _customerService.IsRegisteredAsync(customer))
            return Challenge();

        var settings = await GetTicketSettingsAsync();
        if (settings == null)
            return InvokeHttp404();

        var model = new CustomerTicketsModel
        {
            AllowNewTickets = settings.AllowNewTicketsFromAccount
        };

        var (tickets, error) = await _zendeskService.GetCustomerTicketsAsync(customer, settings.TicketsPageSize);

        // An error does not stop the page; whatever tickets came back are still listed, with the
        // generic message shown above them.
        if (!string.IsNullOrEmpty(error))
            model.Error = await GetPublicErrorAsync(settings, error, "ticket list");

        // Passes 20 to the link lookup and keeps only Pending or Failed links, which go to the
        // factory together with the remote tickets.
        var offlineLinks = (await _ticketLinkService.GetByCustomerIdAsync(customer.Id, 20))
            .Where(link => link.Status is  ZendeskTicketLinkStatus.Pending or  ZendeskTicketLinkStatus.Failed)
            .ToList();

        model.Tickets = await _modelFactory.PrepareCustomerTicketItemsAsync(tickets, offlineLinks);
        return View(await ResolveViewPathHelper.GetThemesPathAsync("ZendeskCustomerTickets.cshtml"), model);
    }

    [HttpsRequirement(false)]
    public async Task<IActionResult> TicketDetails(long id)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        if (!await _customerService.IsRegisteredAsync(customer))
            return Challenge();

        var settings = await GetTicketSettingsAsync();
        if (settings == null)
            return InvokeHttp404();

        var (ticket, comments, users, defaultReplierUserId, error) = await _zendeskService.GetCustomerTicketAsync(customer, id);

        // With no ticket, the view gets only the Id and a message: "not available" when the
        // service gave no error, and the generic text when it did.
        if (ticket == null)
            return View(await ResolveViewPathHelper.GetThemesPathAsync("ZendeskCustomerTicketDetails.cshtml"),  new CustomerTicketDetailsModel
            {
                Id = id,
                Error = string.IsNullOrEmpty(error)
                    ? await _localizationService.GetResourceAsync("Zendesk.TicketNotAvailable")
                    : await GetPublicErrorAsync(settings, error, "ticket detail")
            });

        var details = await _modelFactory.PrepareCustomerTicketDetailsAsync(
            ticket,
            comments,
            users,
            defaultReplierUserId,
            settings);

        // A ticket can arrive together with an error, so the details are shown and the message is
        // added on top.
        if (!string.IsNullOrEmpty(error))
            details.Error = await GetPublicErrorAsync(settings, error, "ticket detail");

        return View(await ResolveViewPathHelper.GetThemesPathAsync("ZendeskCustomerTicketDetails.cshtml"), details);
    }

    [HttpPost, HttpsRequirement(false)]
    public async Task<IActionResult> TicketReply(long id, ReplyModel model)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        if (!await _customerService.IsRegisteredAsync(customer))
            return Challenge();

        var settings = await GetTicketSettingsAsync();
        // Replies also need AllowCustomerReplies, so turning that setting off makes this endpoint
        // a 404.
        if (settings == null || !settings.AllowCustomerReplies)
            return InvokeHttp404();

        // A blank message is not sent; the customer returns to the details page with an error
        // notice instead of a re-rendered form.
        if (string.IsNullOrWhiteSpace(model?.Message))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Zendesk.EnterReplyError"));
            return RedirectToRoute(ZendeskDefaults.TicketDetailsRouteName, new { id });
        }

        var (error, wasQueued) = await _zendeskService.ReplyAsync(customer, id, model.Message);

        // wasQueued is checked before error, so a queued reply shows the warning even if an error
        // string also came back.
        if (wasQueued)
        {
            _notificationService.WarningNotification(await _localizationService.GetResourceAsync("Zendesk.ReplyQueued"));
        }
        else if (!string.IsNullOrEmpty(error))
        {
            _notificationService.ErrorNotification(await GetPublicErrorAsync(settings, error, "reply"));
        }
        else
        {
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Zendesk.ReplyAdded"));
        }

        // Every outcome redirects to the details page, so reloading does not post the reply again.
        return RedirectToRoute(ZendeskDefaults.TicketDetailsRouteName, new { id });
    }

    [HttpsRequirement(false)]
    public async Task<IActionResult> NewTicket(int orderId = 0)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        if (!await _customerService.IsRegisteredAsync(customer))
            return Challenge();

        var settings = await GetTicketSettingsAsync();
        if (settings == null || !settings.AllowNewTicketsFromAccount)
            return InvokeHttp404();

        var model = new NewTicketModel();
        // The order prefills the form only when it belongs to this customer and is not deleted;
        // any other id is ignored without a message.
        var order = orderId > 0 ? await _orderService.GetOrderByIdAsync(orderId) : null;

        if (order != null && order.CustomerId == customer.Id && !order.Deleted)
        {
            model.OrderId = order.Id;
            // The resource string gets the custom order number as its {0} placeholder.
            model.Subject = string.Format(await _localizationService.GetResourceAsync("Zendesk.DefaultOrderSubject"), order.CustomOrderNumber);
        }

        await PrepareOrdersAsync(model, customer);
        return View(await ResolveViewPathHelper.GetThemesPathAsync("ZendeskNewTicket.cshtml"), model);
    }

    [HttpPost, HttpsRequirement(false)]
    public async Task<IActionResult> NewTicket(NewTicketModel model)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        if (!await _customerService.IsRegisteredAsync(customer))
            return Challenge();

        var settings = await GetTicketSettingsAsync();
        if (settings == null || !settings.AllowNewTicketsFromAccount)
            return InvokeHttp404();

        if (string.IsNullOrWhiteSpace(model.Subject))
            ModelState.AddModelError("Subject", await _localizationService.GetResourceAsync("Zendesk.EnterSubjectError"));

        if (string.IsNullOrWhiteSpace(model.Message))
            ModelState.AddModelError("Message", await _localizationService.GetResourceAsync("Zendesk.EnterMessageError"));

        // OrderId comes from the posted form, so ownership and deletion are checked again here. A
        // foreign or deleted order is set to null, and the ticket is then sent with no order.
        var order = model.OrderId > 0 ? await _orderService.GetOrderByIdAsync(model.OrderId) : null;
        if (order != null && (order.CustomerId != customer.Id || order.Deleted))
            order = null;

        if (!ModelState.IsValid)
        {
            // The list is cleared before it is rebuilt so it never holds entries twice.
            model.AvailableOrders.Clear();
            await PrepareOrdersAsync(model, customer);
            return View(await ResolveViewPathHelper.GetThemesPathAsync("ZendeskNewTicket.cshtml"), model);
        }

        var store = await _storeContext.GetCurrentStoreAsync();
        // Source follows the checked order. For example, a posted OrderId of 42 that belongs to
        // another customer becomes OrderId 0 with Source CustomerAccount.
        var (link, error) = await _zendeskService.CreateTicketNowAsync(new ZendeskTicketLink
        {
            StoreId = store.Id,
            CustomerId = customer.Id,
            OrderId = order?.Id ?? 0,
            RequesterEmail = customer.Email,
            RequesterName = await _customerService.GetCustomerFullNameAsync(customer),
            Subject = model.Subject,
            Body = model.Message,
            IsPublic = true,
            Source = order != null ? ZendeskTicketSource.OrderPage : ZendeskTicketSource.CustomerAccount
        });

        // There are three outcomes. A null link means failure, and the form is shown again with
        // the generic error. A link with no error means the ticket was created, and the customer
        // goes to its details. A link with an error is treated as queued.
        if (link == null)
        {
            model.Error = await GetPublicErrorAsync(settings, error, "ticket submit");
            model.AvailableOrders.Clear();
            await PrepareOrdersAsync(model, customer);
            return View(await ResolveViewPathHelper.GetThemesPathAsync("ZendeskNewTicket.cshtml"), model);
        }

        if (string.IsNullOrEmpty(error))
        {
            _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync("Zendesk.NewTicketCreated"), link.ZendeskTicketId));
            // The route id is the Zendesk ticket id, not the local link id.
            return RedirectToRoute(ZendeskDefaults.TicketDetailsRouteName, new { id = link.ZendeskTicketId });
        }

        // The returned text is discarded; the call is made only to log the error when debug info
        // is on.
        await GetPublicErrorAsync(settings, error, "ticket submit");
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Zendesk.NewTicketQueued"));
        // A queued ticket has no Zendesk id to open yet, so the customer goes to the account page
        // instead.
        return RedirectToRoute("CustomerInfo");
    }

    /// <summary>
    /// Called from the widget script and has its own gate instead of GetTicketSettingsAsync, so
    /// customer ticket settings do not affect it.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> MessagingToken()
    {
        // no-store stops browsers and proxies from caching a customer-specific token.
        Response.Headers.CacheControl = "no-store";

        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(store.Id);
        var customer = await _workContext.GetCurrentCustomerAsync();
        var licenseStatus = await _vsn.GetLicenseStatusAsync();

        // Every condition must hold: the plugin and widget are enabled in Messaging mode, the
        // token service can create tokens, the license is valid, and the customer is registered
        // with an email. If any fails, the response is a 401 JSON body.
        if (!settings.Enabled || !settings.WidgetEnabled || settings.WidgetType != ZendeskWidgetType.Messaging
            || !_messagingTokenService.CanCreateToken(settings)
            || licenseStatus is LicenseStatus.Expired or LicenseStatus.TrialExpired
            || !await _customerService.IsRegisteredAsync(customer)
            || string.IsNullOrWhiteSpace(customer.Email))
        {
            return new JsonResult(new { error = "unauthorized" }) { StatusCode = StatusCodes.Status401Unauthorized };
        }

        // The token is built from the customer, their full name and the store settings, and is
        // returned as {"token": ...}.
        var token = _messagingTokenService.CreateToken(customer, await _customerService.GetCustomerFullNameAsync(customer), settings);
        return Json(new { token });
    }
}
