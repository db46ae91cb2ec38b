using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.Zendesk.Services
{
    /// <summary>
    /// Represents a service for Zendesk
    /// </summary>
    public partial interface IZendeskService
    {
        /// <summary>
        /// Checks whether Zendesk is enabled and ready for API calls for the store
        /// </summary>
        /// <param name="settings">Settings</param>
        /// <param name="storeId">Store identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<bool> IsEnabledAndConfiguredAsync(ZendeskSettings settings, int storeId);

        /// <summary>
        /// Checks license and returns result message to be displayed in admin area
        /// </summary>
        /// <returns>License check result message</returns>
        Task<string> CheckLicenseAsync();

        /// <summary>
        /// Gets Zendesk ticket URL
        /// </summary>
        /// <param name="settings">Settings</param>
        /// <param name="ticketId">Ticket identifier</param>
        /// <returns>Ticket URL</returns>
        string GetTicketUrl(ZendeskSettings settings, long ticketId);

        /// <summary>
        /// Gets Zendesk user URL
        /// </summary>
        /// <param name="settings">Settings</param>
        /// <param name="userId">User identifier</param>
        /// <returns>User URL</returns>
        string GetUserUrl(ZendeskSettings settings, long userId);

        /// <summary>
        /// Runs enabled Zendesk tasks manually
        /// </summary>
        /// <param name="storeId">Store identifier</param>
        /// <param name="waitForRun">Whether to wait for the full sync to complete instead of returning when the conditional task lock is acquired</param>
        /// <returns>Zendesk run result</returns>
        Task<ZendeskRunResult> RunAsync(int? storeId = null, bool waitForRun = false);

        /// <summary>
        /// Ensures exactly one Zendesk customer user field exists
        /// </summary>
        /// <param name="storeScope">Store scope</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<(long, string?)> EnsureFieldsAsync(int storeScope);

        /// <summary>
        /// Queues a Zendesk user sync
        /// </summary>
        /// <param name="customer">Customer</param>
        /// <param name="source">Sync source</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task QueueCustomerAsync(Customer customer, ZendeskSyncSource source);

        /// <summary>
        /// Queues a deleted order customer for Zendesk sync
        /// </summary>
        /// <param name="order">Order</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task QueueOrderCustomerAsync(Order order);

        /// <summary>
        /// Handles customer deletion for Zendesk
        /// </summary>
        /// <param name="customer">Customer</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task HandleCustomerDeletedAsync(Customer customer);

        /// <summary>
        /// Handles permanent customer deletion for Zendesk
        /// </summary>
        /// <param name="customerId">Customer identifier</param>
        /// <param name="email">Customer email</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task HandleCustomerPermanentlyDeletedAsync(int customerId, string email);

        /// <summary>
        /// Queues customer synchronization with Zendesk
        /// </summary>
        /// <param name="customerIds">Customer identifiers</param>
        /// <param name="source">Sync source</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<(int queued, int skipped)> QueueCustomersAsync(IList<int> customerIds,
            ZendeskSyncSource source);

        /// <summary>
        /// Queues customer synchronization with Zendesk for all registered customers
        /// </summary>
        /// <returns>The number of queued customers</returns>
        Task<int> QueueAllCustomersAsync();

        /// <summary>
        /// Synchronizes a customer immediately
        /// </summary>
        /// <param name="customerId">Customer identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<(ZendeskCustomerLink Link, string Error)> SyncCustomerNowAsync(int customerId);

        /// <summary>
        /// Retries Zendesk synchronization for all customers with failed status
        /// </summary>
        /// <param name="storeId">Store identifier to filter customer links, or null to retry failed customers from any store</param>
        /// <returns>Number of requeued customer links</returns>
        Task<int> RetryFailedCustomersAsync(int? storeId);

        /// <summary>
        /// Gets customer order statistics
        /// </summary>
        /// <param name="customerId">Customer identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<(int OrdersCount, decimal TotalSpent, System.DateTime? LastOrderOnUtc)> GetCustomerOrderStatisticsAsync(
            int customerId);

        /// <summary>
        /// Queues a Zendesk ticket for sync
        /// </summary>
        /// <param name="link">Ticket link</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<ZendeskTicketLink> QueueTicketAsync(ZendeskTicketLink link);

        /// <summary>
        /// Queues a Zendesk ticket for return request
        /// </summary>
        /// <param name="returnRequest">Return request</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<ZendeskTicketLink> QueueReturnRequestTicketAsync(ReturnRequest returnRequest);

        /// <summary>
        /// Creates a Zendesk ticket immediately
        /// </summary>
        /// <param name="link">Ticket link</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<(ZendeskTicketLink Link, string Error)> CreateTicketNowAsync(ZendeskTicketLink link);

        /// <summary>
        /// Retries Zendesk ticket creation
        /// </summary>
        /// <param name="linkId">Ticket link identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<string> RetryTicketAsync(int linkId);
        Task<(IList<ZendeskTicket> Tickets, string Error)> GetCustomerTicketsAsync(Customer customer, int take);
        Task<(ZendeskTicket ticket, IList<ZendeskComment> comments, IList<ZendeskUser> users, long userId, string Error)> GetCustomerTicketAsync(Customer customer, long ticketId);
        Task<(string Error, bool IsClosedError)> ReplyAsync(Customer customer, long ticketId, string text);
        Task<(IList<ZendeskTicket> Tickets, string Error)> GetOrderTicketsAsync(Order order);
    }
}
