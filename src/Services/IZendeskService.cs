using MelveVo.Plugin.Misc.Zendesk.Api;
using Nop.Core.Domain.Customers;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.Zendesk.Services
{
    /// <summary>
    /// Provides storefront helpers for interacting with customer-linked Zendesk tickets.
    /// </summary>
    public interface IZendeskService
    {
        /// <summary>
        /// Gets the current customer's Zendesk user id, lazily creating the identity when needed.
        /// </summary>
        /// <param name="customer">A customer.</param>
        /// <returns>A task containing the Zendesk user id, if available.</returns>
        Task<long?> GetCustomerUserIdAsync(Customer customer);

        /// <summary>
        /// Gets recent Zendesk tickets created or requested by the current customer.
        /// </summary>
        /// <param name="customer">A customer.</param>
        /// <param name="take">The maximum number of tickets to return.</param>
        /// <returns>A task containing the Zendesk user id and recent tickets.</returns>
        Task<(long UserId, IList<ZendeskTicket> Tickets)> GetCustomerTicketsAsync(Customer customer, int take);

        /// <summary>
        /// Gets recent Zendesk tickets in the admin customer account.
        /// </summary>
        /// <param name="customer">A customer.</param>
        /// <param name="take">The maximum number of tickets to return.</param>
        /// <returns>A task containing the Zendesk user id, tickets, and the last attempt message.</returns>
        Task<(long UserId, IList<ZendeskTicket> Tickets, string)> GetCustomerTicketsForAdminAsync(Customer customer, int take);
    }
}
