/*
 * Stores integration log records in a repository and lets them be filtered, paged and removed.
 * LogAsync drops entries below the level that the settings' LogMode asks for, then trims the
 * message and details to fixed lengths before inserting. SearchAsync combines whichever filters
 * are given. The delete methods remove one row, a set of ids, every row, or rows older than the
 * retention period read from the settings.
 */
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

/// <summary>
/// Represents the plugin's integration log
/// </summary>
public class ZendeskLogService : IZendeskLogService
{
    private readonly IRepository<ZendeskLog> _logRepository;
    private readonly ISettingService _settingService;

    public ZendeskLogService(IRepository<ZendeskLog> logRepository, ISettingService settingService)
    {
        _logRepository = logRepository;
        _settingService = settingService;
    }

    public virtual async Task LogAsync(ZendeskSettings settings, int storeId, ZendeskLogType logType, ZendeskLogLevel logLevel,
        string message, string details = null, int customerId = 0, int orderId = 0, long ticketId = 0)
    {
        // A null settings object logs everything. The checks rely on the ZendeskLogLevel order:
        // under WarningsAndErrors any level below Warning is dropped, and under ErrorsOnly any
        // level below Error is dropped.
        var mode = settings?.LogMode ?? IntegrationLogMode.All;
        if ((mode == IntegrationLogMode.WarningsAndErrors && logLevel < ZendeskLogLevel.Warning) ||
            (mode == IntegrationLogMode.ErrorsOnly && logLevel < ZendeskLogLevel.Error))
            return;

        // Message is cut to 4000 characters and Details to ZendeskDefaults.MaxLoggedDetailsLength;
        // the false argument inserts without publishing an entity event.
        await _logRepository.InsertAsync(new ZendeskLog
        {
            StoreId = storeId,
            LogType = logType,
            LogLevel = logLevel,
            CustomerId = customerId,
            OrderId = orderId,
            ZendeskTicketId = ticketId,
            Message = CommonHelper.EnsureMaximumLength(message, 4000),
            Details = CommonHelper.EnsureMaximumLength(details, ZendeskDefaults.MaxLoggedDetailsLength),
            CreatedOnUtc = DateTime.UtcNow
        }, false);
    }

    public virtual async Task<IPagedList<ZendeskLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int? storeId = null, int? logTypeId = null, int? logLevelId = null, int? customerId = null,
        int? orderId = null, string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        // Each filter that is given narrows the query with AND; null filters add no condition.
        var query = _logRepository.Table;
        if (createdFromUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc >= createdFromUtc.Value);
        if (createdToUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc <= createdToUtc.Value);
        if (storeId.HasValue)
            query = query.Where(log => log.StoreId == storeId.Value);
        if (logTypeId.HasValue)
            query = query.Where(log => log.LogTypeId == logTypeId.Value);
        if (logLevelId.HasValue)
            query = query.Where(log => log.LogLevelId == logLevelId.Value);
        if (customerId.HasValue)
            query = query.Where(log => log.CustomerId == customerId.Value);
        if (orderId.HasValue)
            query = query.Where(log => log.OrderId == orderId.Value);
        // The trimmed text is matched as a substring of either Message or Details; empty or
        // whitespace-only text applies no filter.
        if (!string.IsNullOrWhiteSpace(searchText))
            query = query.Where(log => log.Message.Contains(searchText.Trim()) || log.Details.Contains(searchText.Trim()));

        // Sorts newest first, with Id descending breaking ties between equal timestamps so pages
        // stay stable; the default page size returns all matches in one page.
        return await query.OrderByDescending(log => log.CreatedOnUtc).ThenByDescending(log => log.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task<ZendeskLog> GetByIdAsync(int id)
    {
        return await _logRepository.GetByIdAsync(id);
    }

    public virtual async Task DeleteAsync(ZendeskLog logItem)
    {
        await _logRepository.DeleteAsync(logItem, false);
    }

    public virtual async Task DeleteAsync(int[] ids)
    {
        // Removes the rows whose Id is in the array; an empty array removes nothing.
        await _logRepository.DeleteAsync(log => ids.Contains(log.Id));
    }

    public virtual async Task ClearAsync()
    {
        // Removes every log row, for all stores.
        await _logRepository.DeleteAsync(log => true);
    }

    public virtual async Task DeleteOldRecordsAsync()
    {
        // Settings are loaded without a store id; a retention of zero or less keeps all records.
        var settings = await _settingService.LoadSettingAsync<ZendeskSettings>();
        if (settings.LogRetentionDays <= 0)
            return;

        // For example, a retention of 30 removes every row created more than 30 days before the
        // current UTC time.
        var olderThanUtc = DateTime.UtcNow.AddDays(-settings.LogRetentionDays);
        await _logRepository.DeleteAsync(log => log.CreatedOnUtc < olderThanUtc);
    }
}
