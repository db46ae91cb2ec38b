/*
 * Renders storefront content into three widget zones: a chat widget before the closing body tag,
 * an account navigation entry, and an order help button at the bottom of the order details page.
 * InvokeAsync filters the zone, loads store-scoped settings, checks that the plugin is enabled and
 * the license status is acceptable, then dispatches. The widget zone goes through GetWidgetAsync,
 * while the navigation and order help zones also need customer tickets enabled, the service
 * configured and a registered customer. Every refusal or caught failure returns empty content
 * instead of throwing, so the host page still renders.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Helpers;
using MelveVo.Plugin.Misc.Zendesk.Logger;
using MelveVo.Plugin.Misc.Zendesk.Models;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Models.Order;
using ILogger = Nop.Services.Logging.ILogger;

namespace MelveVo.Plugin.Misc.Zendesk.Components
{
    [ViewComponent(Name = "ZendeskPublic")]
    public class ZendeskPublicViewComponent : NopViewComponent
    {
        private readonly ZENDATRALogger _logger;
        private readonly ICustomerService _customerService;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger _nopLogger;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;
        private readonly IWorkContext _workContext;
        private readonly IZendeskService _zendeskService;
        private readonly TestDataPlugin _testData;
        private readonly ZendeskMessagingTokenService _messagingTokenService;

        public ZendeskPublicViewComponent(ZENDATRALogger zendatraLogger,
            ICustomerService customerService,
            IHttpContextAccessor httpContextAccessor,
            ILogger logger,
            ISettingService settingService,
            IStoreContext storeContext,
            IWorkContext workContext,
            IZendeskService zendeskService,
            TestDataPlugin vsn,
            ZendeskMessagingTokenService messagingTokenService)
        {
            _logger = zendatraLogger;
            _customerService = customerService;
            _httpContextAccessor = httpContextAccessor;
            _nopLogger = logger;
            _settingService = settingService;
            _storeContext = storeContext;
            _workContext = workContext;
            _zendeskService = zendeskService;
            _testData = vsn;
            _messagingTokenService = messagingTokenService;
        }

        /// <summary>
        /// Reads the "controller" route value; a missing HttpContext or route value yields null,
        /// which compares unequal, so the request counts as not being on checkout.
        /// </summary>
        protected virtual bool IsCheckoutPage()
        {
            var routeValue = _httpContextAccessor.HttpContext?.GetRouteValue("controller")?.ToString();
            return string.Equals(routeValue, "checkout", StringComparison.InvariantCultureIgnoreCase);
        }

        protected virtual async Task<IViewComponentResult> GetWidgetAsync(ZendeskSettings settings)
        {
            // The widget needs both the enabled flag and a non-blank key, since the key is trimmed
            // and handed to the view.
            if (!settings.WidgetEnabled || string.IsNullOrWhiteSpace(settings.WidgetKey))
                return Content(string.Empty);

            if (settings.WidgetHideOnCheckout && IsCheckoutPage())
                return Content(string.Empty);

            var customer = await _workContext.GetCurrentCustomerAsync();
            var language = await _workContext.GetWorkingLanguageAsync();

            // Sign-in support depends on this flag, so the classic widget type never gets a token
            // URL used for login.
            var isMessaging = settings.WidgetType == ZendeskWidgetType.Messaging;

            // SetLocale needs both the setting and a non-blank culture, and Locale is normalised,
            // so a culture of " en-US " becomes "en-us".
            var model = new WidgetModel
            {
                WidgetKey = settings.WidgetKey.Trim(),
                IsMessaging = isMessaging,
                SetLocale = settings.WidgetSetLocale && !string.IsNullOrWhiteSpace(language?.LanguageCulture),
                Locale = language?.LanguageCulture?.Trim().ToLowerInvariant(),
                IsRegistered = await _customerService.IsRegisteredAsync(customer),
                LoginEnabled = isMessaging && _messagingTokenService.CanCreateToken(settings),
                TokenUrl = Url.RouteUrl(ZendeskDefaults.MessagingTokenRouteName),
                LoginStorageKey = "plugin:zendesk-widget-authenticated"
            };

            var widgetViewPath = await ResolveViewPathHelper.GetViewPathAsync("Zendesk_Widget");
            return View(widgetViewPath, model);
        }

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            // A blank zone name cannot match any handled zone, so it is rejected before settings
            // are loaded.
            if (string.IsNullOrWhiteSpace(widgetZone))
                return Content(string.Empty);

            // Zone names are matched case-insensitively; exactly one of these three flags can be
            // true for a given zone.
            var isWidget = widgetZone.Equals(PublicWidgetZones.BodyEndHtmlTagBefore, StringComparison.InvariantCultureIgnoreCase);
            var isNavigation = widgetZone.Equals(PublicWidgetZones.AccountNavigationAfter, StringComparison.InvariantCultureIgnoreCase);
            var isOrderDetails = widgetZone.Equals(PublicWidgetZones.OrderDetailsPageBottom, StringComparison.InvariantCultureIgnoreCase);

            if (!isWidget && !isNavigation && !isOrderDetails)
                return Content(string.Empty);

            var store = await _storeContext.GetCurrentStoreAsync();
            // Settings are loaded for the current store's Id, so each store can enable or
            // configure the plugin separately.
            var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(store.Id);
            if (!settings.Enabled)
                return Content(string.Empty);

            LicenseStatus licenseStatus;
            // A failing license lookup is logged to the platform logger and hides all output; the
            // inner empty catch keeps a logging failure from escaping the component.
            try
            {
                licenseStatus = await _testData.GetLicenseStatusAsync();
            }
            catch (Exception ex)
            {
                try
                {
                    await _nopLogger.ErrorAsync(ex.Message, ex);
                }
                catch
                {
                }

                return Content(string.Empty);
            }

            // Only Expired and TrialExpired block rendering; any other status continues to the
            // zone handling.
            if (licenseStatus is LicenseStatus.Expired or LicenseStatus.TrialExpired)
            {
                if (settings.showDebugInfo)
                    await _logger.LogMessageAsync($"LICENSE CHECK FAILED - STATUS: {licenseStatus}");

                return Content(string.Empty);
            }

            try
            {
                // The widget returns before the ticket and registration checks, so it also shows
                // to guests and does not depend on EnableCustomerTickets.
                if (isWidget)
                    return await GetWidgetAsync(settings);

                if (!settings.EnableCustomerTickets
                    || !await _zendeskService.IsEnabledAndConfiguredAsync(settings, store.Id))
                    return Content(string.Empty);

                var customer = await _workContext.GetCurrentCustomerAsync();
                if (!await _customerService.IsRegisteredAsync(customer))
                    return Content(string.Empty);

                // The navigation view gets no model; it renders only for registered customers once
                // tickets are enabled and configured.
                if (isNavigation)
                {
                    var navigationViewPath = await ResolveViewPathHelper.GetViewPathAsync("Zendesk_Navigation");
                    return View(navigationViewPath);
                }

                // Order help needs both settings enabled and an OrderDetailsModel with a non-zero
                // Id as additionalData; any other payload type, including null, fails the pattern
                // and returns empty.
                if (!settings.ShowHelpButtonOnOrderDetails
                    || !settings.AllowNewTicketsFromAccount
                    || additionalData is not OrderDetailsModel order
                    || order.Id == 0)
                    return Content(string.Empty);

                // For an order with Id 42, the new-ticket route is built with orderId=42, so the
                // ticket form can link back to that order.
                var model = new OrderHelpModel
                {
                    OrderId = order.Id,
                    NewTicketUrl = Url.RouteUrl(ZendeskDefaults.NewTicketRouteName, new { orderId = order.Id })
                };

                var orderHelpViewPath = await ResolveViewPathHelper.GetViewPathAsync("Zendesk_OrderHelp");
                return View(orderHelpViewPath, model);
            }
            catch (Exception ex)
            {
                if (settings.showDebugInfo)
                    await _logger.LogMessageAsync("Error in view component at zone " + widgetZone + ": " + ex.Message);

                return Content(string.Empty);
            }
        }
    }
}
