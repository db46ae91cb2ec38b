/*
 * Plain data holders for a customer's support pages: a list model carrying ticket rows, and a
 * detail model carrying the ticket's comments, each comment with its attachments, plus a reply
 * form. Nothing here computes anything; the constructors only pre-fill collections and the reply
 * object.
 */
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Zendesk.Models;

public record CustomerTicketsModel : BaseNopModel
{
    /// <summary>
    /// Starts with an empty list, so a customer with no tickets yields zero rows instead of null.
    /// </summary>
    public CustomerTicketsModel()
    {
        Tickets = new List<CustomerTicketItemModel>();
    }

    public IList<CustomerTicketItemModel> Tickets { get; set; }
    public bool AllowNewTickets { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
}

public record CustomerTicketItemModel : BaseNopModel
{
    public long Id { get; set; }
    public string? Subject { get; set; }
    public string? StatusCode { get; set; }
    public string? Status { get; set; }
    public DateTime? CreatedOn { get; set; }
    public DateTime? UpdatedOn { get; set; }
    public bool IsQueued { get; set; }
}

public record CustomerTicketDetailsModel : BaseNopModel
{
    public CustomerTicketDetailsModel()
    {
        Comments = new List<CustomerTicketCommentModel>();
        // Reply is created up front, whatever AllowReply holds.
        Reply = new ReplyModel();
    }

    public long Id { get; set; }
    public string? Subject { get; set; }
    public string? StatusCode { get; set; }
    public string? Status { get; set; }
    public DateTime? CreatedOn { get; set; }
    public DateTime? UpdatedOn { get; set; }
    public IList<CustomerTicketCommentModel> Comments { get; set; }
    /// <summary>
    /// IsClosed, AllowReply and AllowNewTickets are separate flags; nothing in this record ties one
    /// to another.
    /// </summary>
    public bool IsClosed { get; set; }
    public bool AllowReply { get; set; }
    public bool AllowNewTickets { get; set; }
    public ReplyModel Reply { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
}

public record CustomerTicketCommentModel : BaseNopModel
{
    public CustomerTicketCommentModel()
    {
        Attachments = new List<CustomerTicketAttachmentModel>();
    }

    public string? AuthorName { get; set; }
    public bool IsCustomer { get; set; }
    public DateTime? CreatedOn { get; set; }
    public string? BodyHtml { get; set; }
    public IList<CustomerTicketAttachmentModel> Attachments { get; set; }
}

public record CustomerTicketAttachmentModel : BaseNopModel
{
    public string? FileName { get; set; }
    public string? Url { get; set; }
    /// <summary>
    /// Size is text rather than a number, so any formatting happens before it is set.
    /// </summary>
    public string? Size { get; set; }
}
