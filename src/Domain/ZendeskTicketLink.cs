/*
 * Links local store, customer, order and return-request ids to a Zendesk ticket and user, with
 * requester, content, status, attempt and timestamp fields.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.Zendesk.Domain;

public class ZendeskTicketLink : BaseEntity
{
    public int StoreId { get; set; }
    public int CustomerId { get; set; }
    public int OrderId { get; set; }
    public int ReturnRequestId { get; set; }

    public long ZendeskTicketId { get; set; }
    public long ZendeskUserId { get; set; }

    public string RequesterEmail { get; set; }
    public string RequesterName { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public bool IsPublic { get; set; }

    /// <summary>
    /// Persisted integer backing for the Source enum property.
    /// </summary>
    public int SourceId { get; set; }
    public int StatusId { get; set; }
    public string TicketStatus { get; set; }
    public string IdempotencyKey { get; set; }
    public string ExternalId { get; set; }

    public int Attempts { get; set; }
    public string LastError { get; set; }
    public DateTime? NextAttemptOnUtc { get; set; }

    /// <summary>
    /// Nullable, unlike CreatedOnUtc and UpdatedOnUtc, so a row can exist without it.
    /// </summary>
    public DateTime? TicketCreatedOnUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    public int CreatedByCustomerId { get; set; }

    /// <summary>
    /// Casts without a range check, so an undefined SourceId reads back as an unnamed enum value;
    /// Status below works the same way.
    /// </summary>
    public ZendeskTicketSource Source
    {
        get => (ZendeskTicketSource)SourceId;
        set => SourceId = (int)value;
    }

    public ZendeskTicketLinkStatus Status
    {
        get => (ZendeskTicketLinkStatus)StatusId;
        set => StatusId = (int)value;
    }
}
