/*
 * Starts the web host in-process on a random local port, backed by its own in-memory SQLite
 * database and with its Zendesk address pointed at the test Zendesk server. It exposes an
 * HttpClient that keeps cookies and never follows redirects, so tests can log in, read pages, post
 * forms and read redirect targets. PostAsync fetches the source page first to copy its antiforgery
 * token. ConnectAsync is the usual setup: it logs in as customer 1 and saves and tests the demo
 * account.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace MelveVo.Plugin.Misc.Zendesk.Tests;

/// <summary>The host program started in-process on a fresh in-memory database, used as a browser would</summary>
public sealed class StoreHost : IAsyncDisposable
{
    /// <summary>
    /// A shared-cache in-memory SQLite database lives only while at least one connection to it is
    /// open, so this connection keeps it alive for the host's lifetime.
    /// </summary>
    private readonly SqliteConnection _keepAlive;
    private readonly WebApplication _app;
    private readonly CookieContainer _cookies = new();

    public StoreHost()
    {
        // The GUID gives each host a database name of its own.
        var connectionString = $"Data Source=host-{Guid.NewGuid():N};Mode=Memory;Cache=Shared";
        _keepAlive = new SqliteConnection(connectionString);
        _keepAlive.Open();
        // Port 0 lets the operating system choose a free port.
        _app = NopWebStandIn.Program.Build(["--urls", "http://127.0.0.1:0", "--Data:ConnectionString", connectionString,
            "--Zendesk:Address", ZendeskServer.Address, "--Tasks:CheckSeconds", "3600", "--Logging:LogLevel:Default", "Warning"]);
        // A constructor cannot await, so the start is waited on synchronously.
        _app.StartAsync().GetAwaiter().GetResult();
        // The real bound address, with its chosen port, is only known after the server has
        // started.
        Address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // The cookie container keeps the login and antiforgery cookies across requests, and with
        // redirects off tests see each 302 itself.
        Client = new HttpClient(new HttpClientHandler { CookieContainer = _cookies, AllowAutoRedirect = false }) { BaseAddress = new Uri(Address) };
    }

    public string Address { get; }

    public HttpClient Client { get; }

    public IServiceProvider Services => _app.Services;

    /// <summary>Chooses the current customer (1 = the administrator)</summary>
    public Task LoginAsync(int customerId) => Client.GetAsync($"/Host/Login?customerId={customerId}");

    public async Task<string> GetStringAsync(string url)
    {
        var response = await Client.GetAsync(url);
        // Any other status, a redirect included, fails the calling test.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>Posts a form with the antiforgery token of the page it comes from</summary>
    public async Task<HttpResponseMessage> PostAsync(string page, string url, Dictionary<string, string> form)
    {
        var html = await GetStringAsync(page);
        // Writes the token into the caller's dictionary; when the page has no token field the
        // match is empty and an empty value is posted.
        form["__RequestVerificationToken"] = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        return await Client.PostAsync(url, new FormUrlEncodedContent(form));
    }

    /// <summary>Saves the stand-in's demo account on the configuration page and tests the connection</summary>
    public async Task ConnectAsync(Dictionary<string, string> more = null)
    {
        await LoginAsync(1);
        // ExternalIdPrefix takes "h" plus the first eight hex digits of a new GUID and a dash, so
        // this host's external ids have their own prefix.
        var form = new Dictionary<string, string>
        {
            ["Enabled"] = "true", ["Subdomain"] = "demo", ["AuthModeId"] = "0", ["AgentEmail"] = "admin@demo.example", ["ApiToken"] = "demo-token",
            ["RateLimitPerMinute"] = "6000", ["ExternalIdPrefix"] = $"h{Guid.NewGuid():N}"[..9] + "-", ["testconnection"] = ""
        };
        // Extra fields are applied last, so they replace any default with the same key.
        foreach (var (key, value) in more ?? [])
            form[key] = value;
        await PostAsync("/Admin/ZendeskSettings/Configure", "/Admin/ZendeskSettings/Configure", form);
    }

    public async ValueTask DisposeAsync()
    {
        // The app is stopped before the keep-alive connection closes, which leaves the database in
        // place while the app shuts down.
        await _app.StopAsync();
        await _app.DisposeAsync();
        _keepAlive.Dispose();
    }
}
