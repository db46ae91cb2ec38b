/*
 * Builds ticket payloads, queues and sends ticket links, and reads a customer's tickets and
 * comments from Zendesk. Queueing normalises a ZendeskTicketLink and stores it as Pending.
 * CreateTicketNowAsync stores a link and sends it inline, and RetryTicketAsync puts a failed or
 * abandoned link back to Pending. The read methods share one path: GetLiveConnectionAsync checks
 * the plugin and license, GetCustomerUserIdAsync finds or creates the customer's Zendesk user by
 * email, and results are cached for LiveCacheMinutes under keys that include the account key.
 * Ticket ownership is enforced by comparing the ticket's requester with that user id.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Constants;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

public partial class ZendeskService : IZendeskService
{
    /// <summary>
    /// Turns a ticket link into a create-ticket payload. The author and submitter depend on
    /// visibility, and tags, priority, type, group, brand and the order-number field come from
    /// settings.
    /// </summary>
    protected virtual ZendeskTicket BuildTicket(
        ZendeskTicketLink link,
        ZendeskSettings settings,
        long requesterId,
        Order order)
    {
        // A private ticket is opened by the connected agent when one is configured. Public
        // tickets, or setups with no connected user, use the requester. For example, IsPublic
        // false and ConnectedUserId 42 gives author and submitter 42, while RequesterId stays
        // requesterId.
        var openerId = !link.IsPublic && settings.ConnectedUserId > 0
            ? settings.ConnectedUserId
            : requesterId;
        // The configured tags are extended with source, order and store tags, then empty and
        // duplicate tags are removed when the payload is built.
        var tags = SplitTags(settings.TicketTags);
        tags.Add(GetSourceTag(link.Source));
        if (order is not null)
            tags.Add(GetOrderTag(order.CustomOrderNumber));
        tags.Add(ZendeskDefaults.StoreTagPrefix + link.StoreId);
        var ticket = new ZendeskTicket
        {
            Subject = string.IsNullOrWhiteSpace(link.Subject) ? ZendeskConstants.NEW_MESSAGE_FROM_STORE : link.Subject.Trim(),
            Comment = new ZendeskComment
            {
                Body = string.IsNullOrWhiteSpace(link.Body) ? link.Subject ?? ZendeskConstants.NEW_MESSAGE_FROM_STORE : link.Body,
                Public = link.IsPublic,
                AuthorId = openerId
            },
            RequesterId = requesterId,
            SubmitterId = openerId,
            ExternalId = link.ExternalId,
            Tags = tags.Where(tag => !string.IsNullOrEmpty(tag)).Distinct().ToList(),
            Priority = settings.DefaultTicketPriority == ZendeskTicketPriority.None ? null : settings.DefaultTicketPriority.ToString().ToLowerInvariant(),
            Type = settings.DefaultTicketType == ZendeskTicketType.None ? null : settings.DefaultTicketType.ToString().ToLowerInvariant(),
            GroupId = settings.DefaultGroupId > 0 ? settings.DefaultGroupId : null,
            BrandId = settings.BrandId > 0 ? settings.BrandId : null
        };
        // The order number goes into a custom field only when there is an order and a field id is
        // configured.
        if (order is not null && settings.OrderNumberTicketFieldId > 0)
            ticket.CustomFields = [new ZendeskCustomField { Id = settings.OrderNumberTicketFieldId, Value = order.CustomOrderNumber }];
        return ticket;
    }

    /// <summary>
    /// Builds the subject and multi-line body for a return-request ticket, and returns the related
    /// order for tagging.
    /// </summary>
    protected virtual async Task<(string Subject, string Body, Order Order)> BuildReturnRequestTextAsync(ReturnRequest returnRequest)
    {
        var store = await _storeService.GetStoreByIdAsync(returnRequest.StoreId);
        // When the return request's OrderId finds no order, the order is looked up through its
        // order item. If that item is missing, the lookup uses id 0.
        var order = await _orderService.GetOrderByIdAsync(returnRequest.OrderId)
            ?? await _orderService.GetOrderByIdAsync((await _orderService.GetOrderItemByIdAsync(returnRequest.OrderItemId))?.OrderId ?? 0);
        var customer = await _customerService.GetCustomerByIdAsync(returnRequest.CustomerId);
        var subject = ZendeskConstants.NEW_RETURN_REQUEST_FROM + ((await _customerService.GetCustomerFullNameAsync(customer)) ?? string.Empty);
        // Each labelled value becomes one line of the body. Empty comments are replaced by the
        // NONE text.
        var body = string.Join("\n", new[]
        {
            subject,
            ZendeskConstants.STORE_c + (store is null ? string.Empty : store.Name),
            ZendeskConstants.RETURN_NUMBER_c + returnRequest.CustomNumber + ZendeskConstants.END_REFERENCE__NOTHING,
            ZendeskConstants.ORDER_NUMBER_c + (order?.CustomOrderNumber ?? string.Empty),
            ZendeskConstants.QUANTITY_c + returnRequest.Quantity + ZendeskConstants.END_REFERENCE__NOTHING,
            ZendeskConstants.REASON_FOR_RETURNING_c + returnRequest.ReasonForReturn,
            ZendeskConstants.REQUESTED_ACTION_c + returnRequest.RequestedAction,
            ZendeskConstants.CUSTOMER_COMMENTS_c + (string.IsNullOrWhiteSpace(returnRequest.CustomerComments) ? ZendeskConstants.NONE : returnRequest.CustomerComments)
        });
        return (subject, body, order);
    }

    /// <summary>
    /// Returns the link's order only when it belongs to the same store and customer as the link.
    /// Otherwise, or when OrderId is not positive, it returns null.
    /// </summary>
    private async Task<Order> LoadLinkedOrderAsync(ZendeskTicketLink link)
    {
        if (link.OrderId <= 0)
            return null;
        var order = await _orderService.GetOrderByIdAsync(link.OrderId);
        return order?.StoreId == link.StoreId && order.CustomerId == link.CustomerId ? order : null;
    }

    /// <summary>
    /// Finds the customer's Zendesk user by email, or creates one. The returned id is 0 whenever an
    /// error message is returned.
    /// </summary>
    protected virtual async Task<(long UserId, string Error)> GetCustomerUserIdAsync(Customer customer, ZendeskConnection connection)
    {
        if (customer == null)
            return (0, ZendeskConstants.CURRENT_CUSTOMER_WAS_NOT_FOUND_ERR);
        // The email check is only that it is non-blank and contains "@".
        if (string.IsNullOrWhiteSpace(customer.Email) || !customer.Email.Contains("@"))
            return (0, ZendeskConstants.CURRENT_CUSTOMER_HAS_NO_EMAIL_ADDRESS_ERR);

        var search = await _zendeskHttpClient.SearchUsersByEmailAsync(connection, customer.Email);
        if (!search.IsSuccess)
            return (0, search.Error);

        // The first user the search returns is taken as the customer's user.
        var existingUser = search.Data?.Users?.FirstOrDefault();
        if (existingUser?.Id > 0)
            return (existingUser.Id.Value, null);

        // The phone number comes from the billing address, or from the customer's first address
        // when there is no billing address.
        var defaultAddress = await _customerService.GetCustomerAddressAsync(customer.Id, customer.BillingAddressId ?? 0);
        defaultAddress ??= await _customerService.GetAddressesByCustomerIdAsync(customer.Id).ContinueWith(task => task.Result.FirstOrDefault());
        var user = new ZendeskUser
        {
            Name = await _customerService.GetCustomerFullNameAsync(customer),
            Email = customer.Email,
            Phone = defaultAddress?.PhoneNumber,
        };
        var created = await _zendeskHttpClient.CreateOrUpdateUserAsync(connection, user);
        if (!created.IsSuccess)
            return (0, created.Error);
        return created.Data?.User?.Id > 0
            ? (created.Data.User.Id.Value, null)
            : (0, ZendeskConstants.ZENDESK_DID_NOT_RETURN_A_USER_ID_ERR);
    }

    /// <summary>
    /// Settings are returned even when the connection is refused, and the connection is null
    /// exactly when an error is returned.
    /// </summary>
    protected virtual async Task<(ZendeskSettings Settings, ZendeskConnection Connection, string Error)> GetLiveConnectionAsync(int storeId)
    {
        var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(storeId);
        if (!await IsEnabledAndConfiguredAsync(settings, storeId))
            return (settings, null, ZendeskConstants.ZENDESK_IS_NOT_ENABLED_OR_ITS_AUTH_INFO_IS_INCOMPLETE_ERR);

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (settings, null, licenseError);

        return (settings, await _connectionService.CreateConnectionAsync(settings, storeId), null);
    }

    /// <summary>
    /// Returns the user's requested tickets, cached per account and user.
    /// </summary>
    protected virtual async Task<(IList<ZendeskTicket> Tickets, string Error)> GetRequestedTicketsAsync(ZendeskConnection connection, long userId, int take)
    {
        var cacheKey = PrepareLiveCacheKey(ZendeskCacheKeys.RequestedTicketsCacheKey, connection.AccountKey, userId);
        var cached = await _staticCacheManager.GetAsync<List<ZendeskTicket>>(cacheKey);
        if (cached != null)
            return (cached.Take(take).ToList(), null);

        // Up to 100 tickets are fetched and cached as a whole, and take is applied afterwards, so
        // calls with different take values share one cache entry. For example, take 5 returns the
        // first 5 of the cached list.
        var result = await _zendeskHttpClient.GetRequestedTicketsAsync(connection, userId, 100, ZendeskDefaults.InlineTimeoutSeconds);
        // Failures are not cached, so the next call asks Zendesk again.
        if (!result.IsSuccess)
            return ([], result.Error);

        var tickets = result.Data?.Tickets ?? [];
        await _staticCacheManager.SetAsync(cacheKey, tickets);
        return (tickets.Take(take).ToList(), null);
    }

    /// <summary>
    /// Normalises and stores a link as Pending, whatever status it had before.
    /// </summary>
    public virtual async Task<ZendeskTicketLink> QueueTicketAsync(ZendeskTicketLink link)
    {
        ArgumentNullException.ThrowIfNull(link);

        var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(link.StoreId);
        link.Status = ZendeskTicketLinkStatus.Pending;
        // The email and name are trimmed and cut to 255 and 400 characters, and the subject to
        // MaxSubjectLength. The body is only truncated, not trimmed.
        link.RequesterEmail = CommonHelper.EnsureMaximumLength(link.RequesterEmail?.Trim(), 255);
        link.RequesterName = CommonHelper.EnsureMaximumLength(link.RequesterName?.Trim(), 400);
        link.Subject = CommonHelper.EnsureMaximumLength(link.Subject?.Trim(), ZendeskDefaults.MaxSubjectLength);
        link.Body = CommonHelper.EnsureMaximumLength(link.Body, ZendeskDefaults.MaxMessageLength);

        await _ticketLinkService.InsertAsync(link, settings.ExternalIdPrefix);
        return link;
    }

    /// <summary>
    /// Queues a ticket for a return request. It returns null when the feature is off for the store,
    /// the plugin is not enabled and configured, or the customer has no email.
    /// </summary>
    public virtual async Task<ZendeskTicketLink> QueueReturnRequestTicketAsync(ReturnRequest returnRequest)
    {
        if (returnRequest is null)
            return null;

        var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(returnRequest.StoreId);
        if (!settings.CreateTicketsForReturnRequests || !await IsEnabledAndConfiguredAsync(settings, returnRequest.StoreId))
            return null;

        var customer = await _customerService.GetCustomerByIdAsync(returnRequest.CustomerId);
        if (string.IsNullOrWhiteSpace(customer?.Email))
            return null;

        var (subject, body, order) = await BuildReturnRequestTextAsync(returnRequest);
        return await QueueTicketAsync(new ZendeskTicketLink
        {
            StoreId = returnRequest.StoreId,
            CustomerId = customer.Id,
            OrderId = order?.Id ?? 0,
            ReturnRequestId = returnRequest.Id,
            RequesterEmail = customer.Email,
            RequesterName = await _customerService.GetCustomerFullNameAsync(customer),
            Subject = subject,
            Body = body,
            IsPublic = true,
            Source = ZendeskTicketSource.ReturnRequest
        });
    }

    /// <summary>
    /// Stores the link and sends it at once with the inline timeout. It returns the link with a
    /// null error on success.
    /// </summary>
    public virtual async Task<(ZendeskTicketLink Link, string Error)> CreateTicketNowAsync(ZendeskTicketLink link)
    {
        ArgumentNullException.ThrowIfNull(link);

        var (settings, connection, error) = await GetLiveConnectionAsync(link.StoreId);
        if (connection is null)
            return (null, error);

        // The next attempt is set two minutes ahead before the link is stored, so the stored link
        // is not due again while this inline send runs.
        link.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(2);
        await QueueTicketAsync(link);
        SendOutcome outcome;
        try
        {
            outcome = await SendTicketAsync(link, settings, connection, ZendeskDefaults.InlineTimeoutSeconds);
        }
        catch (Exception ex)
        {
            // An unexpected exception becomes a retryable failure on the link instead of escaping
            // to the caller.
            outcome = await FailTicketAsync(link, settings, ex.Message, ex.ToString(), true);
        }
        return (link, outcome.Succeeded ? null : outcome.Error);
    }

    /// <summary>
    /// Puts a link back to Pending. It returns null on success, or a message when the link is
    /// missing or already has a ticket.
    /// </summary>
    public virtual async Task<string> RetryTicketAsync(int linkId)
    {
        var link = await _ticketLinkService.GetByIdAsync(linkId);
        if (link is null)
            return ZendeskConstants.TICKET_WAITING_LINK_WAS_NOT_FOUND_ERR;
        if (link.Status == ZendeskTicketLinkStatus.Created)
            return ZendeskConstants.TICKET_WAITING_ALREADY_LINKED_TO + link.ZendeskTicketId + ZendeskConstants.NOTHING_TO_RETRY;
        // An abandoned link has its attempts capped at 1, so it gets more tries before reaching
        // MaxTicketAttempts again. For example, 5 becomes 1 and 0 stays 0.
        if (link.Status == ZendeskTicketLinkStatus.Abandoned)
            link.Attempts = Math.Min(link.Attempts, 1);
        link.Status = ZendeskTicketLinkStatus.Pending;
        link.NextAttemptOnUtc = null;
        await _ticketLinkService.UpdateAsync(link);
        return null;
    }

    /// <summary>
    /// Returns the customer's most recent requested tickets, or an empty list together with the
    /// error that stopped the lookup.
    /// </summary>
    public virtual async Task<(IList<ZendeskTicket> Tickets, string Error)> GetCustomerTicketsAsync(Customer customer, int take)
    {
        var storeId = await GetCustomerStoreIdAsync(customer);
        var (_, connection, error) = await GetLiveConnectionAsync(storeId);
        if (connection is null)
            return (new List<ZendeskTicket>(), error);

        var (userId, userError) = await GetCustomerUserIdAsync(customer, connection);
        if (userId <= 0)
            return (new List<ZendeskTicket>(), userError);

        return await GetRequestedTicketsAsync(connection, userId, take);
    }

    /// <summary>
    /// Loads one ticket with its public comments and comment users, but only when the customer's
    /// Zendesk user is its requester.
    /// </summary>
    public virtual async Task<(ZendeskTicket ticket, IList<ZendeskComment> comments, IList<ZendeskUser> users, long userId, string Error)> GetCustomerTicketAsync(Customer customer, long ticketId)
    {
        var storeId = await GetCustomerStoreIdAsync(customer);
        var (_, connection, error) = await GetLiveConnectionAsync(storeId);
        if (connection is null)
            return (null, new List<ZendeskComment>(), new List<ZendeskUser>(), 0, error);

        var (userId, userError) = await GetCustomerUserIdAsync(customer, connection);
        if (userId <= 0)
            return (null, new List<ZendeskComment>(), new List<ZendeskUser>(), 0, userError);

        var ticketKey = PrepareLiveCacheKey(ZendeskCacheKeys.TicketCacheKey, connection.AccountKey, ticketId);
        var ticket = await _staticCacheManager.GetAsync<ZendeskTicket>(ticketKey);
        if (ticket is null)
        {
            var result = await _zendeskHttpClient.GetTicketAsync(connection, ticketId, ZendeskDefaults.InlineTimeoutSeconds);
            // A not-found response returns a null error, which lets callers tell it apart from
            // other failures.
            if (!result.IsSuccess)
                return (null, new List<ZendeskComment>(), new List<ZendeskUser>(), userId, result.IsNotFound ? null : result.Error);
            ticket = result.Data?.Ticket;
            if (ticket != null)
                await _staticCacheManager.SetAsync(ticketKey, ticket);
        }

        // A ticket requested by someone else is hidden the same way as a missing one, with a null
        // ticket and no error.
        if (ticket == null || ticket.RequesterId != userId)
            return (null, new List<ZendeskComment>(), new List<ZendeskUser>(), userId, null);

        var commentsKey = PrepareLiveCacheKey(ZendeskCacheKeys.CommentsCacheKey, connection.AccountKey, ticketId);
        var comments = await _staticCacheManager.GetAsync<ZendeskCommentsWrapper>(commentsKey);
        if (comments is null)
        {
            var commentsResult = await _zendeskHttpClient.GetTicketCommentsAsync(connection, ticketId, ZendeskDefaults.InlineTimeoutSeconds);
            if (!commentsResult.IsSuccess)
                return (ticket, new List<ZendeskComment>(), new List<ZendeskUser>(), userId, commentsResult.Error);
            comments = commentsResult.Data ?? new ZendeskCommentsWrapper();
            await _staticCacheManager.SetAsync(commentsKey, comments);
        }

        // Only comments whose Public flag is true are returned. The comment list is cached
        // unfiltered.
        var publicComments = (comments.Comments ?? new List<ZendeskComment>()).Where(comment => comment.Public == true).ToList();
        return (ticket, publicComments, comments.Users ?? new List<ZendeskUser>(), userId, null);
    }
}
