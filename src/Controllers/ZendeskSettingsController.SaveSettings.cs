/*
 * Writes the posted configuration model into the plugin settings for one store scope and reports
 * whether the Zendesk account identity changed. Values are normalized first: trimmed, clamped, or
 * parsed as enums with fallbacks. Blank secret fields leave stored secrets untouched. Log
 * retention, the debug flag and the serial number are always written at store 0, as is the
 * external ID prefix while it can still change. The rest go through the per-store override
 * mechanism. A change to what identifies the account wipes the stored connection details. Caches
 * are flushed once at the end.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Models;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Nop.Services.Configuration;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.Zendesk.Controllers;

/// <summary>
/// Admin settings controller for the Zendesk integration.
/// </summary>
public partial class ZendeskSettingsController : BaseAdminController
{
    #region Methods

    /// <summary>
    /// Returns true when anything identifying the account changed; by then the connection details
    /// are already cleared. An invalid subdomain doesn't stop the save: it keeps the old value and
    /// shows an error.
    /// </summary>
    private async Task<bool> SaveSettingsAsync(ConfigurationModel model, int storeScope)
    {
        // The loaded object is edited in place and then saved one property at a time, so each
        // property can go to a different scope.
        var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(storeScope);

        #region General

        settings.Enabled = model.Enabled;

        // NormalizeSubdomain signals an invalid entry with null. The stored subdomain, or an empty
        // string if none, is kept, so the comparison below sees no subdomain change.
        var newSubdomain = NormalizeSubdomain(model.Subdomain);
        if (newSubdomain == null)
        {
            _notificationService.ErrorNotification(
                await _localizationService.GetResourceAsync(Msc.Zendesk.MessageAsset.SubdomainInvalidFormat));
            newSubdomain = settings.Subdomain ?? string.Empty;
        }

        // OAuth is passed as the fallback for the posted auth mode id.
        var newAuthMode = ParseEnum(model.AuthModeId, ZendeskAuthMode.OAuth);

        // Null inputs become empty strings, so the comparisons below never weigh null against
        // empty.
        var newAgentEmail = model.AgentEmail?.Trim() ?? string.Empty;
        var newOAuthClientId = model.OAuthClientId?.Trim() ?? string.Empty;

        // Blank credential fields mean "keep the stored value"; a typed value that differs
        // from the stored one is an explicit change.
        var apiTokenChanged = !string.IsNullOrWhiteSpace(model.ApiToken)
            && !string.Equals(model.ApiToken.Trim(), settings.ApiToken?.Trim(), StringComparison.Ordinal);
        // As with the API token, both sides are trimmed and compared ordinally. Retyping the
        // stored secret, even with surrounding spaces, counts as no change.
        var oauthSecretChanged = !string.IsNullOrWhiteSpace(model.OAuthClientSecret)
            && !string.Equals(model.OAuthClientSecret.Trim(), settings.OAuthClientSecret?.Trim(), StringComparison.Ordinal);

        // Follows the same rule but is not part of the account identity, so a new messaging secret
        // never clears the connection details.
        var messagingSecretChanged = !string.IsNullOrWhiteSpace(model.MessagingSharedSecret)
            && !string.Equals(model.MessagingSharedSecret.Trim(), settings.MessagingSharedSecret?.Trim(), StringComparison.Ordinal);

        // Any change to what an existing OAuth grant binds (site, client, secret).
        var oauthBindingChanged =
            !string.Equals(newSubdomain, settings.Subdomain ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            || !string.Equals(newOAuthClientId, settings.OAuthClientId ?? string.Empty, StringComparison.Ordinal)
            || oauthSecretChanged;

        // Auth mode and agent email join the OAuth binding and token checks. Subdomain and agent
        // email compare without case, so changing only their letter case is not a change. Client
        // id must match exactly.
        var accountChanged = apiTokenChanged
            || oauthBindingChanged
            || newAuthMode != settings.AuthMode
            || !string.Equals(newAgentEmail, settings.AgentEmail ?? string.Empty, StringComparison.InvariantCultureIgnoreCase);

        // Assignment starts only after every change flag is computed, because the flags compare
        // the posted values with the loaded ones.
        settings.Subdomain = newSubdomain;
        settings.AuthMode = newAuthMode;
        settings.AgentEmail = newAgentEmail;
        // A secret is written only when it changed, so a blank field keeps the stored secret.
        if (apiTokenChanged)
            settings.ApiToken = model.ApiToken.Trim();
        settings.OAuthClientId = newOAuthClientId;
        if (oauthSecretChanged)
            settings.OAuthClientSecret = model.OAuthClientSecret.Trim();
        // A blank scope is replaced by the default OAuth scope rather than stored empty.
        settings.OAuthScope = string.IsNullOrWhiteSpace(model.OAuthScope) ? ZendeskDefaults.DefaultOAuthScope : model.OAuthScope.Trim();
        // The rate is held between 10 and 2500 per minute: 5 becomes 10 and 3000 becomes 2500.
        settings.RateLimitPerMinute = Math.Clamp(model.RateLimitPerMinute, 10, 2500);
        // Negative field ids are stored as 0.
        settings.OrderNumberTicketFieldId = Math.Max(0L, model.OrderNumberTicketFieldId);

        #endregion

        #region Customer sync

        settings.SyncCustomers = model.SyncCustomers;
        settings.SyncOnlyCustomersWithOrders = model.SyncOnlyCustomersWithOrders;
        settings.CustomerTags = model.CustomerTags?.Trim() ?? string.Empty;
        settings.TagCustomerRoles = model.TagCustomerRoles;
        settings.SendOrderStatistics = model.SendOrderStatistics;
        settings.MarkEmailsVerified = model.MarkEmailsVerified;
        settings.DeleteZendeskUserOnGdprDelete = model.DeleteZendeskUserOnGdprDelete;
        // Sync attempts are held between 1 and 100.
        settings.MaxSyncAttempts = Math.Clamp(model.MaxSyncAttempts, 1, 100);
        // The posted date is in the admin's time zone and is stored as UTC; an empty date clears
        // the setting.
        settings.InitialSyncFromDateUtc = model.InitialSyncFromDateUtc.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(
                model.InitialSyncFromDateUtc.Value,
                await _dateTimeHelper.GetCurrentTimeZoneAsync())
            : null;

        #endregion

        #region Ticket sync

        settings.CreateTicketsFromContactForm = model.CreateTicketsFromContactForm;
        settings.CreateTicketsForReturnRequests = model.CreateTicketsForReturnRequests;
        settings.TicketTags = model.TicketTags?.Trim() ?? string.Empty;
        // None is passed as the fallback for both priority and ticket type.
        settings.DefaultTicketPriority = ParseEnum(model.DefaultTicketPriorityId, ZendeskTicketPriority.None);
        settings.DefaultTicketType = ParseEnum(model.DefaultTicketTypeId, ZendeskTicketType.None);
        // Group and brand ids below 0 are stored as 0.
        settings.DefaultGroupId = Math.Max(0L, model.DefaultGroupId);
        settings.BrandId = Math.Max(0L, model.BrandId);
        settings.MaxTicketAttempts = Math.Clamp(model.MaxTicketAttempts, 1, 100);

        #endregion

        #region Widget

        settings.EnableCustomerTickets = model.EnableCustomerTickets;
        settings.AllowNewTicketsFromAccount = model.AllowNewTicketsFromAccount;
        settings.AllowCustomerReplies = model.AllowCustomerReplies;
        settings.ShowHelpButtonOnOrderDetails = model.ShowHelpButtonOnOrderDetails;
        // Page size is held between 5 and 100.
        settings.TicketsPageSize = Math.Clamp(model.TicketsPageSize, 5, 100);
        settings.WidgetEnabled = model.WidgetEnabled;
        settings.WidgetType = ParseEnum(model.WidgetTypeId, ZendeskWidgetType.Messaging);
        settings.WidgetKey = model.WidgetKey?.Trim() ?? string.Empty;
        settings.WidgetSetLocale = model.WidgetSetLocale;
        settings.WidgetHideOnCheckout = model.WidgetHideOnCheckout;
        settings.MessagingAuthenticationEnabled = model.MessagingAuthenticationEnabled;
        settings.MessagingKeyId = model.MessagingKeyId?.Trim() ?? string.Empty;
        if (messagingSecretChanged)
            settings.MessagingSharedSecret = model.MessagingSharedSecret.Trim();
        // Token lifetime is held between 1 and 60 minutes.
        settings.MessagingTokenLifetimeMinutes = Math.Clamp(model.MessagingTokenLifetimeMinutes, 1, 60);

        #endregion

        #region Agent interface / Logging

        // The upper bound comes from ZendeskDefaults.MaxAgentOrders.
        settings.AgentOrdersToShow = Math.Clamp(model.AgentOrdersToShow, 1, ZendeskDefaults.MaxAgentOrders);
        settings.AgentShowInternalOrderNotes = model.AgentShowInternalOrderNotes;
        settings.AgentAllowOrderNotes = model.AgentAllowOrderNotes;
        settings.LogMode = ParseEnum(model.LogModeId, IntegrationLogMode.All);
        // Negative retention becomes 0.
        settings.LogRetentionDays = Math.Max(0, model.LogRetentionDays);
        settings.showDebugInfo = model.showDebugInfo;
        settings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;

        #endregion

        // These three are saved at store 0 whatever scope is selected, which makes them
        // global-only; the configuration page reads them back from the global settings. Cache
        // clearing waits until the end of the method.
        await _settingService.SaveSettingAsync(settings, setting => setting.LogRetentionDays, 0, false);
        await _settingService.SaveSettingAsync(settings, setting => setting.showDebugInfo, 0, false);
        await _settingService.SaveSettingAsync(settings, setting => setting.SerialNumber, 0, false);

        #region Store scope overrides

        // ExternalIdPrefix has no override checkbox on the form; it is only written while
        // no data exists yet.
        if (!await _customerLinkService.AnyAsync() &&
            !string.IsNullOrWhiteSpace(model.ExternalIdPrefix))
        {
            // Written only while no customer link exists, the same condition that sets
            // ExternalIdPrefixLocked; a blank entry leaves the stored prefix alone. The prefix is
            // saved globally at store 0.
            settings.ExternalIdPrefix = model.ExternalIdPrefix.Trim();
            await _settingService.SaveSettingAsync(settings, setting => setting.ExternalIdPrefix, 0, false);
        }

        // In store scope, a ticked override saves the value for that store. An unticked one
        // deletes the store's own value so the global one applies. In the global scope the value
        // is always saved at store 0.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.Enabled, model.Enabled_OverrideForStore, storeScope, clearCache: false);

        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.Subdomain, model.Subdomain_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.AuthMode, model.AuthModeId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.AgentEmail, model.AgentEmail_OverrideForStore, storeScope, clearCache: false);
        // A token newly typed in store scope forces the override; otherwise the unticked box would
        // delete the store value and drop the typed token. The OAuth secret below follows the same
        // rule.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.ApiToken, model.ApiToken_OverrideForStore || (storeScope > 0 && apiTokenChanged), storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.OAuthClientId, model.OAuthClientId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.OAuthClientSecret, model.OAuthClientSecret_OverrideForStore || (storeScope > 0 && oauthSecretChanged), storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.OAuthScope, model.OAuthScope_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.RateLimitPerMinute, model.RateLimitPerMinute_OverrideForStore, storeScope, clearCache: false);

        // The connected account details belong to the account the credentials identify,
        // so they are reset whenever anything that identifies the account changes.
        if (accountChanged)
        {
            // Connection details are cleared where the subdomain lives: the selected store when it
            // overrides the subdomain, otherwise the global record. For store 2 with its own
            // subdomain, store 2's details are wiped; without that override, the global ones are.
            var clearScope = storeScope > 0 && model.Subdomain_OverrideForStore ? storeScope : 0;

            // Reset values are empty strings, a zero user id and rate limit, and no connection
            // date.
            settings.ConnectedUserName = string.Empty;
            settings.ConnectedUserEmail = string.Empty;
            settings.ConnectedUserRole = string.Empty;
            settings.ConnectedUserId = 0;
            settings.ConnectedOnUtc = null;
            settings.AccountRateLimit = 0;

            // Saved directly at clearScope instead of through the override mechanism, so the reset
            // lands on exactly that scope whatever the override flags say.
            await _settingService.SaveSettingAsync(settings, setting => setting.ConnectedUserName, clearScope, false);
            await _settingService.SaveSettingAsync(settings, setting => setting.ConnectedUserEmail, clearScope, false);
            await _settingService.SaveSettingAsync(settings, setting => setting.ConnectedUserRole, clearScope, false);
            await _settingService.SaveSettingAsync(settings, setting => setting.ConnectedUserId, clearScope, false);
            await _settingService.SaveSettingAsync(settings, setting => setting.ConnectedOnUtc, clearScope, false);
            await _settingService.SaveSettingAsync(settings, setting => setting.AccountRateLimit, clearScope, false);

            // Stored OAuth tokens no longer match a changed binding.
            if (oauthBindingChanged)
                await _connectionService.ClearTokensAsync(clearScope);

            // The connection service's cache is cleared on any account change, including a change
            // of only the API token or agent email.
            await _connectionService.ClearCacheAsync();
        }

        // The remaining settings follow the same override rule as the general ones. Their position
        // after the connection reset doesn't matter, because each writes a different key.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.OrderNumberTicketFieldId, model.OrderNumberTicketFieldId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.SyncCustomers, model.SyncCustomers_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.SyncOnlyCustomersWithOrders, model.SyncOnlyCustomersWithOrders_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.CustomerTags, model.CustomerTags_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.TagCustomerRoles, model.TagCustomerRoles_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.SendOrderStatistics, model.SendOrderStatistics_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.MarkEmailsVerified, model.MarkEmailsVerified_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.DeleteZendeskUserOnGdprDelete, model.DeleteZendeskUserOnGdprDelete_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.MaxSyncAttempts, model.MaxSyncAttempts_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.InitialSyncFromDateUtc, model.InitialSyncFromDateUtc_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.CreateTicketsFromContactForm, model.CreateTicketsFromContactForm_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.CreateTicketsForReturnRequests, model.CreateTicketsForReturnRequests_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.TicketTags, model.TicketTags_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.DefaultTicketPriority, model.DefaultTicketPriorityId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.DefaultTicketType, model.DefaultTicketTypeId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.DefaultGroupId, model.DefaultGroupId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.BrandId, model.BrandId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.MaxTicketAttempts, model.MaxTicketAttempts_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.EnableCustomerTickets, model.EnableCustomerTickets_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.AllowNewTicketsFromAccount, model.AllowNewTicketsFromAccount_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.AllowCustomerReplies, model.AllowCustomerReplies_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.ShowHelpButtonOnOrderDetails, model.ShowHelpButtonOnOrderDetails_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.TicketsPageSize, model.TicketsPageSize_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.WidgetEnabled, model.WidgetEnabled_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.WidgetType, model.WidgetTypeId_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.WidgetKey, model.WidgetKey_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.WidgetSetLocale, model.WidgetSetLocale_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.WidgetHideOnCheckout, model.WidgetHideOnCheckout_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.MessagingAuthenticationEnabled, model.MessagingAuthenticationEnabled_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.MessagingKeyId, model.MessagingKeyId_OverrideForStore, storeScope, clearCache: false);
        // Forced into the store override when newly typed in store scope, like the API token and
        // OAuth secret.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.MessagingSharedSecret, model.MessagingSharedSecret_OverrideForStore || (storeScope > 0 && messagingSecretChanged), storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.MessagingTokenLifetimeMinutes, model.MessagingTokenLifetimeMinutes_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.AgentOrdersToShow, model.AgentOrdersToShow_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.AgentShowInternalOrderNotes, model.AgentShowInternalOrderNotes_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.AgentAllowOrderNotes, model.AgentAllowOrderNotes_OverrideForStore, storeScope, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.LogMode, model.LogModeId_OverrideForStore, storeScope, clearCache: false);

        // Settings changes (override flags included) must drop the cached resolution.
        await _settingService.ClearCacheAsync();

        // The cached settings dictionary is removed as well so the next read is fresh.
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

        #endregion

        // Returned only after every save and cache flush has completed.
        return accountChanged;
    }

    #endregion
}
