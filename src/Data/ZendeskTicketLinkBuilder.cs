/*
 * Maps the string columns of ZendeskTicketLink for table creation, giving each a maximum length
 * and allowing null.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.Zendesk.Data;

public class ZendeskTicketLinkBuilder : NopEntityBuilder<ZendeskTicketLink>
{
    #region Methods

    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // IdempotencyKey is limited to 64 characters and TicketStatus to 50; Body and LastError
        // are not listed, so their column shape comes from the default mapping.
        table
            .WithColumn(ZendeskNames.RequesterEmailColumn).AsString(255).Nullable()
            .WithColumn(ZendeskNames.RequesterNameColumn).AsString(400).Nullable()
            .WithColumn(ZendeskNames.SubjectColumn).AsString(500).Nullable()
            .WithColumn(ZendeskNames.TicketStatusColumn).AsString(50).Nullable()
            .WithColumn(ZendeskNames.IdempotencyKeyColumn).AsString(64).Nullable()
            .WithColumn(ZendeskNames.ExternalIdColumn).AsString(255).Nullable();
    }

    #endregion
}
