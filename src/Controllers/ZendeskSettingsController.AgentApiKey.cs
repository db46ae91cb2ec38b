/*
 * Replaces the agent API key with a newly generated one and saves it in the settings loaded
 * without a store id. It then flushes the settings cache and redirects to the settings page with a
 * success notice.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.Zendesk.Controllers;

public partial class ZendeskSettingsController : BaseAdminController
{
    public async Task<IActionResult> RegenerateAgentApiKey()
    {
        ZendeskSettings zendeskSettings = await _settingService.LoadSettingAsync<ZendeskSettings>();

        zendeskSettings.AgentApiKey = ZendeskDefaults.GenerateStoreKey();
        // Only the AgentApiKey property is written; the other loaded values are not saved again.
        await _settingService.SaveSettingAsync(zendeskSettings, settings => settings.AgentApiKey);

        // Clearing the cache lets the next settings read return the new key.
        await _settingService.ClearCacheAsync();

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Common.DataSuccessfullyProcessed"), true);
        return RedirectToSettings();
    }
}
