using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

/// <summary>
/// Represents a service that encapsulates the Zendesk plugin business logic and settings management.
/// </summary>
public partial class ZendeskService : IZendeskService
{
    #region Sync

    protected virtual async Task<string?> PollJobsAsync(AccountGroup group, int[] storeIds, ZendeskRunResult runResult)
    {
        // The customer-import job poller: resolves every outstanding Zendesk customer-import job that was
        // submitted for one of the run's stores, links each synced user to its nopCommerce customer, and
        // persists a per-customer outcome. Returns a connection-wide error message (to stop the run) only
        // when the job-status call itself fails; per-user failures never stop the run.
        ZendeskConnection connection = group.Connection;

        IList<string> jobIds = await _customerLinkService.GetOpenJobIdsAsync(storeIds);
        foreach (var jobId in jobIds)
        {
            IList<ZendeskCustomerLink> links = await _customerLinkService.GetByJobIdAsync(jobId);
            if (!links.Any())
                continue;

            var settings = group.GetSettings(links.First().StoreId);
            var response = await _zendeskHttpClient.GetJobStatusAsync(connection, jobId);

            if (!response.IsSuccess)
            {
                if (response.IsConnectionProblem)
                    return response.Error;

                // The job is unknown to Zendesk (TTL expiry or purge). Clear the references so the next
                // cycle re-syncs these customers, recording nothing as a failure.
                if (response.IsNotFound)
                {
                    foreach (var link in links)
                    {
                        link.JobId = null;
                        link.NextAttemptOnUtc = null;
                    }

                    await _customerLinkService.UpdateAsync(links);

                    await _logService.LogAsync(settings, links.First().StoreId, ZendeskLogType.CustomerSync, ZendeskLogLevel.Warning,
                        $"Zendesk job {jobId} was not found (expired or purged); {links.Count} customer(s) will be re-synced next cycle.",
                        response.FormatDetails());
                }

                continue;
            }

            var job = response.Data?.JobStatus;
            var overallStatus = job?.Status?.ToLowerInvariant();

            // A still-running job: keep the references intact - unless its next attempt time has passed,
            // in which case release the links for a clean re-submit next cycle.
            if (overallStatus is "running" or "queued" || string.IsNullOrEmpty(overallStatus))
            {
                if (links.Any(link => link.NextAttemptOnUtc.HasValue && link.NextAttemptOnUtc.Value < DateTime.UtcNow))
                {
                    foreach (var link in links)
                    {
                        link.JobId = null;
                        link.NextAttemptOnUtc = null;
                    }

                    await _customerLinkService.UpdateAsync(links);
                }

                continue;
            }

            // The whole job failed - no per-user result.
            if (overallStatus is "failed" or "canceled")
            {
                foreach (var link in links)
                {
                    runResult.Failed++;
                    await FailCustomerAsync(link, group.GetSettings(link.StoreId), $"Zendesk job {jobId} {overallStatus}: {job.Message}",
                        null, response.FormatDetails(), false, null, true);
                }

                continue;
            }

            // Completed: record each customer's own outcome.
            int synced = 0, failed = 0;
            foreach (var link in links)
            {
                var linkSettings = group.GetSettings(link.StoreId);
                var result = FindJobResult(job.Results, link);

                if (result != null && string.IsNullOrEmpty(result.Error) && result.Id > 0 && result.Success != false
                        && !string.Equals(result.Status, "Skipped", StringComparison.InvariantCultureIgnoreCase))
                {
                    synced++;
                    runResult.Succeeded++;
                    runResult.UsersSynced++;

                    link.ZendeskUserId = result.Id.Value;
                    link.JobId = null;
                    link.Attempts = 0;
                    link.LastError = null;
                    link.NextAttemptOnUtc = null;
                    link.SyncedOnUtc = DateTime.UtcNow;
                    link.Status = ZendeskSyncStatus.Synced;
                    await _customerLinkService.UpdateAsync(link);

                    continue;
                }

                failed++;
                runResult.Failed++;

                var failureMessage = result == null
                    ? $"Zendesk job {jobId} did not return a result for this user."
                    : string.Join(" | ", new[] { result.Error, result.Details }.Where(part => !string.IsNullOrWhiteSpace(part)));

                await FailCustomerAsync(link, linkSettings,
                    string.IsNullOrWhiteSpace(failureMessage) ? "Zendesk reported the user as failed." : failureMessage,
                    result?.Error, response.FormatDetails(), false, null, result == null);
            }

            await _logService.LogAsync(settings, links.First().StoreId, ZendeskLogType.CustomerSync, failed > 0 ? ZendeskLogLevel.Warning : ZendeskLogLevel.Success,
                $"Zendesk job {jobId} completed: {synced} synced, {failed} failed.",
                response.FormatDetails());
        }

        return null;
    }
    #endregion
}
