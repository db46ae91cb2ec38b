/*
 * Checks the plugin's database schema and entity mapping on a fresh TestDatabase. The migrations
 * must create the four tables and the sample indexes, and a customer link must keep its enum
 * properties through a save and a read.
 */
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Microsoft.Data.Sqlite;

namespace MelveVo.Plugin.Misc.Zendesk.Tests;

public class DataTests
{
    [Fact]
    public void Migrations_create_the_tables_and_indexes()
    {
        using var db = new TestDatabase();
        using var connection = new SqliteConnection(db.Settings.ConnectionString);
        connection.Open();
        var command = connection.CreateCommand();
        // sqlite_master lists every table and index in the SQLite file by name.
        command.CommandText = "SELECT name FROM sqlite_master WHERE type IN ('table','index')";
        var names = new List<string>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                names.Add(reader.GetString(0));

        Assert.Contains("ZENDATRA_ZD_Customer", names);
        Assert.Contains("ZENDATRA_ZD_Ticket", names);
        Assert.Contains("ZENDATRA_ZD_Log", names);
        Assert.Contains("ZENDATRA_ZD_State", names);
        Assert.Contains("IX_ZENDATRA_ZD_Customer_JobId", names);
        Assert.Contains("IX_ZENDATRA_ZD_Ticket_ExternalId", names);
        Assert.Contains("IX_ZENDATRA_ZD_Log_OrderId", names);

        // The same insert is run twice. The second run must raise SqliteException, so a unique
        // constraint or index covers this row.
        command.CommandText = "INSERT INTO ZENDATRA_ZD_State (StoreId, Name, Value, UpdatedOnUtc) VALUES (1, 'a', 'b', '2026-01-01')";
        command.ExecuteNonQuery();
        Assert.Throws<SqliteException>(() => command.ExecuteNonQuery());
    }

    [Fact]
    public async Task Customer_link_keeps_its_enum_values_and_is_found_by_status()
    {
        using var db = new TestDatabase();
        var repository = db.Repository<ZendeskCustomerLink>();
        var link = new ZendeskCustomerLink { CustomerId = 7, StoreId = 1, Status = ZendeskSyncStatus.Failed, LastSource = ZendeskSyncSource.Admin, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow };
        await repository.InsertAsync(link);

        var read = await repository.GetByIdAsync(link.Id);
        Assert.Equal(ZendeskSyncStatus.Failed, read.Status);
        Assert.Equal(ZendeskSyncSource.Admin, read.LastSource);
        // Filtering on StatusId shows that Status is stored in the integer column, and Failed
        // matches only customer 7.
        var byStatus = await repository.Table.Where(l => l.StatusId == (int)ZendeskSyncStatus.Failed).ToListAsync();
        Assert.Equal(7, Assert.Single(byStatus).CustomerId);
    }
}
