namespace MelveVo.Plugin.Misc.Zendesk;

/// <summary>
/// Texts the scheduled task writes to the host's log
/// </summary>
public static class ZendeskTaskMessages
{
    public const string ScheduleTaskErrorSyncingCustomers = "Zendesk: the scheduled synchronization failed.";
    public const string ScheduleTaskErrorTrimmingLog = "Zendesk: trimming the integration log failed.";
}
