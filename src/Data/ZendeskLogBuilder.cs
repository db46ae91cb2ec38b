/*
 * Maps ZendeskLog's message column when the table is created.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.Zendesk.Data;

public class ZendeskLogBuilder : NopEntityBuilder<ZendeskLog>
{
    #region Methods

    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // The column holds at most 4000 characters and accepts null.
        table.WithColumn(ZendeskNames.LogMessageColumn).AsString(4000).Nullable();
    }

    #endregion
}
