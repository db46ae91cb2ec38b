using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;

namespace MelveVo.Plugin.Misc.Zendesk.Services
{
    /// <summary>
    /// Represents a service for Zendesk connection
    /// </summary>
    public interface IZendeskConnectionService
    {
        /// <summary>
        /// Checks whether Zendesk settings contain any authentication credentials for the store
        /// </summary>
        /// <param name="settings">Settings</param>
        /// <param name="storeId">Store identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<bool> HasCredentialsAsync(ZendeskSettings settings, int storeId);

        /// <summary>
        /// Checks whether Zendesk is configured and ready for API calls for the store
        /// </summary>
        /// <param name="settings">Settings</param>
        /// <param name="storeId">Store identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<bool> IsConnectedAsync(ZendeskSettings settings, int storeId);

        /// <summary>
        /// Checks whether OAuth connection requires reauthorization
        /// </summary>
        /// <param name="settings">Settings</param>
        /// <param name="storeId">Store identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<bool> NeedsReauthorizationAsync(ZendeskSettings settings, int storeId);

        /// <summary>
        /// Creates Zendesk connection for the store
        /// </summary>
        /// <param name="settings">Settings</param>
        /// <param name="storeId">Store identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<ZendeskConnection> CreateConnectionAsync(ZendeskSettings settings, int storeId);

        /// <summary>
        /// Tests the Zendesk connection using current settings
        /// </summary>
        /// <param name="storeScope">Store scope to save settings and credentials</param>
        /// <returns>The asynchronous task whose result contains the current user and error message</returns>
        Task<(ZendeskUser user, string message)> TestConnectionAsync(int storeScope);

        /// <summary>
        /// Gets authorization URL
        /// </summary>
        /// <param name="storeScope">Store scope</param>
        /// <param name="state">State value</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<string> GetAuthorizeUrlAsync(int storeScope, string state);

        /// <summary>
        /// Gets redirect URL
        /// </summary>
        /// <returns>Redirect URL</returns>
        string GetRedirectUrl();

        /// <summary>
        /// Exchanges authorization code for tokens
        /// </summary>
        /// <param name="storeScope">Store scope</param>
        /// <param name="code">Authorization code</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<string> ExchangeCodeAsync(int storeScope, string code);

        /// <summary>
        /// Refreshes OAuth access token
        /// </summary>
        /// <param name="connection">Connection</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task<string> RefreshTokenAsync(ZendeskConnection connection);

        /// <summary>
        /// Disconnects Zendesk
        /// </summary>
        /// <param name="storeScope">Store scope</param>
        /// <returns>The asynchronous task whose result contains disconnect revoke result and error message</returns>
        Task<(bool success, string message)> DisconnectAsync(int storeScope);

        /// <summary>
        /// Clears OAuth tokens for a credentials store
        /// </summary>
        /// <param name="credentialsStoreId">Credentials store identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task ClearTokensAsync(int credentialsStoreId);

        /// <summary>
        /// Clears cached Zendesk connection data
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        Task ClearCacheAsync();
    }
}
