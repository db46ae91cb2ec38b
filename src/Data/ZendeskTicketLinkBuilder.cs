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
        table
            .WithColumn(ZendeskNames.TicketLinkColumn1).AsString(255).Nullable()
            .WithColumn(ZendeskNames.TicketLinkColumn2).AsString(400).Nullable()
            .WithColumn(ZendeskNames.TicketLinkColumn3).AsString(500).Nullable()
            .WithColumn(ZendeskNames.TicketLinkColumn4).AsString(50).Nullable()
            .WithColumn(ZendeskNames.TicketLinkColumn5).AsString(64).Nullable()
            .WithColumn(ZendeskNames.TicketLinkColumn6).AsString(255).Nullable();
    }

    #endregion
}
