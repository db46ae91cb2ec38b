// Stand-in for the nopCommerce host: table names, entity builders and migrations (FluentMigrator on SQLite).
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;

namespace Nop.Data.Mapping
{
    /// <summary>Table and column names that differ from the entity's own</summary>
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }

        Dictionary<(Type, string), string> ColumnName { get; }
    }

    public static class NameCompatibilityManager
    {
        private static readonly Dictionary<Type, string> _tableNames = new();

        /// <summary>Reads the table names of every INameCompatibility in the assembly</summary>
        public static void AddFrom(Assembly assembly)
        {
            // Only TableNames is read, so ColumnName entries never take effect and each column
            // keeps its property's name, unlike nopCommerce, which also applies the column-name
            // compatibilities.
            foreach (var type in assembly.GetTypes().Where(t => typeof(INameCompatibility).IsAssignableFrom(t) && !t.IsAbstract))
                lock (_tableNames)
                    foreach (var (entityType, name) in ((INameCompatibility)Activator.CreateInstance(type)).TableNames)
                        _tableNames[entityType] = name;
        }

        public static string GetTableName(Type type)
        {
            lock (_tableNames)
            {
                if (!_tableNames.ContainsKey(type))
                    AddFrom(type.Assembly);
                return _tableNames.TryGetValue(type, out var name) ? name : type.Name;
            }
        }
    }
}

namespace Nop.Data.Mapping.Builders
{
    /// <summary>Adds or redefines columns of an entity's table</summary>
    public abstract class NopEntityBuilder<TEntity> where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    /// <summary>A migration whose version is its date</summary>
    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }

    public class NopSchemaMigrationAttribute : NopMigrationAttribute
    {
        public NopSchemaMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(dateTime, description, targetMigrationProcess) { }
    }

    /// <summary>Runs the migrations of an assembly against the host's database</summary>
    public static class MigrationManager
    {
        /// <summary>
        /// MigrateUp runs every migration the scan finds, whatever TargetMigrationProcess its
        /// attribute names, and always against SQLite, while nopCommerce's migration manager
        /// chooses migrations by process type and uses the configured data provider.
        /// </summary>
        public static void ApplyUpMigrations(DataSettings dataSettings, Assembly assembly) =>
            Run(dataSettings, assembly, runner => runner.MigrateUp());

        public static void ApplyDownMigrations(DataSettings dataSettings, Assembly assembly) =>
            Run(dataSettings, assembly, runner => runner.MigrateDown(0));

        private static void Run(DataSettings dataSettings, Assembly assembly, Action<IMigrationRunner> action)
        {
            using var provider = new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(dataSettings.ConnectionString).ScanIn(assembly).For.Migrations())
                .BuildServiceProvider(false);
            using var scope = provider.CreateScope();
            action(scope.ServiceProvider.GetRequiredService<IMigrationRunner>());
        }
    }
}

namespace Nop.Data.Extensions
{
    public static class MigrationExtensions
    {
        /// <summary>Whether a property is stored in a column (plain types only; enum-typed wrappers are not)</summary>
        public static bool IsColumn(PropertyInfo property)
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            return property.CanRead && property.CanWrite && !type.IsEnum &&
                (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid));
        }

        /// <summary>Creates the table of an entity: a column for each property, then the entity's builder</summary>
        public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            var type = typeof(TEntity);
            var table = (CreateTableExpressionBuilder)expressionRoot.Table(Mapping.NameCompatibilityManager.GetTableName(type));
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();
            foreach (var property in type.GetProperties().Where(p => p.Name != nameof(BaseEntity.Id) && IsColumn(p)))
            {
                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var column = table.WithColumn(property.Name);
                var typed = propertyType == typeof(string) ? column.AsString(int.MaxValue)
                    : propertyType == typeof(int) ? column.AsInt32()
                    : propertyType == typeof(long) ? column.AsInt64()
                    : propertyType == typeof(bool) ? column.AsBoolean()
                    : propertyType == typeof(decimal) ? column.AsDecimal(18, 4)
                    : propertyType == typeof(DateTime) ? column.AsDateTime2()
                    : propertyType == typeof(Guid) ? column.AsGuid()
                    : column.AsDouble();
                if (propertyType == typeof(string) || propertyType != property.PropertyType)
                    typed.Nullable();
                else
                    typed.NotNullable();
            }

            var builderType = type.Assembly.GetTypes().FirstOrDefault(t => typeof(Mapping.Builders.NopEntityBuilder<TEntity>).IsAssignableFrom(t) && !t.IsAbstract);
            if (builderType == null)
                return;
            var columns = table.Expression.Columns;
            var before = columns.Count;
            ((Mapping.Builders.NopEntityBuilder<TEntity>)Activator.CreateInstance(builderType)).MapEntity(table);
            foreach (var name in columns.Skip(before).Select(c => c.Name).ToList())
                if (columns.Count(c => c.Name == name) > 1)
                    columns.Remove(columns.First(c => c.Name == name));
        }
    }
}
