using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Core;
using Nop.Core.Domain.Customers;

namespace MelveVo.Plugin.Misc.Zendesk.Services
{
    /// <summary>
    /// Represents a service for Zendesk customer links
    /// </summary>
    public interface IZendeskCustomerLinkService
    {
        /// <summary>
        /// Gets a customer link by customer identifier
        /// </summary>
        /// <param name="customerId">Customer identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<ZendeskCustomerLink> GetByCustomerIdAsync(int customerId);

        /// <summary>
        /// Gets a list of customer links by customer identifiers
        /// </summary>
        /// <param name="customerIds">Customer identifiers</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<IList<ZendeskCustomerLink>> GetByCustomerIdsAsync(int[] customerIds);

        /// <summary>
        /// Gets a customer link by identifier
        /// </summary>
        /// <param name="id">Customer link identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<ZendeskCustomerLink> GetByIdAsync(int id);

        /// <summary>
        /// Gets a customer link by Zendesk user identifier
        /// </summary>
        /// <param name="zendeskUserId">Zendesk user identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<ZendeskCustomerLink> GetByZendeskUserIdAsync(long zendeskUserId);

        /// <summary>
        /// Gets or creates a customer link by customer identifier
        /// </summary>
        /// <param name="customer">Customer</param>
        /// <param name="initialStatus">Initial sync status</param>
        /// <param name="source">Sync source</param>
        /// <param name="externalIdPrefix">External identifier prefix to assign to the new link</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<ZendeskCustomerLink> GetOrCreateAsync(Customer customer, ZendeskSyncStatus initialStatus,
            ZendeskSyncSource source, string externalIdPrefix);

        /// <summary>
        /// Updates the customer link
        /// </summary>
        /// <param name="link">Customer link</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task UpdateAsync(ZendeskCustomerLink link);

        /// <summary>
        /// Updates the customer links
        /// </summary>
        /// <param name="links">Customer links</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task UpdateAsync(IList<ZendeskCustomerLink> links);

        /// <summary>
        /// Deletes the customer link
        /// </summary>
        /// <param name="link">Customer link</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task DeleteAsync(ZendeskCustomerLink link);

        /// <summary>
        /// Checks whether at least one customer link exists
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<bool> AnyAsync();

        /// <summary>
        /// Searches customer links
        /// </summary>
        /// <param name="storeId">Store identifier</param>
        /// <param name="statusId">Sync status identifier</param>
        /// <param name="customerId">Customer identifier</param>
        /// <param name="email">Email</param>
        /// <param name="pageIndex">Page index</param>
        /// <param name="pageSize">Page size</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<IPagedList<ZendeskCustomerLink>> SearchAsync(int? storeId = null, int? statusId = null,
            int? customerId = null, string email = null, int pageIndex = 0, int pageSize = int.MaxValue);

        /// <summary>
        /// Gets due pending customer links
        /// </summary>
        /// <param name="storeIds">Store identifiers</param>
        /// <param name="utcNow">Current UTC date and time</param>
        /// <param name="batchSize">Number of links to get</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<IList<ZendeskCustomerLink>> GetDueAsync(int[] storeIds, System.DateTime utcNow, int batchSize);

        /// <summary>
        /// Gets Zendesk job identifiers for open customer links
        /// </summary>
        /// <param name="storeIds">Store identifiers</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<IList<string>> GetOpenJobIdsAsync(int[] storeIds);

        /// <summary>
        /// Gets customer links by Zendesk job identifier
        /// </summary>
        /// <param name="jobId">Zendesk job identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<IList<ZendeskCustomerLink>> GetByJobIdAsync(string jobId);

        /// <summary>
        /// Inserts missing customer links for customers
        /// </summary>
        /// <param name="customers">Customers</param>
        /// <param name="externalIdPrefix">External identifier prefix to assign to new links</param>
        /// <param name="source">Sync source for counting in statistics</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<int> InsertMissingAsync(IList<Customer> customers, string externalIdPrefix,
            ZendeskSyncSource source);

        /// <summary>
        /// Retries Zendesk synchronization for all customers with failed status
        /// </summary>
        /// <param name="storeId">Store identifier to filter customer links, or null to retry failed customers from any store</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<int> RetryFailedAsync(int? storeId);
    }
}
