/*
 * Tests the plugin inside a full StoreHost: install on first start and uninstall, the admin
 * configuration page, and the agent API's key check. InScopeAsync resolves services in a scope of
 * their own for each read or write, so state is checked as the host left it after each request.
 * Each test creates and disposes its own host.
 */
using System.Net;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Cms;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.Zendesk.Tests;

public class HostTests
{
    private static async Task<T> InScopeAsync<T>(StoreHost host, Func<IServiceProvider, Task<T>> read)
    {
        using var scope = host.Services.CreateScope();
        return await read(scope.ServiceProvider);
    }

    [Fact]
    public async Task First_start_installs_the_plugin_and_uninstall_removes_it()
    {
        await using var host = new StoreHost();
        var settings = await InScopeAsync(host, s => s.GetRequiredService<ISettingService>().LoadSettingAsync<ZendeskSettings>());
        Assert.True(settings.Enabled);
        // The install must generate an agent API key longer than 40 characters.
        Assert.True(settings.AgentApiKey.Length > 40);
        Assert.NotNull(await InScopeAsync(host, s => s.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(ZendeskDefaults.TaskType)));
        Assert.Contains(PluginLog.SystemName, (await InScopeAsync(host, s => s.GetRequiredService<ISettingService>().LoadSettingAsync<WidgetSettings>())).ActiveWidgetSystemNames);
        Assert.Equal("Support agent", await InScopeAsync(host, s => s.GetRequiredService<ILocalizationService>().GetResourceAsync(ZendeskDefaults.CommentAgentResourceKey)));
        // A fresh install has written no log entries.
        Assert.False(await InScopeAsync(host, s => s.GetRequiredService<IZendeskLogService>().SearchAsync().ContinueWith(t => t.Result.Any())));

        await host.LoginAsync(1);
        // The stored version is set to 100 before posting update, and the update must raise it to
        // 101.
        await InScopeAsync(host, async s => { await s.GetRequiredService<ISettingService>().SetSettingAsync("zendesksettings.version", 100); return 0; });
        await host.PostAsync("/Admin", "/Admin/Home/Plugin", new() { ["operation"] = "update" });
        Assert.Equal(101, (await InScopeAsync(host, s => s.GetRequiredService<ISettingService>().LoadSettingAsync<ZendeskSettings>())).Version);

        // Uninstall answers with a redirect and removes the settings, the schedule task and the
        // widget activation. The localized resource then resolves to its own key.
        Assert.Equal(HttpStatusCode.Redirect, (await host.PostAsync("/Admin", "/Admin/Home/Plugin", new() { ["operation"] = "uninstall" })).StatusCode);
        Assert.Null(await InScopeAsync(host, s => s.GetRequiredService<ISettingService>().GetSettingAsync("zendesksettings.agentapikey")));
        Assert.Null(await InScopeAsync(host, s => s.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(ZendeskDefaults.TaskType)));
        Assert.Equal(ZendeskDefaults.CommentAgentResourceKey, await InScopeAsync(host, s => s.GetRequiredService<ILocalizationService>().GetResourceAsync(ZendeskDefaults.CommentAgentResourceKey)));
        Assert.DoesNotContain(PluginLog.SystemName, (await InScopeAsync(host, s => s.GetRequiredService<ISettingService>().LoadSettingAsync<WidgetSettings>())).ActiveWidgetSystemNames);
    }

    [Fact]
    public async Task The_configuration_page_connects_the_administrator_to_Zendesk()
    {
        await using var host = new StoreHost();
        await host.LoginAsync(2);
        // Customer 2 is refused the configuration page with 403, so customer 1 is used for the
        // posts.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Client.GetAsync("/Admin/ZendeskSettings/Configure")).StatusCode);

        await host.LoginAsync(1);
        var form = new Dictionary<string, string>
        {
            ["Enabled"] = "true", ["Subdomain"] = "demo", ["AuthModeId"] = "0", ["AgentEmail"] = "admin@demo.example", ["ApiToken"] = "demo-token", ["RateLimitPerMinute"] = "600"
        };
        Assert.Equal(HttpStatusCode.Redirect, (await host.PostAsync("/Admin/ZendeskSettings/Configure", "/Admin/ZendeskSettings/Configure", form)).StatusCode);
        // Adding a testconnection field turns the same post into a connection test, after which
        // the page shows the connected agent.
        form["testconnection"] = "";
        Assert.Equal(HttpStatusCode.Redirect, (await host.PostAsync("/Admin/ZendeskSettings/Configure", "/Admin/ZendeskSettings/Configure", form)).StatusCode);
        var page = await host.GetStringAsync("/Admin/ZendeskSettings/Configure");
        Assert.Contains("Connected as Demo Admin (admin@demo.example), role admin", page);
    }

    [Fact]
    public async Task The_agent_api_needs_its_key_and_an_enabled_plugin()
    {
        await using var host = new StoreHost();
        var key = (await InScopeAsync(host, s => s.GetRequiredService<ISettingService>().LoadSettingAsync<ZendeskSettings>())).AgentApiKey;
        // A request with no key, or with a wrong key, gets 401. The right key gets 200 and the
        // store name.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client.GetAsync("/zendesk/agent/ping")).StatusCode);
        var request = new HttpRequestMessage(HttpMethod.Get, "/zendesk/agent/ping") { Headers = { { "X-API-Key", "wrong" } } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client.SendAsync(request)).StatusCode);
        // A new HttpRequestMessage is built for each send, since HttpClient refuses to send the
        // same message twice.
        request = new HttpRequestMessage(HttpMethod.Get, "/zendesk/agent/ping") { Headers = { { "X-API-Key", key } } };
        var ping = await host.Client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, ping.StatusCode);
        Assert.Contains("Demo store", await ping.Content.ReadAsStringAsync());

        // With the plugin disabled, even the right key gets 403 instead of 401.
        await InScopeAsync(host, async s => { await s.GetRequiredService<ISettingService>().SetSettingAsync("zendesksettings.enabled", false); return 0; });
        request = new HttpRequestMessage(HttpMethod.Get, "/zendesk/agent/ping") { Headers = { { "X-API-Key", key } } };
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Client.SendAsync(request)).StatusCode);
    }
}
