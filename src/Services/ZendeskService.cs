/*
 * Runs the Zendesk integration for the stores. Stores that are enabled and have credentials are
 * grouped by the account key of their connection. Each account is then processed under its own
 * lock: an OAuth token close to expiry is refreshed, up to 50 due ticket links are sent, and for
 * stores that sync customers, jobs are polled and due customers are synced. Counts and errors
 * collect in one ZendeskRunResult that is passed through these calls, and a license check runs
 * before any account is touched. Helpers cover retry timing, order notes, customer skip reasons,
 * agent URLs, and phone and tag normalization.
 */
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Logger;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Catalog;
using Nop.Services.Stores;
using System.Collections.Concurrent;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

public partial class ZendeskService : IZendeskService
{
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IAddressService _addressService;
    private readonly ICustomerService _customerService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly Nop.Services.Logging.ILogger _logger;
    private readonly IOrderService _orderService;
    private readonly IProductService _productService;
    private readonly IRepository<Order> _orderRepository;
    private readonly IReturnRequestService _returnRequestService;
    private readonly ISettingService _settingService;
    private readonly Nop.Core.Caching.IStaticCacheManager _staticCacheManager;
    private readonly IStoreService _storeService;
    private readonly IZendeskConnectionService _connectionService;
    private readonly IZendeskCustomerLinkService _customerLinkService;
    private readonly IZendeskLogService _logService;
    private readonly IZendeskTicketLinkService _ticketLinkService;
    private readonly TestDataPlugin _vsn;
    private readonly ZendeskHttpClient _zendeskHttpClient;

    /// <summary>
    /// Static, so every instance shares it: one semaphore with a count of 1 per account key.
    /// Entries are added on demand and never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _accountLocks = new();

    public ZendeskService(
        ZENDATRALogger zendatraLogger,
        IAddressService addressService,
        ICustomerService customerService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        Nop.Services.Logging.ILogger logger,
        IOrderService orderService,
        IProductService productService,
        IRepository<Order> orderRepository,
        IReturnRequestService returnRequestService,
        ISettingService settingService,
        Nop.Core.Caching.IStaticCacheManager staticCacheManager,
        IStoreService storeService,
        IZendeskConnectionService connectionService,
        IZendeskCustomerLinkService customerLinkService,
        IZendeskLogService logService,
        IZendeskTicketLinkService ticketLinkService,
        TestDataPlugin vsn,
        ZendeskHttpClient zendeskHttpClient)
    {
        _zendatraLogger = zendatraLogger;
        _addressService = addressService;
        _customerService = customerService;
        _languageService = languageService;
        _localizationService = localizationService;
        _logger = logger;
        _orderService = orderService;
        _productService = productService;
        _orderRepository = orderRepository;
        _returnRequestService = returnRequestService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeService = storeService;
        _connectionService = connectionService;
        _customerLinkService = customerLinkService;
        _logService = logService;
        _ticketLinkService = ticketLinkService;
        _vsn = vsn;
        _zendeskHttpClient = zendeskHttpClient;
    }

    #region Helpers

    /// <summary>
    /// Cached per instance on first use. It is loaded without a store id, so a later change to the
    /// setting is not seen by this instance.
    /// </summary>
    private bool? _showDebugInfo;

    protected async Task LogMessageAsync(string message)
    {
        _showDebugInfo ??= (await _settingService.LoadSettingAsync<ZendeskSettings>()).showDebugInfo;
        if (_showDebugInfo.Value)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// A null key is mapped to the empty string, so all null-keyed accounts share a single lock. If
    /// two threads race, GetOrAdd may build a second semaphore, but only one is stored and returned
    /// to both.
    /// </summary>
    protected static SemaphoreSlim GetAccountLock(string accountKey)
    {
        return _accountLocks.GetOrAdd(accountKey ?? string.Empty, _ => new SemaphoreSlim(1, 1));
    }

    protected const int MaxListPages = 10;

    #endregion

    #region Connections and sending

    /// <summary>
    /// A retry time still in the future is honoured plus one minute: a retry time of now+5min gives
    /// now+6min. A missing or past retry time falls back to now plus the default postpone delay.
    /// </summary>
    protected static DateTime GetPostponeUntilUtc(DateTime? retryAtUtc)
    {
        return retryAtUtc.HasValue && retryAtUtc.Value > DateTime.UtcNow
            ? retryAtUtc.Value.AddMinutes(1)
            : DateTime.UtcNow.Add(ZendeskDefaults.PostponeAfterConnectionProblem);
    }

    /// <summary>
    /// Gives up when the failure is not retryable or the attempts have reached the maximum. The
    /// maximum is at least 1, so a maxAttempts of 0 allows a single attempt. Otherwise attempts is
    /// clamped to 1..RetryDelays.Length to pick the delay: attempts 0 or 1 use RetryDelays[0], and
    /// attempts 9 with 5 delays use the last one.
    /// </summary>
    protected static (DateTime? NextAttempt, bool GiveUp) GetNextAttempt(int attempts, int maxAttempts, bool retryable)
    {
        if (!retryable || attempts >= Math.Max(1, maxAttempts))
            return (null, true);

        var delay = ZendeskDefaults.RetryDelays[Math.Min(Math.Max(attempts, 1), ZendeskDefaults.RetryDelays.Length) - 1];
        return (DateTime.UtcNow.Add(delay), false);
    }

    /// <summary>
    /// Adds a note that is hidden from the customer and prefixed with "Zendesk: ", and returns its
    /// new id. Any exception is swallowed and 0 is returned; the error is logged only when debug
    /// info is on.
    /// </summary>
    protected async Task<int> AddOrderNoteAsync(int orderId, string note)
    {
        try
        {
            var orderNote = new OrderNote
            {
                OrderId = orderId,
                Note = "Zendesk: " + note,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            };

            await _orderService.InsertOrderNoteAsync(orderNote);

            return orderNote.Id;
        }
        catch (Exception exception)
        {
            await LogMessageAsync($"AddOrderNoteAsync: error adding order note for order {orderId}: {exception.Message}");

            return 0;
        }
    }

    #endregion

    #region Run

    /// <summary>
    /// A null storeId includes every store. Stores whose connections share an AccountKey join the
    /// group created by the first such store, and that group keeps the first store's connection.
    /// The result is empty when no store qualifies.
    /// </summary>
    protected virtual async Task<IList<AccountGroup>> GetAccountGroupsAsync(int? storeId)
    {
        var groups = new Dictionary<string, AccountGroup>();
        var stores = await _storeService.GetAllStoresAsync();
        var firstStore = stores.FirstOrDefault();
        foreach (var store in stores)
        {
            if (storeId.HasValue && store.Id != storeId.Value)
                continue;

            var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(store.Id);
            if (!await IsEnabledAndConfiguredAsync(settings, store.Id))
                continue;

            var connection = await _connectionService.CreateConnectionAsync(settings, store.Id);
            if (!groups.TryGetValue(connection.AccountKey, out var group))
            {
                group = new AccountGroup
                {
                    Key = connection.AccountKey,
                    Connection = connection
                };
                groups[group.Key] = group;
            }

            group.SettingsByStore[store.Id] = settings;
            group.StoreNames.Add(store.Name);
            // The first store returned also gets an entry under key 0, but only if it qualified.
            // The key array built from SettingsByStore then includes 0, so store id 0 is queried
            // for due links too.
            if (store.Id == firstStore?.Id)
                group.SettingsByStore[0] = settings;
        }

        return groups.Values.ToList();
    }

    /// <summary>
    /// A storeId of 0 becomes the first store's id. If that store is not enabled and configured, or
    /// no stores exist, no group matches and null is returned.
    /// </summary>
    protected virtual async Task<AccountGroup> GetAccountGroupAsync(int storeId)
    {
        if (storeId == 0)
        {
            var stores = await _storeService.GetAllStoresAsync();
            storeId = stores.FirstOrDefault()?.Id ?? 0;
        }

        return (await GetAccountGroupsAsync(storeId)).FirstOrDefault();
    }

    protected virtual async Task RunPerAccountAsync(AccountGroup group, ZendeskRunResult runResult, bool waitForRun)
    {
        // Account-level lock: two stores on one account must neither refresh, poll or send in parallel.
        var accountLock = GetAccountLock(group.Key);
        // A manual run waits up to ManualRunWait. A periodic run tries once with a zero timeout
        // and, if the lock is held, marks the result busy instead of running.
        if (!await accountLock.WaitAsync(waitForRun ? ZendeskDefaults.ManualRunWait : TimeSpan.Zero))
        {
            runResult.IsBusy = true;
            return;
        }

        try
        {
            var connection = group.Connection;
            var storeIds = group.SettingsByStore.Keys.ToArray();

            // Finish an OAuth refresh before sending rather than doing it in the last minute.
            if (connection.CanRefresh
                && connection.AccessTokenExpiresOnUtc.HasValue
                && connection.AccessTokenExpiresOnUtc.Value - DateTime.UtcNow < ZendeskDefaults.RefreshInTask)
            {
                // A refresh error aborts the account only if the token has already expired.
                // Otherwise the run continues with the token that is still valid.
                var refreshError = await connection.TokenRefresher(connection);
                if (!string.IsNullOrEmpty(refreshError) && connection.AccessTokenExpiresOnUtc.Value < DateTime.UtcNow)
                {
                    runResult.Errors.Add(group.Name + ": " + refreshError);
                    return;
                }
            }

            // At most 50 due links across all the group's store ids are handled per run; the rest
            // wait for the next run.
            var dueTickets = await _ticketLinkService.GetDueAsync(storeIds, DateTime.UtcNow, 50);
            foreach (var link in dueTickets)
            {
                runResult.Processed++;
                var settings = group.GetSettings(link.StoreId);
                SendOutcome outcome;
                try
                {
                    outcome = await SendTicketAsync(link, settings, connection, 0);
                }
                catch (Exception exception)
                {
                    // An exception while sending is turned into a failure outcome, so one bad
                    // ticket does not end the loop.
                    outcome = await FailTicketAsync(link, settings, exception.Message, exception.ToString(), true, false, null);
                }

                CountOutcome(runResult, outcome);
                if (outcome.Succeeded)
                    runResult.TicketsCreated++;

                // A stop outcome ends the whole account run, which skips the remaining tickets and
                // the customer sync. The finally block still releases the lock.
                if (outcome.StopRun)
                {
                    runResult.Errors.Add(group.Name + ": " + outcome.Error);
                    return;
                }
            }

            var syncStoreIds = group.SettingsByStore
                .Where(pair => pair.Value.SyncCustomers)
                .Select(pair => pair.Key)
                .ToArray();

            // Polling and customer sync happen only when at least one store in the group has
            // SyncCustomers on.
            if (!syncStoreIds.Any())
                return;

            // Jobs are polled before new customer syncs start, and a poll error skips the sync
            // step entirely.
            var pollError = await PollJobsAsync(group, syncStoreIds, runResult);
            if (!string.IsNullOrEmpty(pollError))
            {
                runResult.Errors.Add(group.Name + ": " + pollError);
                return;
            }

            var syncError = await SyncDueCustomersAsync(group, syncStoreIds, runResult);
            if (!string.IsNullOrEmpty(syncError))
                runResult.Errors.Add(group.Name + ": " + syncError);
        }
        finally
        {
            accountLock.Release();
        }
    }

    /// <summary>
    /// Each outcome is counted at most once, with success taking priority over skipped. A stop
    /// outcome that did not succeed or skip is not counted as failed, because its error is reported
    /// separately.
    /// </summary>
    protected static void CountOutcome(ZendeskRunResult runResult, SendOutcome outcome)
    {
        if (outcome.Succeeded)
            runResult.Succeeded++;
        else if (outcome.Skipped)
            runResult.Skipped++;
        else if (!outcome.StopRun)
            runResult.Failed++;
    }

    /// <summary>
    /// Checks that Zendesk is turned on and will accept credentials for this store.
    /// </summary>
    /// <param name="settings">Zendesk settings.</param>
    /// <param name="storeId">Store id.</param>
    /// <returns>True when Zendesk is enabled and configured; otherwise False.</returns>
    public virtual async Task<bool> IsEnabledAndConfiguredAsync(ZendeskSettings settings, int storeId)
    {
        // Null settings or a disabled plugin return false without asking the connection service
        // for credentials.
        var result = settings?.Enabled ?? false;
        if (result)
            result = await _connectionService.HasCredentialsAsync(settings, storeId);

        return result;
    }

    #endregion

    #region Run

    /// <summary>
    /// Checks license
    /// </summary>
    /// <returns>Returns string</returns>
    public virtual async Task<string> CheckLicenseAsync()
    {
        // Only Expired and TrialExpired block a run; every other status returns null. A blank
        // license message falls back to a generic text.
        var status = await _vsn.GetLicenseStatusAsync();

        if (status == LicenseStatus.Expired || status == LicenseStatus.TrialExpired)
        {
            var message = await _vsn.GetMessageAboutLicenceAsync();
            return string.IsNullOrWhiteSpace(message) ? "License: license is not valid" : message;
        }

        return null;
    }

    public virtual string GetTicketUrl(ZendeskSettings settings, long ticketId)
    {
        if (ticketId <= 0 || string.IsNullOrWhiteSpace(settings?.Subdomain))
            return null;

        return $"https://{settings.Subdomain.Trim().ToLowerInvariant()}.zendesk.com/agent/tickets/{ticketId}";
    }

    public virtual string GetUserUrl(ZendeskSettings settings, long userId)
    {
        // Applies the same trimming, lowercasing and null rules as GetTicketUrl, but builds a user
        // URL.
        if (userId <= 0 || string.IsNullOrWhiteSpace(settings?.Subdomain))
            return null;

        return $"https://{settings.Subdomain.Trim().ToLowerInvariant()}.zendesk.com/agent/users/{userId}";
    }

    /// <summary>
    /// Runs Zendesk integration for all stores or one requested store.
    /// </summary>
    /// <param name="storeId">Optional store identifier.</param>
    /// <param name="waitForRun">Whether to wait for a periodic run to finish.</param>
    /// <returns>Run result.</returns>
    public virtual async Task<ZendeskRunResult> RunAsync(int? storeId = default, bool waitForRun = false)
    {
        var runResult = new ZendeskRunResult();
        var licenseError = await CheckLicenseAsync();
        // A license error ends the run before any account is processed, so the result holds only
        // that error.
        if (!string.IsNullOrEmpty(licenseError))
        {
            await _logger.WarningAsync(licenseError);
            runResult.Errors.Add(licenseError);
            return runResult;
        }

        var accountGroups = await GetAccountGroupsAsync(storeId);
        foreach (var group in accountGroups)
        {
            try
            {
                // An exception in one account is recorded and logged, and the remaining accounts
                // still run.
                await RunPerAccountAsync(group, runResult, waitForRun);
            }
            catch (Exception exception)
            {
                runResult.Errors.Add(group.Name + ": " + exception.Message);
                await _logger.ErrorAsync("Zendesk run failed for account " + group.Name, exception);
                // First() cannot fail here, because a group is only created while adding a store's
                // settings to it.
                var accountSettings = group.SettingsByStore.Values.First();
                await _logService.LogAsync(accountSettings, group.Connection.StoreId,
                    ZendeskLogType.Connection, ZendeskLogLevel.Error,
                    "Zendesk run failed for account " + group.Name + ": " + exception.Message, exception.ToString());
            }
        }

        return runResult;
    }

    #endregion

    #region Mapping

    protected virtual async Task<int> GetCustomerStoreIdAsync(Customer customer)
    {
        // Returns RegisteredInStoreId when it is positive. Otherwise, including for a null
        // customer, it returns the first store's id, or 0 when there are no stores.
        if (customer?.RegisteredInStoreId > 0)
            return customer.RegisteredInStoreId;

        var stores = await _storeService.GetAllStoresAsync();
        return stores.FirstOrDefault()?.Id ?? 0;
    }

    /// <summary>
    /// Returns the first reason that applies, or null when the customer may be synced. The
    /// registration check runs last, so the service is called only after the cheaper checks pass.
    /// settings must be non-null once the first three checks pass.
    /// </summary>
    protected virtual async Task<string> GetCustomerSkipReasonAsync(Customer customer, ZendeskSettings settings)
    {
        if (customer == null || customer.Deleted)
            return "Customer is deleted";

        if (customer.IsSystemAccount)
            return "System customer account";

        if (string.IsNullOrWhiteSpace(customer.Email))
            return "Customer has no email";

        if (!settings.SyncCustomers)
            return "Disabled by the customer sync setting";

        if (!await _customerService.IsRegisteredAsync(customer))
            return "Customer is not registered";

        return null;
    }

    public static string NormalizePhone(string phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
            return null;

        // Removes spaces, parentheses, hyphens and dots. A leading 00 then becomes +, so "00 49
        // (30) 123-45.67" gives "+49301234567".
        var normalized = Regex.Replace(phone.Trim(), @"[ ()\-\.]", string.Empty);
        if (normalized.StartsWith("00", StringComparison.Ordinal))
            normalized = "+" + normalized.Substring(2);

        // Anything left other than digits with an optional leading + gives null, for example
        // "555/0100" or "+1 ext 5".
        return Regex.IsMatch(normalized, @"^\+?[0-9]+$") ? normalized : null;
    }

    public static string NormalizeTag(string tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
            return null;

        // Trims and lowercases, then replaces each run of characters outside a-z, 0-9 and _-:+.
        // with a single underscore. "VIP Customer!" gives "vip_customer_", and non-ASCII letters
        // are replaced as well.
        return Regex.Replace(tag.Trim().ToLowerInvariant(), "[^a-z0-9_\\-:+\\.]+", "_");
    }

    public static IList<string> SplitTags(string tags)
    {
        // Null gives an empty list. "VIP, , New Customer" gives ["vip", "new_customer"], and
        // duplicates are kept.
        return (tags ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeTag)
            .Where(tag => !string.IsNullOrEmpty(tag))
            .ToList();
    }

    #endregion
}
