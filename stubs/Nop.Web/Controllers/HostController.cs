// Stand-in for the nopCommerce host: the storefront pages the plugin hooks into (current customer, account,
// order details, contact form, return request, checkout) and the host's own customer and order actions.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Gdpr;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Models;
using Nop.Web.Models.Common;
using Nop.Web.Models.Order;

namespace NopWebStandIn.Controllers;

public class HostController(IWorkContext workContext, IStoreContext storeContext, ICustomerService customerService, IOrderService orderService,
    IRepository<Customer> customers, IRepository<Order> orders, IRepository<ReturnRequest> returnRequests,
    IEventPublisher eventPublisher, IServiceProvider services) : Controller
{
    public async Task<IActionResult> Index()
    {
        ViewBag.Customer = await workContext.GetCurrentCustomerAsync();
        return View(await customers.Table.Where(customer => !customer.Deleted).ToListAsync());
    }

    /// <summary>Chooses the current customer (0 = guest)</summary>
    public IActionResult Login(int customerId, string returnUrl = null)
    {
        Response.Cookies.Append(WebWorkContext.CustomerCookieName, customerId.ToString());
        return Redirect(string.IsNullOrEmpty(returnUrl) ? "/" : returnUrl);
    }

    public async Task<IActionResult> CustomerInfo()
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        ViewBag.Orders = customer.Id == 0 ? new List<Order>() : (await orderService.SearchOrdersAsync(customerId: customer.Id)).ToList();
        return View(customer);
    }

    [Route("orderdetails/{orderId:int}")]
    public async Task<IActionResult> OrderDetails(int orderId)
    {
        var order = await orderService.GetOrderByIdAsync(orderId);
        var customer = await workContext.GetCurrentCustomerAsync();
        // Gives 404 and lets deleted orders through, unlike nopCommerce, which answers a missing,
        // deleted or foreign order with a challenge.
        if (order == null || order.CustomerId != customer.Id)
            return NotFound();
        ViewBag.Order = order;
        ViewBag.OrderItemId = (await orderService.GetOrderItemsAsync(order.Id)).FirstOrDefault()?.Id;
        return View(new OrderDetailsModel { Id = order.Id });
    }

    [Route("contactus")]
    public async Task<IActionResult> ContactUs(ContactUsModel model)
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        // Only marks the form as sent: unlike nopCommerce, no captcha is checked and no email is
        // queued.
        if (HttpMethods.IsPost(Request.Method) && !string.IsNullOrWhiteSpace(model.Email) && !string.IsNullOrWhiteSpace(model.Enquiry))
            model = model with { SuccessfullySent = true, SubjectEnabled = true };
        else
            model = model with { Email = model.Email ?? customer.Email, FullName = model.FullName ?? await customerService.GetCustomerFullNameAsync(customer), SubjectEnabled = true };
        await eventPublisher.PublishAsync(new ModelPreparedEvent<BaseNopModel>(model));
        return View(model);
    }

    [HttpPost]
    public async Task<IActionResult> ReturnRequest(int orderItemId, int quantity, string reason, string action, string comments)
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        var item = await orderService.GetOrderItemByIdAsync(orderItemId);
        var order = item == null ? null : await orderService.GetOrderByIdAsync(item.OrderId);
        if (order == null || order.CustomerId != customer.Id)
            return NotFound();
        // Creates the request without checking that the order allows returns, unlike nopCommerce,
        // and sends no notifications.
        var request = new ReturnRequest
        {
            StoreId = order.StoreId, OrderId = order.Id, OrderItemId = item.Id, CustomerId = customer.Id, Quantity = quantity,
            ReasonForReturn = reason, RequestedAction = action, CustomerComments = comments, CreatedOnUtc = DateTime.UtcNow
        };
        await returnRequests.InsertAsync(request);
        request.CustomNumber = request.Id.ToString();
        await returnRequests.UpdateAsync(request, false);
        return RedirectToAction(nameof(OrderDetails), new { orderId = order.Id });
    }

    [HttpPost]
    public async Task<IActionResult> Register(string email, string firstName, string lastName)
    {
        var customer = await HostSeeder.AddCustomerAsync(services, email, firstName, lastName, NopCustomerDefaults.RegisteredRoleName);
        customer.RegisteredInStoreId = (await storeContext.GetCurrentStoreAsync()).Id;
        await customers.UpdateAsync(customer, false);
        await eventPublisher.PublishAsync(new CustomerRegisteredEvent(customer));
        return Login(customer.Id);
    }

    [HttpPost]
    public async Task<IActionResult> EditCustomer(int id, string email, string firstName, string lastName, string phone)
    {
        var customer = await customerService.GetCustomerByIdAsync(id);
        (customer.Email, customer.FirstName, customer.LastName, customer.Phone) = (email, firstName, lastName, phone);
        await customers.UpdateAsync(customer);
        return RedirectToAction(nameof(CustomerInfo));
    }

    [HttpPost]
    public async Task<IActionResult> DeleteCustomer(int id, bool gdpr)
    {
        var customer = await customerService.GetCustomerByIdAsync(id);
        if (gdpr)
        {
            // Removes the customer row, unlike nopCommerce's GDPR delete, which clears the
            // customer's data and keeps the row marked deleted.
            await customers.DeleteAsync(customer, false);
            await eventPublisher.PublishAsync(new CustomerPermanentlyDeleted(customer.Id, customer.Email));
        }
        else
        {
            customer.Deleted = true;
            await customers.UpdateAsync(customer, false);
            await eventPublisher.PublishAsync(new EntityDeletedEvent<Customer>(customer));
        }

        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    public async Task<IActionResult> PlaceOrder(decimal total)
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        // Creates an order straight from the posted total, with no cart, payment or validation as
        // nopCommerce's order placement has.
        var order = await HostSeeder.AddOrderAsync(services, customer, total, OrderStatus.Pending, PaymentStatus.Pending);
        order.StoreId = (await storeContext.GetCurrentStoreAsync()).Id;
        await orders.UpdateAsync(order, false);
        await eventPublisher.PublishAsync(new OrderPlacedEvent(order));
        return RedirectToAction(nameof(OrderDetails), new { orderId = order.Id });
    }

    [HttpPost]
    public async Task<IActionResult> ChangeOrder(int orderId, OrderStatus? orderStatus, bool paid)
    {
        var order = await orderService.GetOrderByIdAsync(orderId);
        var previous = order.OrderStatus;
        if (paid)
            order.PaymentStatus = PaymentStatus.Paid;
        if (orderStatus.HasValue)
            order.OrderStatus = orderStatus.Value;
        await orders.UpdateAsync(order, false);
        if (paid)
            await eventPublisher.PublishAsync(new OrderPaidEvent(order));
        // Published even when the status has not changed, unlike nopCommerce, which returns early
        // when the new status equals the old.
        if (orderStatus.HasValue)
            await eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, previous));
        return Redirect(Request.Headers.Referer.ToString() is { Length: > 0 } referer ? referer : "/");
    }
}

/// <summary>The checkout page (its controller name is what the plugin's widget looks for)</summary>
public class CheckoutController : Controller
{
    [Route("checkout")]
    public IActionResult Index() => View("~/Views/Host/Checkout.cshtml");
}
