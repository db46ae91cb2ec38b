/*
 * Runs an immediate, admin-triggered sync of one customer to Zendesk. It resolves the customer's
 * store settings, requires the plugin to be enabled, configured and licensed, and builds a
 * connection. It then waits a bounded time for the per-account lock, so it cannot overlap another
 * sync for the same Zendesk account. Inside the lock it gets or creates the customer link, resets
 * the link's scheduling state, and delegates the work to SyncCustomerSingleAsync with the inline
 * timeout. The link is returned even when the sync fails, together with the error.
 */
using System.Linq.Expressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Web.Framework.Mvc.Filters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

public partial class ZendeskService : IZendeskService
{
    public async Task<(ZendeskCustomerLink Link, string Error)> SyncCustomerNowAsync(int customerId)
    {
        var customer = await _customerService.GetCustomerByIdAsync(customerId);
        if (customer == null)
            return (null, $"Customer #{customerId} not found.");

        var storeId = await GetCustomerStoreIdAsync(customer);
        var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(storeId);

        if (!await IsEnabledAndConfiguredAsync(settings, storeId))
            return (null, "The Zendesk plugin is disabled or not fully configured for this store.");

        var error = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(error))
            return (null, error);

        var connection = await _connectionService.CreateConnectionAsync(settings, storeId);

        var accountLock = GetAccountLock(connection.AccountKey);
        // WaitAsync returns false once ManualRunWait passes without the lock, and the admin gets a
        // message instead of a blocked request.
        if (!await accountLock.WaitAsync(ZendeskDefaults.ManualRunWait))
            return (null, "Another synchronization is already running for this account.");

        try
        {
            // The source and status passed here only apply when a new link is created.
            var link = await _customerLinkService.GetOrCreateAsync(
                customer,
                ZendeskSyncStatus.Pending,
                ZendeskSyncSource.Admin,
                settings.ExternalIdPrefix);

            // Abandoned and Skipped links get their attempt count reset so this manual run starts
            // with a fresh retry budget. Links in any other status keep their count.
            if (link.Status == ZendeskSyncStatus.Abandoned || link.Status == ZendeskSyncStatus.Skipped)
                link.Attempts = 0;
            // The job id is cleared and the source set to Admin, so the link records this manual
            // run as its latest origin.
            link.JobId = null;
            link.LastSource = ZendeskSyncSource.Admin;

            var store = await _storeService.GetStoreByIdAsync(storeId);
            var outcome = await SyncCustomerSingleAsync(link, customer, settings, connection, store, ZendeskDefaults.InlineTimeoutSeconds);

            // A failed outcome with no message still yields a non-null error, so callers can use a
            // null error to mean success.
            return (link, outcome.Succeeded ? null : (outcome.Error ?? "Unknown error."));
        }
        finally
        {
            // The lock is released in finally, so an exception in the sync cannot leave the
            // account locked for later runs.
            accountLock.Release();
        }
    }
}
