using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.Zendesk.Services
{
    /// <summary>
    /// Represents a service for Zendesk ticket links
    /// </summary>
    public interface IZendeskTicketLinkService
    {
        /// <summary>
        /// Gets a ticket link by identifier
        /// </summary>
        /// <param name="id">Ticket link identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<ZendeskTicketLink> GetByIdAsync(int id);

        /// <summary>
        /// Gets a ticket link by Zendesk ticket identifier
        /// </summary>
        /// <param name="zendeskTicketId">Zendesk ticket identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<ZendeskTicketLink> GetByZendeskTicketIdAsync(long zendeskTicketId);

        /// <summary>
        /// Gets ticket links by order identifier
        /// </summary>
        /// <param name="orderId">Order identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<IList<ZendeskTicketLink>> GetByOrderIdAsync(int orderId);

        /// <summary>
        /// Gets ticket links by customer identifier
        /// </summary>
        /// <param name="customerId">Customer identifier</param>
        /// <param name="take">Tickets to take</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<IList<ZendeskTicketLink>> GetByCustomerIdAsync(int customerId, int take);

        /// <summary>
        /// Inserts a Zendesk ticket link
        /// </summary>
        /// <param name="link">Ticket link</param>
        /// <param name="externalIdPrefix">External identifier prefix</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task InsertAsync(ZendeskTicketLink link, string externalIdPrefix);

        /// <summary>
        /// Updates a ticket link
        /// </summary>
        /// <param name="link">Ticket link</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task UpdateAsync(ZendeskTicketLink link);

        /// <summary>
        /// Searches Zendesk ticket links
        /// </summary>
        /// <param name="storeId">Store identifier</param>
        /// <param name="statusId">Status identifier</param>
        /// <param name="sourceId">Source identifier</param>
        /// <param name="orderId">Order identifier</param>
        /// <param name="email">Email</param>
        /// <param name="pageIndex">Page index</param>
        /// <param name="pageSize">Page size</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<IPagedList<ZendeskTicketLink>> SearchAsync(int? storeId = null, int? statusId = null,
            int? sourceId = null, int? orderId = null, string email = null, int pageIndex = 0,
            int pageSize = int.MaxValue);

        /// <summary>
        /// Gets due pending ticket links
        /// </summary>
        /// <param name="storeIds">Store identifiers</param>
        /// <param name="utcNow">Current UTC date and time</param>
        /// <param name="batchSize">Number of links to get</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<IList<ZendeskTicketLink>> GetDueAsync(int[] storeIds, System.DateTime utcNow, int batchSize);
    }
}
