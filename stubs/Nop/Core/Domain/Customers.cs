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
        public int LanguageId { get; set; }
        public int? BillingAddressId { get; set; }
        public bool Active { get; set; }
        public bool Deleted { get; set; }
        public bool IsSystemAccount { get; set; }
        public string SystemName { get; set; }
        public int RegisteredInStoreId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime LastActivityDateUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}
