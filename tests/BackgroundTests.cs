/*
 * Drives the plugin's background work through the host's own endpoints: registering, editing and
 * deleting customers, and posting the contact form and a return request. The scheduled task is
 * then run through the admin RunTask action. InitializeAsync connects the host with customer sync,
 * ticket creation for contact forms and return requests, and Zendesk user deletion on GDPR delete
 * all switched on. Results are read back through ReadAsync. Effects on the Zendesk side are
 * checked with ZendeskHttpClient, using a connection built from the current settings.
 */
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.Zendesk.Tests;

/// <summary>The host's events and its scheduled run, as customers and the administrator cause them</summary>
public class BackgroundTests : IAsyncLifetime
{
    private StoreHost _host;

    public async Task InitializeAsync()
    {
        _host = new StoreHost();
        await _host.ConnectAsync(new()
        {
            ["SyncCustomers"] = "true", ["CreateTicketsFromContactForm"] = "true", ["CreateTicketsForReturnRequests"] = "true", ["DeleteZendeskUserOnGdprDelete"] = "true"
        });
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    /// <summary>
    /// Each read runs in a scope of its own that is disposed once the read completes.
    /// </summary>
    private async Task<T> ReadAsync<T>(Func<IServiceProvider, Task<T>> read)
    {
        using var scope = _host.Services.CreateScope();
        return await read(scope.ServiceProvider);
    }

    private async Task RunTaskAsync()
    {
        // The task runs through the admin area, so the client logs in as customer 1 before posting
        // task id 1.
        await _host.LoginAsync(1);
        await _host.PostAsync("/Admin", "/Admin/Home/RunTask", new() { ["id"] = "1" });
    }

    /// <summary>
    /// Settings are loaded again on every call, and the connection is always for store 0.
    /// </summary>
    private async Task<ZendeskConnection> ConnectionAsync() => await ReadAsync(async s =>
        await s.GetRequiredService<IZendeskConnectionService>().CreateConnectionAsync(await s.GetRequiredService<ISettingService>().LoadSettingAsync<ZendeskSettings>(), 0));

    [Fact]
    public async Task A_registered_customer_is_synchronised_by_the_task_and_removed_on_a_GDPR_delete()
    {
        // The GUID keeps the email unique per run. Slicing to 12 characters keeps "new" plus nine
        // hex digits.
        var email = $"new{Guid.NewGuid():N}"[..12] + "@shop.example";
        await _host.Client.PostAsync("/Host/Register", new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email, ["firstName"] = "New", ["lastName"] = "Customer" }));
        // Registration must create exactly one link for the email, and Single throws otherwise.
        // That link stays Pending until the task runs.
        var link = await ReadAsync(s => s.GetRequiredService<IZendeskCustomerLinkService>().SearchAsync(email: email)).ContinueWith(t => t.Result.Single());
        Assert.Equal(ZendeskSyncStatus.Pending, link.Status);

        await RunTaskAsync();
        link = await ReadAsync(s => s.GetRequiredService<IZendeskCustomerLinkService>().GetByIdAsync(link.Id));
        Assert.Equal(ZendeskSyncStatus.Synced, link.Status);
        var client = _host.Services.GetRequiredService<ZendeskHttpClient>();
        // After the run, the link's ZendeskUserId must name a user that Zendesk can return.
        Assert.True((await client.GetUserAsync(await ConnectionAsync(), link.ZendeskUserId)).IsSuccess);

        await _host.LoginAsync(link.CustomerId);
        await _host.Client.PostAsync("/Host/DeleteCustomer", new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = link.CustomerId.ToString(), ["gdpr"] = "true" }));
        // A GDPR delete removes the link row itself, and the Zendesk user then reads as not found.
        Assert.Null(await ReadAsync(s => s.GetRequiredService<IZendeskCustomerLinkService>().GetByIdAsync(link.Id)));
        Assert.True((await client.GetUserAsync(await ConnectionAsync(), link.ZendeskUserId)).IsNotFound);

        // a queued customer whose Zendesk lookup fails: the failure is logged
        await _host.Client.PostAsync("/Host/Register", new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = "x" + email, ["firstName"] = "Other", ["lastName"] = "Customer" }));
        var queued = (await ReadAsync(s => s.GetRequiredService<IZendeskCustomerLinkService>().SearchAsync(email: "x" + email))).Single();
        // The token is overwritten directly in the setting store, so the Zendesk call made during
        // the next GDPR delete is refused. The test expects exactly one Gdpr log entry for that
        // customer mentioning 401.
        await ReadAsync(async s => { await s.GetRequiredService<ISettingService>().SetSettingAsync("zendesksettings.apitoken", "wrong-token"); return 0; });
        await _host.Client.PostAsync("/Host/DeleteCustomer", new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = queued.CustomerId.ToString(), ["gdpr"] = "true" }));
        var logged = await ReadAsync(s => s.GetRequiredService<IZendeskLogService>().SearchAsync(customerId: queued.CustomerId, logTypeId: (int)ZendeskLogType.Gdpr));
        Assert.Contains("401", Assert.Single(logged).Message);
    }

    [Fact]
    public async Task Editing_queues_the_customer_again_and_deleting_skips_them()
    {
        await _host.LoginAsync(3);
        await _host.Client.PostAsync("/Host/EditCustomer", new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = "3", ["email"] = "bob@shop.example", ["firstName"] = "Robert", ["lastName"] = "Smith" }));
        // Editing a customer moves its link back to Pending.
        Assert.Equal(ZendeskSyncStatus.Pending, (await ReadAsync(s => s.GetRequiredService<IZendeskCustomerLinkService>().GetByCustomerIdAsync(3))).Status);

        // Without gdpr=true, the delete keeps the link and marks it Skipped instead of removing
        // it.
        await _host.Client.PostAsync("/Host/DeleteCustomer", new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = "3" }));
        var link = await ReadAsync(s => s.GetRequiredService<IZendeskCustomerLinkService>().GetByCustomerIdAsync(3));
        Assert.Equal(ZendeskSyncStatus.Skipped, link.Status);
    }

    [Fact]
    public async Task Contact_form_and_return_request_become_Zendesk_tickets_after_the_run()
    {
        await _host.LoginAsync(0);
        // LoginAsync(0) comes before the contact form, which is posted with a guest name and
        // email. The return request is sent as customer 2 for order item 1.
        await _host.Client.PostAsync("/contactus", new FormUrlEncodedContent(new Dictionary<string, string> { ["FullName"] = "Guest", ["Email"] = "guest@shop.example", ["Subject"] = "Opening hours", ["Enquiry"] = "When do you open?" }));
        await _host.LoginAsync(2);
        await _host.Client.PostAsync("/Host/ReturnRequest", new FormUrlEncodedContent(new Dictionary<string, string> { ["orderItemId"] = "1", ["quantity"] = "1", ["reason"] = "Damaged", ["action"] = "Refund" }));

        await RunTaskAsync();
        var links = await ReadAsync(s => s.GetRequiredService<IZendeskTicketLinkService>().SearchAsync());
        // Both submissions must exist as ticket links in Created status after the run. The contact
        // form link must point at a Zendesk ticket whose subject matches the form.
        Assert.Equal(2, links.Count(link => link.Status == ZendeskTicketLinkStatus.Created));
        var contact = links.Single(link => link.Source == ZendeskTicketSource.ContactForm);
        var ticket = (await _host.Services.GetRequiredService<ZendeskHttpClient>().GetTicketAsync(await ConnectionAsync(), contact.ZendeskTicketId)).Data.Ticket;
        Assert.Equal("Opening hours", ticket.Subject);
        // The return request link must record order 1.
        Assert.Contains(links, link => link.Source == ZendeskTicketSource.ReturnRequest && link.OrderId == 1);
    }

    [Fact]
    public async Task The_admin_shell_shows_the_plugins_menu_and_its_licence_warning()
    {
        await _host.LoginAsync(1);
        var dashboard = await _host.GetStringAsync("/Admin");
        foreach (var url in new[] { "/Admin/ZendeskSettings/Configure", "/Admin/ZendeskCustomerSync/List", "/Admin/ZendeskTicket/List", "/Admin/ZendeskLog/List" })
            Assert.Contains($"href=\"{url}\"", dashboard);
        // Besides the four menu links, the dashboard must show the trial-period licence warning.
        Assert.Contains("Trial period runs until", dashboard);
    }
}
