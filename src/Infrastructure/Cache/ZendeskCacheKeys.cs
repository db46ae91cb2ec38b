/*
 * Defines the cache key templates the module uses, all built from one shared prefix, with
 * placeholders filled when a key is prepared.
 */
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
    /// <summary>
    /// Each property is expression-bodied, so every read builds a fresh CacheKey.
    /// </summary>
    public static CacheKey RequestedTicketsCacheKey => new(ZendeskPrefix + "RequestedTickets.{0}-{1}");
    public static CacheKey OrderTicketsCacheKey => new(ZendeskPrefix + "OrderTickets.{0}-{1}");
    public static CacheKey TicketCacheKey => new(ZendeskPrefix + "Ticket.{0}-{1}");
    public static CacheKey CommentsCacheKey => new(ZendeskPrefix + "Comments.{0}-{1}");
    public static CacheKey UserByEmailCacheKey => new(ZendeskPrefix + "UserByEmail.{0}-{1}");
    /// <summary>
    /// Filled with theme name and view file, e.g. "DefaultClean" and "Index.cshtml" give a key
    /// ending in "ThemesPath.DefaultClean-Index.cshtml".
    /// </summary>
    public static CacheKey ThemesPathCacheKey => new(ZendeskPrefix + "ThemesPath.{0}-{1}");
    public static CacheKey StateCacheKey => new(ZendeskPrefix + "state.{0}");
}
