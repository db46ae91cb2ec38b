// Stand-in for the nopCommerce host: events, their consumers and the publisher; the admin menu event.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// <summary>Calls every IConsumer&lt;TEvent&gt; registered in the services; a consumer's failure is logged, the others still run</summary>
    public class EventPublisher(IServiceProvider services, Logging.ILogger logger) : IEventPublisher
    {
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in services.GetServices<IConsumer<TEvent>>())
            {
                try
                {
                    await consumer.HandleEventAsync(@event);
                }
                catch (Exception exception)
                {
                    await logger.ErrorAsync($"{consumer.GetType().Name}: {exception.Message}", exception);
                }
            }
        }
    }

    public static class ConsumerServiceCollectionExtensions
    {
        /// <summary>Registers (scoped) every class of the assembly for each IConsumer&lt;T&gt; it implements</summary>
        public static IServiceCollection AddConsumers(this IServiceCollection services, Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition))
                foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(consumer, type);
            return services;
        }
    }
}

namespace Nop.Core.Events
{
    /// <summary>Published by the repository after an entity is inserted</summary>
    public class EntityInsertedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }

    /// <summary>Published by the repository after an entity is updated</summary>
    public class EntityUpdatedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }

    /// <summary>Published by the repository after an entity is deleted</summary>
    public class EntityDeletedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }
}

namespace Nop.Web.Framework.Events
{
    /// <summary>Published after the host prepares a page's model</summary>
    public class ModelPreparedEvent<T>(T model)
    {
        public T Model { get; } = model;
    }

    /// <summary>Published when the admin menu is built; consumers add their items</summary>
    public class AdminMenuCreatedEvent(Menu.AdminMenuItem rootMenuItem)
    {
        public Menu.AdminMenuItem RootMenuItem { get; } = rootMenuItem;
    }
}

namespace Nop.Web.Framework.Menu
{
    public class AdminMenuItem
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public string IconClass { get; set; }
        public bool Visible { get; set; } = true;
        public IList<AdminMenuItem> ChildNodes { get; set; } = new List<AdminMenuItem>();
    }
}
