using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.Zendesk;

/// <summary>
/// Represents the plugin's licence check: a trial from the install date, then a serial number
/// that only the licence server can accept
/// </summary>
public class TestDataPlugin(
    ISettingService settingService,
    IWebHelper webHelper,
    IConfiguration configuration,
    IHttpClientFactory httpClientFactory)
{
    #region Constants

    /// <summary>Length of the trial in days, counted from the install date</summary>
    public const int TrialDays = 30;

    /// <summary>Host setting (store 0) holding the install date; uninstall leaves it in place</summary>
    public const string InstalledOnSetting = "MelveVo.Misc.Zendesk.License.InstalledOnUtc";

    #endregion

    #region Fields

    private readonly LicenseClient _client = new(configuration, httpClientFactory);
    private readonly List<string> _errors = [];
    private DateTime? _trialEnd;
    private (string Serial, LicenseAnswer Answer)? _validation;

    #endregion

    #region Utilities

    private async Task<DateTime> GetInstalledOnAsync()
    {
        var setting = await settingService.GetSettingAsync(InstalledOnSetting);
        if (setting is not null)
            return DateTime.Parse(setting.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        var installedOn = DateTime.UtcNow;
        await settingService.SetSettingAsync(InstalledOnSetting, installedOn);
        return installedOn;
    }

    private async Task<DateTime> GetTrialEndAsync()
    {
        var installedOn = await GetInstalledOnAsync();

        //an install date in the future is not a real one: no trial
        _trialEnd = installedOn > DateTime.UtcNow ? DateTime.MinValue : installedOn.AddDays(TrialDays);
        return _trialEnd.Value;
    }

    private async Task<LicenseAnswer> AskAsync(string action, string serialNumber)
    {
        var answer = await _client.AskAsync(action, new LicenseRequest(PluginLog.SystemName,
            serialNumber, await GetStoreUrlAsync(), await GetInstalledOnAsync()));

        _errors.Clear();
        if (!answer.Success)
            _errors.Add(answer.Error);

        return answer;
    }

    private async Task<string> GetSerialNumberAsync() =>
        (await settingService.LoadSettingAsync<ZendeskSettings>()).SerialNumber?.Trim() ?? string.Empty;

    #endregion

    #region Methods

    /// <summary>Gets the licence status; only the licence server's acceptance gives Registered</summary>
    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        var trialRunning = DateTime.UtcNow < await GetTrialEndAsync();
        var serialNumber = await GetSerialNumberAsync();
        if (string.IsNullOrEmpty(serialNumber))
            return trialRunning ? LicenseStatus.Unregistered : LicenseStatus.TrialExpired;

        if (_validation?.Serial != serialNumber)
            _validation = (serialNumber, await AskAsync("validate", serialNumber));

        if (_validation.Value.Answer.Success)
            return LicenseStatus.Registered;

        return trialRunning ? LicenseStatus.BadSerialNumber : LicenseStatus.TrialExpired;
    }

    /// <summary>Gets the text shown to the administrator for the licence status (empty when registered)</summary>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var status = await GetLicenseStatusAsync();
        var reason = _validation?.Answer.Success == false ? $" Licence server: {_validation.Value.Answer.Error}" : string.Empty;

        return status switch
        {
            LicenseStatus.Registered => string.Empty,
            LicenseStatus.Unregistered => $"Trial period runs until {GetTrialPeriodEnd()}. Enter a serial number to register the plugin.",
            LicenseStatus.BadSerialNumber => $"The serial number was refused. Trial period runs until {GetTrialPeriodEnd()}.{reason}",
            LicenseStatus.TrialExpired => $"Trial period expired on {GetTrialPeriodEnd()}.{reason}",
            _ => $"Licence status: {status}.{reason}"
        };
    }

    /// <summary>Gets the trial's end as text (yyyy-MM-dd, UTC)</summary>
    public string GetTrialPeriodEnd()
    {
        var trialEnd = _trialEnd ?? GetTrialEndAsync().GetAwaiter().GetResult();
        return trialEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>Gets the store URL a licence is bound to</summary>
    public Task<string> GetStoreUrlAsync() => Task.FromResult(webHelper.GetStoreLocation());

    /// <summary>Asks the licence server to register the entered serial number</summary>
    public async Task RefreshRegisterAsync()
    {
        _validation = null;
        _errors.Clear();
        var serialNumber = await GetSerialNumberAsync();
        if (!string.IsNullOrEmpty(serialNumber))
            _validation = (serialNumber, await AskAsync("register", serialNumber));
    }

    /// <summary>Asks the licence server to renew the trial; the trial restarts only if it accepts</summary>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        var answer = await AskAsync("renew-trial", await GetSerialNumberAsync());
        if (answer.Success)
            await settingService.SetSettingAsync(InstalledOnSetting, DateTime.UtcNow);

        return answer.Success;
    }

    /// <summary>Gets a value indicating whether the licence server's last answer was a refusal</summary>
    public bool HasErrors() => _errors.Count > 0;

    /// <summary>Gets the licence server's last refusal reasons</summary>
    public IReadOnlyList<string> GetErrors() => _errors;

    #endregion

    #region Nested classes

    private record LicenseRequest(string Plugin, string SerialNumber, string StoreUrl, DateTime InstalledOnUtc);

    private record LicenseAnswer(bool Success, string Error);

    /// <summary>Talks to the licence server named by the host setting Licensing:Address</summary>
    private sealed class LicenseClient(IConfiguration configuration, IHttpClientFactory httpClientFactory)
    {
        public async Task<LicenseAnswer> AskAsync(string action, LicenseRequest request)
        {
            var address = configuration["Licensing:Address"];
            if (string.IsNullOrWhiteSpace(address))
                return new(false, "No licence server is configured (Licensing:Address).");

            try
            {
                using var client = httpClientFactory.CreateClient(nameof(LicenseClient));
                client.Timeout = TimeSpan.FromSeconds(10);
                var url = $"{address.TrimEnd('/')}/api/licence/{action}";
                using var response = await client.PostAsJsonAsync(url, request);
                var answer = await response.Content.ReadFromJsonAsync<LicenseAnswer>();
                if (answer is { Success: true } && response.IsSuccessStatusCode)
                    return answer;

                return new(false, string.IsNullOrWhiteSpace(answer?.Error)
                    ? $"The licence server gave no reason ({(int)response.StatusCode})." : answer.Error);
            }
            catch (Exception exception)
            {
                return new(false, $"The licence server cannot be reached: {exception.Message}");
            }
        }
    }

    #endregion
}
