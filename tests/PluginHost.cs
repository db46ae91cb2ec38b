/*
 * Supplies the service-level tests with a Zendesk server and the plugin's services, without a web
 * store. ZendeskServer starts the Zendesk server app once, lazily, on a loopback port with three
 * accounts, and every test shares its address. Test parallelization is off for the assembly.
 * PluginHost builds a provider over a new TestDatabase, registers the plugin's services and event
 * consumers, and makes the provider the engine context. It then opens one scope and seeds store
 * data into it. Tests resolve services from that scope with Get and save settings with
 * ConfigureAsync.
 */
using MelveVo.Plugin.Misc.Zendesk.Logger;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Events;
using Nop.Services.Configuration;
using Nop.Web.Framework.Infrastructure.Extensions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Misc.Zendesk.Tests;

/// <summary>The Zendesk stand-in, started once on a loopback port for all tests</summary>
public static class ZendeskServer
{
    /// <summary>
    /// Lazy starts the server only on first use of Address. The start is waited on synchronously
    /// because the initializer cannot await.
    /// </summary>
    private static readonly Lazy<string> _address = new(() =>
    {
        // The accounts are demo with default limits, limited with a limit of 2 and a 2-second
        // window, and blocked with a limit of 0 and a 1-second window.
        var app = ZendeskStandIn.Program.Build([
            "--urls", "http://127.0.0.1:0",
            "--Zendesk:Accounts:0:Subdomain", "demo",
            "--Zendesk:Accounts:1:Subdomain", "limited", "--Zendesk:Accounts:1:RateLimitPerMinute", "2", "--Zendesk:Accounts:1:RateLimitWindowSeconds", "2",
            "--Zendesk:Accounts:2:Subdomain", "blocked", "--Zendesk:Accounts:2:RateLimitPerMinute", "0", "--Zendesk:Accounts:2:RateLimitWindowSeconds", "1"]);
        app.StartAsync().GetAwaiter().GetResult();
        return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    });

    public static string Address => _address.Value;
}

/// <summary>The plugin's services over a fresh database, calling the Zendesk stand-in</summary>
public sealed class PluginHost : IDisposable
{
    private readonly ServiceProvider _provider;
    private readonly IServiceScope _scope;

    public PluginHost()
    {
        // The configuration carries only the server address, under Zendesk:Address.
        Configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["Zendesk:Address"] = ZendeskServer.Address }).Build();
        // Db comes from its property initializer, which runs before this constructor body, so
        // Db.Settings is ready here.
        var services = new ServiceCollection()
            .AddSingleton(Configuration)
            .AddNopHost(Db.Settings, AppContext.BaseDirectory);
        services.AddHttpClient<ZendeskHttpClient>().WithProxy();
        services.AddScoped<IZendeskStateService, ZendeskStateService>();
        services.AddScoped<IZendeskConnectionService, ZendeskConnectionService>();
        services.AddScoped<IZendeskCustomerLinkService, ZendeskCustomerLinkService>();
        services.AddScoped<IZendeskTicketLinkService, ZendeskTicketLinkService>();
        services.AddScoped<IZendeskLogService, ZendeskLogService>();
        services.AddScoped<IZendeskService, ZendeskService>();
        services.AddScoped<TestDataPlugin>();
        services.AddScoped<ZendeskAppPackageService>();
        services.AddConsumers(typeof(ZendeskPlugin).Assembly);
        services.AddScoped(_ => new ZENDATRALogger(true));
        _provider = services.BuildServiceProvider();
        // The provider is registered with the engine context before the scope is opened and
        // seeding runs.
        EngineContext.Create(_provider);
        _scope = _provider.CreateScope();
        // Seeding runs in the single scope kept for the host's lifetime, with two store URLs.
        HostSeeder.SeedAsync(_scope.ServiceProvider, "http://127.0.0.1:5080/", "http://localhost:5080/").GetAwaiter().GetResult();
    }

    /// <summary>
    /// Every service comes from this one scope, so scoped services are shared across a whole test.
    /// </summary>
    public IServiceProvider Services => _scope.ServiceProvider;

    public TestDatabase Db { get; } = new();

    public IConfiguration Configuration { get; }

    /// <summary>Keeps the users of each test apart in the shared Zendesk stand-in</summary>
    public string ExternalIdPrefix { get; } = $"nop-{Guid.NewGuid():N}-"[..13];

    public T Get<T>() => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>Saves settings for the demo account of the stand-in, changed by the caller</summary>
    public async Task<ZendeskSettings> ConfigureAsync(Action<ZendeskSettings> change = null)
    {
        // The caller's change runs after these defaults, so it can override any of them. The
        // result is both saved and returned.
        var settings = new ZendeskSettings
        {
            Enabled = true, Subdomain = "demo", AgentEmail = "admin@demo.example", ApiToken = "demo-token",
            OAuthClientId = "demo-client", OAuthClientSecret = "demo-secret", RateLimitPerMinute = 6000, ExternalIdPrefix = ExternalIdPrefix
        };
        change?.Invoke(settings);
        await Get<ISettingService>().SaveSettingAsync(settings);
        return settings;
    }

    public void Dispose()
    {
        // The scope is disposed before the provider that made it, and the database last.
        _scope.Dispose();
        _provider.Dispose();
        Db.Dispose();
    }
}
