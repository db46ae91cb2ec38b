/*
 * Sends one queued ticket link to Zendesk and settles it through CompleteTicketAsync or
 * FailTicketAsync. The steps run in order. A link already created returns at once, and a link with
 * no requester email fails. Return-request text is rebuilt and the related order loaded. On a
 * retry, Zendesk is first searched by external id, so a ticket created by an earlier attempt whose
 * response was lost is adopted instead of duplicated. Only then is the requester resolved and the
 * ticket created under an idempotency key, with one retry using a fresh key when Zendesk reports
 * the key as already taken.
 */
using System.Security.Cryptography;
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using DomainStore = Nop.Core.Domain.Stores.Store;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

/// <summary>
///     Creates Zendesk tickets and protects retries from duplicates.
/// </summary>
public partial class ZendeskService : IZendeskService
{
    /// <summary>
    ///     Builds the initial ticket, handles conflicts and records the outcome.
    /// </summary>
    protected virtual async Task<SendOutcome> SendTicketAsync(ZendeskTicketLink link, ZendeskSettings settings, ZendeskConnection connection, int timeoutSeconds)
    {
        // A link that already has a Zendesk ticket id counts as done, and no request is made.
        if (link.Status == ZendeskTicketLinkStatus.Created && link.ZendeskTicketId > 0)
        {
            return SendOutcome.Success();
        }

        if (string.IsNullOrWhiteSpace(link.RequesterEmail))
        {
            // A missing email is passed as non-retryable, because retrying cannot supply one.
            return await FailTicketAsync(link, settings, "MelveVo.Zendesk.Error.CustomerEmailMissing", null, false, false, null);
        }

        Order? order = null;

        // Return-request links get their subject and body regenerated from current data, which
        // overwrites the stored text. The order found this way takes precedence over link.OrderId.
        if (link.ReturnRequestId > 0)
        {
            var returnRequest = await _returnRequestService.GetReturnRequestByIdAsync(link.ReturnRequestId);

            if (returnRequest is not null)
            {
                (link.Subject, link.Body, order) = await BuildReturnRequestTextAsync(returnRequest);
            }
        }

        if (order is null && link.OrderId > 0)
        {
            order = await _orderService.GetOrderByIdAsync(link.OrderId);
        }

        // Only links that have failed before are searched. A first attempt goes straight to
        // creation.
        if (link.Attempts > 0 && !string.IsNullOrEmpty(link.ExternalId))
        {
            var search = await _zendeskHttpClient.GetTicketsByExternalIdAsync(connection, link.ExternalId, timeoutSeconds);

            if (search.IsConnectionProblem)
            {
                // A connection problem during the search postpones the link without counting an
                // attempt, honouring any retry time Zendesk supplied.
                return await FailTicketAsync(link, settings, search.Error!, null, true, true, search.RetryAtUtc);
            }

            // Any ticket with a positive id under this external id is treated as the one created
            // earlier, and the log marks it as found after a timeout.
            var ticket = search.Data?.Tickets?.FirstOrDefault(ticket => ticket.Id > 0);

            if (ticket is not null)
            {
                return await CompleteTicketAsync(link, ticket, settings, connection, search.FormatDetails(), true);
            }
        }

        var (requesterId, requesterResult) = await EnsureRequesterAsync(link, settings, connection, timeoutSeconds);

        // Requester failures are retryable unless Zendesk reported a validation error. A null
        // response also counts as retryable, because the null-conditional comparison with true
        // yields true.
        if (requesterId <= 0)
        {
            return await FailTicketAsync(link, settings, $"MelveVo.Zendesk.Error.RequesterFailed {link.RequesterEmail}. {requesterResult?.Error}", requesterResult?.FormatDetails(), requesterResult?.IsValidationError != true, requesterResult?.IsConnectionProblem == true, requesterResult?.RetryAtUtc);
        }

        var ticketDraft = BuildTicket(link, settings, requesterId, order);

        // The key is made once and kept on the link, so a retry sends the same key as the attempt
        // before it.
        if (string.IsNullOrEmpty(link.IdempotencyKey))
        {
            link.IdempotencyKey = Guid.NewGuid().ToString("N");
        }

        var result = await _zendeskHttpClient.CreateTicketAsync(connection, ticketDraft, link.IdempotencyKey, timeoutSeconds);

        // On a 400 whose body says the key "has already been taken", a new key is saved to the
        // link before the single second create, so later retries use the new key.
        if (!result.IsSuccess && result.StatusCode == 400 && (result.Body?.Contains("has already been taken", StringComparison.InvariantCultureIgnoreCase) ?? false))
        {
            link.IdempotencyKey = Guid.NewGuid().ToString("N");
            await _ticketLinkService.UpdateAsync(link);
            result = await _zendeskHttpClient.CreateTicketAsync(connection, ticketDraft, link.IdempotencyKey, timeoutSeconds);
        }

        if (result.IsSuccess && result.Data?.Ticket is { } createdTicket && createdTicket.Id > 0)
        {
            return await CompleteTicketAsync(link, createdTicket, settings, connection, result.FormatDetails(), false);
        }

        // A success without a usable ticket id is still recorded as a failure, under its own
        // resource key.
        var error = result.IsSuccess ? "MelveVo.Zendesk.Error.UnexpectedSuccessEmptyBody" : result.Error;

        // Validation errors are not retryable, and connection problems take the postpone path in
        // FailTicketAsync.
        return await FailTicketAsync(link, settings, error, result.FormatDetails(), !result.IsValidationError, result.IsConnectionProblem, result.RetryAtUtc);
    }
}
