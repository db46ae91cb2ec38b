using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.Zendesk.Services
{
    /// <summary>
    /// Represents a service for Zendesk logs
    /// </summary>
    public interface IZendeskLogService
    {
        /// <summary>
        /// Logs Zendesk activity if needed by settings
        /// </summary>
        /// <param name="settings">Settings</param>
        /// <param name="storeId">Store identifier</param>
        /// <param name="logType">Log type</param>
        /// <param name="logLevel">Log level</param>
        /// <param name="message">Message</param>
        /// <param name="details">Details</param>
        /// <param name="customerId">Customer identifier</param>
        /// <param name="orderId">Order identifier</param>
        /// <param name="ticketId">Ticket identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task LogAsync(ZendeskSettings settings, int storeId, ZendeskLogType logType, ZendeskLogLevel logLevel,
            string message, string details = null, int customerId = 0, int orderId = 0, long ticketId = 0);

        /// <summary>
        /// Searches Zendesk logs
        /// </summary>
        /// <param name="createdFromUtc">Created from UTC</param>
        /// <param name="createdToUtc">Created to UTC</param>
        /// <param name="storeId">Store identifier</param>
        /// <param name="logTypeId">Log type identifier</param>
        /// <param name="logLevelId">Log level identifier</param>
        /// <param name="customerId">Customer identifier</param>
        /// <param name="orderId">Order identifier</param>
        /// <param name="searchText">Search text</param>
        /// <param name="pageIndex">Page index</param>
        /// <param name="pageSize">Page size</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<IPagedList<ZendeskLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
            int? storeId = null, int? logTypeId = null, int? logLevelId = null, int? customerId = null,
            int? orderId = null, string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue);

        /// <summary>
        /// Gets a Zendesk log by identifier
        /// </summary>
        /// <param name="id">Log identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<ZendeskLog> GetByIdAsync(int id);

        /// <summary>
        /// Deletes a Zendesk log
        /// </summary>
        /// <param name="logItem">Log</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task DeleteAsync(ZendeskLog logItem);

        /// <summary>
        /// Deletes Zendesk logs by identifiers
        /// </summary>
        /// <param name="ids">Log identifiers</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task DeleteAsync(int[] ids);

        /// <summary>
        /// Clears all Zendesk logs
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task ClearAsync();

        /// <summary>
        /// Deletes old Zendesk logs by retention settings
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task DeleteOldRecordsAsync();
    }
}
