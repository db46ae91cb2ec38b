/*
 * Manages a store's Zendesk connection. It decides whether credentials come from store-level or
 * global settings, builds ZendeskConnection objects from settings plus the OAuth values held by
 * the state service, tests them against the connected-user endpoint, runs the OAuth code exchange
 * and token refresh, and removes credentials. Token values live in the state service under the
 * credentials store id, while connected-user metadata lives in settings at the same scope.
 * CreateConnectionAsync hands RefreshTokenAsync to each connection as its TokenRefresher, so code
 * holding a connection can call back here to renew tokens. ExchangeCodeAsync saves tokens, clears
 * caches and then calls TestConnectionAsync to validate and store the profile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

/// <summary>
/// Represents ZendeskConnectionService implementation
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="ZendeskConnectionService"/> class
/// </remarks>
/// <param name="settingService">Setting service</param>
/// <param name="staticCacheManager">Static cache manager</param>
/// <param name="webHelper">Web helper</param>
/// <param name="logService">Log service</param>
/// <param name="stateService">State service</param>
/// <param name="zendeskHttpClient">Zendesk http client</param>
public class ZendeskConnectionService(ISettingService settingService, IStaticCacheManager staticCacheManager, IWebHelper webHelper,
   IZendeskLogService logService, IZendeskStateService stateService, ZendeskHttpClient zendeskHttpClient) : IZendeskConnectionService
{
    #region Fields

    /// <summary>
    /// Static, so every instance of the service in the process shares it. There is one semaphore
    /// per connection AccountKey, created on first use and never removed, so refreshes for the same
    /// account run one at a time while different accounts don't block each other.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> AccountRefreshLocks = new();

    #endregion

    #region IZendeskConnectionService members

    /// <summary>
    /// Determine whether the setting should be taken from the config related to store or saved globally
    /// </summary>
    /// <typeparam name="TPropType">The type of setting value</typeparam>
    /// <param name="settings">Setting manager</param>
    /// <param name="keySelector">Key selector</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>The identifier of the store if store-related setting will be used otherwise 0</returns>
    protected async Task<int> GetSettingStoreAsync<TPropType>(ZendeskSettings settings, Expression<Func<ZendeskSettings, TPropType>> keySelector, int storeId)
    {
        // Scope 0 means global settings. The store id is returned only when it is positive and a
        // store-specific value exists for the selected key; for example, storeId 3 with no store-3
        // value gives 0.
        if (storeId > 0 && await settingService.SettingExistsAsync(settings, keySelector, storeId))
            return storeId;

        return 0;
    }

    /// <summary>
    /// Determine credential store identifier by using the current credential mode
    /// </summary>
    /// <param name="settings">Zendesk settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>The identifier of the credential store</returns>
    protected Task<int> GetCredentialsStoreAsync(ZendeskSettings settings, int storeId)
    {
        // The subdomain acts as the marker: if the store has its own subdomain setting,
        // credentials and tokens are read and written under that store id, otherwise under 0.
        return GetSettingStoreAsync(settings, setting => setting.Subdomain, storeId);
    }

    /// <summary>
    /// Get access, refresh, and token expiration values
    /// </summary>
    /// <param name="storeId">Store identifier</param>
    /// <param name="fromDatabase">Whether to bypass runtime caches</param>
    protected virtual async Task<(string accessToken, string refreshToken, DateTime? accessTokenExpiresOnUtc, DateTime? refreshTokenExpiresOnUtc)> GetTokensAsync(int storeId, bool fromDatabase = false)
    {
        // The four values are read one by one. When fromDatabase is true the runtime caches are
        // skipped, which RefreshTokenAsync relies on to see tokens another call has just written.
        var accessToken = await stateService.GetAsync<string>(ZendeskDefaults.StateOAuthAccessToken, storeId, fromDatabase: fromDatabase);
        var refreshToken = await stateService.GetAsync<string>(ZendeskDefaults.StateOAuthRefreshToken, storeId, fromDatabase: fromDatabase);
        var accessTokenExpiresOnUtc = await stateService.GetAsync<DateTime?>(ZendeskDefaults.StateOAuthAccessTokenExpiresOnUtc, storeId, fromDatabase: fromDatabase);
        var refreshTokenExpiresOnUtc = await stateService.GetAsync<DateTime?>(ZendeskDefaults.StateOAuthRefreshTokenExpiresOnUtc, storeId, fromDatabase: fromDatabase);

        return (accessToken, refreshToken, accessTokenExpiresOnUtc, refreshTokenExpiresOnUtc);
    }

    /// <summary>
    /// Save OAuth token values
    /// </summary>
    /// <param name="credentialsStoreId">Credentials store identifier</param>
    /// <param name="tokens">OAuth token response</param>
    protected virtual async Task SaveTokensAsync(int credentialsStoreId, ZendeskOAuthTokenResponse tokens)
    {
        // A single timestamp is taken so both expiry values are computed from the same instant.
        var utcNow = DateTime.UtcNow;
        // Null tokens, as passed by ClearTokensAsync and the global disconnect, store an empty
        // access token and null expiries.
        var accessToken = tokens?.AccessToken ?? string.Empty;
        // When a response carries no refresh token, the previously stored one is kept so that a
        // refresh that does not rotate the token doesn't wipe it. Null tokens give an empty
        // string.
        var refreshToken = tokens is null || !string.IsNullOrWhiteSpace(tokens.RefreshToken)
            ? tokens?.RefreshToken ?? string.Empty
            : await stateService.GetAsync<string>(ZendeskDefaults.StateOAuthRefreshToken, credentialsStoreId);
        // A missing or non-positive ExpiresIn gives null, meaning unknown expiry. An ExpiresIn of
        // 7200 gives utcNow plus two hours.
        var accessTokenExpiresOnUtc = tokens?.ExpiresIn > 0
            ? utcNow.AddSeconds(tokens.ExpiresIn.Value)
            : (DateTime?)null;
        // With null tokens the result is null. With a response holding a refresh token or a
        // refresh lifetime, the result is a new expiry, or null if the lifetime is not positive.
        // With a response holding neither, the stored expiry is kept so it stays paired with the
        // retained refresh token.
        var refreshTokenExpiresOnUtc = tokens is null || tokens.RefreshTokenExpiresIn > 0 || !string.IsNullOrWhiteSpace(tokens.RefreshToken)
            ? tokens?.RefreshTokenExpiresIn > 0
                ? utcNow.AddSeconds(tokens.RefreshTokenExpiresIn.Value)
                : null
            : await stateService.GetAsync<DateTime?>(ZendeskDefaults.StateOAuthRefreshTokenExpiresOnUtc, credentialsStoreId);

        // All four values are written under credentialsStoreId, the same id that GetTokensAsync is
        // given for reads.
        await stateService.SetAsync(ZendeskDefaults.StateOAuthAccessToken, credentialsStoreId, accessToken);
        await stateService.SetAsync(ZendeskDefaults.StateOAuthRefreshToken, credentialsStoreId, refreshToken);
        await stateService.SetAsync(ZendeskDefaults.StateOAuthAccessTokenExpiresOnUtc, credentialsStoreId, accessTokenExpiresOnUtc);
        await stateService.SetAsync(ZendeskDefaults.StateOAuthRefreshTokenExpiresOnUtc, credentialsStoreId, refreshTokenExpiresOnUtc);
    }

    /// <summary>
    /// Save account metadata returned by GET /api/v2/users/me
    /// </summary>
    /// <param name="credentialsStoreId">Credentials store identifier</param>
    /// <param name="user">Zendesk user</param>
    /// <param name="rateLimit">Account rate limit observed on the response</param>
    protected virtual async Task SaveProfileAsync(int credentialsStoreId, ZendeskUser user, int? rateLimit)
    {
        // Settings are loaded at the credentials scope so the profile is saved alongside the
        // credentials it describes.
        var settings = await settingService.LoadSettingAsync<ZendeskSettings>(credentialsStoreId);

        // A null user clears the profile: empty strings, id 0 and a null ConnectedOnUtc.
        // IsConnectedAsync then reports false because it needs ConnectedUserId above 0.
        settings.ConnectedUserName = user?.Name ?? string.Empty;
        settings.ConnectedUserEmail = user?.Email ?? string.Empty;
        settings.ConnectedUserRole = user?.Role ?? string.Empty;
        settings.ConnectedUserId = user?.Id ?? 0;
        settings.ConnectedOnUtc = user is null ? null : DateTime.UtcNow;
        // A missing rate limit is stored as 0.
        settings.AccountRateLimit = rateLimit ?? 0;

        // Each property is saved with cache clearing turned off, and the setting cache is cleared
        // once at the end.
        await settingService.SaveSettingAsync(settings, setting => setting.ConnectedUserName, credentialsStoreId, false);
        await settingService.SaveSettingAsync(settings, setting => setting.ConnectedUserEmail, credentialsStoreId, false);
        await settingService.SaveSettingAsync(settings, setting => setting.ConnectedUserRole, credentialsStoreId, false);
        await settingService.SaveSettingAsync(settings, setting => setting.ConnectedUserId, credentialsStoreId, false);
        await settingService.SaveSettingAsync(settings, setting => setting.ConnectedOnUtc, credentialsStoreId, false);
        await settingService.SaveSettingAsync(settings, setting => setting.AccountRateLimit, credentialsStoreId, false);

        await settingService.ClearCacheAsync();
    }

    /// <summary>
    /// Determine whether the required credentials are saved (subdomain and authentication data)
    /// </summary>
    /// <param name="settings">Zendesk settings</param>
    /// <param name="storeId">Store identifier</param>
    public virtual async Task<bool> HasCredentialsAsync(ZendeskSettings settings, int storeId)
    {
        // Null settings or a blank subdomain give false whatever the authentication mode is.
        if (settings is null || string.IsNullOrWhiteSpace(settings.Subdomain))
            return false;

        // Every mode other than OAuth needs both an agent email and an API token.
        if (settings.AuthMode != ZendeskAuthMode.OAuth)
            return !string.IsNullOrWhiteSpace(settings.AgentEmail) && !string.IsNullOrWhiteSpace(settings.ApiToken);

        // OAuth needs a non-blank access token stored under the given storeId. Its expiry is not
        // checked here; NeedsReauthorizationAsync handles that.
        return !string.IsNullOrWhiteSpace(await stateService.GetAsync<string>(ZendeskDefaults.StateOAuthAccessToken, storeId));
    }

    /// <summary>
    /// Determine whether the connection completed successfully (credentials and account metadata)
    /// </summary>
    /// <param name="settings">Zendesk settings</param>
    /// <param name="storeId">Store identifier</param>
    public virtual async Task<bool> IsConnectedAsync(ZendeskSettings settings, int storeId)
    {
        // Credentials alone are not enough; a positive ConnectedUserId is also required, and only
        // SaveProfileAsync sets it after a successful test. Short-circuiting keeps settings from
        // being dereferenced when it is null.
        return await HasCredentialsAsync(settings, storeId) && settings.ConnectedUserId > 0;
    }

    /// <summary>
    /// Determine whether an OAuth connection requires the Administrator to authorize with Zendesk again
    /// </summary>
    /// <param name="settings">Zendesk settings</param>
    /// <param name="storeId">Store identifier</param>
    public virtual async Task<bool> NeedsReauthorizationAsync(ZendeskSettings settings, int storeId)
    {
        // Only OAuth connections can need reauthorization.
        if (settings?.AuthMode != ZendeskAuthMode.OAuth)
            return false;

        var (accessToken, refreshToken, accessTokenExpiresOnUtc, refreshTokenExpiresOnUtc) = await GetTokensAsync(storeId);

        // Without any access token the store was never authorized, so false is returned here and
        // HasCredentialsAsync reports the gap instead.
        if (string.IsNullOrWhiteSpace(accessToken))
            return false;

        var utcNow = DateTime.UtcNow;
        // A missing expiry counts as not expired.
        var accessTokenExpired = accessTokenExpiresOnUtc.HasValue && accessTokenExpiresOnUtc.Value < utcNow;
        var refreshTokenUnavailable = string.IsNullOrWhiteSpace(refreshToken)
            || (refreshTokenExpiresOnUtc.HasValue && refreshTokenExpiresOnUtc.Value < utcNow);

        // True only when the access token has expired and no usable refresh token remains. An
        // expired access token with a refresh token whose expiry is null gives false, because a
        // refresh can still be tried.
        return accessTokenExpired && refreshTokenUnavailable;
    }

    /// <summary>
    /// Create an authenticated Zendesk connection
    /// </summary>
    /// <param name="settings">Zendesk settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Zendesk connection</returns>
    public virtual async Task<ZendeskConnection> CreateConnectionAsync(ZendeskSettings settings, int storeId)
    {
        // Tokens are read under the storeId passed in, while CredentialsStoreId is resolved
        // separately from the subdomain setting.
        var (accessToken, refreshToken, accessTokenExpiresOnUtc, refreshTokenExpiresOnUtc) = await GetTokensAsync(storeId);

        return new ZendeskConnection
        {
            StoreId = storeId,
            CredentialsStoreId = await GetCredentialsStoreAsync(settings, storeId),
            Subdomain = settings.Subdomain?.Trim().ToLowerInvariant(),
            AuthMode = settings.AuthMode,
            AgentEmail = settings.AgentEmail?.Trim(),
            ApiToken = settings.ApiToken?.Trim(),
            ClientId = settings.OAuthClientId?.Trim(),
            ClientSecret = settings.OAuthClientSecret?.Trim(),
            AccessToken = accessToken?.Trim(),
            RefreshToken = refreshToken?.Trim(),
            AccessTokenExpiresOnUtc = accessTokenExpiresOnUtc,
            RefreshTokenExpiresOnUtc = refreshTokenExpiresOnUtc,
            RateLimitPerMinute = settings.RateLimitPerMinute,
            TokenRefresher = RefreshTokenAsync
        };
    }

    /// <summary>
    /// Authenticate using the saved credentials, retrieve the connected agent, and persist the profile
    /// </summary>
    /// <param name="storeScope">Current store identifier</param>
    /// <returns>Connected agent and optional error message</returns>
    public virtual async Task<(ZendeskUser user, string message)> TestConnectionAsync(int storeScope)
    {
        //try to get settings
        var settings = await settingService.LoadSettingAsync<ZendeskSettings>(storeScope);

        //check for the minimum required data
        if (!await HasCredentialsAsync(settings, storeScope))
            return (null, settings.AuthMode == ZendeskAuthMode.OAuth
                ? "Authentication token is not found"
                : "Not all credentials are specified");

        // Reaching this point means the credentials for the current mode are present.
        var connection = await CreateConnectionAsync(settings, storeScope);

        // Calls the connected-user endpoint; the result carries success, error, data, rate limit
        // and details for the log.
        var response = await zendeskHttpClient.GetMeAsync(connection);
        var user = response.Data?.User;

        string error = null;

        // Errors are checked in order: HTTP failure first, then a missing or non-positive user id
        // (the pattern also matches a null Id), then a role that is neither the admin nor the
        // agent role, compared without regard to case.
        if (!response.IsSuccess)
            error = response.Error;
        else if (user?.Id is not > 0)
            error = "The credentials are valid, but the agent identity could not be determined.";
        else if (!string.Equals(user.Role, ZendeskDefaults.AdminRole, StringComparison.InvariantCultureIgnoreCase)
            && !string.Equals(user.Role, ZendeskDefaults.AgentRole, StringComparison.InvariantCultureIgnoreCase))
            error = $"Authenticated user '{user.Email}' has the '{user.Role}' role. An Agent or Administrator is required.";

        if (!string.IsNullOrEmpty(error))
        {
            // On failure the error is logged and returned, and the profile stored earlier is left
            // untouched.
            await logService.LogAsync(settings, storeScope, ZendeskLogType.Connection, ZendeskLogLevel.Error, $"Connection test failed: {error}", response.FormatDetails());
            return (null, error);
        }

        // The profile is saved under the credentials store id, so a store that uses the global
        // credentials updates the global profile.
        await SaveProfileAsync(connection.CredentialsStoreId, user, response.RateLimit);

        await logService.LogAsync(settings, storeScope, ZendeskLogType.Connection, ZendeskLogLevel.Success,
            $"Connected as {user.Name} ({user.Email}) with role {user.Role} to {connection.Subdomain}."
            + (response.RateLimit.HasValue ? $" Rate limit: {response.RateLimit} requests per minute." : string.Empty), response.FormatDetails());

        // Success is signalled by a user and a null message.
        return (user, null);
    }

    /// <summary>
    /// Get the OAuth callback URL for the current store
    /// </summary>
    public virtual string GetRedirectUrl()
    {
        // The same value goes into both the authorize URL and the token request, as OAuth requires
        // the redirect_uri to match between the two.
        return webHelper.GetStoreLocation(null) + "Admin/ZendeskSettings/OAuthCallback";
    }

    /// <summary>
    /// Get the Zendesk OAuth authorization URL
    /// </summary>
    /// <param name="storeScope">Store identifier</param>
    /// <param name="state">Opaque anti-forgery state value</param>
    public virtual async Task<string> GetAuthorizeUrlAsync(int storeScope, string state)
    {
        var settings = await settingService.LoadSettingAsync<ZendeskSettings>(storeScope);

        // Returns null when the subdomain or client id is missing, so callers must check before
        // redirecting.
        if (string.IsNullOrWhiteSpace(settings.Subdomain) || string.IsNullOrWhiteSpace(settings.OAuthClientId))
            return null;

        var connection = await CreateConnectionAsync(settings, storeScope);
        // A blank scope falls back to the default scope, following the same rule as
        // ExchangeCodeAsync.
        var scope = string.IsNullOrWhiteSpace(settings.OAuthScope) ? ZendeskDefaults.DefaultOAuthScope : settings.OAuthScope.Trim();

        // Every query value is escaped. The state value is passed through unchanged so the
        // callback can compare it.
        return $"{connection.BaseUrl}{ZendeskDefaults.OAuthAuthorizePath}"
            + $"?response_type=code&client_id={Uri.EscapeDataString(connection.ClientId)}&redirect_uri={Uri.EscapeDataString(GetRedirectUrl())}&scope={Uri.EscapeDataString(scope)}&state={Uri.EscapeDataString(state)}";
    }

    /// <summary>
    /// Exchange an OAuth authorization code and validate the resulting connection
    /// </summary>
    /// <param name="storeScope">Store identifier</param>
    /// <param name="code">Authorization code</param>
    public virtual async Task<string> ExchangeCodeAsync(int storeScope, string code)
    {
        var settings = await settingService.LoadSettingAsync<ZendeskSettings>(storeScope);

        if (string.IsNullOrWhiteSpace(settings.Subdomain) || string.IsNullOrWhiteSpace(settings.OAuthClientId))
            return "Configuration is incomplete.";

        var connection = await CreateConnectionAsync(settings, storeScope);
        var scope = string.IsNullOrWhiteSpace(settings.OAuthScope) ? ZendeskDefaults.DefaultOAuthScope : settings.OAuthScope.Trim();

        // Authorization-code grant. A missing client secret is sent as an empty string.
        var response = await zendeskHttpClient.RequestTokenAsync(connection.Subdomain, new Dictionary<string, string>
        {
            ["grant_type"] = ZendeskDefaults.AuthorizationCodeGrant,
            ["code"] = code?.Trim(),
            ["client_id"] = connection.ClientId,
            ["client_secret"] = connection.ClientSecret ?? string.Empty,
            ["redirect_uri"] = GetRedirectUrl(),
            ["scope"] = scope
        });

        // On failure the stored tokens are left as they were and the error text is returned to the
        // caller.
        if (!response.IsSuccess)
        {
            await logService.LogAsync(settings, storeScope, ZendeskLogType.Connection, ZendeskLogLevel.Error, $"OAuth authorization failed: {response.Error}", response.FormatDetails());
            return response.Error;
        }

        // Tokens are saved under the credentials store, then the plugin cache is cleared so later
        // reads see the new values.
        await SaveTokensAsync(connection.CredentialsStoreId, response.Data);
        await ClearCacheAsync();

        await logService.LogAsync(settings, storeScope, ZendeskLogType.Connection, ZendeskLogLevel.Success,
            $"Connected via OAuth with client {connection.ClientId}. Scope: {response.Data.Scope ?? scope}. Expires in {(response.Data.ExpiresIn > 0 ? response.Data.ExpiresIn + " s" : "unknown")}.", response.FormatDetails());

        // The final result is the test's message: null on success, in which case the test has also
        // saved the profile.
        return (await TestConnectionAsync(storeScope)).message;
    }

    /// <summary>
    /// Refresh the OAuth access token and persist the rotated refresh token
    /// </summary>
    /// <param name="connection">Zendesk connection</param>
    public virtual async Task<string> RefreshTokenAsync(ZendeskConnection connection)
    {
        // Null connections and non-OAuth modes both end here.
        if (connection?.AuthMode != ZendeskAuthMode.OAuth)
            return "OAuth refresh is not supported for the current authentication mode.";

        // The lock is keyed by account rather than by store, so stores that share an account also
        // share one lock.
        var refreshLock = AccountRefreshLocks.GetOrAdd(connection.AccountKey, _ => new SemaphoreSlim(1, 1));
        // Waits with no timeout or cancellation until the current holder releases the lock.
        await refreshLock.WaitAsync();

        try
        {
            // Settings are used only for logging here.
            var settings = await settingService.LoadSettingAsync<ZendeskSettings>(connection.CredentialsStoreId);
            // Reads straight from the database so that tokens written by a refresh that finished
            // while this call was waiting are seen.
            var (storedAccessToken, storedRefreshToken, storedAccessExpiresOnUtc, storedRefreshExpiresOnUtc) = await GetTokensAsync(connection.CredentialsStoreId, true);
            var utcNow = DateTime.UtcNow;

            // A stored access token that differs from the connection's copy, and is not within
            // RefreshBeforeRequest of expiring (or has no expiry), means another caller already
            // refreshed. Its values are adopted and no request is made, so a rotated refresh token
            // is not spent twice.
            if (!string.IsNullOrWhiteSpace(storedAccessToken)
                && !string.Equals(storedAccessToken.Trim(), connection.AccessToken, StringComparison.Ordinal)
                && (!storedAccessExpiresOnUtc.HasValue || storedAccessExpiresOnUtc.Value - utcNow > ZendeskDefaults.RefreshBeforeRequest))
            {
                connection.AccessToken = storedAccessToken.Trim();
                connection.RefreshToken = storedRefreshToken?.Trim();
                connection.AccessTokenExpiresOnUtc = storedAccessExpiresOnUtc;
                connection.RefreshTokenExpiresOnUtc = storedRefreshExpiresOnUtc;
                return null;
            }

            // The stored refresh token is preferred over the connection's copy, since a rotation
            // may have replaced it; the connection's copy is used only when nothing is stored.
            var refreshToken = string.IsNullOrWhiteSpace(storedRefreshToken)
                ? connection.RefreshToken
                : storedRefreshToken.Trim();

            if (string.IsNullOrWhiteSpace(refreshToken))
                return "Refresh token is missing. Authorize the store again.";

            var response = await zendeskHttpClient.RequestTokenAsync(connection.Subdomain, new Dictionary<string, string>
            {
                ["grant_type"] = ZendeskDefaults.RefreshTokenGrant,
                ["refresh_token"] = refreshToken,
                ["client_id"] = connection.ClientId,
                ["client_secret"] = connection.ClientSecret ?? string.Empty
            });

            // On failure the stored tokens stay unchanged; the error is logged with a prompt to
            // reauthorize and then returned.
            if (!response.IsSuccess)
            {
                await logService.LogAsync(settings, connection.StoreId, ZendeskLogType.Connection, ZendeskLogLevel.Error, $"OAuth token refresh failed: {response.Error}. Reauthorize the store.", response.FormatDetails());
                return response.Error;
            }

            // Tokens are persisted before the connection is updated. The connection's refresh
            // token is replaced only when the response carries one, matching the keep rule in
            // SaveTokensAsync.
            await SaveTokensAsync(connection.CredentialsStoreId, response.Data);
            connection.AccessToken = response.Data.AccessToken;

            if (!string.IsNullOrWhiteSpace(response.Data.RefreshToken))
                connection.RefreshToken = response.Data.RefreshToken;

            // Expiries are computed from utcNow captured before the request, so they can be
            // slightly earlier than those SaveTokensAsync stored.
            connection.AccessTokenExpiresOnUtc = response.Data.ExpiresIn > 0
                ? utcNow.AddSeconds(response.Data.ExpiresIn.Value)
                : null;

            if (response.Data.RefreshTokenExpiresIn > 0)
                connection.RefreshTokenExpiresOnUtc = utcNow.AddSeconds(response.Data.RefreshTokenExpiresIn.Value);

            await logService.LogAsync(settings, connection.StoreId, ZendeskLogType.Connection, ZendeskLogLevel.Success,
                "OAuth access token refreshed successfully.", response.FormatDetails());

            return null;
        }
        catch (Exception exception)
        {
            // Exceptions come back as a message instead of being thrown. The finally block
            // releases the lock on every path, including the early returns.
            return exception.Message;
        }
        finally
        {
            refreshLock.Release();
        }
    }

    /// <summary>
    /// Clear saved credentials and any cached tokens
    /// </summary>
    /// <param name="storeScope">Current store identifier</param>
    public virtual async Task<(bool success, string message)> DisconnectAsync(int storeScope)
    {
        // Settings are loaded at the requested scope.
        var settings = await settingService.LoadSettingAsync<ZendeskSettings>(storeScope);

        //for the store-related operation, ensure that the setting for the current store exists
        if (storeScope > 0 && await GetCredentialsStoreAsync(settings, storeScope) == 0)
            return (false, "Disconnection is not available since the store has not been connected.");

        // At global scope only the API token is blanked; the subdomain, auth mode, agent email and
        // OAuth client settings stay, while tokens and profile are reset.
        if (storeScope == 0)
        {
            settings.ApiToken = string.Empty;

            await settingService.SaveSettingAsync(settings, setting => setting.ApiToken, 0, false);
            await SaveTokensAsync(0, null);
            await SaveProfileAsync(0, null, null);
        }
        else
        {
            // At store scope the overrides are deleted so the store falls back to the global
            // values.
            await settingService.DeleteSettingAsync(settings, setting => setting.Subdomain, storeScope);
            await settingService.DeleteSettingAsync(settings, setting => setting.AuthMode, storeScope);
            await settingService.DeleteSettingAsync(settings, setting => setting.AgentEmail, storeScope);
            await settingService.DeleteSettingAsync(settings, setting => setting.ApiToken, storeScope);
            await settingService.DeleteSettingAsync(settings, setting => setting.OAuthClientId, storeScope);
            await settingService.DeleteSettingAsync(settings, setting => setting.OAuthClientSecret, storeScope);
            await settingService.DeleteSettingAsync(settings, setting => setting.OAuthScope, storeScope);

            // Deletes each state entry listed in StateNamesFromSettings for this store.
            foreach (var state in ZendeskDefaults.StateNamesFromSettings)
                await stateService.DeleteAsync(state, storeScope);

            await settingService.DeleteSettingAsync(settings, setting => setting.ConnectedUserName, storeScope);
            await settingService.DeleteSettingAsync(settings, setting => setting.ConnectedUserEmail, storeScope);
            await settingService.DeleteSettingAsync(settings, setting => setting.ConnectedUserRole, storeScope);
            await settingService.DeleteSettingAsync(settings, setting => setting.ConnectedUserId, storeScope);
            await settingService.DeleteSettingAsync(settings, setting => setting.ConnectedOnUtc, storeScope);
            await settingService.DeleteSettingAsync(settings, setting => setting.AccountRateLimit, storeScope);
        }

        // Both the setting cache and the plugin's own cache are cleared so the removed values are
        // not served again.
        await settingService.ClearCacheAsync();
        await ClearCacheAsync();

        await logService.LogAsync(settings, storeScope, ZendeskLogType.Connection, ZendeskLogLevel.Success, storeScope == 0
            ? "The connection has been completely removed."
            : "The store-level overrides have been removed.");

        return (true, null);
    }

    /// <summary>
    /// Clear all access and refresh tokens
    /// </summary>
    /// <param name="credentialsStoreId">Current store identifier</param>
    public virtual async Task ClearTokensAsync(int credentialsStoreId)
    {
        // Has the same effect as saving null tokens: an empty access token, an empty refresh token
        // and null expiries under the given store.
        await SaveTokensAsync(credentialsStoreId, null);
    }

    /// <summary>
    /// Clear cache
    /// </summary>
    public virtual async Task ClearCacheAsync()
    {
        // Removes every cache entry under the plugin's key prefix.
        await staticCacheManager.RemoveByPrefixAsync(Infrastructure.Cache.ZendeskCacheKeys.ZendeskPrefix);
    }

    #endregion
}
