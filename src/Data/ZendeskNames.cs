namespace MelveVo.Plugin.Misc.Zendesk.Data;

/// <summary>
/// Table and column names of the plugin's tables
/// </summary>
public static class ZendeskNames
{
    public const string CustomerLinkTable = "Customer";
    public const string TicketLinkTable = "Ticket";
    public const string LogColumn = nameof(Domain.ZendeskLog.Message);
    public const string StateNameColumn = nameof(Domain.ZendeskState.Name);
    public const string StateValueColumn = nameof(Domain.ZendeskState.Value);
    public const string TicketLinkColumn1 = nameof(Domain.ZendeskTicketLink.RequesterEmail);
    public const string TicketLinkColumn2 = nameof(Domain.ZendeskTicketLink.RequesterName);
    public const string TicketLinkColumn3 = nameof(Domain.ZendeskTicketLink.Subject);
    public const string TicketLinkColumn4 = nameof(Domain.ZendeskTicketLink.TicketStatus);
    public const string TicketLinkColumn5 = nameof(Domain.ZendeskTicketLink.IdempotencyKey);
    public const string TicketLinkColumn6 = nameof(Domain.ZendeskTicketLink.ExternalId);
}
