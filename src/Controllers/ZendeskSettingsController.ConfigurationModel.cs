/*
 * Builds the admin configuration view model for one store scope. Most fields show the scope's
 * effective setting values. Connection state, setup warnings, the store base URL and licence
 * details come from the connection service, the helpers in the Maintenance part and the data
 * plugin. For a specific store, each overridable field also gets a flag saying whether that store
 * keeps its own stored value. Nothing here writes settings; SaveSettingsAsync is the counterpart
 * that reads the same fields back.
 */
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Models;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.Zendesk.Controllers
{
    public partial class ZendeskSettingsController : BaseAdminController
    {
        /// <summary>
        /// Marked NonAction so MVC doesn't route requests to this public method. It only fills the
        /// model for the scope passed in, where 0 or less means the global settings.
        /// </summary>
        [NonAction]
        public async Task<ConfigurationModel> PrepareConfigurationModelAsync(int storeScope)
        {
            // For a store scope the setting service returns that store's stored values and falls
            // back to the global value for keys the store has not overridden, so each field shows
            // the effective value.
            ZendeskSettings settings = await _settingService.LoadSettingAsync<ZendeskSettings>(storeScope);
            // A second load at store 0 happens only when a specific store is selected; for the
            // global scope the same object is reused. Fields read from it (external ID prefix,
            // agent API key, log retention, debug flag, serial number) always show the global
            // value, which matches SaveSettingsAsync writing them at store 0.
            ZendeskSettings settingsGlobal = storeScope <= 0 ? settings : await _settingService.LoadSettingAsync<ZendeskSettings>(0);
            // Computed once and reused for both the IsConnected flag and the setup warnings, so
            // both reflect the same check.
            bool isConnected = await _connectionService.IsConnectedAsync(settings, storeScope);
            // Always ends with a slash. The same string feeds both PingUrl and the public-access
            // check below.
            string storeUrl = await GetCurrentStoreBaseUrlAsync(storeScope);
            ConfigurationModel model = new()
            {
                ActiveStoreScopeConfiguration = storeScope,
                Enabled = settings.Enabled,
                Subdomain = settings.Subdomain,
                AuthModeId = (int)settings.AuthMode,
                AgentEmail = settings.AgentEmail,
                HasApiToken = !string.IsNullOrWhiteSpace(settings.ApiToken),
                OAuthClientId = settings.OAuthClientId,
                HasOAuthClientSecret = !string.IsNullOrWhiteSpace(settings.OAuthClientSecret),
                OAuthScope = settings.OAuthScope,
                RedirectUrl = _connectionService.GetRedirectUrl(),
                RateLimitPerMinute = settings.RateLimitPerMinute,
                HasCredentials = await _connectionService.HasCredentialsAsync(settings, storeScope),
                IsConnected = isConnected,
                NeedsReauthorization = await _connectionService.NeedsReauthorizationAsync(settings, storeScope),
                ConnectedUserName = settings.ConnectedUserName,
                ConnectedUserEmail = settings.ConnectedUserEmail,
                ConnectedUserRole = settings.ConnectedUserRole,
                ConnectedOn = settings.ConnectedOnUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.ConnectedOnUtc.Value, DateTimeKind.Utc)
                    : (DateTime?)null,
                AccountRateLimit = settings.AccountRateLimit,
                SetupWarnings = await GetSetupWarningsAsync(settings, isConnected),
                OrderNumberTicketFieldId = settings.OrderNumberTicketFieldId,
                FieldsCreatedOn = settings.FieldsCreatedOnUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.FieldsCreatedOnUtc.Value, DateTimeKind.Utc)
                    : (DateTime?)null,
                SyncCustomers = settings.SyncCustomers,
                SyncOnlyCustomersWithOrders = settings.SyncOnlyCustomersWithOrders,
                ExternalIdPrefix = settingsGlobal.ExternalIdPrefix,
                ExternalIdPrefixLocked = await _customerLinkService.AnyAsync(),
                CustomerTags = settings.CustomerTags,
                TagCustomerRoles = settings.TagCustomerRoles,
                SendOrderStatistics = settings.SendOrderStatistics,
                MarkEmailsVerified = settings.MarkEmailsVerified,
                DeleteZendeskUserOnGdprDelete = settings.DeleteZendeskUserOnGdprDelete,
                MaxSyncAttempts = settings.MaxSyncAttempts,
                InitialSyncFromDateUtc = settings.InitialSyncFromDateUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.InitialSyncFromDateUtc.Value, DateTimeKind.Utc)
                    : (DateTime?)null,
                CreateTicketsFromContactForm = settings.CreateTicketsFromContactForm,
                CreateTicketsForReturnRequests = settings.CreateTicketsForReturnRequests,
                TicketTags = settings.TicketTags,
                DefaultTicketPriorityId = (int)settings.DefaultTicketPriority,
                DefaultTicketTypeId = (int)settings.DefaultTicketType,
                DefaultGroupId = settings.DefaultGroupId,
                BrandId = settings.BrandId,
                MaxTicketAttempts = settings.MaxTicketAttempts,
                EnableCustomerTickets = settings.EnableCustomerTickets,
                AllowNewTicketsFromAccount = settings.AllowNewTicketsFromAccount,
                AllowCustomerReplies = settings.AllowCustomerReplies,
                ShowHelpButtonOnOrderDetails = settings.ShowHelpButtonOnOrderDetails,
                TicketsPageSize = settings.TicketsPageSize,
                WidgetEnabled = settings.WidgetEnabled,
                WidgetTypeId = (int)settings.WidgetType,
                WidgetKey = settings.WidgetKey,
                WidgetSetLocale = settings.WidgetSetLocale,
                WidgetHideOnCheckout = settings.WidgetHideOnCheckout,
                MessagingAuthenticationEnabled = settings.MessagingAuthenticationEnabled,
                MessagingKeyId = settings.MessagingKeyId,
                HasMessagingSharedSecret = !string.IsNullOrWhiteSpace(settings.MessagingSharedSecret),
                MessagingTokenLifetimeMinutes = settings.MessagingTokenLifetimeMinutes,
                AgentApiKey = settingsGlobal.AgentApiKey,
                AgentOrdersToShow = settings.AgentOrdersToShow,
                AgentShowInternalOrderNotes = settings.AgentShowInternalOrderNotes,
                AgentAllowOrderNotes = settings.AgentAllowOrderNotes,
                PingUrl = storeUrl + ZendeskDefaults.AgentPingPath,
                StoreNotPublic = !storeUrl.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase) ||
                                Regex.IsMatch(storeUrl, @"^https?://(localhost|127\.0\.0\.1)(:\d+)?/", RegexOptions.IgnoreCase),
                LogModeId = (int)settings.LogMode,
                LogRetentionDays = settingsGlobal.LogRetentionDays,
                showDebugInfo = settingsGlobal.showDebugInfo,
                SerialNumber = settingsGlobal.SerialNumber,
                LicenseStatus = await _dataPlugin.GetLicenseStatusAsync(),
                StoreUrl = await _dataPlugin.GetStoreUrlAsync(),
                TrialPeriodEnd = _dataPlugin.GetTrialPeriodEnd(),
                AvailableAuthModes = await PrepareEnumSelectListAsync(settings.AuthMode),
                AvailableTicketPriorities = await PrepareEnumSelectListAsync(settings.DefaultTicketPriority),
                AvailableTicketTypes = await PrepareEnumSelectListAsync(settings.DefaultTicketType),
                AvailableWidgetTypes = await PrepareEnumSelectListAsync(settings.WidgetType),
                AvailableLogModes = await PrepareEnumSelectListAsync(settings.LogMode)
            };
            // Override flags are filled only for a specific store; in the global scope they keep
            // their defaults, since there is nothing to override.
            if (storeScope > 0)
            {
                // Each flag asks whether a value for that key is stored under this store id
                // itself, not whether it differs from the global value. A store value equal to the
                // global one still counts as overridden.
                model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Enabled, storeScope);
                model.Subdomain_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Subdomain, storeScope);
                // Model fields ending in Id map to enum properties of the settings, so the lambda
                // names AuthMode while the flag is AuthModeId. The same holds for ticket priority,
                // ticket type, widget type and log mode.
                model.AuthModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AuthMode, storeScope);
                model.AgentEmail_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AgentEmail, storeScope);
                // Secret flags report whether the store keeps its own secret, even though the
                // model never carries the secret itself.
                model.ApiToken_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ApiToken, storeScope);
                model.OAuthClientId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OAuthClientId, storeScope);
                model.OAuthClientSecret_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OAuthClientSecret, storeScope);
                model.OAuthScope_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OAuthScope, storeScope);
                model.RateLimitPerMinute_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RateLimitPerMinute, storeScope);
                model.OrderNumberTicketFieldId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrderNumberTicketFieldId, storeScope);
                model.SyncCustomers_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SyncCustomers, storeScope);
                model.SyncOnlyCustomersWithOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SyncOnlyCustomersWithOrders, storeScope);
                model.CustomerTags_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CustomerTags, storeScope);
                model.TagCustomerRoles_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TagCustomerRoles, storeScope);
                model.SendOrderStatistics_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SendOrderStatistics, storeScope);
                model.MarkEmailsVerified_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MarkEmailsVerified, storeScope);
                model.DeleteZendeskUserOnGdprDelete_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DeleteZendeskUserOnGdprDelete, storeScope);
                model.MaxSyncAttempts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MaxSyncAttempts, storeScope);
                model.InitialSyncFromDateUtc_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InitialSyncFromDateUtc, storeScope);
                model.CreateTicketsFromContactForm_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CreateTicketsFromContactForm, storeScope);
                model.CreateTicketsForReturnRequests_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CreateTicketsForReturnRequests, storeScope);
                model.TicketTags_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TicketTags, storeScope);
                model.DefaultTicketPriorityId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultTicketPriority, storeScope);
                model.DefaultTicketTypeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultTicketType, storeScope);
                model.DefaultGroupId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultGroupId, storeScope);
                model.BrandId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BrandId, storeScope);
                model.MaxTicketAttempts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MaxTicketAttempts, storeScope);
                model.EnableCustomerTickets_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.EnableCustomerTickets, storeScope);
                model.AllowNewTicketsFromAccount_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowNewTicketsFromAccount, storeScope);
                model.AllowCustomerReplies_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowCustomerReplies, storeScope);
                model.ShowHelpButtonOnOrderDetails_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ShowHelpButtonOnOrderDetails, storeScope);
                model.TicketsPageSize_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TicketsPageSize, storeScope);
                model.WidgetEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.WidgetEnabled, storeScope);
                // Flags are keyed on settings property names through these lambdas. Renaming a
                // settings property means changing the matching lambda here and in
                // SaveSettingsAsync.
                model.WidgetTypeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.WidgetType, storeScope);
                model.WidgetKey_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.WidgetKey, storeScope);
                model.WidgetSetLocale_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.WidgetSetLocale, storeScope);
                model.WidgetHideOnCheckout_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.WidgetHideOnCheckout, storeScope);
                model.MessagingAuthenticationEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MessagingAuthenticationEnabled, storeScope);
                model.MessagingKeyId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MessagingKeyId, storeScope);
                model.MessagingSharedSecret_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MessagingSharedSecret, storeScope);
                model.MessagingTokenLifetimeMinutes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MessagingTokenLifetimeMinutes, storeScope);
                model.AgentOrdersToShow_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AgentOrdersToShow, storeScope);
                model.AgentShowInternalOrderNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AgentShowInternalOrderNotes, storeScope);
                model.AgentAllowOrderNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AgentAllowOrderNotes, storeScope);
                // The list ends here: fields read from settingsGlobal and the connection details
                // get no override flag.
                model.LogModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LogMode, storeScope);
            }
            // The model is returned as built; any problems found are only reported through
            // SetupWarnings.
            return model;
        }
    }
}
