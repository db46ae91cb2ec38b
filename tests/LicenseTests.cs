/*
 * Tests the licence checks of TestDataPlugin against a licensing server started on a loopback
 * port. It uses a TestDatabase and a SettingService built directly on that database's Setting
 * repository. NewLicence builds a new plugin on each call, pointing Licensing:Address at the
 * server's bound address. InitializeAsync must start the server before NewLicence reads that
 * address.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Configuration;
using Nop.Data.Migrations;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.Zendesk.Tests;

public class LicenseTests : IAsyncLifetime
{
    private readonly TestDatabase _db = new();
    /// <summary>
    /// Port 0 lets the operating system choose a free port, and the real address is read after
    /// start.
    /// </summary>
    private readonly WebApplication _server = LicensingStandIn.Program.Build(["--urls", "http://127.0.0.1:0"]);
    private SettingService _settings;

    public async Task InitializeAsync()
    {
        await _server.StartAsync();
        _settings = new SettingService(_db.Repository<Setting>());
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _db.Dispose();
    }

    private TestDataPlugin NewLicence()
    {
        // IServerAddressesFeature holds the bound address only once StartAsync has run.
        var address = _server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string> { ["Licensing:Address"] = address })
            .Build();
        // A bare ServiceCollection supplies IHttpClientFactory without a host.
        var httpClientFactory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

        return new TestDataPlugin(_settings, new WebHelper(new HttpContextAccessor()), configuration, httpClientFactory);
    }

    [Fact]
    public async Task Fresh_install_runs_the_trial_until_it_expires_and_uninstall_does_not_restart_it()
    {
        var status = await NewLicence().GetLicenseStatusAsync();
        Assert.Equal(LicenseStatus.Unregistered, status);
        // The first status check writes the install date setting.
        Assert.NotNull(await _settings.GetSettingAsync(TestDataPlugin.InstalledOnSetting));

        // Moving the install date back by the trial length plus one day puts it past the end of
        // the trial.
        await _settings.SetSettingAsync(TestDataPlugin.InstalledOnSetting, DateTime.UtcNow.AddDays(-TestDataPlugin.TrialDays - 1));
        var licence = NewLicence();
        Assert.Equal(LicenseStatus.TrialExpired, await licence.GetLicenseStatusAsync());
        Assert.Contains("expired", await licence.GetMessageAboutLicenceAsync());

        //what uninstall removes: the plugin's settings and its tables (the state table among them)
        await _settings.DeleteSettingAsync<ZendeskSettings>();
        MigrationManager.ApplyDownMigrations(_db.Settings, typeof(ZendeskPlugin).Assembly);
        // After the settings are deleted and the down migrations run, the remaining install date
        // must still report the trial as expired.
        Assert.Equal(LicenseStatus.TrialExpired, await NewLicence().GetLicenseStatusAsync());
    }

    [Fact]
    public async Task Serial_number_and_trial_renewal_are_refused()
    {
        await _settings.SaveSettingAsync(new ZendeskSettings { SerialNumber = "ABC-123" });
        var licence = NewLicence();

        Assert.Equal(LicenseStatus.BadSerialNumber, await licence.GetLicenseStatusAsync());
        var message = await licence.GetMessageAboutLicenceAsync();
        // The refusal message names the serial number, the plugin's system name and the store
        // location.
        Assert.Contains($"Serial number ABC-123 is not valid for {PluginLog.SystemName} at {WebHelper.DefaultStoreLocation}", message);

        var trialEnd = licence.GetTrialPeriodEnd();
        Assert.False(await licence.RenewTrialPeriodAsync());
        Assert.True(licence.HasErrors());
        Assert.Contains(licence.GetErrors(), error => error.StartsWith("Trial renewal refused"));
        // A refused renewal records an error starting with "Trial renewal refused" and leaves the
        // trial end unchanged, even for a new instance.
        Assert.Equal(trialEnd, NewLicence().GetTrialPeriodEnd());
    }
}
