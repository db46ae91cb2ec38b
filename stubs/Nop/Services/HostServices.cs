// Stand-in for the nopCommerce host: customers, orders, stores, addresses, catalog, returns, shipping, directory,
// languages, localization, logging and dates, each over the host's tables.
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<IList<Customer>> GetCustomersByIdsAsync(int[] customerIds);
        Task<Customer> GetCustomerByEmailAsync(string email);
        Task<IPagedList<Customer>> GetAllCustomersAsync(DateTime? createdFromUtc = null, int[] customerRoleIds = null, string email = null, int pageIndex = 0, int pageSize = int.MaxValue);
        Task<string> GetCustomerFullNameAsync(Customer customer);
        Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true);
        Task<bool> IsAdminAsync(Customer customer, bool onlyActiveCustomerRoles = true);
        Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false);
        Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);
        Task<Address> GetCustomerAddressAsync(int customerId, int addressId);
        Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId);
    }

    public class CustomerService(IRepository<Customer> customers, IRepository<CustomerRole> roles,
        IRepository<CustomerCustomerRoleMapping> roleMappings, IRepository<Address> addresses,
        IRepository<CustomerAddressMapping> addressMappings) : ICustomerService
    {
        public Task<Customer> GetCustomerByIdAsync(int customerId) => customers.GetByIdAsync(customerId);

        public Task<IList<Customer>> GetCustomersByIdsAsync(int[] customerIds) => customers.GetByIdsAsync(customerIds);

        public Task<Customer> GetCustomerByEmailAsync(string email) =>
            customers.Table.FirstOrDefaultAsync(customer => customer.Email == email && !customer.Deleted);

        public async Task<IPagedList<Customer>> GetAllCustomersAsync(DateTime? createdFromUtc = null, int[] customerRoleIds = null, string email = null, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var query = customers.Table.Where(customer => !customer.Deleted);
            if (createdFromUtc.HasValue)
                query = query.Where(customer => customer.CreatedOnUtc >= createdFromUtc.Value);
            if (customerRoleIds?.Length > 0)
                query = query.Where(customer => roleMappings.Table.Any(mapping => mapping.CustomerId == customer.Id && customerRoleIds.Contains(mapping.CustomerRoleId)));
            if (!string.IsNullOrEmpty(email))
                query = query.Where(customer => customer.Email.Contains(email));
            return await query.OrderBy(customer => customer.Id).ToPagedListAsync(pageIndex, pageSize);
        }

        public Task<string> GetCustomerFullNameAsync(Customer customer) =>
            Task.FromResult(customer == null ? null : $"{customer.FirstName} {customer.LastName}".Trim());

        private async Task<bool> IsInRoleAsync(Customer customer, string roleSystemName) =>
            customer != null && (await GetCustomerRolesAsync(customer)).Any(role => role.SystemName == roleSystemName);

        public Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true) =>
            IsInRoleAsync(customer, NopCustomerDefaults.RegisteredRoleName);

        public Task<bool> IsAdminAsync(Customer customer, bool onlyActiveCustomerRoles = true) =>
            IsInRoleAsync(customer, NopCustomerDefaults.AdministratorsRoleName);

        /// <summary>
        /// showHidden is ignored and inactive roles are returned too, and IsAdminAsync and
        /// IsRegisteredAsync ignore onlyActiveCustomerRoles; the host returns only active roles by
        /// default, so here a customer in an inactive Administrators role still counts as an
        /// administrator.
        /// </summary>
        public async Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false) =>
            await roles.Table.Where(role => roleMappings.Table.Any(mapping => mapping.CustomerId == customer.Id && mapping.CustomerRoleId == role.Id)).ToListAsync();

        public Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName) =>
            roles.Table.FirstOrDefaultAsync(role => role.SystemName == systemName);

        public async Task<Address> GetCustomerAddressAsync(int customerId, int addressId) =>
            (await GetAddressesByCustomerIdAsync(customerId)).FirstOrDefault(address => address.Id == addressId);

        public async Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId) =>
            await addresses.Table.Where(address => addressMappings.Table.Any(mapping => mapping.CustomerId == customerId && mapping.AddressId == address.Id)).ToListAsync();
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
        Task<(string, IDictionary<string, string>)> FormatAddressAsync(Address address, int languageId = 0, string separator = ", ", bool htmlEncode = false);
    }

    public class AddressService(IRepository<Address> addresses) : IAddressService
    {
        public Task<Address> GetAddressByIdAsync(int addressId) => addresses.GetByIdAsync(addressId);

        public Task<(string, IDictionary<string, string>)> FormatAddressAsync(Address address, int languageId = 0, string separator = ", ", bool htmlEncode = false)
        {
            // languageId is ignored and the returned dictionary is always empty; the host formats
            // the address from its template, with country and state.
            var parts = new[] { $"{address?.FirstName} {address?.LastName}".Trim(), address?.Company, address?.Address1, address?.Address2, $"{address?.ZipPostalCode} {address?.City}".Trim(), address?.PhoneNumber }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => htmlEncode ? System.Net.WebUtility.HtmlEncode(part) : part);
            return Task.FromResult<(string, IDictionary<string, string>)>((string.Join(separator, parts), new Dictionary<string, string>()));
        }
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);
        Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber);
        Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0, string billingEmail = null, int pageIndex = 0, int pageSize = int.MaxValue);
        Task<OrderItem> GetOrderItemByIdAsync(int orderItemId);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null);
        Task InsertOrderNoteAsync(OrderNote orderNote);
    }

    public class OrderService(IRepository<Order> orders, IRepository<OrderItem> orderItems, IRepository<OrderNote> orderNotes,
        IRepository<Customer> customers, IRepository<Address> addresses) : IOrderService
    {
        public Task<Order> GetOrderByIdAsync(int orderId) => orders.GetByIdAsync(orderId);

        public Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds) => orders.GetByIdsAsync(orderIds);

        public Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber) =>
            string.IsNullOrEmpty(customOrderNumber) ? Task.FromResult<Order>(null)
                : orders.Table.FirstOrDefaultAsync(order => order.CustomOrderNumber == customOrderNumber && !order.Deleted);

        public async Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0, string billingEmail = null, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var query = orders.Table.Where(order => !order.Deleted);
            if (storeId > 0)
                query = query.Where(order => order.StoreId == storeId);
            if (customerId > 0)
                query = query.Where(order => order.CustomerId == customerId);
            // An exact match on the billing address email or on the customer's own email, where
            // the host's search looks at the billing address only.
            if (!string.IsNullOrEmpty(billingEmail))
                query = query.Where(order => addresses.Table.Any(address => address.Id == order.BillingAddressId && address.Email == billingEmail)
                    || customers.Table.Any(customer => customer.Id == order.CustomerId && customer.Email == billingEmail));
            return await query.OrderByDescending(order => order.CreatedOnUtc).ThenByDescending(order => order.Id).ToPagedListAsync(pageIndex, pageSize);
        }

        public Task<OrderItem> GetOrderItemByIdAsync(int orderItemId) => orderItems.GetByIdAsync(orderItemId);

        public async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
            await orderItems.Table.Where(item => item.OrderId == orderId).OrderBy(item => item.Id).ToListAsync();

        public async Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null) =>
            await orderNotes.Table.Where(note => note.OrderId == orderId && (displayToCustomer == null || note.DisplayToCustomer == displayToCustomer)).ToListAsync();

        public Task InsertOrderNoteAsync(OrderNote orderNote) => orderNotes.InsertAsync(orderNote);
    }

    public interface IReturnRequestService
    {
        Task<ReturnRequest> GetReturnRequestByIdAsync(int returnRequestId);
        Task<IPagedList<ReturnRequest>> SearchReturnRequestsAsync(int storeId = 0, int customerId = 0, int orderItemId = 0, int pageIndex = 0, int pageSize = int.MaxValue);
    }

    public class ReturnRequestService(IRepository<ReturnRequest> returnRequests) : IReturnRequestService
    {
        public Task<ReturnRequest> GetReturnRequestByIdAsync(int returnRequestId) => returnRequests.GetByIdAsync(returnRequestId);

        public async Task<IPagedList<ReturnRequest>> SearchReturnRequestsAsync(int storeId = 0, int customerId = 0, int orderItemId = 0, int pageIndex = 0, int pageSize = int.MaxValue) =>
            await returnRequests.Table
                .Where(request => (storeId == 0 || request.StoreId == storeId) && (customerId == 0 || request.CustomerId == customerId) && (orderItemId == 0 || request.OrderItemId == orderItemId))
                .OrderByDescending(request => request.Id)
                .ToPagedListAsync(pageIndex, pageSize);
    }
}

namespace Nop.Services.Shipping
{
    public interface IShipmentTracker
    {
        Task<string> GetUrlAsync(string trackingNumber, Shipment shipment = null);
    }

    public interface IShipmentService
    {
        Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId);
        Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId);
        Task<IShipmentTracker> GetShipmentTrackerAsync(Shipment shipment);
    }

    public class ShipmentService(IRepository<Shipment> shipments, IRepository<ShipmentItem> shipmentItems) : IShipmentService
    {
        public async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId) =>
            await shipments.Table.Where(shipment => shipment.OrderId == orderId).ToListAsync();

        public async Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId) =>
            await shipmentItems.Table.Where(item => item.ShipmentId == shipmentId).ToListAsync();

        /// <summary>The stand-in host has no shipping carrier plugins</summary>
        public Task<IShipmentTracker> GetShipmentTrackerAsync(Shipment shipment) => Task.FromResult<IShipmentTracker>(null);
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
    }

    public class ProductService(IRepository<Product> products) : IProductService
    {
        public Task<Product> GetProductByIdAsync(int productId) => products.GetByIdAsync(productId);
    }

    public interface IPriceFormatter
    {
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, string currencyCode, bool showTax, int languageId);
    }

    public class PriceFormatter : IPriceFormatter
    {
        /// <summary>
        /// Worked example: 12.5 with showCurrency and code EUR gives "12.50 EUR". showTax and
        /// languageId are ignored, and no currency display format or culture is applied as the host
        /// does.
        /// </summary>
        public Task<string> FormatPriceAsync(decimal price, bool showCurrency, string currencyCode, bool showTax, int languageId) =>
            Task.FromResult(price.ToString("0.00", CultureInfo.InvariantCulture) + (showCurrency && !string.IsNullOrEmpty(currencyCode) ? " " + currencyCode : string.Empty));
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
    }

    public class CurrencyService(IRepository<Currency> currencies) : ICurrencyService
    {
        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => currencies.GetByIdAsync(currencyId);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService(IRepository<Store> stores) : IStoreService
    {
        public async Task<IList<Store>> GetAllStoresAsync() =>
            await stores.Table.OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id).ToListAsync();

        public Task<Store> GetStoreByIdAsync(int storeId) => stores.GetByIdAsync(storeId);
    }
}

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<Language> GetLanguageByIdAsync(int languageId);
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
    }

    public class LanguageService(IRepository<Language> languages) : ILanguageService
    {
        public Task<Language> GetLanguageByIdAsync(int languageId) => languages.GetByIdAsync(languageId);

        /// <summary>
        /// storeId is ignored and languages come in table order; the host also limits them to the
        /// store and sorts by display order.
        /// </summary>
        public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
            await languages.Table.Where(language => showHidden || language.Published).ToListAsync();
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey, int? languageId = null);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;
        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TEntity : BaseEntity;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
    }

    /// <summary>Resources of one language (the host's first); a missing key reads as the key itself</summary>
    public class LocalizationService(IRepository<LocaleStringResource> resourceRepository) : ILocalizationService
    {
        public async Task<string> GetResourceAsync(string resourceKey, int? languageId = null)
        {
            var key = resourceKey?.Trim().ToLowerInvariant();
            var resource = await resourceRepository.Table.FirstOrDefaultAsync(r => r.ResourceName == key);
            return resource?.ResourceValue ?? resourceKey;
        }

        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
        {
            var key = $"Enums.{typeof(TEnum)}.{enumValue}";
            var value = await GetResourceAsync(key, languageId);
            // A missing resource falls back to the raw enum name, e.g. "PartiallyRefunded", where
            // the host splits it into words.
            return value == key ? enumValue.ToString() : value;
        }

        /// <summary>
        /// Always the entity's own property value; the host first looks for a stored localized
        /// value for the language.
        /// </summary>
        public Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TEntity : BaseEntity =>
            Task.FromResult(keySelector.Compile()(entity));

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            foreach (var (name, value) in resources)
            {
                var key = name.Trim().ToLowerInvariant();
                var resource = await resourceRepository.Table.FirstOrDefaultAsync(r => r.ResourceName == key);
                if (resource == null)
                    await resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = languageId ?? 1, ResourceName = key, ResourceValue = value });
                else
                {
                    resource.ResourceValue = value;
                    await resourceRepository.UpdateAsync(resource);
                }
            }
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            var prefix = resourceNamePrefix.Trim().ToLowerInvariant();
            // languageId is ignored: matching resources of every language are deleted.
            await resourceRepository.DeleteAsync(r => r.ResourceName.StartsWith(prefix));
        }

        public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
        {
            var names = resourceNames.Select(name => name.Trim().ToLowerInvariant()).ToList();
            await resourceRepository.DeleteAsync(r => names.Contains(r.ResourceName));
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    /// <summary>The host's log: written to the program's console log</summary>
    public class DefaultLogger(ILogger<DefaultLogger> logger) : ILogger
    {
        public Task WarningAsync(string message, Exception exception = null, Customer customer = null) { logger.LogWarning(exception, "{Message}", message); return Task.CompletedTask; }

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) { logger.LogError(exception, "{Message}", message); return Task.CompletedTask; }
    }
}

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
        DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
    }

    /// <summary>Every user of the stand-in host is on UTC</summary>
    public class DateTimeHelper : IDateTimeHelper
    {
        public Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(TimeZoneInfo.Utc);

        public DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone) =>
            TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone);

        /// <summary>
        /// The value is only relabelled as UTC, with no shift, so a Local time keeps its clock
        /// value; the host converts from the source kind into the user's time zone.
        /// </summary>
        public Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind) =>
            Task.FromResult(DateTime.SpecifyKind(dt, DateTimeKind.Utc));
    }
}
