using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Services.Common;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Tax;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

/// <summary>
/// Provides service implementation for interacting with Zendesk helpdesk
/// </summary>
public partial class ZendeskService : IZendeskService
{
    public async Task HandleCustomerPermanentlyDeletedAsync(int customerId, string email)
    {
        var customerLink = default(ZendeskCustomerLink);
        var settings = default(ZendeskSettings);

        try
        {
            //get local customer link (and store ID)
            customerLink = await _customerLinkService.GetByCustomerIdAsync(customerId);
            settings = await _settingService.LoadSettingAsync<ZendeskSettings>(customerLink?.StoreId ?? 0);

            //remove requester details from all local tickets
            foreach (var ticket in await _ticketLinkService.GetByCustomerIdAsync(customerId, int.MaxValue))
            {
                ticket.RequesterEmail = null;
                ticket.RequesterName = null;
                ticket.Body = null;

                await _ticketLinkService.UpdateAsync(ticket);
            }

            //also remove the Zendesk user itself (if configured)
            if (customerLink is not null && settings.DeleteZendeskUserOnGdprDelete && await IsEnabledAndConfiguredAsync(settings, customerLink.StoreId))
            {
                //don't continue if the license check failed
                var licenseError = await CheckLicenseAsync();
                if (!string.IsNullOrEmpty(licenseError))
                {
                    await _logService.LogAsync(settings, customerLink.StoreId, ZendeskLogType.Gdpr, ZendeskLogLevel.Warning,
                        $"Unable to permanently delete Zendesk user for customer ID {customerId}: {licenseError}", null, customerId);

                    return;
                }

                //get an API connection (if any)
                var connection = await _connectionService.CreateConnectionAsync(settings, customerLink.StoreId);

                //get the Zendesk user ID (by local link or lookup by external ID as a fallback)
                var zendeskUserId = customerLink.ZendeskUserId;
                if (zendeskUserId <= 0 && !string.IsNullOrWhiteSpace(customerLink.ExternalId))
                {
                    var lookupResponse = await _zendeskHttpClient.SearchUsersByExternalIdAsync(connection, customerLink.ExternalId);
                    if (!lookupResponse.IsSuccess)
                    {
                        //log the failure and stop
                        await _logService.LogAsync(settings, customerLink.StoreId, ZendeskLogType.Gdpr, ZendeskLogLevel.Warning,
                            $"Looking up Zendesk user for customer ID {customerId} failed: {lookupResponse.Error}", lookupResponse.FormatDetails(), customerId);

                        return;
                    }

                    zendeskUserId = lookupResponse.Data?.Users?.FirstOrDefault()?.Id ?? 0;
                }

                //no user ID retrieved => nothing to do
                if (zendeskUserId <= 0)
                    return;

                //first, delete the Zendesk user (required before it can be permanently deleted)
                var deleteResponse = await _zendeskHttpClient.DeleteUserAsync(connection, zendeskUserId);
                if (!deleteResponse.IsSuccess && !deleteResponse.IsNotFound)
                {
                    //log the failure and stop
                    await _logService.LogAsync(settings, customerLink.StoreId, ZendeskLogType.Gdpr, ZendeskLogLevel.Warning,
                        $"Deleting Zendesk user ID {zendeskUserId} for customer ID {customerId} failed: {deleteResponse.Error}", deleteResponse.FormatDetails(), customerId);

                    return;
                }

                //then, permanently delete the user
                var purgeResponse = await _zendeskHttpClient.PermanentlyDeleteUserAsync(connection, zendeskUserId);
                await _logService.LogAsync(settings, customerLink.StoreId, ZendeskLogType.Gdpr, purgeResponse.IsSuccess ? ZendeskLogLevel.Success : ZendeskLogLevel.Warning,
                    purgeResponse.IsSuccess ? $"Permanently deleted Zendesk user ID {zendeskUserId} for customer ID {customerId}" : $"Permanently deleting Zendesk user ID {zendeskUserId} for customer ID {customerId} failed: {purgeResponse.Error}",
                    $"{deleteResponse.FormatDetails()}{Environment.NewLine}{Environment.NewLine}{purgeResponse.FormatDetails()}", customerId);
            }
        }
        catch (Exception ex)
        {
            //log exception details
            await _logService.LogAsync(settings, customerLink?.StoreId ?? 0, ZendeskLogType.Gdpr, ZendeskLogLevel.Warning,
                $"Error deleting user for customer ID {customerId}: {ex.Message}", ex.ToString(), customerId);
        }
        finally
        {
            if (customerLink is not null)
            {
                //delete the local link
                try
                {
                    await _customerLinkService.DeleteAsync(customerLink);
                }
                catch (Exception ex)
                {
                    //log any remaining exception details
                    await LogMessageAsync($"Error deleting local link for customer ID {customerId}: {ex.Message}");
                }
            }
        }
    }
}
