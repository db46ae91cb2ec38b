// Stand-in for the nopCommerce host: the data layer (IRepository<T> over linq2db on SQLite).
using System.Linq.Expressions;
using System.Reflection;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Nop.Core;
using Nop.Core.Events;
using Nop.Data.Mapping;
using Nop.Services.Events;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }

        Task<TEntity> GetByIdAsync(int? id, Func<object, object> getCacheKey = null, bool includeDeleted = true);

        Task<IList<TEntity>> GetByIdsAsync(IList<int> ids);

        Task InsertAsync(TEntity entity, bool publishEvent = true);

        Task InsertAsync(IList<TEntity> entities, bool publishEvent = true);

        Task UpdateAsync(TEntity entity, bool publishEvent = true);

        Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);

        Task DeleteAsync(TEntity entity, bool publishEvent = true);

        Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true);

        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
    }

    /// <summary>Where the host keeps its data</summary>
    public class DataSettings
    {
        public DataSettings(string connectionString) => ConnectionString = connectionString;

        public string ConnectionString { get; }

        private static readonly MappingSchema _mappingSchema = CreateMappingSchema();

        public DataOptions Options => new DataOptions()
            .UseSQLite(ConnectionString, SQLiteProvider.Microsoft)
            .UseMappingSchema(_mappingSchema);

        private static MappingSchema CreateMappingSchema()
        {
            var schema = new MappingSchema();
            schema.AddMetadataReader(new EntityMetadataReader());
            return schema;
        }

        /// <summary>Maps an entity to its table; enum-typed wrapper properties are not columns</summary>
        private class EntityMetadataReader : IMetadataReader
        {
            public MappingAttribute[] GetAttributes(Type type) =>
                typeof(BaseEntity).IsAssignableFrom(type) ? [new TableAttribute(NameCompatibilityManager.GetTableName(type))] : [];

            public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo)
            {
                if (!typeof(BaseEntity).IsAssignableFrom(type) || memberInfo is not PropertyInfo property)
                    return [];
                if (property.Name == nameof(BaseEntity.Id))
                    return [new ColumnAttribute { IsPrimaryKey = true, IsIdentity = true }];
                return Extensions.MigrationExtensions.IsColumn(property) ? [new ColumnAttribute()] : [new NotColumnAttribute()];
            }

            public MemberInfo[] GetDynamicColumns(Type type) => [];

            public string GetObjectID() => nameof(EntityMetadataReader);
        }
    }

    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly DataSettings _dataSettings;
        private readonly IEventPublisher _eventPublisher;

        /// <summary>With an event publisher, single-entity changes publish the Entity*Event of the entity</summary>
        public EntityRepository(DataSettings dataSettings, IEventPublisher eventPublisher = null)
        {
            _dataSettings = dataSettings;
            _eventPublisher = eventPublisher;
        }

        private Task PublishAsync<TEvent>(bool publishEvent, TEvent @event) =>
            publishEvent && _eventPublisher != null ? _eventPublisher.PublishAsync(@event) : Task.CompletedTask;

        private DataConnection Connect() => new(_dataSettings.Options);

        public IQueryable<TEntity> Table => new DataContext(_dataSettings.Options).GetTable<TEntity>();

        /// <summary>
        /// getCacheKey and includeDeleted are ignored here, so nothing is cached and rows marked
        /// Deleted are still returned. nopCommerce caches through the key and, with includeDeleted
        /// false, skips soft-deleted entities.
        /// </summary>
        public async Task<TEntity> GetByIdAsync(int? id, Func<object, object> getCacheKey = null, bool includeDeleted = true)
        {
            if (!id.HasValue || id == 0)
                return null;
            return await Table.FirstOrDefaultAsync(entity => entity.Id == id.Value);
        }

        public async Task<IList<TEntity>> GetByIdsAsync(IList<int> ids) =>
            await Table.Where(entity => ids.Contains(entity.Id)).ToListAsync();

        public async Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            await using var db = Connect();
            entity.Id = await db.InsertWithInt32IdentityAsync(entity);
            await PublishAsync(publishEvent, new EntityInsertedEvent<TEntity>(entity));
        }

        /// <summary>
        /// Inserts one entity at a time with no transaction, so a failure partway leaves the
        /// earlier rows in place; nopCommerce inserts the whole list inside one transaction.
        /// </summary>
        public async Task InsertAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            foreach (var entity in entities)
                await InsertAsync(entity, publishEvent);
        }

        public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            await using var db = Connect();
            await db.UpdateAsync(entity);
            await PublishAsync(publishEvent, new EntityUpdatedEvent<TEntity>(entity));
        }

        public async Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            foreach (var entity in entities)
                await UpdateAsync(entity, publishEvent);
        }

        /// <summary>
        /// Always removes the row. nopCommerce instead sets Deleted and updates entities that
        /// implement ISoftDeletedEntity.
        /// </summary>
        public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            await using var db = Connect();
            await db.DeleteAsync(entity);
            await PublishAsync(publishEvent, new EntityDeletedEvent<TEntity>(entity));
        }

        public async Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            foreach (var entity in entities)
                await DeleteAsync(entity, publishEvent);
        }

        public async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        {
            await using var db = Connect();
            return await db.GetTable<TEntity>().Where(predicate).DeleteAsync();
        }
    }
}

namespace System.Linq
{
    /// <summary>The host's async query extensions (the ones the plugin's calls bind to)</summary>
    public static class AsyncIQueryableExtensions
    {
        public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source) =>
            LinqToDB.Async.AsyncExtensions.ToListAsync(source);

        public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null) =>
            LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(predicate == null ? source : source.Where(predicate));

        public static Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null) =>
            LinqToDB.Async.AsyncExtensions.AnyAsync(predicate == null ? source : source.Where(predicate));

        public static async Task<Nop.Core.IPagedList<TSource>> ToPagedListAsync<TSource>(this IQueryable<TSource> source, int pageIndex, int pageSize)
        {
            pageSize = Math.Max(pageSize, 1);
            var count = await LinqToDB.Async.AsyncExtensions.CountAsync(source);
            var items = await source.Skip(pageIndex * pageSize).Take(pageSize).ToListAsync();
            return new Nop.Core.PagedList<TSource>(items, pageIndex, pageSize, count);
        }
    }
}
