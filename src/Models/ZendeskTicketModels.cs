/*
 * Carries data between the admin controllers and views for the ticket screens. The search model
 * holds filter values along with the option lists for its dropdowns, and the list model pages
 * ticket links. The order card bundles ticket summaries, queued links, permission flags and an
 * error text, and the create model holds input for a new ticket. The types hold no logic; the
 * constructors only start each list empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Zendesk.Models;

public record ZendeskTicketSearchModel : BaseSearchModel
{
    /// <summary>
    /// The lists start empty rather than null, so a view can enumerate them even if the caller
    /// fills none.
    /// </summary>
    public ZendeskTicketSearchModel()
    {
        AvailableStatuses = new List<SelectListItem>();
        AvailableSources = new List<SelectListItem>();
        AvailableStores = new List<SelectListItem>();
    }

    /// <summary>
    /// Each int filter is labelled from a locale resource key and is chosen from the option list
    /// declared after it.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Search.Status")]
    public int StatusId { get; set; }

    public IList<SelectListItem> AvailableStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Search.Source")]
    public int SourceId { get; set; }

    public IList<SelectListItem> AvailableSources { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Search.Store")]
    public int StoreId { get; set; }

    public IList<SelectListItem> AvailableStores { get; set; }

    /// <summary>
    /// Nullable, so a blank box binds to null instead of 0; the Int32Nullable hint selects an
    /// editor that allows an empty value.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.Ticket.Search.Email")]
    public string Email { get; set; }
}

/// <summary>
/// Paging fields and the item collection all come from BasePagedListModel.
/// </summary>
public record ZendeskTicketListModel : BasePagedListModel<ZendeskTicketLinkModel>;

public record ZendeskTicketSummaryModel : BaseNopModel
{
    public long Id { get; set; }

    public string Subject { get; set; }

    public string StatusCode { get; set; }

    public string Status { get; set; }

    /// <summary>
    /// Either timestamp may be null, so views must handle a missing date.
    /// </summary>
    public DateTime? CreatedOn { get; set; }

    public DateTime? UpdatedOn { get; set; }

    public string Url { get; set; }
}

public record ZendeskOrderCardModel : BaseNopModel
{
    /// <summary>
    /// An order with no tickets still gets empty lists, never null ones.
    /// </summary>
    public ZendeskOrderCardModel()
    {
        Tickets = new List<ZendeskTicketSummaryModel>();
        QueuedTickets = new List<ZendeskTicketLinkModel>();
    }

    public int OrderId { get; set; }

    public string CustomOrderNumber { get; set; }

    public int CustomerId { get; set; }

    public bool IsEnabled { get; set; }

    public bool CanEdit { get; set; }

    public bool CanViewList { get; set; }

    public IList<ZendeskTicketSummaryModel> Tickets { get; set; }

    public IList<ZendeskTicketLinkModel> QueuedTickets { get; set; }

    public string Error { get; set; }
}

public record ZendeskCreateTicketModel : BaseNopModel
{
    public int CustomerId { get; set; }

    public int OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.CreateTicket.Subject")]
    public string Subject { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.CreateTicket.Message")]
    public string Message { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Zendesk.CreateTicket.Internal")]
    public bool IsInternal { get; set; }
}
