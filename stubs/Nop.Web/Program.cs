// Stand-in for the nopCommerce host: the program that starts the store, installs the plugin on first start,
// serves its routes, views and widgets, publishes host events to its consumers and runs its scheduled task.
using MelveVo.Plugin.Misc.Zendesk;
using MelveVo.Plugin.Misc.Zendesk.Infrastructure;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Events;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace NopWebStandIn;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var root = AppContext.BaseDirectory;
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = root, ApplicationName = typeof(Program).Assembly.GetName().Name });
        var configuration = builder.Configuration;
        var services = builder.Services;

        var dataPath = Path.Combine(root, configuration["Data:Path"] ?? "App_Data/nop.db");
        Directory.CreateDirectory(Path.GetDirectoryName(dataPath)!);
        var dataSettings = new DataSettings(configuration["Data:ConnectionString"] ?? $"Data Source={dataPath}");
        services.AddNopHost(dataSettings, root);
        services.AddControllersWithViews(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true)
            .AddNewtonsoftJson()
            .AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PhysicalFileProvider(root)))
            .AddApplicationPart(typeof(ZendeskPlugin).Assembly);
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(options => options.LoginPath = "/Host/Login");
        services.AddSingleton(JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(Path.Combine(root, PluginLog.Folder, "plugin.json")))!
            .With(descriptor => descriptor.PluginType = typeof(ZendeskPlugin)));
        services.AddScoped<PluginManager>();
        services.AddHostedService<TaskScheduler>();
        new NopStartup().ConfigureServices(services, configuration);
        services.AddConsumers(typeof(ZendeskPlugin).Assembly);

        var app = builder.Build();
        EngineContext.Create(app.Services);
        MigrationManager.ApplyUpMigrations(dataSettings, typeof(HostSchemaMigration).Assembly);
        using (var scope = app.Services.CreateScope())
        {
            HostSeeder.SeedAsync(scope.ServiceProvider, configuration["Store:Url"] ?? "http://127.0.0.1:5080/",
                configuration["Store:SecondUrl"] ?? "http://localhost:5080/").GetAwaiter().GetResult();
            scope.ServiceProvider.GetRequiredService<PluginManager>().StartAsync().GetAwaiter().GetResult();
        }

        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        new NopStartup().Configure(app);
        new RouteProvider().RegisterRoutes(app);
        app.MapControllerRoute("CustomerInfo", "customer/info", new { controller = "Host", action = "CustomerInfo" });
        app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
        app.MapControllerRoute("default", "{controller=Host}/{action=Index}/{id?}");
        return app;
    }

    private static T With<T>(this T value, Action<T> change)
    {
        change(value);
        return value;
    }
}

/// <summary>Installs, uninstalls and updates the plugin; its installed version is a host setting</summary>
public class PluginManager(IServiceProvider services, PluginDescriptor descriptor, Nop.Services.Configuration.ISettingService settingService, DataSettings dataSettings)
{
    private const string InstalledKey = "hostplugins.installedversion";

    public IPlugin Plugin => descriptor.Instance<IPlugin>(services);

    /// <summary>Reads the installed state; installs the plugin on the first start</summary>
    public async Task StartAsync()
    {
        var installed = await settingService.GetSettingAsync(InstalledKey);
        descriptor.Installed = installed != null;
        if (installed == null && !await settingService.SettingExistsAsync(new HostState(), state => state.Started))
        {
            await settingService.SaveSettingAsync(new HostState { Started = true });
            await InstallAsync();
        }
    }

    public async Task InstallAsync()
    {
        MigrationManager.ApplyUpMigrations(dataSettings, descriptor.PluginType.Assembly);
        // Installs at once, unlike nopCommerce, which marks the plugin for installation and
        // installs it when the application restarts.
        await Plugin.InstallAsync();
        await settingService.SetSettingAsync(InstalledKey, descriptor.Version);
        descriptor.Installed = true;
    }

    public async Task UninstallAsync()
    {
        // Uninstalls at once as well, where nopCommerce only marks the plugin and applies the
        // uninstall on restart.
        await Plugin.UninstallAsync();
        MigrationManager.ApplyDownMigrations(dataSettings, descriptor.PluginType.Assembly);
        var installed = await settingService.GetSettingAsync(InstalledKey);
        if (installed != null)
            await settingService.DeleteSettingsAsync([installed]);
        descriptor.Installed = false;
    }

    public async Task UpdateAsync()
    {
        var installed = await settingService.GetSettingAsync(InstalledKey);
        MigrationManager.ApplyUpMigrations(dataSettings, descriptor.PluginType.Assembly);
        await Plugin.UpdateAsync(installed?.Value, descriptor.Version);
        await settingService.SetSettingAsync(InstalledKey, descriptor.Version);
    }
}

/// <summary>Whether the host has started before</summary>
public class HostState : Nop.Core.Configuration.ISettings
{
    public bool Started { get; set; }
}

/// <summary>Runs the due scheduled tasks in the background</summary>
public class TaskScheduler(IServiceScopeFactory scopeFactory, IConfiguration configuration) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var interval = TimeSpan.FromSeconds(configuration.GetValue("Tasks:CheckSeconds", 30));
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(interval, stoppingToken);
                using var scope = scopeFactory.CreateScope();
                // Runs due tasks in process on one fixed check interval (30 s unless
                // Tasks:CheckSeconds is set), unlike nopCommerce's scheduler, which triggers each
                // task over HTTP on its own period.
                await scope.ServiceProvider.GetRequiredService<ScheduleTaskRunner>().RunDueTasksAsync();
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
