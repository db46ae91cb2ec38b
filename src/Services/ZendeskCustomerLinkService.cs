/*
 * Stores and queries the records that tie a store customer to a Zendesk user and track that
 * customer's sync state, all through one repository. New links come from GetOrCreateAsync one at a
 * time or from InsertMissingAsync in bulk. Both give a link a trimmed, lower-cased email and an
 * external id built from a prefix and the customer id. GetDueAsync picks pending or failed links
 * that have no job and whose retry time has come, while GetOpenJobIdsAsync and GetByJobIdAsync
 * find links already handed to a job. Both UpdateAsync overloads stamp UpdatedOnUtc, which orders
 * both the admin search and the due queue.
 */
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Core;
using Nop.Data;
using Nop.Core.Domain.Customers;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

/// <summary>
/// Service for ZendeskCustomerLink entities
/// </summary>
public class ZendeskCustomerLinkService : IZendeskCustomerLinkService
{
    /// <summary>
    /// The format of date values sent in Zendesk user fields
    /// </summary>
    public const string UserFieldDateFormat = "yyyy-MM-dd";

    private readonly IRepository<ZendeskCustomerLink> _linkRepository;

    public ZendeskCustomerLinkService(IRepository<ZendeskCustomerLink> linkRepository)
    {
        _linkRepository = linkRepository;
    }

    /// <summary>
    /// A null prefix counts as empty and whitespace around it is trimmed, so prefix " nop- " with
    /// customer 42 gives "nop-42", and a null prefix gives "42".
    /// </summary>
    public static string GetExternalId(string prefix, int customerId)
    {
        return $"{(prefix?.Trim()) ?? string.Empty}{customerId}";
    }

    public virtual async Task<ZendeskCustomerLink> GetByCustomerIdAsync(int customerId)
    {
        // Id 0 is treated as no customer and returns null without a query.
        if (customerId == 0)
            return null;

        return await _linkRepository.Table
            .FirstOrDefaultAsync(l => l.CustomerId == customerId);
    }

    public virtual async Task<IList<ZendeskCustomerLink>> GetByCustomerIdsAsync(int[] customerIds)
    {
        // A null or empty array returns a new empty list instead of querying.
        if (customerIds == null || customerIds.Length == 0)
            return new List<ZendeskCustomerLink>();

        return await _linkRepository.Table
            .Where(l => customerIds.Contains(l.CustomerId))
            .ToListAsync();
    }

    public virtual async Task<ZendeskCustomerLink> GetByIdAsync(int id)
    {
        if (id == 0)
            return null;

        return await _linkRepository.GetByIdAsync(id);
    }

    public virtual async Task<ZendeskCustomerLink> GetByZendeskUserIdAsync(long zendeskUserId)
    {
        // A zero Zendesk user id returns null without querying.
        if (zendeskUserId == 0)
            return null;

        return await _linkRepository.Table
            .FirstOrDefaultAsync(l => l.ZendeskUserId == zendeskUserId);
    }

    public virtual async Task<ZendeskCustomerLink> GetOrCreateAsync(Customer customer, ZendeskSyncStatus initialStatus, ZendeskSyncSource source, string externalIdPrefix)
    {
        ArgumentNullException.ThrowIfNull(customer);

        // An existing link is returned unchanged, so the status, source and prefix passed in only
        // apply when a new link is created.
        var existing = await GetByCustomerIdAsync(customer.Id);
        if (existing != null)
            return existing;

        // One timestamp is used for both fields, so a new row has equal created and updated times.
        var now = DateTime.UtcNow;
        var link = new ZendeskCustomerLink
        {
            CustomerId = customer.Id,
            StoreId = customer.RegisteredInStoreId,
            ExternalId = GetExternalId(externalIdPrefix, customer.Id),
            Email = customer.Email?.Trim().ToLowerInvariant(),
            Status = initialStatus,
            LastSource = source,
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };

        try
        {
            await _linkRepository.InsertAsync(link, false);
        }
        catch
        {
            // Another caller may have inserted the link for the same customer first — reuse that row instead of failing.
            existing = await GetByCustomerIdAsync(customer.Id);
            // If the re-read still finds no row, the insert failed for some other reason, and that
            // exception is replaced by a NopException.
            if (existing == null)
                throw new NopException($"Could not create a Zendesk sync link for customer {customer.Id}");

            link = existing;
        }

        return link;
    }

    public virtual async Task UpdateAsync(ZendeskCustomerLink link)
    {
        ArgumentNullException.ThrowIfNull(link);

        // The stamp is set before saving, which moves the link to the back of the GetDueAsync
        // order and to the top of SearchAsync results.
        link.UpdatedOnUtc = DateTime.UtcNow;
        await _linkRepository.UpdateAsync(link, false);
    }

    public virtual async Task UpdateAsync(IList<ZendeskCustomerLink> links)
    {
        if (links == null || !links.Any())
            return;

        // Every link in the batch gets the same stamp and is saved in a single repository call.
        var now = DateTime.UtcNow;
        foreach (var link in links)
            link.UpdatedOnUtc = now;

        await _linkRepository.UpdateAsync(links, false);
    }

    public virtual async Task DeleteAsync(ZendeskCustomerLink link)
    {
        ArgumentNullException.ThrowIfNull(link);

        await _linkRepository.DeleteAsync(link, false);
    }

    public virtual async Task<bool> AnyAsync()
    {
        // True if any link exists at all, across every store and status.
        return await _linkRepository.Table.AnyAsync();
    }

    public virtual async Task<IPagedList<ZendeskCustomerLink>> SearchAsync(int? storeId = null, int? statusId = null, int? customerId = null, string email = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _linkRepository.Table;

        // Each filter is applied only when its argument is given, so a null argument places no
        // restriction.
        if (storeId.HasValue)
            query = query.Where(l => l.StoreId == storeId.Value);

        if (statusId.HasValue)
            query = query.Where(l => l.StatusId == statusId.Value);

        if (customerId.HasValue)
            query = query.Where(l => l.CustomerId == customerId.Value);

        if (!string.IsNullOrWhiteSpace(email))
        {
            var text = email.Trim().ToLowerInvariant();
            query = query.Where(l => l.Email.Contains(text));
        }

        // Most recently updated first, with Id breaking ties so paging stays stable.
        query = query.OrderByDescending(l => l.UpdatedOnUtc).ThenByDescending(l => l.Id);

        // With the default page size of int.MaxValue, page 0 holds every match.
        return await query.ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task<IList<ZendeskCustomerLink>> GetDueAsync(int[] storeIds, DateTime utcNow, int batchSize)
    {
        // The enum values are cast to int outside the query so the filter compares the StatusId
        // column directly.
        var pendingId = (int)ZendeskSyncStatus.Pending;
        var failedId = (int)ZendeskSyncStatus.Failed;

        // A link is due when its store is in the list, it is Pending or Failed, no job holds it,
        // and it has no retry time or that time has passed; the oldest update comes first so
        // long-waiting links are served before recent ones.
        var query = _linkRepository.Table
            .Where(l => storeIds.Contains(l.StoreId))
            .Where(l => l.StatusId == pendingId || l.StatusId == failedId)
            .Where(l => l.JobId == null)
            .Where(l => !l.NextAttemptOnUtc.HasValue || l.NextAttemptOnUtc <= utcNow)
            .OrderBy(l => l.UpdatedOnUtc)
            .ThenBy(l => l.Id);

        // At most batchSize links are returned per call.
        return await query.Take(batchSize).ToListAsync();
    }

    public virtual async Task<IList<string>> GetOpenJobIdsAsync(int[] storeIds)
    {
        // Only links still attached to a job are read, and each job id appears once.
        return await _linkRepository.Table
            .Where(l => storeIds.Contains(l.StoreId) && l.JobId != null)
            .Select(l => l.JobId)
            .Distinct()
            .ToListAsync();
    }

    public virtual async Task<IList<ZendeskCustomerLink>> GetByJobIdAsync(string jobId)
    {
        // A null or empty job id returns an empty list without querying.
        if (string.IsNullOrEmpty(jobId))
            return new List<ZendeskCustomerLink>();

        return await _linkRepository.Table
            .Where(l => l.JobId == jobId)
            .ToListAsync();
    }

    public virtual async Task<int> InsertMissingAsync(IList<Customer> customers, string externalIdPrefix, ZendeskSyncSource source)
    {
        if (customers == null || !customers.Any())
            return 0;

        // Customers that already have a link are excluded regardless of their status.
        var ids = customers.Select(customer => customer.Id).Distinct().ToArray();

        // One query fetches the ids of customers already linked, held in a hash set for the filter
        // below.
        var existing = (await _linkRepository.Table
            .Where(l => ids.Contains(l.CustomerId))
            .Select(l => l.CustomerId)
            .ToListAsync())
            .ToHashSet();

        var now = DateTime.UtcNow;

        // Grouping by id keeps only the first of duplicate customers in the input, so one link per
        // customer is inserted; new links here always start as Pending.
        var links = customers
            .Where(customer => !existing.Contains(customer.Id))
            .GroupBy(customer => customer.Id)
            .Select(group => group.First())
            .Select(customer => new ZendeskCustomerLink
            {
                CustomerId = customer.Id,
                StoreId = customer.RegisteredInStoreId,
                ExternalId = GetExternalId(externalIdPrefix, customer.Id),
                Email = customer.Email?.Trim().ToLowerInvariant(),
                Status = ZendeskSyncStatus.Pending,
                LastSource = source,
                CreatedOnUtc = now,
                UpdatedOnUtc = now
            })
            .ToList();

        // Nothing is inserted when every customer is already linked, and the method then returns
        // 0.
        if (links.Any())
            await _linkRepository.InsertAsync(links, false);

        return links.Count;
    }

    public virtual async Task<int> RetryFailedAsync(int? storeId)
    {
        var failedId = (int)ZendeskSyncStatus.Failed;
        var abandonedId = (int)ZendeskSyncStatus.Abandoned;

        // Both Failed and Abandoned links are reset, optionally limited to one store.
        var query = _linkRepository.Table
            .Where(l => l.StatusId == failedId || l.StatusId == abandonedId);

        if (storeId.HasValue)
            query = query.Where(l => l.StoreId == storeId.Value);

        var links = await query.ToListAsync();

        foreach (var link in links)
        {
            // Clearing attempts, retry time and job makes these links match the GetDueAsync
            // conditions again.
            link.Status = ZendeskSyncStatus.Pending;
            link.LastSource = ZendeskSyncSource.Admin;
            link.Attempts = 0;
            link.NextAttemptOnUtc = null;
            link.JobId = null;
        }

        // Saving through UpdateAsync gives every reset link the same fresh stamp; an empty result
        // saves nothing and returns 0.
        await UpdateAsync(links);

        return links.Count;
    }
}
