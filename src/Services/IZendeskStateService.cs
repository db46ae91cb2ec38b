using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.Zendesk.Services
{
    /// <summary>
    /// Represents state service for Zendesk
    /// </summary>
    public interface IZendeskStateService
    {
        /// <summary>
        /// Gets Zendesk state
        /// </summary>
        /// <typeparam name="T">Type of state</typeparam>
        /// <param name="name">State name</param>
        /// <param name="storeId">Store identifier</param>
        /// <param name="defaultValue">Default value</param>
        /// <param name="fromDatabase">Whether to get value directly from database</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<T> GetAsync<T>(string name, int storeId, T defaultValue = default, bool fromDatabase = false);

        /// <summary>
        /// Sets Zendesk state
        /// </summary>
        /// <typeparam name="T">Type of state</typeparam>
        /// <param name="name">State name</param>
        /// <param name="storeId">Store identifier</param>
        /// <param name="value">State value</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task SetAsync<T>(string name, int storeId, T value);

        /// <summary>
        /// Deletes Zendesk state
        /// </summary>
        /// <param name="name">State name</param>
        /// <param name="storeId">Store identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task DeleteAsync(string name, int storeId);
    }
}
