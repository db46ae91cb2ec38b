/*
 * Holds bulk customer queueing, an order-statistics pass-through, and shared helpers for ticket
 * sending. FailTicketAsync and CompleteTicketAsync are the two end states SendTicketAsync reaches.
 * Both update the ticket link and log, and completion also adds an order note and clears related
 * caches. EnsureRequesterAsync resolves the Zendesk requester in order: the id already on the
 * ticket link, then the customer link, then a create-or-update for registered customers, with
 * guests and unregistered or deleted customers handled by EnsureGuestRequesterAsync. Each step
 * saves the id it found to the ticket link.
 */
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

public partial class ZendeskService : IZendeskService
{
    #region Methods

    /// <summary>
    /// Queues every eligible registered customer for initial sync, page by page, and returns how
    /// many links were added.
    /// </summary>
    public virtual async Task<int> QueueAllCustomersAsync()
    {
        var stores = await _storeService.GetAllStoresAsync();
        var firstStoreId = stores.FirstOrDefault()?.Id ?? 0;

        var settingsByStore = new Dictionary<int, ZendeskSettings>();
        foreach (var store in stores)
            settingsByStore[store.Id] = await _settingService.LoadSettingAsync<ZendeskSettings>(store.Id);

        // Only stores with both Enabled and SyncCustomers set take part. With none, nothing is
        // queued.
        var enabled = settingsByStore
            .Where(pair => pair.Value.Enabled && pair.Value.SyncCustomers)
            .ToList();
        if (!enabled.Any())
            return 0;

        var registeredRole = await _customerService.GetCustomerRoleBySystemNameAsync(
            NopCustomerDefaults.RegisteredRoleName);
        if (registeredRole is null)
            return 0;

        var initialDates = enabled.Select(pair => pair.Value.InitialSyncFromDateUtc).ToList();
        // The database query starts at the earliest initial-sync date, or has no lower bound when
        // any enabled store has none. For example, with stores starting on day 10 and day 20 the
        // query starts at day 10, and the per-store filter below drops that second store's
        // customers created before day 20.
        var createdFromUtc = initialDates.Any(date => !date.HasValue) ? null : initialDates.Min();
        // The external id prefix comes from the settings loaded without a store id, so every
        // store's customers share one prefix.
        var settings = await _settingService.LoadSettingAsync<ZendeskSettings>();
        var prefix = settings.ExternalIdPrefix;
        var queued = 0;
        var pageIndex = 0;

        while (true)
        {
            var customers = await _customerService.GetAllCustomersAsync(createdFromUtc: createdFromUtc,
                customerRoleIds: [registeredRole.Id], pageIndex: pageIndex, pageSize: ZendeskDefaults.QueueAllPageSize);
            var page = customers
                .Where(customer =>
                {
                    // System accounts, deleted customers and customers without email are never
                    // queued.
                    if (customer.IsSystemAccount || customer.Deleted || string.IsNullOrWhiteSpace(customer.Email))
                        return false;

                    // A customer with no registered store is judged by the first store's settings.
                    var storeSettings = settingsByStore.GetValueOrDefault(customer.RegisteredInStoreId > 0
                        ? customer.RegisteredInStoreId
                        : firstStoreId);

                    return storeSettings is not null
                        && storeSettings.Enabled
                        && storeSettings.SyncCustomers
                        && (!storeSettings.InitialSyncFromDateUtc.HasValue
                            || customer.CreatedOnUtc >= storeSettings.InitialSyncFromDateUtc.Value);
                })
                .ToList();
            // InsertMissingAsync reports how many links it added, and that count is summed across
            // pages.
            queued += await _customerLinkService.InsertMissingAsync(page, prefix,
                ZendeskSyncSource.InitialSync);

            // Paging stops when the service reports no further page.
            if (!customers.HasNextPage)
                break;

            pageIndex++;
        }

        return queued;
    }

    public virtual Task<int> RetryFailedCustomersAsync(int? storeId)
    {
        return _customerLinkService.RetryFailedAsync(storeId);
    }

    public virtual async Task<(int OrdersCount, decimal TotalSpent, DateTime? LastOrderOnUtc)>
        GetCustomerOrderStatisticsAsync(int customerId)
    {
        var statistics = await GetOrderStatisticsAsync(customerId);
        return (statistics.Count, statistics.TotalSpent, statistics.LastOrderOnUtc);
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Turns a Zendesk next-page URL into a path relative to the API root. For example, ApiUrl
    /// followed by "/users?page=2" becomes "/users?page=2". A blank value, or a URL with a
    /// different prefix, gives null.
    /// </summary>
    protected static string GetNextPagePath(ZendeskConnection connection, string nextPage)
    {
        if (string.IsNullOrWhiteSpace(nextPage)
            || !nextPage.StartsWith(connection.ApiUrl, StringComparison.InvariantCultureIgnoreCase))
        {
            return null;
        }

        return nextPage[connection.ApiUrl.Length..];
    }

    /// <summary>
    /// The source tag is the prefix plus the lowercased enum name.
    /// </summary>
    public static string GetSourceTag(ZendeskTicketSource source) => ZendeskDefaults.SourceTagPrefix + source.ToString().ToLowerInvariant();

    public static string GetOrderTag(string customOrderNumber) => NormalizeTag(ZendeskDefaults.OrderTagPrefix + customOrderNumber);

    /// <summary>
    /// Prepares a cache key with the given parameters and gives it the short LiveCacheMinutes
    /// lifetime in place of the key's own time.
    /// </summary>
    protected virtual CacheKey PrepareLiveCacheKey(CacheKey cacheKey, params object[] parameters)
    {
        var preparedCacheKey = _staticCacheManager.PrepareKeyForDefaultCache(cacheKey, parameters);
        preparedCacheKey.CacheTime = ZendeskDefaults.LiveCacheMinutes;
        return preparedCacheKey;
    }

    /// <summary>
    /// Records a failed send on the link and returns a failed outcome. The second argument of the
    /// returned outcome is true only for connection problems.
    /// </summary>
    protected virtual async Task<SendOutcome> FailTicketAsync(ZendeskTicketLink link, ZendeskSettings settings,
        string error, string details, bool retryable, bool isConnectionProblem = false, DateTime? retryAtUtc = null)
    {
        // The connection path leaves Status and Attempts unchanged, writes no log entry, and sets
        // the next attempt from Zendesk's retry time when one is supplied.
        if (isConnectionProblem)
        {
            // A broken connection should not consume the ticket's retry budget; only postpone it.
            link.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);
            link.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
            await _ticketLinkService.UpdateAsync(link);
            return SendOutcome.Fail(error, true);
        }

        // Otherwise the attempt is counted, and GetNextAttempt decides from the new count,
        // MaxTicketAttempts and retryable whether the link is abandoned or scheduled again.
        link.Attempts++;
        var (nextAttemptOnUtc, abandoned) = GetNextAttempt(link.Attempts, settings.MaxTicketAttempts, retryable);
        link.Status = abandoned ? ZendeskTicketLinkStatus.Abandoned : ZendeskTicketLinkStatus.Failed;
        link.NextAttemptOnUtc = nextAttemptOnUtc;
        link.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        await _ticketLinkService.UpdateAsync(link);

        await _logService.LogAsync(settings, link.StoreId, ZendeskLogType.Ticket, ZendeskLogLevel.Error,
            $"{ZendeskPlugin.LogTicketFailed}{link.Subject}{ZendeskPlugin.LogAttributeSeparator}{link.RequesterEmail}{ZendeskPlugin.LogAttributeSeparator}{link.Attempts}{(abandoned ? ZendeskPlugin.LogTicketAbandonedSuffix : string.Empty)}{ZendeskPlugin.LogErrorDetailSeparator}{error}",
            details, link.CustomerId, link.OrderId, 0);

        return SendOutcome.Fail(error, false);
    }

    /// <summary>
    /// Marks the link as created from the Zendesk ticket and clears its retry state.
    /// </summary>
    protected virtual async Task<SendOutcome> CompleteTicketAsync(ZendeskTicketLink link, ZendeskTicket ticket,
        ZendeskSettings settings, ZendeskConnection connection, string details, bool foundAfterTimeout)
    {
        link.ZendeskTicketId = ticket.Id ?? 0;
        // A blank Zendesk status is stored as "new", and an unreadable creation time falls back to
        // the current time.
        link.TicketStatus = string.IsNullOrWhiteSpace(ticket.Status) ? "new" : ticket.Status;
        link.TicketCreatedOnUtc = ZendeskHttpClient.ParseDateTime(ticket.CreatedAt) ?? DateTime.UtcNow;
        link.Status = ZendeskTicketLinkStatus.Created;
        // The body is dropped once the ticket exists.
        link.Body = null;
        link.Attempts = 0;
        link.LastError = null;
        link.NextAttemptOnUtc = null;
        await _ticketLinkService.UpdateAsync(link);

        await _logService.LogAsync(settings, link.StoreId, ZendeskLogType.Ticket, ZendeskLogLevel.Success,
            $"{ZendeskPlugin.LogTicketCreated}{link.ZendeskTicketId}{ZendeskPlugin.LogAttributeSeparator}{link.Subject}{ZendeskPlugin.LogAttributeSeparator}{link.RequesterEmail}{ZendeskPlugin.LogAttributeSeparator}{link.Source}{ZendeskPlugin.LogTicketCreatedSuffix}{(foundAfterTimeout ? ZendeskPlugin.LogTicketFoundAfterTimeoutSuffix : string.Empty)}",
            details, link.CustomerId, link.OrderId, link.ZendeskTicketId);

        if (link.OrderId > 0)
            await AddOrderNoteAsync(link.OrderId, $"{ZendeskPlugin.OrderNoteTicketCreated}{link.ZendeskTicketId}{ZendeskPlugin.OrderNoteSourceSeparator}{link.Source}{ZendeskPlugin.OrderNoteSuffix}");

        // The requester's ticket list and the order's ticket list are removed from the cache, so
        // the new ticket shows up on the next read.
        if (link.ZendeskUserId > 0)
            await _staticCacheManager.RemoveAsync(ZendeskCacheKeys.RequestedTicketsCacheKey,
                connection.AccountKey, link.ZendeskUserId);

        if (link.OrderId > 0)
            await _staticCacheManager.RemoveAsync(ZendeskCacheKeys.OrderTicketsCacheKey,
                connection.AccountKey, link.OrderId);

        return SendOutcome.Success();
    }

    /// <summary>
    /// Resolves the Zendesk user id for the ticket requester. On failure it returns 0 and the
    /// failing response.
    /// </summary>
    protected virtual async Task<(long UserId, ZendeskResponse<ZendeskUserWrapper> Response)> EnsureRequesterAsync(
        ZendeskTicketLink link, ZendeskSettings settings, ZendeskConnection connection, int timeoutSeconds)
    {
        if (link.ZendeskUserId > 0)
            return (link.ZendeskUserId, null);

        Customer customer = null;
        ZendeskCustomerLink customerLink = null;
        if (link.CustomerId > 0)
        {
            customer = await _customerService.GetCustomerByIdAsync(link.CustomerId);
            customerLink = await _customerLinkService.GetByCustomerIdAsync(link.CustomerId);
            // An id already known on the customer link is copied to the ticket link and saved,
            // without calling Zendesk.
            if (customerLink?.ZendeskUserId > 0)
            {
                link.ZendeskUserId = customerLink.ZendeskUserId;
                await _ticketLinkService.UpdateAsync(link);
                return (link.ZendeskUserId, null);
            }
        }

        if (customer is null || customer.Deleted || !await _customerService.IsRegisteredAsync(customer, true))
            return await EnsureGuestRequesterAsync(link, settings, connection, timeoutSeconds);

        var user = new ZendeskUser
        {
            Name = string.IsNullOrWhiteSpace(link.RequesterName)
                ? link.RequesterEmail.Split('@')[0]
                : link.RequesterName.Trim(),
            Email = link.RequesterEmail.Trim().ToLowerInvariant(),
            Verified = settings.MarkEmailsVerified ? true : null,
            SkipVerifyEmail = settings.MarkEmailsVerified ? true : null,
            ExternalId = customerLink?.ExternalId ?? ZendeskCustomerLinkService.GetExternalId(settings.ExternalIdPrefix,
                customer.Id)
        };

        var userResponse = await _zendeskHttpClient.CreateOrUpdateUserAsync(connection, user, timeoutSeconds);
        var userId = userResponse.Data?.User?.Id ?? 0;
        if (!userResponse.IsSuccess || userId <= 0)
        {
            // A success with no user id gets a localized error, so the caller always has a
            // message.
            if (userResponse.IsSuccess)
                userResponse.Error = ZendeskPlugin.GetResource(settings.Language, "Plugins.MelveVo.Zendesk.Error.UserValidation");

            return (0, userResponse);
        }

        link.ZendeskUserId = userId;
        await _ticketLinkService.UpdateAsync(link);

        // A customer link is created when none exists. It is Pending when customer sync is on and
        // Skipped otherwise.
        customerLink ??= await _customerLinkService.GetOrCreateAsync(customer,
            settings.SyncCustomers ? ZendeskSyncStatus.Pending : ZendeskSyncStatus.Skipped,
            ZendeskSyncSource.Event, settings.ExternalIdPrefix);
        // An existing user id on the customer link is never overwritten.
        if (customerLink.ZendeskUserId <= 0)
        {
            customerLink.ZendeskUserId = userId;
            customerLink.Email = user.Email;
            await _customerLinkService.UpdateAsync(customerLink);
        }

        return (userId, null);
    }

    /// <summary>
    /// Resolves a requester who is not handled as a registered customer, matching on the
    /// lowercased, trimmed email.
    /// </summary>
    protected virtual async Task<(long UserId, ZendeskResponse<ZendeskUserWrapper> Response)> EnsureGuestRequesterAsync(
        ZendeskTicketLink link, ZendeskSettings settings, ZendeskConnection connection, int timeoutSeconds)
    {
        var email = link.RequesterEmail.Trim().ToLowerInvariant();
        var (userId, searchResponse) = await FindZendeskUserIdAsync();
        // A failed search is copied field by field into a response of the user-wrapper type, which
        // the return signature requires.
        if (!searchResponse.IsSuccess)
            return (0, new ZendeskResponse<ZendeskUserWrapper>
            {
                Method = searchResponse.Method,
                Url = searchResponse.Url,
                StatusCode = searchResponse.StatusCode,
                Body = searchResponse.Body,
                Error = searchResponse.Error,
                IsAuthorizationError = searchResponse.IsAuthorizationError,
                IsRateLimited = searchResponse.IsRateLimited,
                RetryAtUtc = searchResponse.RetryAtUtc,
                IsValidationError = searchResponse.IsValidationError
            });

        if (userId <= 0)
        {
            var createResponse = await _zendeskHttpClient.CreateUserAsync(connection, new ZendeskUser
            {
                Name = string.IsNullOrWhiteSpace(link.RequesterName) ? email.Split('@')[0] : link.RequesterName.Trim(),
                Email = email,
                SkipVerifyEmail = settings.MarkEmailsVerified ? true : null
            }, timeoutSeconds);

            userId = createResponse.Data?.User?.Id ?? 0;
            // A validation error on create is followed by a second search, and the user found
            // there, if any, is used.
            if (userId <= 0 && createResponse.IsValidationError)
                (userId, _) = await FindZendeskUserIdAsync();

            if (userId <= 0)
            {
                // A create that succeeded but returned no id gets a localized error in place of an
                // empty one.
                if (createResponse.IsSuccess)
                    createResponse.Error = ZendeskPlugin.GetResource(settings.Language, "Plugins.MelveVo.Zendesk.Error.GuestUserCreation");

                return (0, createResponse);
            }
        }

        link.ZendeskUserId = userId;
        await _ticketLinkService.UpdateAsync(link);

        return (userId, null);

        // Local helper that uses the captured email, connection and timeout. It accepts only a
        // user whose email equals the requested one, ignoring case, and returns 0 when there is
        // none.
        async Task<(long UserId, ZendeskResponse<ZendeskUsersWrapper> Response)> FindZendeskUserIdAsync()
        {
            var response = await _zendeskHttpClient.SearchUsersByEmailAsync(connection, email, timeoutSeconds);
            return (response.Data?.Users?.FirstOrDefault(user => string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase))?.Id ?? 0, response);
        }
    }

    #endregion
}
