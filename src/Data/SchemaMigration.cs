/*
 * Creates the plugin's three tables (customer links, ticket links and log entries) with their
 * secondary indexes, and removes the tables on rollback. Up first queues any missing table and
 * then any missing index. Every step checks for the object first, so running it against a database
 * that already holds some of them only adds what is absent. Table names come from the same name
 * mapping that TableFor uses, so the existence checks and index targets match the created tables.
 * Down drops the tables in the reverse order of creation.
 */
using FluentMigrator;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using MelveVo.Plugin.Misc.Zendesk.Domain;

namespace MelveVo.Plugin.Misc.Zendesk.Data;

/// <summary>
/// Represents the base schema migration.
/// </summary>
[NopMigration("2026/10/24 11:37:52:8264193", "MelveVo.Zendesk base schema", MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
    /// <summary>
    /// Resolved through the name compatibility mapping on each access instead of being fixed
    /// strings, so a remapped entity name reaches every existence check, index and drop below.
    /// </summary>
    private static string _customerLinkTableName => NameCompatibilityManager.GetTableName(typeof(ZendeskCustomerLink));
    private static string _ticketLinkTableName => NameCompatibilityManager.GetTableName(typeof(ZendeskTicketLink));
    private static string _logTableName => NameCompatibilityManager.GetTableName(typeof(ZendeskLog));

    /// <summary>
    /// Up looks indexes up by these exact names, so renaming a constant makes Up create another
    /// index under the new name while the old one stays in place.
    /// </summary>
    private const string IX_CustomerLink_CustomerId = "IX_ZENDATRA_ZD_Customer_CustomerId";
    private const string IX_CustomerLink_StoreId_StatusId = "IX_ZENDATRA_ZD_Customer_StoreId_StatusId";
    private const string IX_CustomerLink_ZendeskUserId = "IX_ZENDATRA_ZD_Customer_ZendeskUserId";
    private const string IX_CustomerLink_Email = "IX_ZENDATRA_ZD_Customer_Email";
    private const string IX_CustomerLink_JobId = "IX_ZENDATRA_ZD_Customer_JobId";

    private const string IX_TicketLink_OrderId = "IX_ZENDATRA_ZD_Ticket_OrderId";
    private const string IX_TicketLink_CustomerId = "IX_ZENDATRA_ZD_Ticket_CustomerId";
    private const string IX_TicketLink_StoreId_StatusId = "IX_ZENDATRA_ZD_Ticket_StoreId_StatusId";
    private const string IX_TicketLink_ZendeskTicketId = "IX_ZENDATRA_ZD_Ticket_ZendeskTicketId";
    private const string IX_TicketLink_ExternalId = "IX_ZENDATRA_ZD_Ticket_ExternalId";

    private const string IX_Log_CreatedOnUtc = "IX_ZENDATRA_ZD_Log_CreatedOnUtc";
    private const string IX_Log_CustomerId = "IX_ZENDATRA_ZD_Log_CustomerId";
    private const string IX_Log_OrderId = "IX_ZENDATRA_ZD_Log_OrderId";

    /// <summary>
    /// Collect the UP migration expressions.
    /// </summary>
    public override void Up()
    {
        #region Tables

        // Tables are queued before any index because each index targets a table that may only be
        // created here; for a missing table the index check finds nothing, so the index creation
        // is queued behind the table.
        if (!Schema.Table(_customerLinkTableName).Exists())
            Create.TableFor<ZendeskCustomerLink>();

        if (!Schema.Table(_ticketLinkTableName).Exists())
            Create.TableFor<ZendeskTicketLink>();

        if (!Schema.Table(_logTableName).Exists())
            Create.TableFor<ZendeskLog>();

        #endregion

        #region Customer link table

        // Unique on CustomerId allows at most one customer link row per customer, and the database
        // rejects a second row for the same customer.
        if (!Schema.Table(_customerLinkTableName).Index(IX_CustomerLink_CustomerId).Exists())
            Create.Index(IX_CustomerLink_CustomerId).OnTable(_customerLinkTableName)
                .OnColumn(nameof(ZendeskCustomerLink.CustomerId)).Ascending().WithOptions().Unique().WithOptions().NonClustered();

        // The composite index orders by StoreId and then StatusId, so it serves filters on store
        // alone or on store and status together, but not on status alone.
        if (!Schema.Table(_customerLinkTableName).Index(IX_CustomerLink_StoreId_StatusId).Exists())
            Create.Index(IX_CustomerLink_StoreId_StatusId).OnTable(_customerLinkTableName)
                .OnColumn(nameof(ZendeskCustomerLink.StoreId)).Ascending()
                .OnColumn(nameof(ZendeskCustomerLink.StatusId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(_customerLinkTableName).Index(IX_CustomerLink_ZendeskUserId).Exists())
            Create.Index(IX_CustomerLink_ZendeskUserId).OnTable(_customerLinkTableName)
                .OnColumn(nameof(ZendeskCustomerLink.ZendeskUserId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(_customerLinkTableName).Index(IX_CustomerLink_Email).Exists())
            Create.Index(IX_CustomerLink_Email).OnTable(_customerLinkTableName)
                .OnColumn(nameof(ZendeskCustomerLink.Email)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(_customerLinkTableName).Index(IX_CustomerLink_JobId).Exists())
            Create.Index(IX_CustomerLink_JobId).OnTable(_customerLinkTableName)
                .OnColumn(nameof(ZendeskCustomerLink.JobId)).Ascending().WithOptions().NonClustered();

        #endregion

        #region Ticket link table

        // None of the ticket link indexes is unique, unlike the customer index above, so several
        // ticket link rows may share an order, customer, ticket or external id.
        if (!Schema.Table(_ticketLinkTableName).Index(IX_TicketLink_OrderId).Exists())
            Create.Index(IX_TicketLink_OrderId).OnTable(_ticketLinkTableName)
                .OnColumn(nameof(ZendeskTicketLink.OrderId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(_ticketLinkTableName).Index(IX_TicketLink_CustomerId).Exists())
            Create.Index(IX_TicketLink_CustomerId).OnTable(_ticketLinkTableName)
                .OnColumn(nameof(ZendeskTicketLink.CustomerId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(_ticketLinkTableName).Index(IX_TicketLink_StoreId_StatusId).Exists())
            Create.Index(IX_TicketLink_StoreId_StatusId).OnTable(_ticketLinkTableName)
                .OnColumn(nameof(ZendeskTicketLink.StoreId)).Ascending()
                .OnColumn(nameof(ZendeskTicketLink.StatusId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(_ticketLinkTableName).Index(IX_TicketLink_ZendeskTicketId).Exists())
            Create.Index(IX_TicketLink_ZendeskTicketId).OnTable(_ticketLinkTableName)
                .OnColumn(nameof(ZendeskTicketLink.ZendeskTicketId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(_ticketLinkTableName).Index(IX_TicketLink_ExternalId).Exists())
            Create.Index(IX_TicketLink_ExternalId).OnTable(_ticketLinkTableName)
                .OnColumn(nameof(ZendeskTicketLink.ExternalId)).Ascending().WithOptions().NonClustered();

        #endregion

        #region Log table

        // This is the one descending index, so listing log entries newest first can read it in
        // stored order.
        if (!Schema.Table(_logTableName).Index(IX_Log_CreatedOnUtc).Exists())
            Create.Index(IX_Log_CreatedOnUtc).OnTable(_logTableName)
                .OnColumn(nameof(ZendeskLog.CreatedOnUtc)).Descending().WithOptions().NonClustered();

        if (!Schema.Table(_logTableName).Index(IX_Log_CustomerId).Exists())
            Create.Index(IX_Log_CustomerId).OnTable(_logTableName)
                .OnColumn(nameof(ZendeskLog.CustomerId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(_logTableName).Index(IX_Log_OrderId).Exists())
            Create.Index(IX_Log_OrderId).OnTable(_logTableName)
                .OnColumn(nameof(ZendeskLog.OrderId)).Ascending().WithOptions().NonClustered();

        #endregion
    }

    /// <summary>
    /// Collect the DOWN migration expressions.
    /// </summary>
    public override void Down()
    {
        // Tables are dropped in the reverse order of Up, and dropping a table also removes the
        // indexes built on it, so no index is deleted separately.
        if (Schema.Table(_logTableName).Exists())
            Delete.Table(_logTableName);

        if (Schema.Table(_ticketLinkTableName).Exists())
            Delete.Table(_ticketLinkTableName);

        if (Schema.Table(_customerLinkTableName).Exists())
            Delete.Table(_customerLinkTableName);
    }
}
