/*
 * Renders Zendesk content into three admin widget zones: a button on the customer list, a card on
 * the customer details page and a card on the order details page. InvokeAsync first filters the
 * zone, then checks the license through TestDataPlugin, then dispatches to GetCustomerCardAsync or
 * GetOrderCardAsync. Each of these checks permissions, loads per-store ZendeskSettings and builds
 * a card model. Every refusal or failure path returns empty content, so the host page renders
 * without the widget instead of failing. Exceptions raised while building a card are logged only
 * when that store's showDebugInfo setting is on.
 */
using MelveVo.Plugin.Misc.Zendesk.Factories;
using MelveVo.Plugin.Misc.Zendesk.Logger;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.Zendesk.Components
{

    [ViewComponent(Name = "Zendesk")]
    public class ZendeskViewComponent : NopViewComponent
    {
        /// <summary>
        /// Used only for the license check in InvokeAsync; the other fields serve the card
        /// builders.
        /// </summary>
        private readonly TestDataPlugin _vsn;
        private readonly ZENDATRALogger _zendatraLogger;
        private readonly ICustomerService _customerService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IOrderService _orderService;
        private readonly IPermissionService _permissionService;
        private readonly ISettingService _settingService;
        private readonly IStoreService _storeService;
        private readonly IWorkContext _workContext;
        private readonly IZendeskCustomerLinkService _customerLinkService;
        private readonly IZendeskService _zendeskService;
        private readonly IZendeskTicketLinkService _ticketLinkService;
        private readonly ZendeskModelFactory _modelFactory;

        public ZendeskViewComponent(
            ZENDATRALogger zendatraLogger,
            ICustomerService customerService,
            IGenericAttributeService genericAttributeService,
            IOrderService orderService,
            IPermissionService permissionService,
            ISettingService settingService,
            IStoreService storeService,
            IWorkContext workContext,
            IZendeskCustomerLinkService customerLinkService,
            IZendeskService zendeskService,
            IZendeskTicketLinkService ticketLinkService,
            TestDataPlugin vsn,
            ZendeskModelFactory modelFactory
            )
        {
            _zendatraLogger = zendatraLogger;
            _customerService = customerService;
            _genericAttributeService = genericAttributeService;
            _orderService = orderService;
            _permissionService = permissionService;
            _settingService = settingService;
            _storeService = storeService;
            _workContext = workContext;
            _customerLinkService = customerLinkService;
            _zendeskService = zendeskService;
            _ticketLinkService = ticketLinkService;
            _modelFactory = modelFactory;
            _vsn = vsn;
        }

        /// <summary>
        /// Picks the store whose settings apply to a customer: the registered store when its id is
        /// positive, otherwise the first store that GetAllStoresAsync returns, otherwise 0 when
        /// there are no stores. For example, RegisteredInStoreId 0 with stores returned as 3 then 5
        /// yields 3.
        /// </summary>
        protected virtual async Task<int> GetCustomerStoreIdAsync(Nop.Core.Domain.Customers.Customer customer)
        {
            if (customer.RegisteredInStoreId > 0)
                return customer.RegisteredInStoreId;
            Store? defaultStore = (await _storeService.GetAllStoresAsync()).FirstOrDefault();
            return defaultStore?.Id ?? 0;
        }

        /// <summary>
        /// Builds the customer card. The permission check, customer lookup, store choice, settings
        /// load and enabled check all run before the try block, so exceptions from them are not
        /// caught or logged here and reach the caller.
        /// </summary>
        protected virtual async Task<IViewComponentResult> GetCustomerCardAsync(int customerId)
        {
            if (!await _permissionService.AuthorizeAsync(ZendeskPermissionProvider.ZendeskView))
                return Content(string.Empty);

            Nop.Core.Domain.Customers.Customer? customer = await _customerService.GetCustomerByIdAsync(customerId);
            if (customer is null)
                return Content(string.Empty);

            int storeId = await GetCustomerStoreIdAsync(customer);
            ZendeskSettings settings = await _settingService.LoadSettingAsync<ZendeskSettings>(storeId);
            bool isEnabled = await _zendeskService.IsEnabledAndConfiguredAsync(settings, storeId);

            try
            {
                Domain.ZendeskCustomerLink? link = await _customerLinkService.GetByCustomerIdAsync(customer.Id);
                // A card is still shown when the integration is disabled but the customer already
                // has a link, so existing sync data stays visible; only a disabled integration
                // with no link renders nothing.
                if (!isEnabled && link is null)
                    return Content(string.Empty);
                // If the store is not found, null is passed as the store name to the sync model.
                Store? store = await _storeService.GetStoreByIdAsync(storeId);
                // Without a link, Link stays null and ZendeskUserId is 0, and GetUserUrl is still
                // called with 0.
                Models.ZendeskCustomerCardModel model = new()
                {
                    CustomerId = customer.Id,
                    CustomerEmail = customer.Email,
                    IsEnabled = isEnabled,
                    CanEdit = await _permissionService.AuthorizeAsync(ZendeskPermissionProvider.ZendeskManage),
                    CanViewLog = await _permissionService.AuthorizeAsync(ZendeskPermissionProvider.ZendeskViewLog),
                    Link = link is not null ? await _modelFactory.PrepareCustomerSyncModelAsync(link, 
                        customer, store?.Name, settings) : null,
                    ZendeskUserId = link?.ZendeskUserId ?? 0,
                    ZendeskUserUrl = _zendeskService.GetUserUrl(settings, link?.ZendeskUserId ?? 0)
                };
                // The advanced-mode flag comes from the signed-in admin's own generic attribute,
                // not from the customer being shown.
                ViewBag.IsAdvancedMode = await _genericAttributeService.GetAttributeAsync<bool>(
                    await _workContext.GetCurrentCustomerAsync(),
                    ZendeskCustomerUserAttributes.ShowAdvancedOptionsAttribute);
                return View(ZendeskTemplates.CustomerCardTemplate, model);
            }
            catch (Exception ex)
            {
                // Any failure while building the card hides it; the message is logged only when
                // showDebugInfo is set for the customer's store.
                if (settings.showDebugInfo)
                    await _zendatraLogger.LogMessageAsync($"GetCustomerCardAsync({customer.Id}): {ex.Message}");
                return Content(string.Empty);
            }
        }

        /// <summary>
        /// Builds the order card the same way as the customer card, except that settings come from
        /// the order's own StoreId and existing ticket links take the place of the customer link.
        /// </summary>
        protected virtual async Task<IViewComponentResult> GetOrderCardAsync(int orderId)
        {
            if (!await _permissionService.AuthorizeAsync(ZendeskPermissionProvider.ZendeskView))
                return Content(string.Empty);

            Nop.Core.Domain.Orders.Order? order = await _orderService.GetOrderByIdAsync(orderId);
            if (order is null)
                return Content(string.Empty);

            ZendeskSettings settings = await _settingService.LoadSettingAsync<ZendeskSettings>(order.StoreId);
            bool isEnabled = await _zendeskService.IsEnabledAndConfiguredAsync(settings, order.StoreId);

            try
            {
                IList<Domain.ZendeskTicketLink> ticketLinks = await _ticketLinkService.GetByOrderIdAsync(order.Id);
                // The card renders when the integration is enabled, or when the order already has
                // ticket links even though the integration is now off.
                if (!isEnabled && !ticketLinks.Any())
                    return Content(string.Empty);

                Models.ZendeskOrderCardModel model = new()
                {
                    OrderId = order.Id,
                    CustomOrderNumber = order.CustomOrderNumber,
                    CustomerId = order.CustomerId,
                    IsEnabled = isEnabled,
                    CanEdit = await _permissionService.AuthorizeAsync(ZendeskPermissionProvider.ZendeskManage),
                    CanViewList = await _permissionService.AuthorizeAsync(ZendeskPermissionProvider.ZendeskView),
                };
                ViewBag.IsAdvancedMode = await _genericAttributeService.GetAttributeAsync<bool>(
                    await _workContext.GetCurrentCustomerAsync(),
                    ZendeskCustomerUserAttributes.ShowAdvancedOptionsAttribute);
                return View(ZendeskTemplates.OrderCardTemplate, model);
            }
            catch (Exception ex)
            {
                // Same rule as the customer card: the exception is swallowed, logged only with
                // showDebugInfo, and an empty result is returned.
                if (settings.showDebugInfo)
                    await _zendatraLogger.LogMessageAsync($"GetOrderCardAsync({order.Id}): {ex.Message}");
                return Content(string.Empty);
            }
        }

        #region Methods

        /// <summary>
        /// Invoke widget view component
        /// </summary>
        /// <param name="widgetZone">Widget zone where rendering is performed</param>
        /// <param name="additionalData">Packed additional data</param>
        /// <returns>A task that represents the asynchronous operation, containing a result for rendering the page content</returns>
        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
        {
            // string.Equals(string) is an ordinal, case-sensitive comparison, so only exact zone
            // names pass; any other zone gets empty content before the license is checked.
            if (!widgetZone.Equals(AdminWidgetZones.CustomerDetailsBlock) &&
                !widgetZone.Equals(AdminWidgetZones.OrderDetailsBlock) &&
                !widgetZone.Equals(AdminWidgetZones.CustomerListButtons))
                return Content(string.Empty);

            try
            {
                // An Expired or TrialExpired status hides the widget in every zone, and an
                // exception from the check hides it too; any other status lets rendering continue.
                LicenseStatus status = await _vsn.GetLicenseStatusAsync();
                if (status == LicenseStatus.Expired || status == LicenseStatus.TrialExpired)
                    return Content(string.Empty);
            }
            catch
            {
                return Content(string.Empty);
            }

            if (widgetZone.Equals(AdminWidgetZones.CustomerListButtons))
            {
                // The list button requires ZendeskManage, not the ZendeskView permission that the
                // cards check.
                if (!await _permissionService.AuthorizeAsync(ZendeskPermissionProvider.ZendeskManage))
                    return Content(string.Empty);
                return View(ZendeskTemplates.ButtonTemplate);
            }

            if (widgetZone.Equals(AdminWidgetZones.CustomerDetailsBlock))
            {
                // The payload must be an admin CustomerModel with a nonzero Id; a missing,
                // mistyped or zero-id payload renders nothing.
                if (additionalData is not Nop.Web.Areas.Admin.Models.Customers.CustomerModel customerModel || customerModel.Id == 0)
                    return Content(string.Empty);
                return await GetCustomerCardAsync(customerModel.Id);
            }

            // Reaching this point means the zone is OrderDetailsBlock, the only zone left after
            // the filter, so the payload must be an OrderModel with a nonzero Id.
            if (additionalData is not Nop.Web.Areas.Admin.Models.Orders.OrderModel orderModel || orderModel.Id == 0)
                return Content(string.Empty);
            return await GetOrderCardAsync(orderModel.Id);
        }

        #endregion
    }
}
