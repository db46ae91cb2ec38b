/*
 * Builds the subject and body of a support ticket for a return request. It loads the order item,
 * then that item's order and product, and falls back gracefully when any of them is missing. The
 * product name, with any attribute description appended, is combined with the request details in
 * localized format templates. The order is returned alongside the texts.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Authentication.External;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

/// <summary>
/// Represents implementation of methods to work with Zendesk
/// </summary>
public partial class ZendeskService : IZendeskService
{
    #region Utilities

    /// <summary>
    /// Prepares the ticket subject and body for a return request
    /// </summary>
    /// <param name="returnRequest">The return request</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the subject, the body and the order of the returned item
    /// </returns>
    protected async Task<(string Subject, string Body, Order Order)> PrepareReturnRequestTicketAsync(ReturnRequest returnRequest)
    {
        // A missing order item is not an error: the order and product then stay null and later
        // steps use fallbacks.
        var orderItem = await _orderService.GetOrderItemByIdAsync(returnRequest.OrderItemId);
        var order = orderItem != null ? await _orderService.GetOrderByIdAsync(orderItem.OrderId) : null;
        var product = orderItem != null ? await _productService.GetProductByIdAsync(orderItem.ProductId) : null;

        // Without a product, the product id is converted to text instead; with no order item
        // either, the null id adds nothing.
        var productName = product != null
            ? await _localizationService.GetLocalizedAsync(product, entity => entity.Name)
            : "" + orderItem?.ProductId;

        // The attribute description is appended only when it is not blank. It goes through the
        // regex and is then HTML-decoded, so entities come out as plain characters.
        if (!string.IsNullOrWhiteSpace(orderItem?.AttributeDescription))
        {
            productName = string.Concat(productName, "",
                WebUtility.HtmlDecode(Regex.Replace(orderItem.AttributeDescription.Replace("", ""), "", string.Empty)),
                "");
        }

        // A non-blank custom number wins; otherwise, for example, an Id of 42 gives "42".
        var returnRequestNumber = !string.IsNullOrWhiteSpace(returnRequest.CustomNumber)
            ? returnRequest.CustomNumber
            : returnRequest.Id.ToString();

        // Argument {0} is the request number and {1} is the custom order number, with a fallback
        // when no order was found.
        var subject = string.Format(await _localizationService.GetResourceAsync(""),
            returnRequestNumber,
            order?.CustomOrderNumber ?? "");

        // Separators in the template are turned into Environment.NewLine before formatting.
        // Placeholders {0} to {4} map to the name, quantity, reason, action and comments, and a
        // higher index throws FormatException.
        var bodyTemplate = (await _localizationService.GetResourceAsync("")).Replace("", Environment.NewLine);
        var body = string.Format(bodyTemplate,
            productName,
            returnRequest.Quantity,
            returnRequest.ReasonForReturn,
            returnRequest.RequestedAction,
            returnRequest.CustomerComments);

        // The order may be null here when the order item or its order was not found.
        return (subject, body, order);
    }

    #endregion
}
