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
            Create.TableFor<Core.Domain.Customers.CustomerRole>();
            Create.TableFor<Core.Domain.Customers.CustomerCustomerRoleMapping>();
            Create.TableFor<Core.Domain.Customers.CustomerAddressMapping>();
            Create.TableFor<Core.Domain.Common.Address>();
            Create.TableFor<Core.Domain.Common.GenericAttribute>();
            Create.TableFor<Core.Domain.Stores.Store>();
            Create.TableFor<Core.Domain.Localization.Language>();
            Create.TableFor<Core.Domain.Localization.LocaleStringResource>();
            Create.TableFor<Core.Domain.Catalog.Product>();
            Create.TableFor<Core.Domain.Orders.Order>();
            Create.TableFor<Core.Domain.Orders.OrderItem>();
            Create.TableFor<Core.Domain.Orders.OrderNote>();
            Create.TableFor<Core.Domain.Orders.ReturnRequest>();
            Create.TableFor<Core.Domain.Shipping.Shipment>();
            Create.TableFor<Core.Domain.Shipping.ShipmentItem>();
            Create.TableFor<Core.Domain.Directory.Currency>();
            Create.TableFor<Core.Domain.ScheduleTasks.ScheduleTask>();
        }

        public override void Down()
        {
        }
    }
}
