/*
 * Turns nopCommerce customer and order events into Zendesk service calls: registrations and
 * updates queue the customer for sync, deletions go to the service's deletion handlers, and order
 * events queue the order's customer. Each handler resolves the service afresh, so the consumer
 * keeps no state of its own. Status changes queue only when the status actually moved to Complete
 * or Cancelled.
 */
using System.Threading.Tasks;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Gdpr;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Services.Events;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Services;

namespace MelveVo.Plugin.Misc.Zendesk;

/// <summary>
/// Event consumer for Zendesk plugin.
/// Listens to in-process nopCommerce domain events and queues customers for sync.
/// </summary>
public class CustomerEventConsumer :
    IConsumer<CustomerRegisteredEvent>,
    IConsumer<EntityUpdatedEvent<Customer>>,
    IConsumer<EntityDeletedEvent<Customer>>,
    IConsumer<CustomerPermanentlyDeleted>,
    IConsumer<OrderPlacedEvent>,
    IConsumer<OrderPaidEvent>,
    IConsumer<OrderStatusChangedEvent>
{
    /// <summary>
    /// Resolves from the engine container on every call instead of constructor injection; being
    /// protected virtual, a subclass can override it to supply another service.
    /// </summary>
    protected virtual IZendeskService GetZendeskService()
    {
        return EngineContext.Current.Resolve<IZendeskService>();
    }

    #region Customers

    public async Task HandleEventAsync(CustomerRegisteredEvent eventMessage)
    {
        await GetZendeskService().QueueCustomerAsync(eventMessage.Customer, ZendeskSyncSource.Event);
    }

    public async Task HandleEventAsync(EntityUpdatedEvent<Customer> eventMessage)
    {
        // A null entity or blank email returns without queueing, unlike the registration handler,
        // which queues without this check.
        if (string.IsNullOrWhiteSpace(eventMessage.Entity?.Email))
            return;

        await GetZendeskService().QueueCustomerAsync(eventMessage.Entity, ZendeskSyncSource.Event);
    }

    public async Task HandleEventAsync(EntityDeletedEvent<Customer> eventMessage)
    {
        await GetZendeskService().HandleCustomerDeletedAsync(eventMessage.Entity);
    }

    /// <summary>
    /// Permanent deletion (GDPR flow) — uses the customer id and email carried by the event.
    /// </summary>
    public async Task HandleEventAsync(CustomerPermanentlyDeleted eventMessage)
    {
        await GetZendeskService().HandleCustomerPermanentlyDeletedAsync(eventMessage.CustomerId, eventMessage.Email);
    }

    #endregion

    #region Orders

    public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
    {
        await GetZendeskService().QueueOrderCustomerAsync(eventMessage.Order);
    }

    public async Task HandleEventAsync(OrderPaidEvent eventMessage)
    {
        await GetZendeskService().QueueOrderCustomerAsync(eventMessage.Order);
    }

    public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
    {
        var order = eventMessage.Order;
        // Skips a null order and events whose new status equals the previous one.
        if (order == null || order.OrderStatus == eventMessage.PreviousOrderStatus)
            return;

        // For example, Processing to Complete queues the customer, while Pending to Processing
        // does not.
        if (order.OrderStatus == OrderStatus.Complete || order.OrderStatus == OrderStatus.Cancelled)
            await GetZendeskService().QueueOrderCustomerAsync(order);
    }

    #endregion
}
