/*
 * Builds the data the Zendesk agent app shows: a customer with recent orders, one order in detail,
 * and agent notes added to orders. GetCustomerAsync resolves a customer by external ID, then by
 * email, and falls back to guest orders matched on billing email. GetOrderAsync finds an order by
 * ID or number and assembles items, addresses, shipments, notes and return requests. Both share
 * PrepareOrderAsync for the order summary, and the small static helpers give all of them
 * consistent dates, plain text and admin links. AddOrderNoteAsync stores a note tagged with the
 * agent and ticket and returns it in the same note shape that GetOrderAsync lists.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Catalog;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

/// <summary>
/// Provides customer, order, and note data for the Zendesk agent app
/// </summary>
public class ZendeskAgentDataService
{
    #region Fields

    /// <summary>
    /// The primary store currency ID is read only to look up the currency used to format a
    /// registered customer's lifetime spend.
    /// </summary>
    private readonly CurrencySettings _currencySettings;
    private readonly IAddressService _addressService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderService _orderService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IPriceFormatter _priceFormatter;
    private readonly IProductService _productService;
    private readonly IReturnRequestService _returnRequestService;
    private readonly IShipmentService _shipmentService;
    private readonly IStoreService _storeService;
    private readonly IZendeskCustomerLinkService _customerLinkService;
    private readonly IZendeskService _zendeskService;

    #endregion

    #region Ctor

    /// <summary>
    /// Ctor
    /// </summary>
    public ZendeskAgentDataService(CurrencySettings currencySettings, IAddressService addressService,
        ICurrencyService currencyService,
        ICustomerService customerService, ILocalizationService localizationService, IOrderService orderService,
        IPaymentPluginManager paymentPluginManager, IPriceFormatter priceFormatter, IProductService productService,
        IReturnRequestService returnRequestService, IShipmentService shipmentService, IStoreService storeService,
        IZendeskCustomerLinkService customerLinkService, IZendeskService zendeskService)
    {
        _currencySettings = currencySettings;
        _addressService = addressService;
        _currencyService = currencyService;
        _customerService = customerService;
        _localizationService = localizationService;
        _orderService = orderService;
        _paymentPluginManager = paymentPluginManager;
        _priceFormatter = priceFormatter;
        _productService = productService;
        _returnRequestService = returnRequestService;
        _shipmentService = shipmentService;
        _storeService = storeService;
        _customerLinkService = customerLinkService;
        _zendeskService = zendeskService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// SpecifyKind only labels the value as UTC and does not shift it, so the caller must already
    /// pass a UTC time; the output is an ISO-style string ending in a literal Z, or null for a null
    /// input.
    /// </summary>
    protected static string FormatDate(DateTime? utcDate)
    {
        return utcDate is null
            ? null
            : DateTime.SpecifyKind(utcDate.Value, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }

    protected static string ToPlainText(string html)
    {
        // Blank or whitespace-only input yields null rather than an empty string, so callers get
        // null for items with no attributes.
        if (string.IsNullOrWhiteSpace(html))
            return null;

        // Line-break tags become newlines before the tag strip below, since otherwise stripping
        // would join lines together; only these three spellings are handled.
        var text = html.Replace("<br>", "\n")
            .Replace("<br/>", "\n")
            .Replace("<br />", "\n");
        // The lazy pattern removes each tag separately, then entities are decoded, so
        // "Size:&nbsp;<b>L</b>" becomes "Size:" plus a non-breaking space and "L".
        return WebUtility.HtmlDecode(Regex.Replace(text, "<.*?>", string.Empty)).Trim();
    }

    protected static string GetAdminUrl(string storeUrl, string path)
    {
        // A null or blank store URL gives a relative link, for example "Admin/Order/Edit/5", while
        // "shop" becomes "shop/Admin/Order/Edit/5" because a missing trailing slash is added.
        var baseUrl = storeUrl?.Trim() ?? string.Empty;
        if (!string.IsNullOrEmpty(baseUrl) && !baseUrl.EndsWith('/'))
            baseUrl += "/";

        return baseUrl + "Admin/" + path;
    }

    /// <summary>
    /// Generic so that the same summary fields fill both list entries and the detailed order model,
    /// which GetOrderAsync then extends.
    /// </summary>
    protected virtual async Task<T> PrepareOrderAsync<T>(Order order, string storeUrl, int languageId)
        where T : AgentOrderSummary, new()
    {
        var store = await _storeService.GetStoreByIdAsync(order.StoreId);
        // The order total is multiplied by the order's stored currency rate to show it in the
        // customer's currency; a zero or negative rate falls back to 1, so a total of 100 at rate
        // 0.9 shows 90, and at rate 0 shows 100.
        var total = order.OrderTotal * (order.CurrencyRate > decimal.Zero ? order.CurrencyRate : decimal.One);

        return new T
        {
            Id = order.Id,
            Number = order.CustomOrderNumber,
            CreatedOn = FormatDate(order.CreatedOnUtc),
            Store = store?.Name,
            Status = await _localizationService.GetLocalizedEnumAsync(order.OrderStatus, languageId),
            PaymentStatus = await _localizationService.GetLocalizedEnumAsync(order.PaymentStatus, languageId),
            ShippingStatus = await _localizationService.GetLocalizedEnumAsync(order.ShippingStatus, languageId),
            Total = Math.Round(total, 2),
            TotalFormatted = await _priceFormatter.FormatPriceAsync(total, true, order.CustomerCurrencyCode, false, languageId),
            Currency = order.CustomerCurrencyCode,
            AdminUrl = GetAdminUrl(storeUrl, $"Order/Edit/{order.Id}")
        };
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets customer details and recent order history by external ID or email address, or a specific order by number
    /// </summary>
    public virtual async Task<AgentCustomerResponse> GetCustomerAsync(string email, string externalId, string orderNumber,
        int take, ZendeskSettings settings, string storeUrl, int languageId)
    {
        var response = new AgentCustomerResponse();
        // A non-positive take uses the configured default, and the result is always kept between 1
        // and the maximum; for example take 0 with a default of 5 gives 5.
        take = Math.Clamp(take > 0 ? take : settings.AgentOrdersToShow, 1, ZendeskDefaults.MaxAgentOrders);
        email = email?.Trim();

        Customer customer = null;
        // With an empty prefix every external ID passes the prefix check below, so the whole
        // trimmed value is parsed as the customer ID.
        var externalIdPrefix = settings.ExternalIdPrefix?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(externalId) &&
            externalId.Trim().StartsWith(externalIdPrefix, StringComparison.InvariantCultureIgnoreCase))
        {
            // The prefix check ignores case, so the prefix is cut by length rather than by its
            // exact text.
            var customerIdText = externalId.Trim().Substring(externalIdPrefix.Length);
            if (int.TryParse(customerIdText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var customerId) &&
                customerId > 0)
            {
                customer = await _customerService.GetCustomerByIdAsync(customerId);
            }
        }

        // A missing or deleted customer from the external ID falls back to an email lookup; a live
        // customer found by ID is kept even if the email differs.
        if (customer is null || customer.Deleted)
        {
            if (!string.IsNullOrWhiteSpace(email))
                customer = await _customerService.GetCustomerByEmailAsync(email);
        }

        // Deleted or unregistered customers are dropped here, which sends them to the guest path
        // below using the email.
        if (customer is not null && (customer.Deleted || !await _customerService.IsRegisteredAsync(customer, true)))
            customer = null;

        IList<Order> orders;
        if (customer is not null)
        {
            // Only the first page of up to take orders is loaded for the recent-order list.
            orders = await _orderService.SearchOrdersAsync(customerId: customer.Id, pageIndex: 0, pageSize: take);

            var link = await _customerLinkService.GetByCustomerIdAsync(customer.Id);
            // Order count and total spent come from the Zendesk service statistics, not from the
            // limited order page above.
            var statistics = await _zendeskService.GetCustomerOrderStatisticsAsync(customer.Id);
            var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

            response.Customer = new AgentCustomer
            {
                Id = customer.Id,
                Name = await _customerService.GetCustomerFullNameAsync(customer),
                Email = customer.Email,
                Phone = customer.Phone,
                Company = customer.Company,
                RegisteredOn = FormatDate(customer.CreatedOnUtc),
                LastActivity = FormatDate(customer.LastActivityDateUtc),
                Roles = (await _customerService.GetCustomerRolesAsync(customer)).Select(role => role.Name).ToList(),
                OrdersCount = statistics.OrdersCount,
                TotalSpent = statistics.TotalSpent,
                TotalSpentFormatted = primaryCurrency is not null
                    ? await _priceFormatter.FormatPriceAsync(statistics.TotalSpent, true, primaryCurrency.CurrencyCode, false, languageId)
                    : statistics.TotalSpent.ToString("0.00", CultureInfo.InvariantCulture),
                Currency = primaryCurrency?.CurrencyCode,
                AdminUrl = GetAdminUrl(storeUrl, $"Customer/Edit/{customer.Id}"),
                ZendeskUserId = link?.ZendeskUserId ?? 0,
                SyncStatus = link is null ? null : await _localizationService.GetLocalizedEnumAsync(link.Status, languageId)
            };
        }
        else if (!string.IsNullOrWhiteSpace(email))
        {
            // Twice take orders are fetched because the loop below keeps only orders whose billing
            // email exactly matches, so some can be dropped while up to take still remain.
            orders = (await _orderService.SearchOrdersAsync(billingEmail: email, pageIndex: 0, pageSize: take * 2)).ToList();
            var billingAddresses = new Dictionary<int, string>();
            foreach (var order in orders)
                billingAddresses[order.Id] = (await _addressService.GetAddressByIdAsync(order.BillingAddressId))?.Email;

            // The match trims the stored billing email and ignores case; orders whose billing
            // address is missing have a null email and are excluded.
            orders = orders.Where(order =>
                    string.Equals(billingAddresses.GetValueOrDefault(order.Id)?.Trim(), email, StringComparison.InvariantCultureIgnoreCase))
                .Take(take)
                .ToList();

            if (orders.Any())
            {
                // Guest details come from the billing address of the first remaining order, in the
                // order the search returned them.
                var billingAddress = await _addressService.GetAddressByIdAsync(orders.First().BillingAddressId);
                response.Customer = new AgentCustomer
                {
                    Name = $"{billingAddress?.FirstName} {billingAddress?.LastName}".Trim(),
                    Email = email,
                    Phone = billingAddress?.PhoneNumber,
                    Company = billingAddress?.Company,
                    OrdersCount = orders.Count,
                    IsGuest = true
                };
            }
        }
        else
        {
            // With no customer and no email there is nothing to search, so the order list stays
            // empty.
            orders = new List<Order>();
        }

        foreach (var order in orders)
            response.Orders.Add(await PrepareOrderAsync<AgentOrderSummary>(order, storeUrl, languageId));

        // The order-number lookup is independent of the customer search and is filled even when no
        // customer is found.
        if (!string.IsNullOrWhiteSpace(orderNumber))
            response.OrderByNumber = await GetOrderAsync(null, orderNumber, settings, storeUrl, languageId);

        // Found depends only on the customer, so a response holding an order by number but no
        // customer still reports not found with a message.
        response.Found = response.Customer is not null;
        if (!response.Found)
            response.Message = string.IsNullOrWhiteSpace(email)
                ? "Enter a customer email address or open this from a Zendesk ticket."
                : $"No customer or orders were found for {email}.";

        return response;
    }

    /// <summary>
    /// Gets a single order by ID or order number, including order items, shipping addresses,
    /// shipment tracking details, and notes. Internal notes are only included if allowed by settings.
    /// </summary>
    public virtual async Task<AgentOrderDetails> GetOrderAsync(int? id, string number, ZendeskSettings settings, string storeUrl, int languageId)
    {
        Order order = null;
        if (id is > 0)
            order = await _orderService.GetOrderByIdAsync(id.Value);

        if (order is null && !string.IsNullOrWhiteSpace(number))
        {
            // A leading "#" is removed so "#1001" and "1001" resolve the same way; the custom
            // order number is tried first, then the text as a numeric order ID.
            number = number.Trim().TrimStart('#');
            order = await _orderService.GetOrderByCustomOrderNumberAsync(number);

            if (order is null && int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out var orderId) && orderId > 0)
                order = await _orderService.GetOrderByIdAsync(orderId);
        }

        // A deleted order is treated the same as one that does not exist, and the caller receives
        // null.
        if (order is null || order.Deleted)
            return null;

        var model = await PrepareOrderAsync<AgentOrderDetails>(order, storeUrl, languageId);
        // The same rate fallback as in PrepareOrderAsync, applied here to each line price.
        var rate = order.CurrencyRate > decimal.Zero ? order.CurrencyRate : decimal.One;
        // Line prices follow the tax display the customer had when ordering, including or
        // excluding tax.
        var pricesInclTax = order.CustomerTaxDisplayType == Nop.Core.Domain.Tax.TaxDisplayType.IncludingTax;

        var paymentMethod = string.IsNullOrEmpty(order.PaymentMethodSystemName)
            ? null
            : await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        // When the payment plugin is not loaded, the raw system name is shown instead of a
        // friendly name.
        model.PaymentMethod = paymentMethod?.PluginDescriptor.FriendlyName
                              ?? order.PaymentMethodSystemName;
        model.ShippingMethod = order.ShippingMethod;

        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        model.CustomerEmail = billingAddress?.Email;

        if (billingAddress is not null)
            model.BillingAddress = (await _addressService.FormatAddressAsync(billingAddress, languageId, "<br />")).Item1;

        // The pattern match skips a shipping address ID that points to no address, leaving the
        // shipping address null.
        if (order.ShippingAddressId is > 0 && (await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value)) is Address shippingAddress)
            model.ShippingAddress = (await _addressService.FormatAddressAsync(shippingAddress, languageId, "<br />")).Item1;

        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
        // Item names are keyed by order item ID and reused by the shipment and return-request
        // sections below, so this loop must run before them.
        var itemNames = new Dictionary<int, string>();
        foreach (var item in orderItems)
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            // A deleted or missing product still gets a placeholder name built from its ID, so the
            // line is never dropped.
            var name = product is null
                ? $"Product #{item.ProductId}"
                : await _localizationService.GetLocalizedAsync(product, p => p.Name, languageId, true, true);
            itemNames[item.Id] = name;
            model.Items.Add(new AgentOrderItem
            {
                Name = name,
                Sku = product?.Sku,
                Quantity = item.Quantity,
                UnitPrice = await _priceFormatter.FormatPriceAsync((pricesInclTax ? item.UnitPriceInclTax : item.UnitPriceExclTax) * rate,
                    true, order.CustomerCurrencyCode, false, languageId),
                Total = await _priceFormatter.FormatPriceAsync((pricesInclTax ? item.PriceInclTax : item.PriceExclTax) * rate,
                    true, order.CustomerCurrencyCode, false, languageId),
                Attributes = ToPlainText(item.AttributeDescription)
            });
        }

        var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);
        foreach (var shipment in shipments)
        {
            var shipmentModel = new AgentShipment
            {
                Id = shipment.Id,
                TrackingNumber = shipment.TrackingNumber,
                ShippedOn = FormatDate(shipment.ShippedDateUtc),
                DeliveredOn = FormatDate(shipment.DeliveryDateUtc)
            };

            // Tracking URLs are only attempted for shipments with a tracking number; when the
            // lookup fails, TrackingUrl simply stays null and the shipment is still listed.
            if (!string.IsNullOrWhiteSpace(shipment.TrackingNumber))
            {
                try
                {
                    var tracker = await _shipmentService.GetShipmentTrackerAsync(shipment);
                    if (tracker is not null)
                        shipmentModel.TrackingUrl = await tracker.GetUrlAsync(shipment.TrackingNumber, shipment);
                }
                catch
                {
                    // The carrier plugin may be unavailable or unable to build a URL.
                }
            }

            foreach (var shipmentItem in await _shipmentService.GetShipmentItemsByShipmentIdAsync(shipment.Id))
                shipmentModel.Items.Add($"{shipmentItem.Quantity} × {itemNames.GetValueOrDefault(shipmentItem.OrderItemId) ?? $"Item #{shipmentItem.OrderItemId}"}");

            model.Shipments.Add(shipmentModel);
        }

        var notes = await _orderService.GetOrderNotesByOrderIdAsync(order.Id,
            settings.AgentShowInternalOrderNotes ? null : true);
        // Notes are listed newest first.
        foreach (var note in notes.OrderByDescending(note => note.CreatedOnUtc))
        {
            model.Notes.Add(new AgentOrderNote
            {
                Id = note.Id,
                CreatedOn = FormatDate(note.CreatedOnUtc),
                Note = note.Note,
                DisplayToCustomer = note.DisplayToCustomer
            });
        }

        foreach (var item in orderItems)
        {
            // Return requests are queried per order item with no practical page limit, so every
            // request for each item is included.
            var returnRequests = await _returnRequestService.SearchReturnRequestsAsync(orderItemId: item.Id, pageSize: int.MaxValue);
            foreach (var request in returnRequests)
            {
                model.ReturnRequests.Add(new AgentReturnRequest
                {
                    Number = string.IsNullOrWhiteSpace(request.CustomNumber) ? request.Id.ToString() : request.CustomNumber,
                    Product = itemNames.GetValueOrDefault(item.Id),
                    Quantity = request.Quantity,
                    Status = await _localizationService.GetLocalizedEnumAsync(request.ReturnRequestStatus, languageId),
                    CreatedOn = FormatDate(request.CreatedOnUtc)
                });
            }
        }

        // This only tells the app whether to offer note entry; AddOrderNoteAsync does not check
        // this setting itself.
        model.CanAddNote = settings.AgentAllowOrderNotes;
        return model;
    }

    /// <summary>
    /// Adds an agent note to an existing nopCommerce order and returns the created note DTO.
    /// </summary>
    public virtual async Task<(AgentOrderNote note, string error)> AddOrderNoteAsync(int orderId, AgentNoteRequest request)
    {
        // The order is checked before the note text, so a missing order is reported even when the
        // request is also empty; on success the error element of the tuple is null.
        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order is null || order.Deleted)
            return (null, $"Order {orderId} was not found.");

        // The null-conditional also covers a null request, which gets the same note-required
        // error.
        if (string.IsNullOrWhiteSpace(request?.Note))
            return (null, "A note is required.");

        // A blank agent name becomes "Zendesk", and a ticket ID is added only when it is positive;
        // for example a blank agent with ticket 42 gives the header "[Zendesk] Zendesk | Ticket
        // #42".
        var agentName = string.IsNullOrWhiteSpace(request.AgentName) ? "Zendesk" : request.AgentName.Trim();
        var ticketText = request.TicketId is > 0 ? $" | Ticket #{request.TicketId}" : string.Empty;
        var note = new OrderNote
        {
            OrderId = order.Id,
            Note = CommonHelper.EnsureMaximumLength($"[Zendesk] {agentName}{ticketText}\n{request.Note.Trim()}", 4000),
            DisplayToCustomer = request.DisplayToCustomer,
            CreatedOnUtc = DateTime.UtcNow
        };

        // The returned DTO is built after insertion so that it carries the ID assigned when the
        // note is saved.
        await _orderService.InsertOrderNoteAsync(note);
        return (new AgentOrderNote
        {
            Id = note.Id,
            CreatedOn = FormatDate(note.CreatedOnUtc),
            Note = note.Note,
            DisplayToCustomer = note.DisplayToCustomer
        }, null);
    }

    #endregion
}
