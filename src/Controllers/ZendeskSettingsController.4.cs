using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Factories;
using MelveVo.Plugin.Misc.Zendesk.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.Zendesk.Controllers;

public partial class ZendeskSettingsController(
    IZendeskModelFactory zendeskModelFactory,
    ILocalizationService localizationService,
    INotificationService notificationService,
    ISettingService settingService) : BaseAdminController
{
    public async Task<IActionResult> List()
    {
        ZendeskSettings zendeskSettings = await settingService.LoadSettingAsync<ZendeskSettings>();

        zendeskSettings.AgentApiKey = ZendeskDefaults.GenerateStoreKey();
        await settingService.SaveSettingAsync(zendeskSettings, model => model.AgentApiKey);

        await settingService.ClearCacheAsync();

        notificationService.SuccessNotification(await localizationService.GetResourceAsync("Admin.Common.DataSuccessfullyProcessed"), true);
        return RedirectToConfigure();
    }
}
