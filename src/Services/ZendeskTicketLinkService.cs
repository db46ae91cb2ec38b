using System.Linq.Expressions;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

/// <summary>
/// Service for managing Zendesk ticket link records, including CRUD, search and queue candidate lookups.
/// </summary>
public class ZendeskTicketLinkService : IZendeskTicketLinkService
{
    #region Fields

    private readonly IRepository<ZendeskTicketLink> _linkRepository;

    #endregion

    #region Ctor

    /// <summary>
    /// Initializes a new instance of the <see cref="ZendeskTicketLinkService"/> class.
    /// </summary>
    /// <param name="linkRepository">The repository for ticket link records.</param>
    public ZendeskTicketLinkService(IRepository<ZendeskTicketLink> linkRepository)
    {
        _linkRepository = linkRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets a ticket link by its primary key.
    /// </summary>
    /// <param name="id">The ticket link identifier.</param>
    /// <returns>
    /// A task that represents the asynchronous operation.
    /// The task result contains the ticket link, or null if not found.
    /// </returns>
    public virtual async Task<ZendeskTicketLink> GetByIdAsync(int id)
    {
        if (id == 0)
            return null;

        return await _linkRepository.GetByIdAsync(id);
    }

    /// <summary>
    /// Gets the ticket link associated with a specific Zendesk ticket identifier.
    /// </summary>
    /// <param name="zendeskTicketId">The Zendesk ticket identifier.</param>
    /// <returns>
    /// A task that represents the asynchronous operation.
    /// The task result contains the ticket link, or null if not found.
    /// </returns>
    public virtual async Task<ZendeskTicketLink> GetByZendeskTicketIdAsync(long zendeskTicketId)
    {
        if (zendeskTicketId == 0)
            return null;

        return await _linkRepository.Table
            .FirstOrDefaultAsync(link => link.ZendeskTicketId == zendeskTicketId);
    }

    /// <summary>
    /// Gets all ticket links associated with a specific order, ordered by most recent first.
    /// </summary>
    /// <param name="orderId">The order identifier.</param>
    /// <returns>
    /// A task that represents the asynchronous operation.
    /// The task result contains the list of ticket links.
    /// </returns>
    public virtual async Task<IList<ZendeskTicketLink>> GetByOrderIdAsync(int orderId)
    {
        if (orderId == 0)
            return new List<ZendeskTicketLink>();

        return await _linkRepository.Table
            .Where(link => link.OrderId == orderId)
            .OrderByDescending(link => link.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the most recent ticket links for a specific customer.
    /// </summary>
    /// <param name="customerId">The customer identifier.</param>
    /// <param name="take">Maximum number of items to return.</param>
    /// <returns>
    /// A task that represents the asynchronous operation.
    /// The task result contains the list of ticket links.
    /// </returns>
    public virtual async Task<IList<ZendeskTicketLink>> GetByCustomerIdAsync(int customerId, int take)
    {
        if (customerId == 0)
            return new List<ZendeskTicketLink>();

        return await _linkRepository.Table
            .Where(link => link.CustomerId == customerId)
            .OrderByDescending(link => link.Id)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// Inserts a new ticket link record and sets its external identifier.
    /// </summary>
    /// <param name="link">The ticket link to insert.</param>
    /// <param name="externalIdPrefix">The external identifier prefix.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public virtual async Task InsertAsync(ZendeskTicketLink link, string externalIdPrefix)
    {
        ArgumentNullException.ThrowIfNull(link);

        var utcNow = DateTime.UtcNow;

        link.IdempotencyKey ??= Guid.NewGuid().ToString("N");
        link.CreatedOnUtc = utcNow;
        link.UpdatedOnUtc = utcNow;

        await _linkRepository.InsertAsync(link, false);

        link.ExternalId = $"{externalIdPrefix?.Trim() ?? string.Empty}{link.Id}";

        await _linkRepository.UpdateAsync(link, false);
    }

    /// <summary>
    /// Updates an existing ticket link record.
    /// </summary>
    /// <param name="link">The ticket link to update.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public virtual async Task UpdateAsync(ZendeskTicketLink link)
    {
        ArgumentNullException.ThrowIfNull(link);

        link.UpdatedOnUtc = DateTime.UtcNow;

        await _linkRepository.UpdateAsync(link, false);
    }

    /// <summary>
    /// Searches ticket link records for the admin grid.
    /// </summary>
    /// <param name="storeId">Store identifier filter; null = all.</param>
    /// <param name="statusId">Status identifier filter; null = all.</param>
    /// <param name="sourceId">Source identifier filter; null = all.</param>
    /// <param name="orderId">Order identifier filter; null = all.</param>
    /// <param name="email">Requester email filter (contains); null = all.</param>
    /// <param name="pageIndex">Page index.</param>
    /// <param name="pageSize">Page size.</param>
    /// <returns>
    /// A task that represents the asynchronous operation.
    /// The task result contains the page of ticket links.
    /// </returns>
    public virtual async Task<IPagedList<ZendeskTicketLink>> SearchAsync(
        int? storeId = null,
        int? statusId = null,
        int? sourceId = null,
        int? orderId = null,
        string email = null,
        int pageIndex = 0,
        int pageSize = int.MaxValue)
    {
        var query = _linkRepository.Table;

        if (storeId.HasValue)
            query = query.Where(link => link.StoreId == storeId.Value);

        if (statusId.HasValue)
            query = query.Where(link => link.StatusId == statusId.Value);

        if (sourceId.HasValue)
            query = query.Where(link => link.SourceId == sourceId.Value);

        if (orderId.HasValue)
            query = query.Where(link => link.OrderId == orderId.Value);

        if (!string.IsNullOrWhiteSpace(email))
        {
            var text = email.Trim();

            query = query.Where(link => link.RequesterEmail.Contains(text));
        }

        query = query.OrderByDescending(link => link.Id);

        return await query.ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Gets ticket links that are due for processing (pending/failed with no or a due next-attempt time).
    /// </summary>
    /// <param name="storeIds">Candidate store identifiers.</param>
    /// <param name="utcNow">The current UTC time used to test due dates.</param>
    /// <param name="batchSize">Maximum number of items to return.</param>
    /// <returns>
    /// A task that represents the asynchronous operation.
    /// The task result contains the due ticket links, oldest first.
    /// </returns>
    public virtual async Task<IList<ZendeskTicketLink>> GetDueAsync(int[] storeIds, DateTime utcNow, int batchSize)
    {
        var pendingId = (int)ZendeskTicketLinkStatus.Pending;
        var failedId = (int)ZendeskTicketLinkStatus.Failed;

        return await _linkRepository.Table
            .Where(link => storeIds.Contains(link.StoreId))
            .Where(link => link.StatusId == pendingId || link.StatusId == failedId)
            .Where(link => link.NextAttemptOnUtc == null || link.NextAttemptOnUtc <= utcNow)
            .OrderBy(link => link.Id)
            .Take(batchSize)
            .ToListAsync();
    }

    #endregion
}
