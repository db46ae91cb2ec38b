/*
 * Adds a per-store state table keyed by store and name, and removes it on rollback. Up queues the
 * table if it is absent and then a unique index over StoreId and Name, and each step is guarded by
 * an existence check so a rerun adds only what is missing.
 */
using FluentMigrator;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using MelveVo.Plugin.Misc.Zendesk.Domain;

namespace MelveVo.Plugin.Misc.Zendesk.Data;

/// <summary>
/// Represents the Zendesk plugin schema migration for the per-store state table.
/// </summary>
[NopSchemaMigration("2026/11/12 20:23:19:8532917", "MelveVo.Zendesk state table", MigrationProcessType.NoMatter)]
public class StateSchemaMigration : Migration
{
    #region Fields

    private static string _stateTableName => NameCompatibilityManager.GetTableName(typeof(ZendeskState));

    private const string IX_State_StoreIdName = "IX_ZENDATRA_ZD_State_Name_StoreId";

    #endregion

    #region Methods

    /// <summary>
    /// Collect the UP migration expressions.
    /// </summary>
    public override void Up()
    {
        if (!Schema.Table(_stateTableName).Exists())
            Create.TableFor<ZendeskState>();

        // The unique pair allows at most one row per name within a store, while the same name may
        // repeat across different stores.
        if (!Schema.Table(_stateTableName).Index(IX_State_StoreIdName).Exists())
            Create.Index(IX_State_StoreIdName).OnTable(_stateTableName)
                .OnColumn(nameof(ZendeskState.StoreId)).Ascending()
                .OnColumn(nameof(ZendeskState.Name)).Ascending().WithOptions().Unique().WithOptions().NonClustered();
    }

    /// <summary>
    /// Collect the DOWN migration expressions.
    /// </summary>
    public override void Down()
    {
        // Dropping the table also drops its unique index, so Down needs no separate index removal.
        if (Schema.Table(_stateTableName).Exists())
            Delete.Table(_stateTableName);
    }

    #endregion
}
