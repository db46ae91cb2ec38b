using MelveVo.Plugin.Misc.Zendesk.Api;
using Nop.Core.Domain.Customers;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.Zendesk.Services
{
    /// <summary>
    /// Provides storefront helpers for interacting with customer-linked Zendesk tickets.
    /// </summary>
    public partial interface IZendeskService
    {
        /// <summary>
        /// Gets recent Zendesk tickets in the admin customer account.
        /// </summary>
        /// <param name="customer">A customer.</param>
        /// <param name="take">The maximum number of tickets to return.</param>
        /// <returns>A task containing the Zendesk user id, tickets, and the last attempt message.</returns>
        Task<(long UserId, IList<ZendeskTicket> Tickets, string)> GetCustomerTicketsForAdminAsync(Customer customer, int take);
    }
}
