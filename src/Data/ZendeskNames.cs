/*
 * Holds the table and column names the plugin's data code uses; the table names are fixed strings,
 * while the column names come from domain property names.
 */
namespace MelveVo.Plugin.Misc.Zendesk.Data;

/// <summary>
/// Table and column names of the plugin's tables
/// </summary>
public static class ZendeskNames
{
    public const string CustomerLinkTable = "Customer";
    public const string TicketLinkTable = "Ticket";
    /// <summary>
    /// nameof is resolved at compile time, so renaming the domain property renames this column
    /// constant too, and any code using the constant follows it.
    /// </summary>
    public const string LogMessageColumn = nameof(Domain.ZendeskLog.Message);
    public const string StateNameColumn = nameof(Domain.ZendeskState.Name);
    public const string StateValueColumn = nameof(Domain.ZendeskState.Value);
    public const string RequesterEmailColumn = nameof(Domain.ZendeskTicketLink.RequesterEmail);
    public const string RequesterNameColumn = nameof(Domain.ZendeskTicketLink.RequesterName);
    public const string SubjectColumn = nameof(Domain.ZendeskTicketLink.Subject);
    public const string TicketStatusColumn = nameof(Domain.ZendeskTicketLink.TicketStatus);
    public const string IdempotencyKeyColumn = nameof(Domain.ZendeskTicketLink.IdempotencyKey);
    public const string ExternalIdColumn = nameof(Domain.ZendeskTicketLink.ExternalId);
}
