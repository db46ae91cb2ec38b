// Stand-in for the nopCommerce host: customer entities.
namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Company { get; set; }
        public string StreetAddress { get; set; }
        public string City { get; set; }
        public string ZipPostalCode { get; set; }
        public string Phone { get; set; }
        public int? LanguageId { get; set; }
        public int? BillingAddressId { get; set; }
        public bool Active { get; set; }
        public bool Deleted { get; set; }
        public bool IsSystemAccount { get; set; }
        public string SystemName { get; set; }
        public int RegisteredInStoreId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime LastActivityDateUtc { get; set; }
    }

    public class CustomerRole : BaseEntity
    {
        public string Name { get; set; }
        public string SystemName { get; set; }
    }

    public class CustomerCustomerRoleMapping : BaseEntity
    {
        public int CustomerId { get; set; }
        public int CustomerRoleId { get; set; }
    }

    public class CustomerAddressMapping : BaseEntity
    {
        public int CustomerId { get; set; }
        public int AddressId { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public static string AdministratorsRoleName => "Administrators";
        public static string RegisteredRoleName => "Registered";
        public static string GuestsRoleName => "Guests";
    }

    /// <summary>A customer was registered</summary>
    public class CustomerRegisteredEvent(Customer customer)
    {
        public Customer Customer { get; } = customer;
    }
}

namespace Nop.Core.Domain.Gdpr
{
    /// <summary>A customer was deleted for good (GDPR)</summary>
    public class CustomerPermanentlyDeleted(int customerId, string email)
    {
        public int CustomerId { get; } = customerId;
        public string Email { get; } = email;
    }
}

namespace Nop.Core.Domain.Configuration
{
    /// <summary>
    /// This stub has only the parameterless constructor and no ToString override, while
    /// nopCommerce's Setting also has a constructor taking name, value and store id and returns
    /// Name from ToString.
    /// </summary>
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public int DefaultLanguageId { get; set; }
        public int DisplayOrder { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public bool Published { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
    }
}
