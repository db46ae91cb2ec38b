/*
 * Creates a uniquely named shared-cache in-memory SQLite database, keeps it alive with an open
 * connection, and applies the host's migrations before the plugin's; Repository<T> returns
 * repositories bound to it, and disposing closes the connection and with it the database.
 */
using MelveVo.Plugin.Misc.Zendesk.Data;
using Microsoft.Data.Sqlite;
using Nop.Data;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.Zendesk.Tests;

/// <summary>A fresh in-memory SQLite database with the plugin's tables</summary>
public sealed class TestDatabase : IDisposable
{
    private readonly SqliteConnection _keepAlive;

    public TestDatabase()
    {
        Settings = new DataSettings($"Data Source=test-{Guid.NewGuid():N};Mode=Memory;Cache=Shared");
        _keepAlive = new SqliteConnection(Settings.ConnectionString);
        _keepAlive.Open();
        MigrationManager.ApplyUpMigrations(Settings, typeof(HostSchemaMigration).Assembly);
        MigrationManager.ApplyUpMigrations(Settings, typeof(SchemaMigration).Assembly);
    }

    public DataSettings Settings { get; }

    public IRepository<T> Repository<T>() where T : Nop.Core.BaseEntity => new EntityRepository<T>(Settings);

    public void Dispose() => _keepAlive.Dispose();
}
