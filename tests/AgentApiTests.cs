/*
 * Exercises the agent HTTP API end to end against a StoreHost. InitializeAsync starts the host and
 * reads the AgentApiKey from the stored ZendeskSettings. CallAsync then sends every request with
 * that key in the X-API-Key header and parses the reply as JSON. The tests look up a customer by
 * email and an order by number or id, and add an order note that a later lookup must return.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.Zendesk.Tests;

public class AgentApiTests : IAsyncLifetime
{
    private StoreHost _host;
    private string _key;

    public async Task InitializeAsync()
    {
        _host = new StoreHost();
        using var scope = _host.Services.CreateScope();
        // A scope is opened just for this read. _key must be set here before any CallAsync runs,
        // since every request carries it.
        _key = (await scope.ServiceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<ZendeskSettings>()).AgentApiKey;
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    private async Task<JObject> CallAsync(HttpMethod method, string url, object body = null)
    {
        var request = new HttpRequestMessage(method, url) { Headers = { { "X-API-Key", _key } }, Content = body == null ? null : JsonContent.Create(body) };
        // The status code is never checked, so any reply body must be JSON, including an error
        // reply, or JObject.Parse throws.
        return JObject.Parse(await (await _host.Client.SendAsync(request)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Customer_lookup_returns_the_customer_with_their_orders()
    {
        var result = await CallAsync(HttpMethod.Get, "/zendesk/agent/customer?email=jane@shop.example");
        Assert.True((bool)result["found"]);
        Assert.Equal("Jane Doe", (string)result["customer"]["name"]);
        Assert.Equal(2, (int)result["customer"]["ordersCount"]);
        Assert.Equal(2, result["orders"].Count());
        // An unknown email must still give a JSON reply with found set to false, not an error
        // body.
        Assert.False((bool)(await CallAsync(HttpMethod.Get, "/zendesk/agent/customer?email=nobody@shop.example"))["found"]);
    }

    [Fact]
    public async Task Order_lookup_and_a_new_order_note()
    {
        var order = await CallAsync(HttpMethod.Get, "/zendesk/agent/order?number=1");
        Assert.Equal("Blue mug", (string)order["items"][0]["name"]);
        Assert.Equal("jane@shop.example", (string)order["customerEmail"]);

        var note = await CallAsync(HttpMethod.Post, "/zendesk/agent/order/1/note", new { note = "Parcel checked", agentName = "Sam" });
        Assert.Contains("Parcel checked", (string)note["note"]);
        // Fetching by id=1 after fetching by number=1 must return the same order, with the new
        // note as the first entry in notes.
        order = await CallAsync(HttpMethod.Get, "/zendesk/agent/order?id=1");
        Assert.Contains("Parcel checked", (string)order["notes"][0]["note"]);
    }
}
