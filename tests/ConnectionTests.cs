/*
 * Tests the connection service against the local Zendesk server through a PluginHost, with each
 * test saving settings through ConfigureAsync first. The API token test checks that a refused
 * token leaves ConnectedUserId at 0, while a valid one saves the agent's details and writes a
 * Success log. The OAuth test walks the authorize redirect by hand, exchanges the code, forces a
 * refresh and disconnects. The rate-limit test uses the limited and blocked accounts that
 * ZendeskServer configures.
 */
using System.Net;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Microsoft.AspNetCore.WebUtilities;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.Zendesk.Tests;

public class ConnectionTests : IDisposable
{
    private readonly PluginHost _host = new();

    public void Dispose() => _host.Dispose();

    private Task<ZendeskSettings> LoadSettingsAsync() => _host.Get<ISettingService>().LoadSettingAsync<ZendeskSettings>();

    [Fact]
    public async Task Api_token_connection_saves_the_agent_or_reports_the_401()
    {
        await _host.ConfigureAsync(settings => settings.ApiToken = "wrong");
        var (user, message) = await _host.Get<IZendeskConnectionService>().TestConnectionAsync(0);
        Assert.Null(user);
        Assert.Contains("401", message);
        // A failed test connection saves no connected user.
        Assert.Equal(0, (await LoadSettingsAsync()).ConnectedUserId);

        // ConfigureAsync with no change restores the valid demo token.
        await _host.ConfigureAsync();
        (user, message) = await _host.Get<IZendeskConnectionService>().TestConnectionAsync(0);
        Assert.Null(message);
        var settings = await LoadSettingsAsync();
        // The tuple compares all four saved fields at once. ConnectedUserId is cast so that both
        // tuples have the same element types.
        Assert.Equal(("Demo Admin", "admin@demo.example", "admin", user.Id), (settings.ConnectedUserName, settings.ConnectedUserEmail, settings.ConnectedUserRole, (long?)settings.ConnectedUserId));
        var log = await _host.Get<IZendeskLogService>().SearchAsync(logLevelId: (int)ZendeskLogLevel.Success);
        Assert.Contains(log, entry => entry.Message.StartsWith("Connected as Demo Admin"));
    }

    [Fact]
    public async Task OAuth_connects_refreshes_and_disconnects()
    {
        await _host.ConfigureAsync(settings => settings.AuthMode = ZendeskAuthMode.OAuth);
        var connectionService = _host.Get<IZendeskConnectionService>();
        var authorizeUrl = await connectionService.GetAuthorizeUrlAsync(0, "state-1");

        // Redirects are not followed, so the Location header of the approval can be read.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // The authorize URL's path and query are sent to the local server's address, with
        // approve=1 appended, and the server must answer with a redirect.
        var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(ZendeskServer.Address), new Uri(authorizeUrl).PathAndQuery + "&approve=1"));
        // The Host header is set to the demo account's Zendesk host name, as the authorize URL
        // would have had.
        request.Headers.Host = "demo.zendesk.com";
        var approval = await browser.SendAsync(request);
        Assert.Equal(HttpStatusCode.Redirect, approval.StatusCode);
        var query = QueryHelpers.ParseQuery(approval.Headers.Location!.Query);
        Assert.Equal("state-1", query["state"]);

        // ExchangeCodeAsync returns null on success and saves the connected user's name.
        Assert.Null(await connectionService.ExchangeCodeAsync(0, query["code"]));
        Assert.Equal("Demo Admin", (await LoadSettingsAsync()).ConnectedUserName);
        var stateService = _host.Get<IZendeskStateService>();
        var firstToken = await stateService.GetAsync<string>(ZendeskDefaults.StateOAuthAccessToken, 0);

        // Moving the expiry one minute into the past makes the stored access token due for
        // refresh.
        await stateService.SetAsync<DateTime?>(ZendeskDefaults.StateOAuthAccessTokenExpiresOnUtc, 0, DateTime.UtcNow.AddMinutes(-1));
        var connection = await connectionService.CreateConnectionAsync(await LoadSettingsAsync(), 0);
        Assert.Null(await connectionService.RefreshTokenAsync(connection));
        // RefreshTokenAsync must return null, replace the token on the connection object and save
        // the same token in state. The new token must then work for GetMeAsync.
        Assert.NotEqual(firstToken, connection.AccessToken);
        Assert.Equal(connection.AccessToken, await stateService.GetAsync<string>(ZendeskDefaults.StateOAuthAccessToken, 0));
        Assert.True((await _host.Get<ZendeskHttpClient>().GetMeAsync(connection)).IsSuccess);

        Assert.True((await connectionService.DisconnectAsync(0)).success);
        // After a disconnect, the stored access token reads as an empty string rather than null.
        Assert.Equal(string.Empty, await stateService.GetAsync<string>(ZendeskDefaults.StateOAuthAccessToken, 0));
        Assert.Equal(0, (await LoadSettingsAsync()).ConnectedUserId);
        Assert.False(await connectionService.IsConnectedAsync(await LoadSettingsAsync(), 0));
    }

    [Fact]
    public async Task Rate_limited_calls_wait_and_retry_or_report_the_limit()
    {
        var client = _host.Get<ZendeskHttpClient>();
        var connectionService = _host.Get<IZendeskConnectionService>();
        // The limited account has a limit of 2 with a 2-second window, so three calls in a row
        // exceed it. All three must still succeed, so the client waits and retries, and the first
        // reply reports a RateLimit of 2.
        var limited = await connectionService.CreateConnectionAsync(await _host.ConfigureAsync(settings => settings.Subdomain = "limited"), 0);
        var results = new List<ZendeskResponse<Api.ZendeskUserWrapper>>();
        for (var i = 0; i < 3; i++)
            results.Add(await client.GetMeAsync(limited));
        Assert.All(results, result => Assert.True(result.IsSuccess));
        Assert.Equal(2, results[0].RateLimit);

        // The blocked account has a limit of 0, so the call must fail with 429 and be reported as
        // rate limited with a retry time.
        var blocked = await connectionService.CreateConnectionAsync(await _host.ConfigureAsync(settings => settings.Subdomain = "blocked"), 0);
        var refused = await client.GetMeAsync(blocked);
        Assert.False(refused.IsSuccess);
        Assert.True(refused.IsRateLimited);
        Assert.Equal(429, refused.StatusCode);
        Assert.NotNull(refused.RetryAtUtc);
    }
}
