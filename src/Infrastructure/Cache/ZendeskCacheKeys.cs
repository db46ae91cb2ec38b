using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.Zendesk.Infrastructure.Cache;

/// <summary>
/// Represents a plugin misc cache keys
/// </summary>
public static class ZendeskCacheKeys
{
    /// <summary>
    /// Prefix of the plugin cache keys
    /// </summary>
    public const string ZendeskPrefix = "MelveVo.Zendesk.Zendesk.";
    public static CacheKey RequestedTicketsCacheKey => new(ZendeskPrefix + "RequestedTickets");
    public static CacheKey OrderTicketsCacheKey => new(ZendeskPrefix + "OrderTickets");
    public static CacheKey TicketCacheKey => new(ZendeskPrefix + "Ticket");
    public static CacheKey CommentsCacheKey => new(ZendeskPrefix + "Comments");
    public static CacheKey UserByEmailCacheKey => new(ZendeskPrefix + "UserByEmail");
    public static CacheKey ThemesPathCacheKey => new(ZendeskPrefix + "ThemesPath");
    public static CacheKey StateCacheKey => new(ZendeskPrefix + "state");
}
