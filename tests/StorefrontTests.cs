/*
 * Exercises the storefront as logged-in customers over HTTP. Setup first creates a new text ticket
 * field on the Zendesk server directly through ZendeskHttpClient. It then connects the host with
 * customer tickets, replies, the order-page help button, the widget and messaging authentication
 * switched on, using that field as the order-number field. The tests cover a customer's ticket
 * pages and their access limits, the order data carried by a ticket opened from an order, and the
 * widget script and messaging token.
 */
using System.Net;
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.Zendesk.Tests;

/// <summary>The customer's tickets and the widgets, used by customers in the store</summary>
public class StorefrontTests : IAsyncLifetime
{
    private StoreHost _host;
    /// <summary>
    /// Id of the ticket field made during setup; tickets from the order page are expected to carry
    /// the order number in it.
    /// </summary>
    private long _orderFieldId;

    public async Task InitializeAsync()
    {
        _host = new StoreHost();
        var client = _host.Services.GetRequiredService<ZendeskHttpClient>();
        // The connection is built by hand because the plugin is not configured yet at this point.
        var demo = new ZendeskConnection { Subdomain = "demo", AgentEmail = "admin@demo.example", ApiToken = "demo-token", RateLimitPerMinute = 6000 };
        // The GUID in the title keeps the field's title unique on the Zendesk server.
        _orderFieldId = (await client.CreateTicketFieldAsync(demo, new ZendeskTicketField { Type = "text", Title = "Order " + Guid.NewGuid() })).Data.TicketField.Id.Value;
        await _host.ConnectAsync(new()
        {
            ["EnableCustomerTickets"] = "true", ["AllowNewTicketsFromAccount"] = "true", ["AllowCustomerReplies"] = "true", ["ShowHelpButtonOnOrderDetails"] = "true",
            ["OrderNumberTicketFieldId"] = _orderFieldId.ToString(), ["TicketsPageSize"] = "50", ["WidgetEnabled"] = "true", ["WidgetTypeId"] = "0",
            ["WidgetKey"] = "widget-key-1", ["WidgetHideOnCheckout"] = "true", ["MessagingAuthenticationEnabled"] = "true", ["MessagingKeyId"] = "app_1", ["MessagingSharedSecret"] = "s3cret"
        });
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    /// <summary>
    /// Reads the ticket straight from Zendesk with the stored shared settings, bypassing the
    /// storefront.
    /// </summary>
    private async Task<ZendeskTicket> ZendeskTicketAsync(long id)
    {
        using var scope = _host.Services.CreateScope();
        var connection = await scope.ServiceProvider.GetRequiredService<IZendeskConnectionService>()
            .CreateConnectionAsync(await scope.ServiceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<ZendeskSettings>(), 0);
        return (await scope.ServiceProvider.GetRequiredService<ZendeskHttpClient>().GetTicketAsync(connection, id)).Data.Ticket;
    }

    /// <summary>
    /// An order id of 0 is posted when the ticket is not about an order.
    /// </summary>
    private Task<HttpResponseMessage> NewTicketAsync(string subject, string message, int orderId = 0) =>
        _host.PostAsync("/customer/supporttickets/new", "/customer/supporttickets/new", new() { ["Subject"] = subject, ["Message"] = message, ["OrderId"] = orderId.ToString() });

    [Fact]
    public async Task A_customer_opens_lists_reads_and_answers_a_ticket_that_others_cannot_read()
    {
        await _host.LoginAsync(2);
        // An empty subject is rejected on the form itself, without a redirect.
        Assert.Contains("Please enter a subject.", await (await NewTicketAsync("", "Hello")).Content.ReadAsStringAsync());
        var subject = "Mug colour " + Guid.NewGuid().ToString("N")[..6];
        // A created ticket redirects to its details URL, and the last path segment is the Zendesk
        // ticket id.
        var details = (await NewTicketAsync(subject, "Is the mug also blue inside?")).Headers.Location!.OriginalString;
        var id = long.Parse(details.Split('/').Last());

        Assert.Contains(subject, await _host.GetStringAsync("/customer/supporttickets"));
        Assert.Contains("Is the mug also blue inside?", await _host.GetStringAsync(details));
        // The reply is posted with the token taken from the details page.
        await _host.PostAsync(details, details + "/reply", new() { ["Message"] = "Thank you!" });
        Assert.Contains("Your reply has been added.", await _host.GetStringAsync(details));
        Assert.Contains("Thank you!", await _host.GetStringAsync(details));

        await _host.LoginAsync(3);
        // Another customer gets a refusal message instead of the ticket.
        Assert.Contains("This ticket is not available.", await _host.GetStringAsync(details));
        Assert.DoesNotContain(subject, await _host.GetStringAsync("/customer/supporttickets"));
    }

    [Fact]
    public async Task A_ticket_from_the_order_page_carries_the_order_number_field_and_tag()
    {
        await _host.LoginAsync(2);
        // The order details page links to the new-ticket form with the order id.
        Assert.Contains("/customer/supporttickets/new?orderId=1", await _host.GetStringAsync("/orderdetails/1"));
        // The form opened with orderId preselects that order.
        Assert.Contains("selected", await _host.GetStringAsync("/customer/supporttickets/new?orderId=1"));
        var details = (await NewTicketAsync("About my order", "Can I change the address?", 1)).Headers.Location!.OriginalString;

        var ticket = await ZendeskTicketAsync(long.Parse(details.Split('/').Last()));
        // The tag name is built from the order number of order 1.
        Assert.Contains("nop-order-1", ticket.Tags);
        // The field value is an object, so it is compared through ToString.
        Assert.Contains(ticket.CustomFields, field => field.Id == _orderFieldId && Equals(field.Value?.ToString(), "1"));
    }

    [Fact]
    public async Task Widget_script_account_link_and_messaging_token()
    {
        await _host.LoginAsync(2);
        var home = await _host.GetStringAsync("/");
        Assert.Contains("ze-snippet", home);
        Assert.Contains("widget-key-1", home);
        // The widget setting hides the snippet on the checkout page.
        Assert.DoesNotContain("ze-snippet", await _host.GetStringAsync("/checkout"));
        Assert.Contains("/customer/supporttickets", await _host.GetStringAsync("/customer/info"));

        var token = (string)JObject.Parse(await _host.GetStringAsync("/zendesk/messaging/token"))["token"];
        // Three dot-separated parts is the compact form of a signed JWT.
        Assert.Equal(3, token.Split('.').Length);
        // With customer id 0 there is no logged-in customer, so the token endpoint answers 401 and
        // the account page shows no ticket link.
        await _host.LoginAsync(0);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client.GetAsync("/zendesk/messaging/token")).StatusCode);
        Assert.DoesNotContain("/customer/supporttickets", await _host.GetStringAsync("/customer/info"));
    }
}
