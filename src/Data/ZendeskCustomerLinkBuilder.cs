/*
 * Defines the table-creation mapping for ZendeskCustomerLink, with explicit lengths and
 * nullability for its contact columns.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.Zendesk.Data;

public class ZendeskCustomerLinkBuilder : NopEntityBuilder<ZendeskCustomerLink>
{
    #region Methods

    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Phone2 allows 100 characters against 255 for Email and Phone; all three accept null.
        table
            .WithColumn("Email").AsString(255).Nullable()
            .WithColumn("Phone").AsString(255).Nullable()
            .WithColumn("Phone2").AsString(100).Nullable();
    }

    #endregion
}
