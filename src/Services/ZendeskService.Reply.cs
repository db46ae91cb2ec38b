/*
 * Posts a customer's public reply to a Zendesk ticket that customer requested, then refreshes
 * local state. GetCustomerTicketAsync both loads the ticket and confirms the customer's Zendesk
 * user is its requester, so a ticket owned by someone else looks the same as a missing one. The
 * update is sent over a live connection, and the cached ticket, comment list and requested-ticket
 * list are then cleared. On success the returned status is copied to the local ticket link and a
 * success entry is logged. On failure a warning is logged, and the caller is told whether Zendesk
 * refused the reply because the ticket is closed.
 */
using Nop.Core;
using Nop.Core.Domain.Customers;
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Infrastructure.Cache;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

public partial class ZendeskService : IZendeskService
{
    /// <summary>
    /// Posts a customer response to Zendesk ticket
    /// </summary>
    /// <param name="customer">The customer</param>
    /// <param name="ticketId">Zendesk ticket ID</param>
    /// <param name="text">Comment text</param>
    /// <returns>Tuple with error message and a flag whether the ticket is closed</returns>
    public async Task<(string Error, bool IsClosedError)> ReplyAsync(Customer customer, long ticketId, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return ("Comment cannot be empty.", false);

        // authorId is the customer's Zendesk user id as resolved by GetCustomerTicketAsync, and it
        // becomes the comment author below.
        var (existing, _, _, authorId, error) = await GetCustomerTicketAsync(customer, ticketId);
        // GetCustomerTicketAsync returns a null error for a not-found ticket or a ticket owned by
        // another requester, so both cases fall back to the generic message.
        if (existing == null)
            return (error ?? "Ticket was not found.", false);

        // A closed ticket cannot take comments, so the caller gets IsClosedError true with no
        // error text and no request is made.
        if (string.Equals(existing.Status, ZendeskDefaults.StatusClosed, StringComparison.InvariantCultureIgnoreCase))
            return (null, true);

        var storeId = await GetCustomerStoreIdAsync(customer);

        var (settings, connection, connectionError) = await GetLiveConnectionAsync(storeId);
        if (connection == null)
            return (connectionError, false);

        // Solved and hold tickets are reopened by sending status "open". For any other status,
        // Status is left null.
        var reopen = string.Equals(existing.Status, "solved", StringComparison.InvariantCultureIgnoreCase)
            || string.Equals(existing.Status, "hold", StringComparison.InvariantCultureIgnoreCase);
        var updateRequest = new ZendeskTicket
        {
            Comment = new ZendeskComment
            {
                Body = CommonHelper.EnsureMaximumLength(text.Trim(), ZendeskDefaults.MaxMessageLength),
                Public = true,
                AuthorId = authorId
            },
            Status = reopen ? "open" : null
        };
        var response = await _zendeskHttpClient.UpdateTicketAsync(connection, ticketId, updateRequest);

        // The caches are cleared before the success check, so the next read after a failed post
        // also goes back to Zendesk.
        await _staticCacheManager.RemoveAsync(ZendeskCacheKeys.TicketCacheKey, connection.AccountKey, ticketId);
        await _staticCacheManager.RemoveAsync(ZendeskCacheKeys.CommentsCacheKey, connection.AccountKey, ticketId);
        await _staticCacheManager.RemoveAsync(ZendeskCacheKeys.RequestedTicketsCacheKey, connection.AccountKey, authorId);

        if (!response.IsSuccess)
        {
            await _logService.LogAsync(settings, storeId, ZendeskLogType.Ticket, ZendeskLogLevel.Warning,
                $"Failed to post customer response (Customer: {customer.Email}, TicketId: {ticketId}). Details: {response.Error}",
                response.FormatDetails(), customer.Id, ticketId: ticketId);

            // A validation error whose body mentions "closed" covers a ticket that was closed
            // after the status check above, and it is reported the same way as the early closed
            // case.
            var isClosedError = response.IsValidationError && response.Body?.Contains("closed", StringComparison.InvariantCultureIgnoreCase) == true;
            return (isClosedError ? null : response.Error, isClosedError);
        }

        var ticketLink = await _ticketLinkService.GetByZendeskTicketIdAsync(ticketId);
        // Some tickets have no local link, and a response may carry no status, so the stored
        // status is only updated when both are present.
        if (ticketLink != null && response.Data?.Ticket?.Status != null)
        {
            ticketLink.TicketStatus = response.Data.Ticket.Status;
            await _ticketLinkService.UpdateAsync(ticketLink);
        }

        await _logService.LogAsync(settings, storeId, ZendeskLogType.Ticket, ZendeskLogLevel.Success,
            $"{customer.Email} replied to the ticket #{ticketId}",
            response.FormatDetails(), customer.Id, ticketId: ticketId);

        return (null, false);
    }
}
