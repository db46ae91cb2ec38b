/*
 * Runs as a scheduled job that checks the plugin is installed, then runs the Zendesk service and
 * then deletes old log records. Each stage has its own try/catch, so an error is logged and the
 * next stage still runs. Only an error in the install check skips the later stages.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.Zendesk;

/// <summary>
/// Scheduled task that synchronises customers with Zendesk.
/// </summary>
public class ZendeskTask : IScheduleTask
{
    #region Fields

    private readonly IPluginService _pluginService;
    private readonly IZendeskService _zendeskService;
    private readonly IZendeskLogService _logService;
    private readonly ILogger _logger;

    #endregion

    #region Ctor

    public ZendeskTask(IPluginService pluginService,
        IZendeskService zendeskService,
        IZendeskLogService logService,
        ILogger logger)
    {
        _pluginService = pluginService;
        _zendeskService = zendeskService;
        _logService = logService;
        _logger = logger;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Runs synchronisation when the task is invoked by the scheduler
    /// </summary>
    public async Task ExecuteAsync()
    {
        try
        {
            // An error in this lookup is logged under the customer-sync message and ends the run
            // before either later stage.
            var pluginDescriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(
                PluginLog.SystemName, LoadPluginsMode.InstalledOnly);

            // A null descriptor or one not marked installed ends the run quietly, without logging.
            if (pluginDescriptor is not { Installed: true })
                return;
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync(ZendeskTaskMessages.ScheduleTaskErrorSyncingCustomers, exception);
            return;
        }

        try
        {
            // If this throws, the error is logged and log trimming below still runs.
            await _zendeskService.RunAsync();
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync(ZendeskTaskMessages.ScheduleTaskErrorSyncingCustomers, exception);
        }

        try
        {
            await _logService.DeleteOldRecordsAsync();
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync(ZendeskTaskMessages.ScheduleTaskErrorTrimmingLog, exception);
        }
    }

    #endregion
}
