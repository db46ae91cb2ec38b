/*
 * Looks up the Zendesk user id for a store customer and totals that customer's orders.
 * EnsureCustomerUserAsync checks sources in order of cost: the stored customer link, then the
 * static cache keyed by account and lower-cased email, and only then a live Zendesk email search,
 * whose result is cached. GetOrderStatisticsAsync reads the customer's live orders into an
 * OrderStatistics object.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Infrastructure.Cache;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Messages;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

public partial class ZendeskService : IZendeskService
{
    public async Task<(long UserId, string? Error)> EnsureCustomerUserAsync(
        Customer customer,
        ZendeskConnection connection,
        CancellationToken cancellationToken)
    {
        var existingLink = await _customerLinkService.GetByCustomerIdAsync(customer.Id);
        // A positive id on the link wins, so no cache or HTTP call is made for customers already
        // linked.
        if (existingLink?.ZendeskUserId > 0)
            return (existingLink.ZendeskUserId, null);

        // A customer without an email yields (0, null): no user and no error.
        if (string.IsNullOrWhiteSpace(customer.Email))
            return (0, null);

        var normalizedEmail = customer.Email.Trim().ToLowerInvariant();
        var cacheKey = PrepareLiveCacheKey(
            ZendeskCacheKeys.UserByEmailCacheKey,
            connection.AccountKey,
            normalizedEmail);

        // A stored 0 still has a value, so a failed search is cached too and later calls return 0
        // without searching until the entry expires.
        var cachedUserId = await _staticCacheManager.GetAsync<long?>(cacheKey, null);
        if (cachedUserId.HasValue)
            return (cachedUserId.Value, null);

        var searchResponse = await _zendeskHttpClient.SearchUsersByEmailAsync(connection, normalizedEmail, ZendeskDefaults.InlineTimeoutSeconds);

        if (!searchResponse.IsSuccess)
            return (0, searchResponse.Error);

        // The search can match loosely, so only a user whose email equals the normalized one is
        // taken; with none the id is 0.
        var userId = searchResponse.Data?.Users?.FirstOrDefault(user =>
            string.Equals(user.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;

        await _staticCacheManager.SetAsync<long?>(cacheKey, userId);

        return (userId, null);
    }

    private async Task<OrderStatistics> GetOrderStatisticsAsync(int customerId)
    {
        // Deleted and cancelled orders are excluded from every figure, and only four columns are
        // projected; the aggregates below are computed in memory.
        var cancelledId = (int)OrderStatus.Cancelled;
        var paidId = (int)PaymentStatus.Paid;
        var partiallyRefundedId = (int)PaymentStatus.PartiallyRefunded;

        var orders = await _orderRepository.Table
            .Where(order => order.CustomerId == customerId && !order.Deleted && order.OrderStatusId != cancelledId)
            .Select(order => new
            {
                order.OrderTotal,
                order.RefundedAmount,
                order.PaymentStatusId,
                order.CreatedOnUtc
            })
            .ToListAsync();

        // Count covers every remaining order, but TotalSpent only paid and partially refunded
        // ones, net of refunds: paid 100, partially refunded 50 with 20 refunded, and pending 30
        // give Count 3 and TotalSpent 130.
        return new OrderStatistics
        {
            Count = orders.Count,
            TotalSpent = Math.Round(orders
                .Where(order => order.PaymentStatusId == paidId || order.PaymentStatusId == partiallyRefundedId)
                .Sum(order => order.OrderTotal - order.RefundedAmount), 2),
            LastOrderOnUtc = orders.Any() ? orders.Max(order => order.CreatedOnUtc) : null
        };
    }
}
