/*
 * Makes sure that a Zendesk user's identity matching the given email is its primary identity,
 * logging each outcome and swallowing any exception.
 */
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

public partial class ZendeskService : IZendeskService
{
    public async Task SyncIdentityEmailAsync(ZendeskSettings settings, ZendeskConnection connection, ZendeskCustomerLink link, string email)
    {
        try
        {
            // A failed request is not checked on its own; with no data no identity matches and the
            // skip branch logs the response.
            var resp = await _zendeskHttpClient.GetUserIdentitiesAsync(connection, link.ZendeskUserId);
            // Matching ignores case, and a null value or email is compared as an empty string.
            var existing = resp.Data?.Identities?.FirstOrDefault(i => string.Equals(i.Value ?? "", email ?? "", StringComparison.OrdinalIgnoreCase));
            // With no matching identity that has a positive id, nothing is added; the skip is
            // logged and the method returns.
            if (existing?.Id is null or <= 0)
            {
                await _logService.LogAsync(settings, link.StoreId, ZendeskLogType.CustomerSync, ZendeskLogLevel.Error, $"Identity add skipped: email=[{email}] task=[identity skip] zendeskUserId=[{link.ZendeskUserId}]", resp.FormatDetails(), customerId: link.CustomerId);
                return;
            }
            // Only identities not already marked primary (false or null) are updated, so repeated
            // calls make no further requests.
            if (existing.Primary != true)
            {
                var primaryResponse = await _zendeskHttpClient.MakeIdentityPrimaryAsync(connection, link.ZendeskUserId, existing.Id.Value);
                await _logService.LogAsync(settings, link.StoreId, ZendeskLogType.CustomerSync, primaryResponse.IsSuccess ? ZendeskLogLevel.Success : ZendeskLogLevel.Error, primaryResponse.IsSuccess ? $"Identity primary updated: email=[{email}] task=[identity primary] zendeskUserId=[{link.ZendeskUserId}]" : $"Identity primary update failed: email=[{email}] task=[identity primary] zendeskUserId=[{link.ZendeskUserId}] error=[{primaryResponse.Error}]", primaryResponse.FormatDetails(), customerId: link.CustomerId);
            }
        }
        catch (Exception ex)
        {
            // Exceptions are only written to the log, so the caller's flow goes on.
            await LogMessageAsync($"Identity email sync skipped for customer {link.CustomerId}: {ex.Message}");
        }
    }
}
