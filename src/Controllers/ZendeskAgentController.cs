/*
 * Serves a JSON API, guarded by an API key, that an external agent tool calls to ping the store,
 * look up customers and orders, and post order notes. Every action first calls
 * EnsureApiAccessAsync and returns its error result unchanged when one comes back. Lookups then
 * take the store URL and language from GetStoreBaseAsync and pass them, with the loaded settings,
 * to ZendeskAgentDataService. All responses go through AgentJson, so every body uses the same
 * camelCase, null-free shape.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.Zendesk.Controllers;

[IgnoreAntiforgeryToken]
[CheckAccessPublicStore(true)]
[CheckAccessClosedStore(true)]
[CheckLanguageSeoCode(true)]
public class ZendeskAgentController : BasePluginController
{
    /// <summary>
    /// Static, so it is shared by all requests. It maps a client IP to the last time a failed-auth
    /// warning was logged for it, which limits the log to one warning per IP per minute.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> FailedAuthLastLog = new();

    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly IWorkContext _workContext;
    private readonly IZendeskLogService _logService;
    private readonly IZendeskService _zendeskService;
    private readonly ZendeskAgentDataService _agentDataService;

    /// <summary>
    /// Property names are camelCase, null properties are left out and output is unindented.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None
    };

    public ZendeskAgentController(
        ISettingService settingService,
        IStoreContext storeContext,
        IWebHelper webHelper,
        IWorkContext workContext,
        IZendeskLogService logService,
        IZendeskService zendeskService,
        ZendeskAgentDataService agentDataService)
    {
        _settingService = settingService;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _workContext = workContext;
        _logService = logService;
        _zendeskService = zendeskService;
        _agentDataService = agentDataService;
    }

    /// <summary>
    /// Status defaults to 200, and error paths pass 401, 403, 404, 400 or 500 explicitly.
    /// </summary>
    private JsonResult AgentJson(object data, int statusCode = 200)
        => new(data, JsonSettings) { StatusCode = statusCode };

    /// <summary>
    /// Checks run in order: plugin enabled, then license, then key. So a disabled plugin answers
    /// 403 even without a key. Settings are returned on every path so callers can log with them,
    /// and a null errorResult means access is granted.
    /// </summary>
    private async Task<(ZendeskSettings settings, IActionResult errorResult)> EnsureApiAccessAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(store.Id);

        if (!settings.Enabled)
        {
            return (settings, AgentJson(new AgentErrorResponse
            {
                Error = "Unavailable",
                Message = "Zendesk plugin is disabled"
            }, 403));
        }

        var licenseError = await _zendeskService.CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            return (settings, AgentJson(new AgentErrorResponse
            {
                Error = "LicenseError",
                Message = licenseError
            }, 403));
        }

        // Both keys are trimmed, and an empty configured key rejects every request. The API stays
        // closed until a key is set. FixedTimeEquals compares the UTF-8 bytes and returns false
        // when their lengths differ.
        var expectedKey = settings.AgentApiKey?.Trim();
        var providedKey = Request.Headers["X-API-Key"].ToString().Trim();
        if (string.IsNullOrEmpty(expectedKey) || string.IsNullOrEmpty(providedKey) || !CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(providedKey),
            Encoding.UTF8.GetBytes(expectedKey)))
        {
            // A missing IP becomes the empty string, so all such failures share one throttle
            // entry.
            var ip = _webHelper.GetCurrentIpAddress() ?? string.Empty;
            var now = DateTime.UtcNow;
            // Suppose a failure is logged at time t. A second one from the same IP at t+30s is not
            // logged, and one at t+65s is logged and moves the stored time to t+65s.
            if (!FailedAuthLastLog.TryGetValue(ip, out var lastLogged) || lastLogged < now.AddMinutes(-1))
            {
                // The timestamp is stored before the awaited log call, so concurrent failures from
                // one IP rarely log twice.
                FailedAuthLastLog[ip] = now;
                await _logService.LogAsync(
                    settings,
                    store.Id,
                    ZendeskLogType.AgentApi,
                    ZendeskLogLevel.Warning,
                    $"Agent API: unauthorized ({(string.IsNullOrEmpty(providedKey) ? "no key" : "wrong key")}) from {ip} to {Request.Path}");
            }

            return (settings, AgentJson(new AgentErrorResponse
            {
                Error = "Unauthorized",
                Message = "Invalid or missing API key"
            }, 401));
        }

        return (settings, null);
    }

    /// <summary>
    /// Prefers the store's configured URL, trimmed, and falls back to the web helper's location.
    /// The language is the store default when it is positive, otherwise the current working
    /// language.
    /// </summary>
    private async Task<(string storeUrl, int languageId)> GetStoreBaseAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();

        var storeUrl = !string.IsNullOrWhiteSpace(store.Url)
            ? store.Url.Trim()
            : _webHelper.GetStoreLocation();

        var languageId = store.DefaultLanguageId > 0
            ? store.DefaultLanguageId
            : (await _workContext.GetWorkingLanguageAsync()).Id;

        return (storeUrl, languageId);
    }

    [HttpGet]
    public async Task<IActionResult> Ping()
    {
        var (_, errorResult) = await EnsureApiAccessAsync();
        if (errorResult != null)
            return errorResult;

        var store = await _storeContext.GetCurrentStoreAsync();
        return AgentJson(new AgentPingResponse
        {
            Ok = true,
            Store = store.Name,
            Version = ZendeskDefaults.AppVersion
        });
    }

    [HttpGet]
    public async Task<IActionResult> Customer(string email, string externalId, string orderNumber, int take = 0)
    {
        var (settings, errorResult) = await EnsureApiAccessAsync();
        if (errorResult != null)
            return errorResult;

        // Any exception from the lookup becomes a 500 carrying the exception message, after the
        // full exception text is logged.
        try
        {
            var (storeUrl, languageId) = await GetStoreBaseAsync();
            // take is forwarded unchanged, and its meaning, including the default 0, is decided by
            // the data service.
            var result = await _agentDataService.GetCustomerAsync(email, externalId, orderNumber, take, settings, storeUrl, languageId);
            return AgentJson(result);
        }
        catch (Exception ex)
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            await _logService.LogAsync(settings, store.Id, ZendeskLogType.AgentApi, ZendeskLogLevel.Error,
                $"Agent API: customer lookup failed for {email}: {ex.Message}", ex.ToString());
            return AgentJson(new AgentErrorResponse { Error = "InternalError", Message = ex.Message }, 500);
        }
    }

    [HttpGet]
    public async Task<IActionResult> Order(int? id, string number)
    {
        var (settings, errorResult) = await EnsureApiAccessAsync();
        if (errorResult != null)
            return errorResult;

        try
        {
            var (storeUrl, languageId) = await GetStoreBaseAsync();
            var result = await _agentDataService.GetOrderAsync(id, number, settings, storeUrl, languageId);
            // A null result means no matching order and yields 404. The message shows number when
            // given, otherwise id. If both are null it prints an empty identifier, because a null
            // int? formats as "".
            if (result == null)
            {
                return AgentJson(new AgentErrorResponse
                {
                    Error = "NotFound",
                    Message = $"Order {number ?? id.ToString()} not found"
                }, 404);
            }

            return AgentJson(result);
        }
        catch (Exception ex)
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            await _logService.LogAsync(settings, store.Id, ZendeskLogType.AgentApi, ZendeskLogLevel.Error,
                $"Agent API: order lookup failed for {number ?? id.ToString()}: {ex.Message}", ex.ToString(), orderId: id ?? 0);
            return AgentJson(new AgentErrorResponse { Error = "InternalError", Message = ex.Message }, 500);
        }
    }

    [HttpPost]
    public async Task<IActionResult> OrderNote(int id, [FromBody] AgentNoteRequest request)
    {
        var (settings, errorResult) = await EnsureApiAccessAsync();
        if (errorResult != null)
            return errorResult;

        // This setting is checked only after authentication, so callers without a key get 401
        // rather than this 403.
        if (!settings.AgentAllowOrderNotes)
        {
            return AgentJson(new AgentErrorResponse
            {
                Error = "Forbidden",
                Message = "Posting order notes is disabled in plugin settings"
            }, 403);
        }

        var store = await _storeContext.GetCurrentStoreAsync();
        // A null note signals rejection, and the returned error text becomes the 400 message.
        var (note, error) = await _agentDataService.AddOrderNoteAsync(id, request);
        if (note == null)
        {
            return AgentJson(new AgentErrorResponse
            {
                Error = "BadRequest",
                Message = error
            }, 400);
        }

        // A log entry is written only after a note is added. It uses "Agent" when no name is given
        // and ticket id 0 when none is supplied, and stores the note text as details.
        await _logService.LogAsync(settings, store.Id, ZendeskLogType.AgentApi, ZendeskLogLevel.Success,
            $"{request.AgentName ?? "Agent"} added a note to order {id} via Agent API",
            note.Note, orderId: id, ticketId: request.TicketId ?? 0);

        return AgentJson(note);
    }
}
