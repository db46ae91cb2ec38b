/*
 * Admin controller for the plugin's Zendesk settings page, with actions for saving, testing the
 * connection, connecting and disconnecting through OAuth, creating fields, and downloading an app
 * package. The page's named submit buttons all post to Configure, and FormValueRequired sends each
 * one to its own handler. Every handler reads the active store scope and works against the
 * settings for that scope. Connect and OAuthCallback must run in that order: Connect stores a
 * store-scope and nonce pair on the current customer, and the callback reads it back and clears
 * it. Each POST and the callback end by redirecting to the GET Configure page, where the queued
 * notifications appear.
 */
using MelveVo.Plugin.Misc.Zendesk.Constants;
using MelveVo.Plugin.Misc.Zendesk.Extensions;
using System;
using System.Linq;
using MelveVo.Plugin.Misc.Zendesk.Logger;
using MelveVo.Plugin.Misc.Zendesk.Models;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.WebUtilities;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.Zendesk.Controllers;

public partial class ZendeskSettingsController(
        ZENDATRALogger zendatraLogger,
        IDateTimeHelper dateTimeHelper,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        INopFileProvider fileProvider,
        INotificationService notificationService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreContext storeContext,
        IStoreService storeService,
        IWebHelper webHelper,
        IWorkContext workContext,
        IZendeskConnectionService connectionService,
        IZendeskCustomerLinkService customerLinkService,
        IZendeskService zendeskService,
        TestDataPlugin zendeskPlugin,
        ZendeskAppPackageService appPackageService)
    : BaseAdminController
{
    /// <summary>
    /// The primary-constructor parameters are copied into readonly fields, and the actions use only
    /// these fields.
    /// </summary>
    private readonly ZENDATRALogger _logger = zendatraLogger;
    private readonly IDateTimeHelper _dateTimeHelper = dateTimeHelper;
    private readonly IGenericAttributeService _genericAttributeService = genericAttributeService;
    private readonly ILocalizationService _localizationService = localizationService;
    private readonly INopFileProvider _fileProvider = fileProvider;
    private readonly INotificationService _notificationService = notificationService;
    private readonly ISettingService _settingService = settingService;
    private readonly IStaticCacheManager _staticCacheManager = staticCacheManager;
    private readonly IStoreContext _storeContext = storeContext;
    private readonly IStoreService _storeService = storeService;
    private readonly IWebHelper _webHelper = webHelper;
    private readonly IWorkContext _workContext = workContext;
    private readonly IZendeskConnectionService _connectionService = connectionService;
    private readonly IZendeskCustomerLinkService _customerLinkService = customerLinkService;
    private readonly IZendeskService _zendeskService = zendeskService;
    private readonly TestDataPlugin _dataPlugin = zendeskPlugin;
    private readonly ZendeskAppPackageService _appPackageService = appPackageService;

    /// <summary>
    /// For example, RoutePath("OAuthCallback") gives "/Admin/ZendeskSettings/OAuthCallback",
    /// because nameof gives only the bare type name.
    /// </summary>
    private static string RoutePath(string name) => $"/Admin/{nameof(ZendeskSettings)}/{name}";

    /// <summary>
    /// Each handler returns here, so reloading the browser shows the settings page again and does
    /// not resend the form.
    /// </summary>
    private IActionResult RedirectToSettings() => RedirectToAction(
        nameof(Configure),
        "ZendeskSettings",
        new { area = AreaNames.ADMIN });

    /// <summary>
    /// This delegates to the plugin's enum extension and awaits it, so the caller gets the finished
    /// list of SelectListItem.
    /// </summary>
    private static async Task<IList<SelectListItem>> ToSelectListAsync<T>(T enumValue) where T : struct, Enum
    {
        return await enumValue.ToSelectListAsync();
    }

    private static Task<IList<SelectListItem>> PrepareEnumSelectListAsync<T>(T value) where T : struct, Enum => ToSelectListAsync(value);

    /// <summary>
    /// A stored or posted int becomes an enum member only if that member exists, so a stale value
    /// can't produce an undefined member. For example, 99 returns the fallback when no member has
    /// that value.
    /// </summary>
    private static T ParseEnum<T>(int value, T fallback) where T : struct, Enum
    {
        return Enum.IsDefined(typeof(T), value) ? (T)(object)value : fallback;
    }

    private static string NormalizeSubdomain(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return string.Empty;
        // Lowercasing comes first so that the scheme pattern, the ordinal suffix check and the
        // lowercase-only pattern all see a single case.
        var s = input.Trim().ToLowerInvariant();
        s = Regex.Replace(s, @"^https?://", string.Empty);
        if (s.Contains('/'))
            s = s[..s.IndexOf('/')];
        if (s.EndsWith(".zendesk.com", StringComparison.Ordinal))
            s = s[..^".zendesk.com".Length];
        return !Regex.IsMatch(s, @"^[a-z0-9]([a-z0-9-]*[a-z0-9])?$") ? null : s;
    }

    private async Task RefreshRegistrationAsync()
    {
        await _dataPlugin.RefreshRegisterAsync();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var model = await PrepareConfigurationModelAsync(storeScope);
        await RefreshRegistrationAsync();
        return View($"~/{PluginLog.Folder}/Views/Configure.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        // If the model fails validation, the page is rebuilt through the GET action and nothing is
        // saved.
        if (!ModelState.IsValid)
            return await Configure();

        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // Settings are saved before the registration refresh, so the refresh runs after the new
        // values are stored.
        _ = await SaveSettingsAsync(model, storeScope);

        await _dataPlugin.RefreshRegisterAsync();
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("FNSMisc.Zendesk.Admin.Configuration.Saved"));

        return RedirectToSettings();
    }

    /// <summary>
    /// This shares the Configure action name, and it runs only when the form posts a
    /// "testconnection" value.
    /// </summary>
    [HttpPost, ActionName(nameof(Configure)), FormValueRequired("testconnection")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> TestConnection(ConfigurationModel model)
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // The form is saved first, so the test uses the values just entered and not the ones
        // stored before.
        _ = await SaveSettingsAsync(model, storeScope);
        await TestConnectionAsync(storeScope);
        return RedirectToSettings();
    }

    [HttpPost, ActionName(nameof(Configure)), FormValueRequired("connect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Connect(ConfigurationModel model)
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        _ = await SaveSettingsAsync(model, storeScope);

        // The state is 32 random bytes, Base64Url-encoded into 43 URL-safe characters, and the
        // callback later checks it against what Zendesk returns.
        var state = WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        var authorizeUrl = await _connectionService.GetAuthorizeUrlAsync(storeScope, state);
        // An empty authorize URL means the connection service couldn't build one, and the message
        // reports a missing client id or secret.
        if (string.IsNullOrEmpty(authorizeUrl))
        {
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync(
                    "FNSMisc.Zendesk.OAuth.Error.Format"),
                await _localizationService.GetResourceAsync(
                    "FNSMisc.Zendesk.OAuth.Error.ClientIdOrSecretIsMissing")));
            return RedirectToSettings();
        }

        // The value is saved as "scope|nonce", for example "3|abc…", so the callback can restore
        // the store scope that was active when the connection started, even if the admin switches
        // stores in between.
        await _genericAttributeService.SaveAttributeAsync(
            await _workContext.GetCurrentCustomerAsync(),
            ZendeskDefaults.OAuthStateAttribute,
            $"{storeScope}|{state}");
        return Redirect(authorizeUrl);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> OAuthCallback(
        string code,
        string state,
        string error,
        string error_description)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var savedState = await _genericAttributeService.GetAttributeAsync<string>(
            customer,
            ZendeskDefaults.OAuthStateAttribute);
        // The saved state is cleared before any check, so each nonce serves only one callback,
        // including callbacks that bring back an error.
        await _genericAttributeService.SaveAttributeAsync<string>(
            customer,
            ZendeskDefaults.OAuthStateAttribute,
            null);

        // An error from the provider is shown with its description when one is present, for
        // example "access_denied: user cancelled".
        if (!string.IsNullOrEmpty(error))
        {
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync("FNSMisc.Zendesk.OAuth.Error.Format"),
                string.IsNullOrEmpty(error_description) ? error : $"{error}: {error_description}"));
            return RedirectToSettings();
        }

        // When the saved state is missing or has no '|', the separator is -1 and the nonce is
        // null, so the checks below fail.
        var separator = savedState?.IndexOf('|') ?? -1;
        var savedNonce = separator >= 0 ? savedState[(separator + 1)..] : null;
        // These checks run left to right and stop at the first failure. A non-empty nonce means a
        // separator was found, so savedState is known to be non-null before AsSpan reads the scope
        // prefix. FixedTimeEquals returns false when the lengths differ, and otherwise its running
        // time doesn't depend on where the bytes differ.
        if (string.IsNullOrEmpty(savedNonce) || string.IsNullOrEmpty(state) ||
            !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(savedNonce),
                Encoding.UTF8.GetBytes(state)) ||
            !int.TryParse(savedState.AsSpan(0, separator), out var storeScope) ||
            string.IsNullOrWhiteSpace(code))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync(
                "FNSMisc.Zendesk.OAuth.Error.InvalidStateOrCode"));
            return RedirectToSettings();
        }

        // An empty result from ExchangeCodeAsync means success, and any other value is the error
        // text shown to the admin.
        var exchangeError = await _connectionService.ExchangeCodeAsync(storeScope, code);
        if (string.IsNullOrEmpty(exchangeError))
        {
            // The settings are reloaded after the exchange, for the scope taken from the saved
            // state, so the notice shows the user name and email stored for that scope.
            var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(storeScope);
            _notificationService.SuccessNotification(
                await _localizationService.GetResourceAsync("FNSMisc.Zendesk.OAuth.Connected"));
            _notificationService.SuccessNotification(
                string.Format(
                    await _localizationService.GetResourceAsync("FNSMisc.Zendesk.OAuth.ConnectedAs.Format"),
                    settings.ConnectedUserName,
                    settings.ConnectedUserEmail));
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync("FNSMisc.Zendesk.OAuth.Error.Format"),
                exchangeError));
        }

        return RedirectToSettings();
    }

    [HttpPost, ActionName(nameof(Configure)), FormValueRequired("disconnect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Disconnect()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // The error is shown as returned, without a localized wrapper.
        var (success, error) = await _connectionService.DisconnectAsync(storeScope);
        if (!success)
        {
            _notificationService.ErrorNotification(error);
            return RedirectToSettings();
        }

        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("FNSMisc.Zendesk.OAuth.Disconnected"));
        return RedirectToSettings();
    }

    [HttpPost, ActionName(nameof(Configure)), FormValueRequired("createfields")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> CreateFields()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // Success is decided by an empty error and not by the id, and the returned ticket field id
        // fills the format placeholder.
        var (ticketFieldId, error) = await _zendeskService.EnsureFieldsAsync(storeScope);
        if (string.IsNullOrEmpty(error))
            _notificationService.SuccessNotification(
                string.Format(
                    await _localizationService.GetResourceAsync(
                        "FNSMisc.Zendesk.Configure.FieldsCreated"),
                    ticketFieldId
                ));
        else
            _notificationService.ErrorNotification(
                string.Format(
                    await _localizationService.GetResourceAsync(
                        "FNSMisc.Zendesk.Configure.FieldsCreated.Error"),
                    error
                ));

        return RedirectToSettings();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> DownloadApp()
    {
        // Any failure while loading settings or building the package becomes an error notification
        // and a redirect, instead of an error page.
        try
        {
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(storeScope);
            // The package is built from the base URL of the current store for this scope, together
            // with that scope's settings, and it is returned as a zip download under the name the
            // service gives.
            var (bytes, fileName) = await _appPackageService.BuildPackageAsync(await GetCurrentStoreBaseUrlAsync(storeScope), settings);
            return File(bytes, "application/zip", fileName);
        }
        catch (Exception e)
        {
            await _notificationService.ErrorNotificationAsync(e);
            return RedirectToSettings();
        }
    }
}
