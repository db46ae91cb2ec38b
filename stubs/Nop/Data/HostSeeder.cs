// Stand-in for the nopCommerce host: the data a fresh store starts with (two stores, an administrator,
// registered customers with orders).
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;

namespace Nop.Data
{
    public static class HostSeeder
    {
        public const string AdminEmail = "admin@shop.example";

        private static IRepository<T> Repository<T>(IServiceProvider services) where T : BaseEntity =>
            services.GetRequiredService<IRepository<T>>();

        public static async Task SeedAsync(IServiceProvider services, string storeUrl, string secondStoreUrl)
        {
            if (await Repository<Store>(services).Table.AnyAsync())
                return;

            await Repository<Language>(services).InsertAsync(new Language { Name = "English", LanguageCulture = "en-US", Published = true });
            foreach (var (name, value) in new Dictionary<string, string>
            {
                ["admin.common.all"] = "All", ["admin.common.datasuccessfullyprocessed"] = "The data has been processed.",
                ["admin.gdpr.deletedsuccessfully"] = "Deleted.", ["admin.accessdenied.description"] = "You are not allowed to do this."
            })
                await Repository<LocaleStringResource>(services).InsertAsync(new LocaleStringResource { LanguageId = 1, ResourceName = name, ResourceValue = value });
            await Repository<Store>(services).InsertAsync(new Store { Name = "Demo store", Url = storeUrl, DefaultLanguageId = 1 });
            await Repository<Store>(services).InsertAsync(new Store { Name = "Second store", Url = secondStoreUrl, DefaultLanguageId = 1, DisplayOrder = 1 });
            await Repository<Currency>(services).InsertAsync(new Currency { Name = "US Dollar", CurrencyCode = "USD" });
            foreach (var role in new[] { NopCustomerDefaults.AdministratorsRoleName, NopCustomerDefaults.RegisteredRoleName, NopCustomerDefaults.GuestsRoleName })
                await Repository<CustomerRole>(services).InsertAsync(new CustomerRole { Name = role, SystemName = role });
            await Repository<Product>(services).InsertAsync(new Product { Name = "Blue mug", Sku = "MUG-1" });

            await AddCustomerAsync(services, AdminEmail, "Ada", "Admin", NopCustomerDefaults.AdministratorsRoleName, NopCustomerDefaults.RegisteredRoleName);
            var jane = await AddCustomerAsync(services, "jane@shop.example", "Jane", "Doe", NopCustomerDefaults.RegisteredRoleName);
            var bob = await AddCustomerAsync(services, "bob@shop.example", "Bob", "Smith", NopCustomerDefaults.RegisteredRoleName);
            await AddCustomerAsync(services, "carol@shop.example", "Carol", "Jones", NopCustomerDefaults.RegisteredRoleName);
            await AddOrderAsync(services, jane, 25m, OrderStatus.Complete, PaymentStatus.Paid);
            await AddOrderAsync(services, jane, 40m, OrderStatus.Processing, PaymentStatus.Paid);
            await AddOrderAsync(services, bob, 12.5m, OrderStatus.Pending, PaymentStatus.Pending);
        }

        public static async Task<Customer> AddCustomerAsync(IServiceProvider services, string email, string firstName, string lastName, params string[] roles)
        {
            var address = new Address { FirstName = firstName, LastName = lastName, Email = email, City = "Springfield", Address1 = "1 Main St", ZipPostalCode = "12345", PhoneNumber = "+1 555 0100" };
            await Repository<Address>(services).InsertAsync(address);
            var customer = new Customer
            {
                CustomerGuid = Guid.NewGuid(), Username = email, Email = email, FirstName = firstName, LastName = lastName, Active = true,
                BillingAddressId = address.Id, RegisteredInStoreId = 1, CreatedOnUtc = DateTime.UtcNow, LastActivityDateUtc = DateTime.UtcNow
            };
            await Repository<Customer>(services).InsertAsync(customer);
            await Repository<CustomerAddressMapping>(services).InsertAsync(new CustomerAddressMapping { CustomerId = customer.Id, AddressId = address.Id });
            foreach (var role in roles)
            {
                var roleId = (await Repository<CustomerRole>(services).Table.FirstOrDefaultAsync(r => r.SystemName == role)).Id;
                await Repository<CustomerCustomerRoleMapping>(services).InsertAsync(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = roleId });
            }

            return customer;
        }

        public static async Task<Order> AddOrderAsync(IServiceProvider services, Customer customer, decimal total, OrderStatus orderStatus, PaymentStatus paymentStatus)
        {
            var order = new Order
            {
                OrderGuid = Guid.NewGuid(), StoreId = 1, CustomerId = customer.Id, BillingAddressId = customer.BillingAddressId ?? 0,
                ShippingAddressId = customer.BillingAddressId, OrderStatus = orderStatus, PaymentStatus = paymentStatus,
                ShippingStatus = ShippingStatus.NotYetShipped, PaymentMethodSystemName = "Payments.CheckMoneyOrder", ShippingMethod = "Ground",
                CustomerCurrencyCode = "USD", CurrencyRate = 1, OrderTotal = total, CreatedOnUtc = DateTime.UtcNow
            };
            await Repository<Order>(services).InsertAsync(order);
            order.CustomOrderNumber = order.Id.ToString();
            await Repository<Order>(services).UpdateAsync(order);
            await Repository<OrderItem>(services).InsertAsync(new OrderItem
            {
                OrderId = order.Id, ProductId = 1, Quantity = 1, UnitPriceInclTax = total, UnitPriceExclTax = total, PriceInclTax = total, PriceExclTax = total
            });
            return order;
        }
    }
}
