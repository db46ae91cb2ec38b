/*
 * Tests the plugin's settings controller by calling its actions directly, without an HTTP
 * pipeline. Each test renders the Configure view to get its model, edits that model as an
 * administrator would, posts it back through a second controller, then reloads ZendeskSettings
 * through ISettingService to see what was stored. Every call gets a new controller over the same
 * host services, so the GET and the POST share only what was persisted through those services. One
 * test covers normalising and clamping of submitted values and keeping stored secrets when their
 * fields come back blank. The other covers clearing the connected agent when the account changes.
 */
using MelveVo.Plugin.Misc.Zendesk.Controllers;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;

namespace MelveVo.Plugin.Misc.Zendesk.Tests;

public class SettingsControllerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test runs on its own host,
    /// and Dispose releases it.
    /// </summary>
    private readonly PluginHost _host = new();

    public void Dispose() => _host.Dispose();

    private ZendeskSettingsController NewController()
    {
        // RequestServices points at the host container, so anything an action resolves from the
        // request comes from the same services the controller was built from.
        var httpContext = new DefaultHttpContext { RequestServices = _host.Services };
        // ActivatorUtilities fills the constructor parameters from the host container, the same
        // way the framework would.
        var controller = ActivatorUtilities.CreateInstance<ZendeskSettingsController>(_host.Services);
        // An empty route and action descriptor give the actions a valid ControllerContext without
        // any routing.
        controller.ControllerContext = new ControllerContext(new ActionContext(httpContext, new RouteData(), new ControllerActionDescriptor()));
        // The provider loads an empty dictionary and throws saves away, so TempData written by one
        // controller is never seen by the next.
        controller.TempData = new TempDataDictionary(httpContext, new NoTempDataProvider());
        controller.Url = new UrlHelper(controller.ControllerContext);
        return controller;
    }

    private async Task<ConfigurationModel> ShowAsync()
    {
        // Also checks that the action renders the plugin's own view file rather than a view found
        // by convention.
        var page = Assert.IsType<ViewResult>(await NewController().Configure());
        Assert.Equal($"~/{PluginLog.Folder}/Views/Configure.cshtml", page.ViewName);
        return Assert.IsType<ConfigurationModel>(page.Model);
    }

    /// <summary>Shows the page, changes it as the administrator would and posts it back</summary>
    private async Task<ZendeskSettings> SaveAsync(Action<ConfigurationModel> change)
    {
        // The same model instance the page produced is posted back, so every field the change
        // leaves alone, including the blank secret fields, goes back exactly as it was shown.
        var model = await ShowAsync();
        change(model);
        Assert.IsType<RedirectToActionResult>(await NewController().Configure(model));
        return await _host.Get<ISettingService>().LoadSettingAsync<ZendeskSettings>();
    }

    [Fact]
    public async Task Save_normalises_the_subdomain_clamps_limits_and_keeps_blank_secrets()
    {
        // Only the messaging secret is set here; the API token and OAuth secret checked after
        // saving are the ones already in the host's configuration.
        await _host.ConfigureAsync(settings => settings.MessagingSharedSecret = "messaging-secret");
        var page = await ShowAsync();
        // The page reports that a token is stored but never puts its value into the model.
        Assert.True(page.HasApiToken);
        Assert.Null(page.ApiToken);
        Assert.EndsWith(ZendeskDefaults.AgentPingPath, page.PingUrl);

        var saved = await SaveAsync(model =>
        {
            // A full URL with scheme, mixed case and path has to be reduced to the bare lower-case
            // subdomain.
            model.Subdomain = "https://Demo.zendesk.com/agent/";
            (model.RateLimitPerMinute, model.MaxSyncAttempts, model.TicketsPageSize) = (1, 1000, 0);
            (model.MessagingTokenLifetimeMinutes, model.AgentOrdersToShow, model.LogRetentionDays) = (999, 0, -5);
        });
        Assert.Equal("demo", saved.Subdomain);
        // Each submitted value is forced into its range: rate 1 becomes 10, attempts 1000 become
        // 100, page size 0 becomes 5, lifetime 999 becomes 60, orders 0 become 1 and retention -5
        // becomes 0.
        Assert.Equal((10, 100, 5, 60, 1, 0), (saved.RateLimitPerMinute, saved.MaxSyncAttempts, saved.TicketsPageSize,
            saved.MessagingTokenLifetimeMinutes, saved.AgentOrdersToShow, saved.LogRetentionDays));
        // The secrets were posted blank, so the stored values must survive unchanged.
        Assert.Equal(("demo-token", "demo-secret", "messaging-secret"), (saved.ApiToken, saved.OAuthClientSecret, saved.MessagingSharedSecret));

        // An invalid subdomain is refused: the stored value stays and an error notification with
        // the localized text is raised.
        saved = await SaveAsync(model => model.Subdomain = "not a subdomain!");
        Assert.Equal("demo", saved.Subdomain);
        var refused = await _host.Get<ILocalizationService>().GetResourceAsync(Msc.Zendesk.MessageAsset.SubdomainInvalidFormat);
        // The cast to the concrete NotificationService gives access to its recorded notifications.
        Assert.Contains(((NotificationService)_host.Get<INotificationService>()).Notifications,
            notification => notification.Type == NotifyType.Error && notification.Message == refused);
    }

    [Theory]
    [InlineData("subdomain")]
    [InlineData("client")]
    [InlineData("auth mode")]
    public async Task Changing_the_account_clears_the_connected_agent(string change)
    {
        await _host.ConfigureAsync();
        // The connection test fills in the connected agent from the model as it is shown.
        Assert.IsType<RedirectToActionResult>(await NewController().TestConnection(await ShowAsync()));
        // Saving an unrelated change keeps the connected agent, so only account changes should
        // clear it.
        Assert.Equal("Demo Admin", (await SaveAsync(model => model.RateLimitPerMinute = 700)).ConnectedUserName);

        var saved = await SaveAsync(model =>
        {
            if (change == "subdomain")
                model.Subdomain = "other";
            if (change == "client")
                model.OAuthClientId = "other-client";
            if (change == "auth mode")
                model.AuthModeId = (int)ZendeskAuthMode.OAuth;
        });
        // Any one of the three account changes resets name, id and connection time to their empty
        // values.
        Assert.Equal((string.Empty, 0L, (DateTime?)null), (saved.ConnectedUserName, saved.ConnectedUserId, saved.ConnectedOnUtc));
    }

    /// <summary>
    /// Keeps TempData working for the actions without storing anything between requests.
    /// </summary>
    private sealed class NoTempDataProvider : ITempDataProvider
    {
        public IDictionary<string, object> LoadTempData(HttpContext context) => new Dictionary<string, object>();

        public void SaveTempData(HttpContext context, IDictionary<string, object> values) { }
    }
}
