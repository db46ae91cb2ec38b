// Stand-in for the nopCommerce host: the host's own tables.
using FluentMigrator;
using Nop.Data.Extensions;

namespace Nop.Data.Migrations
{
    [NopSchemaMigration("2025/10/20 00:00:00:0000000", "Host stand-in base schema")]
    public class HostSchemaMigration : Migration
    {
        public override void Up()
        {
            Create.TableFor<Core.Domain.Configuration.Setting>();
            Create.TableFor<Core.Domain.Customers.Customer>();
        }

        public override void Down()
        {
        }
    }
}
