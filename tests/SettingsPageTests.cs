/*
 * Drives the admin configuration page over HTTP against a StoreHost, the way an administrator's
 * browser would. Each test starts a fresh host that is already connected to the demo account with
 * customer sync switched on. Forms are posted with the antiforgery token of the page they come
 * from. Results are checked in the rendered HTML, in redirect Location headers and in the stored
 * ZendeskSettings. The tests cover the OAuth round trip through the Zendesk authorize page, the
 * page's maintenance actions and store-scoped overrides.
 */
using System.IO.Compression;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.Zendesk.Tests;

public class SettingsPageTests : IAsyncLifetime
{
    /// <summary>
    /// Serves both as the page the antiforgery token is read from and as the usual target of form
    /// posts.
    /// </summary>
    private const string Page = "/Admin/ZendeskSettings/Configure";
    private StoreHost _host;

    public async Task InitializeAsync()
    {
        // xUnit runs this before every test, so each test gets its own database and its own
        // connected settings.
        _host = new StoreHost();
        await _host.ConnectAsync(new() { ["SyncCustomers"] = "true" });
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    /// <summary>
    /// A scope is created because the setting service is resolved per scope; store id 0 loads the
    /// values shared by all stores.
    /// </summary>
    private async Task<ZendeskSettings> SettingsAsync(int storeId = 0)
    {
        using var scope = _host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<ZendeskSettings>(storeId);
    }

    [Fact]
    public async Task OAuth_connects_through_Zendesks_authorize_page_and_disconnects()
    {
        // The empty "connect" field names the button pressed, which makes the action start OAuth
        // instead of only saving.
        var form = new Dictionary<string, string> { ["Enabled"] = "true", ["Subdomain"] = "demo", ["AuthModeId"] = "10", ["OAuthClientId"] = "demo-client", ["OAuthClientSecret"] = "demo-secret", ["connect"] = "" };
        // The host client does not follow redirects, so the Location header holds the authorize
        // URL on the account's subdomain.
        var authorize = (await _host.PostAsync(Page, Page, form)).Headers.Location!;
        Assert.Equal("demo.zendesk.com", authorize.Host);

        // A separate client without the admin's cookies plays the part of the browser on the
        // Zendesk side.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // The authorize path and query are sent to the local Zendesk server, with approve=1 added
        // so that it answers with a redirect back to the callback.
        var approval = new HttpRequestMessage(HttpMethod.Get, ZendeskServer.Address.TrimEnd('/') + authorize.PathAndQuery + "&approve=1");
        // The Host header carries the subdomain, because the request goes to the local server
        // address.
        approval.Headers.Host = authorize.Host;
        var callback = (await browser.SendAsync(approval)).Headers.Location!;
        Assert.Equal("/Admin/ZendeskSettings/OAuthCallback", callback.AbsolutePath);

        // The callback is followed with the host client so that it runs in the admin's session.
        await _host.Client.GetAsync(callback.PathAndQuery);
        var page = await _host.GetStringAsync(Page);
        Assert.Contains("Connected as Demo Admin (admin@demo.example), role admin", page);
        Assert.Equal(ZendeskAuthMode.OAuth, (await SettingsAsync()).AuthMode);
        // Replaying the same callback a second time must fail with an error notification.
        await _host.Client.GetAsync(callback.PathAndQuery);
        Assert.Contains("notification error", await _host.GetStringAsync(Page));

        // Disconnect is posted on its own, without the other settings.
        await _host.PostAsync(Page, Page, new() { ["disconnect"] = "" });
        Assert.Contains("Not connected.", await _host.GetStringAsync(Page));
    }

    [Fact]
    public async Task Fields_agent_key_and_the_app_package()
    {
        // the user field definitions are hidden in the plugin's source, so Zendesk refuses their blank keys
        await _host.PostAsync(Page, Page, new() { ["createfields"] = "" });
        // The creation attempt fails, and the failure message with Zendesk's status is shown on
        // the page.
        Assert.Contains("The Zendesk fields could not be created: Zendesk returned 422", await _host.GetStringAsync(Page));
        // Saves the order-number field id so that the app package built below has a value to
        // embed.
        await _host.PostAsync(Page, Page, new() { ["Enabled"] = "true", ["Subdomain"] = "demo", ["AuthModeId"] = "0", ["AgentEmail"] = "admin@demo.example", ["OrderNumberTicketFieldId"] = "321" });
        var fieldId = (await SettingsAsync()).OrderNumberTicketFieldId;

        var key = (await SettingsAsync()).AgentApiKey;
        // The empty form carries only the antiforgery token taken from the configuration page.
        await _host.PostAsync(Page, "/Admin/ZendeskSettings/RegenerateAgentApiKey", []);
        Assert.NotEqual(key, (await SettingsAsync()).AgentApiKey);

        var download = await _host.Client.GetAsync("/Admin/ZendeskSettings/DownloadApp");
        using var archive = new ZipArchive(await download.Content.ReadAsStreamAsync());
        using var manifest = new StreamReader(archive.GetEntry("manifest.json")!.Open());
        // The manifest inside the downloaded zip must carry the stored field id as a setting
        // value.
        Assert.Contains($"\"value\": {fieldId}", await manifest.ReadToEndAsync());
    }

    [Fact]
    public async Task Run_now_queue_all_restore_texts_log_file_and_trial()
    {
        // The queue-all action answers with a count of the customers it queued.
        Assert.Contains("4 customer(s) queued", await (await _host.PostAsync(Page, "/Admin/ZendeskSettings/QueueAllCustomers", [])).Content.ReadAsStringAsync());
        // Clearing the log redirects back even when there is no log yet.
        Assert.Equal(HttpStatusCode.Redirect, (await _host.Client.GetAsync("/Admin/ZendeskSettings/ClearLogFile")).StatusCode);
        // Saves again with debug info switched on and a rate of 2500 per minute before the manual
        // run, so the run's Zendesk calls are written to the log file checked below.
        await _host.PostAsync(Page, Page, new() { ["Enabled"] = "true", ["Subdomain"] = "demo", ["AuthModeId"] = "0", ["AgentEmail"] = "admin@demo.example", ["SyncCustomers"] = "true", ["showDebugInfo"] = "true", ["RateLimitPerMinute"] = "2500" });
        Assert.Contains("4 customers synchronized", await (await _host.PostAsync(Page, "/Admin/ZendeskSettings/ManualRunTask", [])).Content.ReadAsStringAsync());

        var log = await _host.Client.GetAsync("/Admin/ZendeskSettings/GetLogFile");
        // The log records each Zendesk call attempt.
        Assert.Contains("Zendesk call attempt", await log.Content.ReadAsStringAsync());
        await _host.Client.GetAsync("/Admin/ZendeskSettings/ClearLogFile");
        // Once the log is cleared there is no file to download, so the action redirects.
        Assert.Equal(HttpStatusCode.Redirect, (await _host.Client.GetAsync("/Admin/ZendeskSettings/GetLogFile")).StatusCode);

        using (var scope = _host.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IRepository<LocaleStringResource>>().DeleteAsync(resource => true);
        await _host.PostAsync(Page, "/Admin/ZendeskSettings/RestoreDefaultResources", []);
        Assert.Contains("The default texts have been restored.", await _host.GetStringAsync(Page));

        // Extending the trial is refused, and the page then shows an error notification.
        await _host.Client.GetAsync("/Admin/ZendeskSettings/ExtendTrial");
        Assert.Contains("notification error", await _host.GetStringAsync(Page));
    }

    [Fact]
    public async Task In_a_stores_scope_settings_are_overridden_and_only_its_own_connection_is_removed()
    {
        // Switches the admin's configuration scope to store 2; the following posts save into that
        // store.
        await _host.Client.GetAsync("/Admin/Setting/ChangeStoreScopeConfiguration?storeid=2");
        // Builds a form in which each field has a matching OverrideForStore flag, which decides
        // whether the value is stored for the store or left to the shared settings.
        Dictionary<string, string> Form(string subdomain, bool overrideForStore) => new()
        {
            ["Enabled"] = "true", ["Subdomain"] = subdomain, ["Subdomain_OverrideForStore"] = overrideForStore.ToString(), ["AuthModeId"] = "0",
            ["AgentEmail"] = "admin@demo.example", ["AgentEmail_OverrideForStore"] = "true", ["ApiToken"] = "demo-token", ["ApiToken_OverrideForStore"] = "true"
        };
        await _host.PostAsync(Page, Page, Form("limited", true));
        // The override saved a value for store 2 only, and the shared value stays "demo".
        Assert.Equal("demo", (await SettingsAsync()).Subdomain);
        Assert.Contains("name=\"Subdomain\" value=\"limited\"", await _host.GetStringAsync(Page));
        // Posting the same value without the override flag removes the store's own value, so store
        // 2 falls back to the shared "demo".
        await _host.PostAsync(Page, Page, Form("limited", false));
        Assert.Equal("demo", (await SettingsAsync(2)).Subdomain);

        var connect = Form("demo", true);
        connect["testconnection"] = "";
        await _host.PostAsync(Page, Page, connect);
        // A connection test in store scope records the connected agent for store 2.
        Assert.Equal("admin@demo.example", (await SettingsAsync(2)).ConnectedUserEmail);
        await _host.PostAsync(Page, Page, new() { ["disconnect"] = "" });
        using var scope = _host.Services.CreateScope();
        // Disconnecting in store scope deletes store 2's own settings, so the subdomain key no
        // longer exists for that store.
        Assert.Null(await scope.ServiceProvider.GetRequiredService<ISettingService>().GetSettingAsync(ZendeskDefaults.SettingsPrefix + "subdomain", 2));
        await _host.Client.GetAsync("/Admin/Setting/ChangeStoreScopeConfiguration?storeid=0");
        // Back in the shared scope, the shared connection is still there.
        Assert.Contains("Connected as Demo Admin", await _host.GetStringAsync(Page));
    }
}
