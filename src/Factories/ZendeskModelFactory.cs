/*
 * Turns plugin link records and ticket, comment and user data into view models for the admin pages
 * and the customer account. Dates are converted from UTC, or from text parsed by
 * ZendeskHttpClient.ParseDateTime, into the current user's time through the date-time helper.
 * Ticket status codes become localized resource text, falling back to the raw code. Ticket and
 * user URLs come from IZendeskService using the settings passed in. The methods keep no state of
 * their own beyond the injected services, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Models;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Helpers;
using Nop.Services.Html;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.Zendesk.Factories
{
    public class ZendeskModelFactory
    {
        #region Fields

        protected readonly IDateTimeHelper _dateTimeHelper;
        protected readonly IHtmlFormatter _htmlFormatter;
        protected readonly ILocalizationService _localizationService;
        protected readonly IZendeskService _zendeskService;

        #endregion

        #region Ctor

        public ZendeskModelFactory(IDateTimeHelper dateTimeHelper,
            IHtmlFormatter htmlFormatter,
            ILocalizationService localizationService,
            IZendeskService zendeskService)
        {
            _dateTimeHelper = dateTimeHelper;
            _htmlFormatter = htmlFormatter;
            _localizationService = localizationService;
            _zendeskService = zendeskService;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Null passes through as null; otherwise the value is treated as UTC and converted to the
        /// user's time zone.
        /// </summary>
        protected virtual async Task<DateTime?> GetLocalDateAsync(DateTime? utcDate)
        {
            return utcDate == null
                ? null
                : await _dateTimeHelper.ConvertToUserTimeAsync(utcDate.Value, DateTimeKind.Utc);
        }

        /// <summary>
        /// Parsing is left to the HTTP client, and its result goes through the UTC overload above.
        /// </summary>
        protected virtual async Task<DateTime?> GetLocalDateAsync(string zendeskDate)
        {
            return await GetLocalDateAsync(ZendeskHttpClient.ParseDateTime(zendeskDate));
        }

        /// <summary>
        /// Below 1048576 bytes the size is shown in whole KB by integer division and is never less
        /// than 1, so 500 bytes gives "1 KB" and 5000 gives "4 KB". From that size up it is shown
        /// in MB with at most one decimal, so 1572864 gives "1.5 MB". The comma replacement keeps a
        /// dot as the decimal separator in cultures that write a comma.
        /// </summary>
        protected static string FormatSize(long? bytes)
        {
            if (bytes == null)
                return null;

            return bytes.Value < 1048576
                ? $"{Math.Max(1, bytes.Value / 1024)} KB"
                : $"{(double)bytes.Value / 1024 / 1024:0.#} MB".Replace(',', '.');
        }

        #endregion

        #region Ticket status

        /// <summary>
        /// A blank status is treated as "open"; otherwise the code is trimmed, lowercased and
        /// appended to the resource prefix before lookup. If the lookup yields nothing or just
        /// echoes the key back, the code itself is returned, so " Pending " becomes "pending" when
        /// no resource exists.
        /// </summary>
        public virtual async Task<string> GetTicketStatusTextAsync(string status)
        {
            var code = string.IsNullOrWhiteSpace(status) ? "open" : status.Trim().ToLowerInvariant();
            var key = ZendeskDefaults.StatusResourcePrefix + code;
            var text = await _localizationService.GetResourceAsync(key);

            return string.IsNullOrEmpty(text) || text.Equals(key, StringComparison.InvariantCultureIgnoreCase)
                ? code
                : text;
        }

        #endregion

        #region Administration

        /// <summary>
        /// Customer may be null, in which case the name is null and the email falls back to the one
        /// stored on the link. The next attempt time is shown only while the link has no job id;
        /// once it is in an API job, InJob is set and the time is left null.
        /// </summary>
        public virtual async Task<ZendeskCustomerSyncModel> PrepareCustomerSyncModelAsync(
            ZendeskCustomerLink link, Customer customer, string storeName, ZendeskSettings settings)
        {
            return new ZendeskCustomerSyncModel
            {
                Id = link.Id,
                CustomerId = link.CustomerId,
                CustomerName = customer == null
                    ? null
                    : $"{customer.FirstName} {customer.LastName}".Trim(),
                Email = customer?.Email ?? link.Email,
                StoreName = storeName,
                ZendeskUserId = link.ZendeskUserId,
                ZendeskUserUrl = _zendeskService.GetUserUrl(settings, link.ZendeskUserId),
                StatusId = link.StatusId,
                Status = await _localizationService.GetLocalizedEnumAsync(link.Status),
                LastSource = await _localizationService.GetLocalizedEnumAsync(link.LastSource),
                Attempts = link.Attempts,
                LastError = link.LastError,
                NextAttemptOn = string.IsNullOrEmpty(link.JobId) ? await GetLocalDateAsync(link.NextAttemptOnUtc) : null,
                SyncedOn = await GetLocalDateAsync(link.SyncedOnUtc),
                InJob = !string.IsNullOrEmpty(link.JobId)
            };
        }

        /// <summary>
        /// The order number falls back to the numeric order id when no order is passed, and to null
        /// when the id is 0 or less. TicketStatus stays null when the link has none, instead of
        /// taking the "open" default from the status lookup. CreatedOn can be unwrapped because a
        /// non-nullable UTC date always yields a value. CanRetry is true only for Failed and
        /// Abandoned links.
        /// </summary>
        public virtual async Task<ZendeskTicketLinkModel> PrepareTicketLinkModelAsync(
            ZendeskTicketLink link, Order order, string storeName, ZendeskSettings settings)
        {
            return new ZendeskTicketLinkModel
            {
                Id = link.Id,
                StoreName = storeName,
                CustomerId = link.CustomerId,
                OrderId = link.OrderId,
                CustomOrderNumber = order?.CustomOrderNumber ?? (link.OrderId > 0 ? link.OrderId.ToString() : null),
                ZendeskTicketId = link.ZendeskTicketId,
                ZendeskTicketUrl = _zendeskService.GetTicketUrl(settings, link.ZendeskTicketId),
                Subject = link.Subject,
                RequesterEmail = link.RequesterEmail,
                RequesterName = link.RequesterName,
                SourceId = link.SourceId,
                Source = await _localizationService.GetLocalizedEnumAsync(link.Source),
                StatusId = link.StatusId,
                Status = await _localizationService.GetLocalizedEnumAsync(link.Status),
                TicketStatus = string.IsNullOrEmpty(link.TicketStatus) ? null : await GetTicketStatusTextAsync(link.TicketStatus),
                Attempts = link.Attempts,
                LastError = link.LastError,
                NextAttemptOn = await GetLocalDateAsync(link.NextAttemptOnUtc),
                CreatedOn = (await GetLocalDateAsync(link.CreatedOnUtc)).Value,
                IsPublic = link.IsPublic,
                CanRetry = link.Status == ZendeskTicketLinkStatus.Failed || link.Status == ZendeskTicketLinkStatus.Abandoned
            };
        }

        #endregion

        #region Customer account

        /// <summary>
        /// A missing ticket id becomes 0, both in the model and in the URL request.
        /// </summary>
        public virtual async Task<ZendeskTicketSummaryModel> PrepareTicketSummaryAsync(ZendeskTicket ticket, ZendeskSettings settings)
        {
            return new ZendeskTicketSummaryModel
            {
                Id = ticket.Id ?? 0,
                Subject = ticket.Subject,
                StatusCode = ticket.Status,
                Status = await GetTicketStatusTextAsync(ticket.Status),
                CreatedOn = await GetLocalDateAsync(ticket.CreatedAt),
                UpdatedOn = await GetLocalDateAsync(ticket.UpdatedAt),
                Url = _zendeskService.GetTicketUrl(settings, ticket.Id ?? 0)
            };
        }

        /// <summary>
        /// Queued links come first, then Zendesk tickets, each in the order given; nothing is
        /// sorted or de-duplicated here, and a null list is treated as empty.
        /// </summary>
        public virtual async Task<IList<CustomerTicketItemModel>> PrepareCustomerTicketItemsAsync(
            IList<ZendeskTicket> tickets, IList<ZendeskTicketLink> queuedLinks)
        {
            var items = new List<CustomerTicketItemModel>();
            var queuedText = await _localizationService.GetResourceAsync(ZendeskDefaults.StatusQueuedResourceKey);

            // Requests that were accepted by plugin but Zendesk has not created a ticket for yet.
            foreach (var link in queuedLinks ?? new List<ZendeskTicketLink>())
            {
                // Queued items reuse the queued resource key as their status code and set no Id,
                // since no ticket exists for them yet.
                items.Add(new CustomerTicketItemModel
                {
                    Subject = link.Subject,
                    StatusCode = ZendeskDefaults.StatusQueuedResourceKey,
                    Status = queuedText,
                    CreatedOn = await GetLocalDateAsync(link.CreatedOnUtc),
                    UpdatedOn = await GetLocalDateAsync(link.UpdatedOnUtc),
                    IsQueued = true
                });
            }

            foreach (var ticket in tickets ?? new List<ZendeskTicket>())
            {
                items.Add(new CustomerTicketItemModel
                {
                    Id = ticket.Id ?? 0,
                    Subject = ticket.Subject,
                    StatusCode = ticket.Status,
                    Status = await GetTicketStatusTextAsync(ticket.Status),
                    CreatedOn = await GetLocalDateAsync(ticket.CreatedAt),
                    UpdatedOn = await GetLocalDateAsync(ticket.UpdatedAt)
                });
            }

            return items;
        }

        public virtual async Task<CustomerTicketDetailsModel> PrepareCustomerTicketDetailsAsync(
            ZendeskTicket ticket,
            IList<ZendeskComment> comments,
            IList<ZendeskUser> users,
            long customerUserId,
            ZendeskSettings settings)
        {
            var youText = await _localizationService.GetResourceAsync(ZendeskDefaults.CommentYouResourceKey);
            var agentText = await _localizationService.GetResourceAsync(ZendeskDefaults.CommentAgentResourceKey);

            // Users without an id are dropped, and when several share an id the first one wins, so
            // duplicates cannot make ToDictionary throw.
            var usersById = (users ?? new List<ZendeskUser>())
                .Where(user => user.Id.HasValue)
                .GroupBy(user => user.Id.Value)
                .ToDictionary(group => group.Key, group => group.First());

            // IsClosed compares the status with the closed constant ignoring case; the reply and
            // new-ticket flags come straight from the settings.
            var model = new CustomerTicketDetailsModel
            {
                Id = ticket.Id ?? 0,
                Subject = ticket.Subject,
                StatusCode = ticket.Status,
                Status = await GetTicketStatusTextAsync(ticket.Status),
                CreatedOn = await GetLocalDateAsync(ticket.CreatedAt),
                UpdatedOn = await GetLocalDateAsync(ticket.UpdatedAt),
                IsClosed = string.Equals(ticket.Status, ZendeskDefaults.StatusClosed, StringComparison.InvariantCultureIgnoreCase),
                AllowReply = settings.AllowCustomerReplies,
                AllowNewTickets = settings.AllowNewTicketsFromAccount
            };

            // The reply form carries this ticket's id, so a posted reply is tied to the ticket
            // being shown.
            model.Reply.TicketId = model.Id;

            foreach (var comment in comments ?? new List<ZendeskComment>())
            {
                // A comment counts as the customer's only when its author id is present and equals
                // customerUserId.
                var isCustomer = comment.AuthorId == customerUserId
                                 && comment.AuthorId != null;
                var author = comment.AuthorId == null
                    ? null
                    : usersById.GetValueOrDefault(comment.AuthorId.Value);

                // The customer's own comments show the localized "you" text; other authors show
                // their Zendesk name, or the localized agent text when the author is not among the
                // users or has a blank name.
                var authorName = isCustomer
                    ? youText
                    : string.IsNullOrWhiteSpace(author?.Name)
                        ? agentText
                        : author.Name;

                // Body is preferred, and PlainBody is used only when Body is null or empty; a null
                // result is formatted as an empty string.
                var text = string.IsNullOrEmpty(comment.Body) ? comment.PlainBody : comment.Body;

                var item = new CustomerTicketCommentModel
                {
                    AuthorName = authorName,
                    IsCustomer = isCustomer,
                    CreatedOn = await GetLocalDateAsync(comment.CreatedAt),
                    BodyHtml = _htmlFormatter.FormatText(text ?? string.Empty, false, true, false, false, false, false)
                };

                foreach (var attachment in comment.Attachments ?? new List<ZendeskAttachment>())
                {
                    if (string.IsNullOrWhiteSpace(attachment.ContentUrl) ||
                        !attachment.ContentUrl.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    item.Attachments.Add(new CustomerTicketAttachmentModel
                    {
                        FileName = string.IsNullOrWhiteSpace(attachment.FileName) ? "attachment" : attachment.FileName,
                        Url = attachment.ContentUrl,
                        Size = FormatSize(attachment.Size)
                    });
                }

                model.Comments.Add(item);
            }

            return model;
        }

        #endregion
    }
}
