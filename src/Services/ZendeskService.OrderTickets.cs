/*
 * Builds the list of Zendesk tickets shown for an order by merging a live Zendesk search on the
 * order tag, cached per account and order, with tickets recorded locally for that order. Local
 * tickets fill in for ones the search did not return, so the list is still filled when the
 * connection or search fails. The merged list is sorted newest update first and returned together
 * with any connection or search error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

public partial class ZendeskService : IZendeskService
{
    public async Task<(IList<ZendeskTicket> Tickets, string Error)> GetOrderTicketsAsync(Order order)
    {
        // Local links are read before anything else so they are used even without a connection.
        var ticketLinks = await _ticketLinkService.GetByOrderIdAsync(order.Id);

        var tickets = new List<ZendeskTicket>();
        string searchError = null;

        var (_, liveConnection, error) = await GetLiveConnectionAsync(order.StoreId);
        if (liveConnection is null)
        {
            searchError = error;
        }
        else
        {
            // The key includes the account, so stores sharing one Zendesk account share cached
            // results.
            var cacheKey = PrepareLiveCacheKey(ZendeskCacheKeys.OrderTicketsCacheKey, liveConnection.AccountKey, order.Id);

            // A null result means a cache miss; a cached empty list is a hit and skips the search.
            var cachedTickets = await _staticCacheManager.GetAsync(cacheKey, default(List<ZendeskTicket>));
            if (cachedTickets is not null)
            {
                tickets.AddRange(cachedTickets);
            }
            else
            {
                // The query is limited to 25 results and uses the short inline timeout.
                var search = await _zendeskHttpClient.SearchAsync(
                    liveConnection,
                    $"type:ticket {GetOrderTag(order.CustomOrderNumber)}",
                    25,
                    ZendeskDefaults.InlineTimeoutSeconds);

                if (search.IsSuccess)
                {
                    // Raw results are converted with the client's serializer settings, and null
                    // conversions are dropped.
                    var foundTickets = search.Data?.Results?
                        .Select(result => result.ToObject<ZendeskTicket>(
                            Newtonsoft.Json.JsonSerializer.Create(ZendeskHttpClient.SerializerSettings)))
                        .Where(ticket => ticket is not null)
                        .ToList() ?? new List<ZendeskTicket>();

                    // Empty results are cached as well, while failed searches are not cached and
                    // are retried next time.
                    await _staticCacheManager.SetAsync(cacheKey, foundTickets);
                    tickets.AddRange(foundTickets);
                }
                else
                {
                    searchError = search.Error;
                }
            }
        }

        // Only local tickets with a positive id that the search did not return are added, using
        // local subject, status and dates formatted as "u" strings.
        foreach (var ticketLink in ticketLinks.Where(link => link.ZendeskTicketId > 0 && tickets.All(ticket => ticket.Id != link.ZendeskTicketId)))
        {
            tickets.Add(new ZendeskTicket
            {
                Id = ticketLink.ZendeskTicketId,
                Subject = ticketLink.Subject,
                Status = ticketLink.TicketStatus,
                CreatedAt = ticketLink.TicketCreatedOnUtc?.ToString("u"),
                UpdatedAt = ticketLink.UpdatedOnUtc.ToString("u")
            });
        }

        // Tickets whose update time cannot be parsed sort as DateTime.MinValue and end up last.
        var orderedTickets = tickets
            .OrderByDescending(ticket => ZendeskHttpClient.ParseDateTime(ticket.UpdatedAt) ?? DateTime.MinValue)
            .ToList();

        // The error is returned next to whatever tickets were gathered, so callers can show both.
        return (orderedTickets, searchError);
    }
}
