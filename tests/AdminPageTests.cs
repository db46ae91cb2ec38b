/*
 * Drives the plugin's admin pages end to end against a StoreHost, posting forms to admin actions,
 * parsing the JSON replies and checking the rendered HTML. xUnit builds a new instance for each
 * test, so InitializeAsync gives every test its own host, connected with customer sync switched
 * on, and DisposeAsync tears it down; no state carries from one test to the next. PostJsonAsync
 * and Rows turn a grid reply into the array of rows the assertions read.
 */
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.Zendesk.Tests;

/// <summary>The plugin's admin lists and cards, used by the administrator</summary>
public class AdminPageTests : IAsyncLifetime
{
    private StoreHost _host;

    public async Task InitializeAsync()
    {
        _host = new StoreHost();
        await _host.ConnectAsync(new() { ["SyncCustomers"] = "true" });
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    /// <summary>
    /// Passes the admin page the request comes from along with the target action and form, then
    /// parses the reply body as a JSON object.
    /// </summary>
    private async Task<JObject> PostJsonAsync(string page, string url, Dictionary<string, string> form) =>
        JObject.Parse(await (await _host.PostAsync(page, url, form)).Content.ReadAsStringAsync());

    /// <summary>
    /// Grid replies hold their rows under "data"; the lookup ignores case, so "Data" would be found
    /// too.
    /// </summary>
    private static JArray Rows(JObject list) => (JArray)list.GetValue("data", StringComparison.OrdinalIgnoreCase);

    [Fact]
    public async Task Customer_sync_list_sync_now_queue_retry_and_the_customer_card()
    {
        const string page = "/Admin/ZendeskCustomerSync/List";
        var synced = await PostJsonAsync(page, "/Admin/ZendeskCustomerSync/SyncNow", new() { ["customerId"] = "2" });
        // customerId 2 is synced first, so the list, the edit page and the card below all have a
        // Zendesk user to show.
        Assert.True((bool)synced["success"]);
        Assert.Contains("Synchronized with Zendesk user", (string)synced["message"]);

        var rows = Rows(await PostJsonAsync(page, "/Admin/ZendeskCustomerSync/SyncList", new() { ["Email"] = "jane", ["Start"] = "0", ["Length"] = "10" }));
        Assert.Equal("Synced", (string)((JObject)Assert.Single(rows)).GetValue("status", StringComparison.OrdinalIgnoreCase));
        // An empty selection is rejected with a message rather than queuing nothing, while "3,4"
        // splits into two ids and so reports 2 queued.
        Assert.Contains("Select at least one", (string)(await PostJsonAsync(page, "/Admin/ZendeskCustomerSync/QueueSelected", new() { ["selectedIds"] = "" }))["message"]);
        Assert.Contains("2 customer(s) queued", (string)(await PostJsonAsync(page, "/Admin/ZendeskCustomerSync/QueueSelected", new() { ["selectedIds"] = "3,4" }))["message"]);
        // Nothing has failed in this fresh host, so retrying store 0 reports 0.
        Assert.Contains("0 failed customer(s)", (string)(await PostJsonAsync(page, "/Admin/ZendeskCustomerSync/RetryFailed", new() { ["storeId"] = "0" }))["message"]);

        Assert.Contains("/Admin/ZendeskCustomerSync/List", await _host.GetStringAsync("/Admin/Customer/List"));
        Assert.Contains("CustomerCard", await _host.GetStringAsync("/Admin/Customer/Edit/2"));
        // Takes the first run of digits in the sync message as the Zendesk user id; if that
        // message carries 12 as its first number, the card must contain "#12".
        var userId = System.Text.RegularExpressions.Regex.Match((string)synced["message"], @"\d+").Value;
        Assert.Contains("#" + userId, await _host.GetStringAsync("/Admin/ZendeskCustomerSync/CustomerCard?customerId=2"));
    }

    [Fact]
    public async Task Tickets_from_the_admin_for_an_order_show_in_the_ticket_list_and_order_card()
    {
        var created = await PostJsonAsync("/Admin/ZendeskTicket/List", "/Admin/ZendeskTicket/CreateTicket", new() { ["OrderId"] = "1", ["Message"] = "We shipped a replacement." });
        Assert.True((bool)created["success"], (string)created["message"]);
        var ticketId = long.Parse(System.Text.RegularExpressions.Regex.Match((string)created["message"], @"#(\d+)").Groups[1].Value);
        // A message of only a space counts as empty, so creation fails.
        Assert.False((bool)(await PostJsonAsync("/Admin/ZendeskTicket/List", "/Admin/ZendeskTicket/CreateTicket", new() { ["OrderId"] = "1", ["Message"] = " " }))["success"]);

        var rows = Rows(await PostJsonAsync("/Admin/ZendeskTicket/List", "/Admin/ZendeskTicket/TicketList", new() { ["OrderId"] = "1", ["Start"] = "0", ["Length"] = "10" }));
        var row = (JObject)Assert.Single(rows);
        Assert.Equal(ticketId, (long)row.GetValue("zendeskTicketId", StringComparison.OrdinalIgnoreCase));
        var card = await _host.GetStringAsync("/Admin/ZendeskTicket/OrderCard?orderId=1");
        Assert.Contains("Order 1", card);
        // Exactly one match of ">#id<" shows that the order card lists the ticket once and not
        // twice.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(card, $">#{ticketId}<"));
        Assert.Contains("OrderCard", await _host.GetStringAsync("/Admin/Order/Edit/1"));

        var linkId = (int)row.GetValue("id", StringComparison.OrdinalIgnoreCase);
        // The link is set to Failed directly through the service, in its own scope, so Retry has a
        // failed link to act on.
        using (var scope = _host.Services.CreateScope())
        {
            var links = scope.ServiceProvider.GetRequiredService<IZendeskTicketLinkService>();
            var link = await links.GetByIdAsync(linkId);
            link.Status = ZendeskTicketLinkStatus.Failed;
            await links.UpdateAsync(link);
        }

        var retried = await PostJsonAsync("/Admin/ZendeskTicket/List", "/Admin/ZendeskTicket/Retry", new() { ["id"] = linkId.ToString() });
        Assert.Equal((true, "The ticket is queued for another attempt."), ((bool)retried["success"], (string)retried["message"]));
        // No order filter here; row 0 is the link just retried, as it is the only ticket link this
        // host has.
        Assert.Equal("Pending", (string)Rows(await PostJsonAsync("/Admin/ZendeskTicket/List", "/Admin/ZendeskTicket/TicketList", new() { ["Start"] = "0", ["Length"] = "10" }))[0].Value<JObject>().GetValue("status", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task The_log_lists_shows_and_deletes_entries()
    {
        const string page = "/Admin/ZendeskLog/List";
        // The search finds the entry that the connect in InitializeAsync wrote; "Demo Admin" is
        // the stub account's default admin name.
        var rows = Rows(await PostJsonAsync(page, "/Admin/ZendeskLog/LogList", new() { ["SearchText"] = "Connected as", ["Start"] = "0", ["Length"] = "10" }));
        var id = (int)rows[0].Value<JObject>().GetValue("id", StringComparison.OrdinalIgnoreCase);
        Assert.Contains("Connected as Demo Admin", await _host.GetStringAsync($"/Admin/ZendeskLog/View/{id}"));

        // Connecting a second time adds more log entries, so at least two rows are there to
        // delete.
        await _host.ConnectAsync();
        var all = Rows(await PostJsonAsync(page, "/Admin/ZendeskLog/LogList", new() { ["Start"] = "0", ["Length"] = "50" }));
        var selected = all.Take(2).Select(row => row.Value<JObject>().GetValue("id", StringComparison.OrdinalIgnoreCase).ToString()).ToList();
        // Ids are posted as indexed keys selectedIds[0], selectedIds[1], the form layout that
        // binds to a list.
        await _host.PostAsync(page, "/Admin/ZendeskLog/DeleteSelected", selected.Select((value, index) => (value, index)).ToDictionary(pair => $"selectedIds[{pair.index}]", pair => pair.value));
        var left = Rows(await PostJsonAsync(page, "/Admin/ZendeskLog/LogList", new() { ["Start"] = "0", ["Length"] = "50" }));
        // Holds only while the log has no more than 50 entries, since both reads fetch a single
        // page of 50.
        Assert.Equal(all.Count - 2, left.Count);

        await _host.PostAsync(page, "/Admin/ZendeskLog/ClearAll", []);
        Assert.Empty(Rows(await PostJsonAsync(page, "/Admin/ZendeskLog/LogList", new() { ["Start"] = "0", ["Length"] = "50" })));
    }
}
