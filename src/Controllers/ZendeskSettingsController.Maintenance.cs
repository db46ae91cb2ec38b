/*
 * Admin actions that run maintenance from the Zendesk settings page, plus helpers that feed the
 * configuration model. The run and queue actions answer with JSON holding a success flag and a
 * message that may contain HTML line breaks; any exception becomes a failed response instead of an
 * error page. Resource restore, log and trial actions report through notifications and return to
 * Configure. The private helpers build the store base URL and the ordered setup warnings shown by
 * PrepareConfigurationModelAsync.
 */
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Logger;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.Zendesk.Controllers;

public partial class ZendeskSettingsController : BaseAdminController
{
    #region Methods

    /// <summary>
    /// Waits for the run to finish instead of only starting it. If another run is busy and nothing
    /// was processed, only the already-launched text is returned. Otherwise the counts fill the
    /// localized text's placeholders 0 to 6 in the order below. A busy run that still processed
    /// items, such as 3, gets both the statistics and the busy note.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ManualRunTask()
    {
        try
        {
            var runResult = await _zendeskService.RunAsync(waitForRun: true);

            string message;
            if (runResult.IsBusy && runResult.Processed == 0)
            {
                message = await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.ZendeskTicket.TaskPreviouslyLaunched");
            }
            else
            {
                var prefix = await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.ZendeskTicket.TaskCompletedWithStats");
                message = string.Format(
                    prefix,
                    runResult.Processed,
                    runResult.Succeeded,
                    runResult.Failed,
                    runResult.Skipped,
                    runResult.TicketsCreated,
                    runResult.UsersSynced,
                    runResult.JobsSubmitted);

                if (runResult.IsBusy)
                {
                    var busyMessage = await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.ZendeskTicket.TaskPreviouslyLaunched");
                    message += "<br /><br />" + busyMessage;
                }
            }

            // Errors follow the statistics, separated by blank HTML lines. Any error makes the
            // response report failure even though the run completed.
            if (runResult.Errors.Any())
                message += "<br /><br />" + string.Join("<br /><br />", runResult.Errors);

            return Json(new { success = !runResult.Errors.Any(), message });
        }
        catch (Exception ex)
        {
            return Json(new { success = false, message = "Error: " + ex.Message });
        }
    }

    /// <summary>
    /// The localized success text receives the number of queued customers as placeholder 0.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> QueueAllCustomers()
    {
        try
        {
            var queued = await _zendeskService.QueueAllCustomersAsync();
            var message = await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.ZendeskTicket.QueueAllSuccess");
            return Json(new { success = true, message = string.Format(message, queued) });
        }
        catch (Exception ex)
        {
            return Json(new { success = false, message = "Error: " + ex.Message });
        }
    }

    /// <summary>
    /// Reinstalls the plugin's default locale resources. A failure is shown as an error
    /// notification, and the page still redirects to Configure.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RestoreDefaultResources()
    {
        try
        {
            await InstallLocaleResources.InstallAsync();
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.ZendeskTicket.SuccessRestoreDefaultResources"));
        }
        catch (Exception ex)
        {
            await _notificationService.ErrorNotificationAsync(ex);
        }
        return RedirectToAction("Configure");
    }
    #endregion

    #region Log File Management
    
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public IActionResult ClearLogFile()
    {
        _logger.ClearLogFile();
        
        return RedirectToAction("Configure");
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> GetLogFile()
    {
        // Null bytes mean nothing to download, so the admin returns to Configure. Otherwise the
        // file is sent as text/txt under the log file's own name.
        var fileContent = await _logger.ReadAllBytesAsync();
        if (fileContent != null)
            return File(fileContent, "text/txt", _fileProvider.GetFileName(_logger.GetLogFilePath()));
        
        return RedirectToAction("Configure");
    }
    #endregion
    
    #region Trial Mode

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ExtendTrial()
    {
        // On failure, messages appear only if the data plugin recorded errors; a failure without
        // recorded errors returns silently to Configure.
        if (!await _dataPlugin.RenewTrialPeriodAsync())
        {
            if (_dataPlugin.HasErrors())
            {
                foreach (var error in _dataPlugin.GetErrors())
                    _notificationService.ErrorNotification(error);
            }
        }
        else
        {
            //success
            _notificationService.SuccessNotification("The trial period has been successfully expanded. Come back later, if you have enough time and you continue to like this plugin, continue to rent it.");
        }

        return RedirectToAction("Configure");
    }

    #endregion
    #region Utilities

    private async Task<IList<string>> ValidateForRequiredCustomerFieldsAsync(ZendeskSettings settings, bool isConnected)
    {
        var warnings = new List<string>();

        // Asks for field creation only when connected and no creation date is stored. The missing
        // agent API key is reported whatever the connection state.
        if (isConnected && !settings.FieldsCreatedOnUtc.HasValue)
            warnings.Add(await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.ZendeskTicket.CustomerFields.CreateFirst"));

        if (string.IsNullOrWhiteSpace(settings.AgentApiKey))
            warnings.Add(await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.ZendeskTicket.Fields.AgentApiKey.Required"));

        return warnings;
    }

    private async Task<string> GetCurrentStoreBaseUrlAsync(int storeScope)
    {
        // A specific scope uses that store, and the global scope uses the current request's store.
        // A missing store or a blank URL falls back to the web helper's store location.
        var store = storeScope > 0 ? await _storeService.GetStoreByIdAsync(storeScope) : await _storeContext.GetCurrentStoreAsync();
        var url = string.IsNullOrWhiteSpace(store?.Url) ? _webHelper.GetStoreLocation() : store.Url.Trim();

        // Adds a trailing slash only when it is missing, so both forms end the same way before a
        // path is appended.
        return url.EndsWith('/') ? url : url + "/";
    }

    private async Task<IList<string>> GetSetupWarningsAsync(ZendeskSettings settings, bool isConnected)
    {
        async Task<string> textAsync(string name) =>
            await _localizationService.GetResourceAsync(ZendeskSettingsDefaults.PluginLocalesPrefix + "Configure.Warning." + name);

        var warnings = new List<string>();
        // The three connection warnings exclude each other and are checked in order. A missing
        // subdomain comes first. Next come missing credentials for the chosen mode: client id and
        // secret for OAuth, agent email and API token otherwise. Last is the lack of a connection.
        // A store missing both subdomain and credentials shows only the subdomain warning.
        if (string.IsNullOrWhiteSpace(settings.Subdomain))
            warnings.Add(await textAsync("SubdomainMissing"));
        else if (settings.AuthMode == ZendeskAuthMode.OAuth
            ? string.IsNullOrWhiteSpace(settings.OAuthClientId) || string.IsNullOrWhiteSpace(settings.OAuthClientSecret)
            : string.IsNullOrWhiteSpace(settings.AgentEmail) || string.IsNullOrWhiteSpace(settings.ApiToken))
            warnings.Add(await textAsync("CredentialsMissing"));
        else if (!isConnected)
            warnings.Add(await textAsync("NotConnected"));

        foreach (var warning in await ValidateForRequiredCustomerFieldsAsync(settings, isConnected))
            warnings.Add(warning);

        if (settings.WidgetEnabled && string.IsNullOrWhiteSpace(settings.WidgetKey))
            warnings.Add(await textAsync("WidgetKeyMissing"));

        // A non-empty licence message from the data plugin is added last.
        var licenceMessage = await _dataPlugin.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(licenceMessage))
            warnings.Add(licenceMessage);

        return warnings;
    }

    /// <summary>
    /// Shows the same licence message as an error notification instead of returning it.
    /// </summary>
    private async Task GetTrialWarningMessageAsync()
    {
        var errorMessage = await _dataPlugin.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(errorMessage))
            _notificationService.ErrorNotification(errorMessage);
    }

    #endregion

    #region Select Lists

    /// <summary>
    /// Copies only Text and Value into new items, so no entry in the returned list is marked
    /// selected.
    /// </summary>
    protected async Task<IList<SelectListItem>> ToNewSelectListAsync<TEnum>(TEnum value) where TEnum : struct, Enum
        => (await value.ToSelectListAsync(markCurrentAsSelected: false)).Select(i => new SelectListItem(i.Text, i.Value)).ToList();

    #endregion
}
