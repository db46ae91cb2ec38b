/*
 * Runs a connection test for the given store scope and tells the admin the outcome through a
 * localized notification: the returned user's name and email on success, or the returned error
 * text on failure.
 */
using MelveVo.Plugin.Misc.Zendesk.Api;
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.Zendesk.Controllers;

public partial class ZendeskSettingsController : BaseAdminController
{
    [NonAction]
    public async Task TestConnectionAsync(int storeScope)
    {
        (ZendeskUser? user, string error) = await _connectionService.TestConnectionAsync(storeScope);

        // Success depends only on a user coming back; the error string is read only when the user
        // is null.
        if (user is not null)
        {
            _notificationService.SuccessNotification(
                string.Format(await _localizationService.GetResourceAsync(ZendeskSettingsDefaults.PluginLocalesPrefix + "Admin.Configuration.TestConnection.Connected"), user.Name, user.Email), true
            );
        }
        else
        {
            _notificationService.ErrorNotification(
                string.Format(await _localizationService.GetResourceAsync(ZendeskSettingsDefaults.PluginLocalesPrefix + "Admin.Configuration.TestConnection.Error"), error), true
            );
        }
    }
}
