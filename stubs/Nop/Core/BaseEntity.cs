// Stand-in for the nopCommerce host: core types the plugin uses.
namespace Nop.Core
{
    /// <summary>Base class of every stored entity</summary>
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalCount { get; }
        int TotalPages { get; }
        bool HasPreviousPage { get; }
        bool HasNextPage { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IList<T> items, int pageIndex, int pageSize, int totalCount)
        {
            PageIndex = pageIndex;
            PageSize = Math.Max(pageSize, 1);
            TotalCount = totalCount;
            AddRange(items);
        }

        public PagedList(IEnumerable<T> source, int pageIndex, int pageSize)
            : this(source.ToList(), pageIndex, pageSize) { }

        private PagedList(List<T> all, int pageIndex, int pageSize)
            : this(all.Skip(pageIndex * Math.Max(pageSize, 1)).Take(Math.Max(pageSize, 1)).ToList(), pageIndex, pageSize, all.Count) { }

        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
        public int TotalPages => (TotalCount + PageSize - 1) / PageSize;
        public bool HasPreviousPage => PageIndex > 0;
        public bool HasNextPage => PageIndex + 1 < TotalPages;
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marks a class whose properties are stored as settings</summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Caching
{
    /// <summary>A cache key with the prefixes it can be removed by</summary>
    public class CacheKey
    {
        public CacheKey(string key, params string[] prefixes)
        {
            Key = key;
            Prefixes = prefixes.ToList();
        }

        public string Key { get; protected set; }

        public List<string> Prefixes { get; protected set; }

        /// <summary>Cache time in minutes</summary>
        public int CacheTime { get; set; } = 60;
    }
}
