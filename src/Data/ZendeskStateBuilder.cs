/*
 * Maps ZendeskState's name and value columns for table creation.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.Zendesk.Data;

public class ZendeskStateBuilder : NopEntityBuilder<ZendeskState>
{
    #region Methods

    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Name is required, up to 200 characters; int.MaxValue gives Value the provider's
        // unlimited-length text type, and it may be null.
        table.WithColumn(ZendeskNames.StateNameColumn).AsString(200).NotNullable()
            .WithColumn(ZendeskNames.StateValueColumn).AsString(int.MaxValue).Nullable();
    }

    #endregion
}
