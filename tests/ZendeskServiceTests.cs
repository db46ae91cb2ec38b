/*
 * Tests IZendeskService against a PluginHost and the Zendesk server behind it. Customers and
 * orders are added through HostSeeder, work is queued as customer or ticket links, and each
 * RunAsync processes the links that are due. Tests then check link status, attempts and retry
 * times, together with the records on Zendesk itself. Emails carry the host's ExternalIdPrefix so
 * that each host's records on the Zendesk server are kept apart. The tests cover single and bulk
 * user sync, ticket creation and retry, queueing rules, the expired trial and customers reading
 * and answering tickets.
 */
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.Zendesk.Tests;

public class ZendeskServiceTests : IDisposable
{
    private readonly PluginHost _host = new();

    public void Dispose() => _host.Dispose();

    private IZendeskService Service => _host.Get<IZendeskService>();

    /// <summary>
    /// With no roles given the customer is registered; the username is the part of the email before
    /// '@', and null when the email is null.
    /// </summary>
    private Task<Customer> AddCustomerAsync(string email, params string[] roles) =>
        HostSeeder.AddCustomerAsync(_host.Services, email, "Test", email?.Split('@')[0], roles.Length == 0 ? [NopCustomerDefaults.RegisteredRoleName] : roles);

    /// <summary>
    /// Builds a connection from the stored shared settings for store 0.
    /// </summary>
    private async Task<ZendeskConnection> ConnectionAsync() =>
        await _host.Get<IZendeskConnectionService>().CreateConnectionAsync(await _host.Get<Nop.Services.Configuration.ISettingService>().LoadSettingAsync<ZendeskSettings>(), 0);

    [Fact]
    public async Task Run_synchronises_one_customer_alone_and_many_through_an_import_job()
    {
        // Three attempts allow the rejected record a retry after its first failure.
        await _host.ConfigureAsync(settings => { settings.SyncCustomers = true; settings.MaxSyncAttempts = 3; });
        var jane = await AddCustomerAsync(_host.ExternalIdPrefix + "jane@shop.example");
        var rejected = await AddCustomerAsync(_host.ExternalIdPrefix + "rejected-email");
        await Service.QueueCustomerAsync(jane, ZendeskSyncSource.Event);
        await Service.QueueCustomerAsync(rejected, ZendeskSyncSource.Event);
        var result = await Service.RunAsync();
        var links = _host.Get<IZendeskCustomerLinkService>();
        var link = await links.GetByCustomerIdAsync(jane.Id);
        // With one valid customer due, the run syncs that user directly and submits no import job.
        Assert.Equal((1, 0, ZendeskSyncStatus.Synced), (result.UsersSynced, result.JobsSubmitted, link.Status));
        // a record Zendesk rejects alone is tried again later
        var retried = await links.GetByCustomerIdAsync(rejected.Id);
        // One attempt of three used, so the link is Failed with a retry time in the future rather
        // than abandoned.
        Assert.Equal((ZendeskSyncStatus.Failed, 1, true), (retried.Status, retried.Attempts, retried.NextAttemptOnUtc > DateTime.UtcNow));
        // Zendesk finds the user by the link's external id, and its id matches the one stored on
        // the link.
        var found = await _host.Get<ZendeskHttpClient>().SearchUsersByExternalIdAsync(await ConnectionAsync(), link.ExternalId);
        Assert.Equal(link.ZendeskUserId, found.Data.Users.Single().Id);

        var customers = new List<Customer>();
        foreach (var email in new[] { "a1@shop.example", "a2@shop.example", "a3@shop.example", "a4@shop.example", "not-an-email" })
            customers.Add(await AddCustomerAsync(_host.ExternalIdPrefix + email));
        var (queued, _) = await Service.QueueCustomersAsync(customers.Select(customer => customer.Id).ToList(), ZendeskSyncSource.Admin);
        // All five are queued, including the one with an invalid email.
        Assert.Equal(5, queued);

        result = await Service.RunAsync();
        // Five due customers go to Zendesk together in a single import job.
        Assert.Equal(1, result.JobsSubmitted);
        // Every link records the job id, so the next run can read the job's results.
        Assert.All(await links.GetByCustomerIdsAsync(customers.Select(c => c.Id).ToArray()), l => Assert.NotNull(l.JobId));

        // The second run reads the finished job and applies its per-record results.
        result = await Service.RunAsync();
        var after = (await links.GetByCustomerIdsAsync(customers.Select(c => c.Id).ToArray())).ToDictionary(l => l.Email);
        Assert.Equal(4, result.UsersSynced);
        Assert.All(customers.Take(4), customer => Assert.True(after[customer.Email].Status == ZendeskSyncStatus.Synced && after[customer.Email].ZendeskUserId > 0));
        // A record rejected inside a job is abandoned, unlike a record rejected on its own, which
        // is retried.
        Assert.Equal(ZendeskSyncStatus.Abandoned, after[_host.ExternalIdPrefix + "not-an-email"].Status);
        Assert.Contains("email", after[_host.ExternalIdPrefix + "not-an-email"].LastError, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task Run_creates_a_due_ticket_once_with_its_order_note()
    {
        await _host.ConfigureAsync();
        var jane = await AddCustomerAsync(_host.ExternalIdPrefix + "jane@shop.example");
        // A paid, processing order gives the ticket an order to reference.
        var order = await HostSeeder.AddOrderAsync(_host.Services, jane, 30m, OrderStatus.Processing, PaymentStatus.Paid);
        var link = await Service.QueueTicketAsync(new ZendeskTicketLink
        {
            StoreId = 1, CustomerId = jane.Id, OrderId = order.Id, RequesterEmail = jane.Email, RequesterName = "Jane Doe",
            Subject = "Where is my order?", Body = "It has not arrived.", IsPublic = true, Source = ZendeskTicketSource.OrderPage
        });

        Assert.Equal(1, (await Service.RunAsync()).TicketsCreated);
        link = await _host.Get<IZendeskTicketLinkService>().GetByIdAsync(link.Id);
        Assert.Equal(ZendeskTicketLinkStatus.Created, link.Status);
        var notes = await _host.Get<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id);
        // After creation an order note names the ticket by its Zendesk number.
        Assert.Contains(notes, note => note.Note.Contains("#" + link.ZendeskTicketId));

        // a retry of the same link after an uncertain answer finds the ticket instead of creating another
        var ticketId = link.ZendeskTicketId;
        // Putting the link back to Pending with one attempt makes the next run treat it as a retry
        // of a request whose outcome was unknown.
        link.Status = ZendeskTicketLinkStatus.Pending;
        link.Attempts = 1;
        await _host.Get<IZendeskTicketLinkService>().UpdateAsync(link);
        await Service.RunAsync();
        link = await _host.Get<IZendeskTicketLinkService>().GetByIdAsync(link.Id);
        Assert.Equal(ticketId, link.ZendeskTicketId);
        // Searching by the link's external id finds exactly one ticket, so the retry found the
        // existing ticket instead of creating a second one.
        var tickets = await _host.Get<ZendeskHttpClient>().GetTicketsByExternalIdAsync(await ConnectionAsync(), link.ExternalId);
        var ticket = Assert.Single(tickets.Data.Tickets);
        Assert.Contains(ZendeskDefaults.OrderTagPrefix + order.CustomOrderNumber, ticket.Tags);
    }

    [Fact]
    public async Task A_failing_ticket_is_retried_after_the_first_delay_and_then_abandoned()
    {
        // The revoked token makes every call fail, and two attempts are the limit.
        await _host.ConfigureAsync(settings => { settings.ApiToken = "revoked"; settings.MaxTicketAttempts = 2; });
        var jane = await AddCustomerAsync(_host.ExternalIdPrefix + "jane@shop.example");
        var links = _host.Get<IZendeskTicketLinkService>();
        var link = await Service.QueueTicketAsync(new ZendeskTicketLink { StoreId = 1, CustomerId = jane.Id, RequesterEmail = jane.Email, Subject = "Hello", Source = ZendeskTicketSource.CustomerAccount });

        await Service.RunAsync();
        link = await links.GetByIdAsync(link.Id);
        Assert.Equal((ZendeskTicketLinkStatus.Failed, 1), (link.Status, link.Attempts));
        // The next attempt falls within one minute before the first retry delay, which allows for
        // the time the run itself took.
        Assert.InRange(link.NextAttemptOnUtc.Value - DateTime.UtcNow, ZendeskDefaults.RetryDelays[0] - TimeSpan.FromMinutes(1), ZendeskDefaults.RetryDelays[0]);
        // The link is not yet due, so the next run processes nothing.
        Assert.Equal(0, (await Service.RunAsync()).Processed);

        // Moving the retry time into the past makes the link due again.
        link.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(-1);
        await links.UpdateAsync(link);
        await Service.RunAsync();
        link = await links.GetByIdAsync(link.Id);
        // The second failure reaches the two-attempt limit, so the link is abandoned and has no
        // further retry time.
        Assert.Equal((ZendeskTicketLinkStatus.Abandoned, 2, (DateTime?)null), (link.Status, link.Attempts, link.NextAttemptOnUtc));
    }

    [Fact]
    public async Task Only_registered_customers_with_email_and_orders_when_required_are_queued()
    {
        // Customers without orders are to be skipped.
        await _host.ConfigureAsync(settings => { settings.SyncCustomers = true; settings.SyncOnlyCustomersWithOrders = true; });
        var links = _host.Get<IZendeskCustomerLinkService>();
        var guest = await AddCustomerAsync("guest@shop.example", NopCustomerDefaults.GuestsRoleName);
        var system = await AddCustomerAsync("system@shop.example");
        // The flag is set only on the instance handed to the queueing call.
        system.IsSystemAccount = true;
        var noEmail = await AddCustomerAsync(null);
        // This customer is not added by the test; it is already in the host's data.
        var carol = await _host.Get<ICustomerService>().GetCustomerByEmailAsync("carol@shop.example");
        foreach (var customer in new[] { guest, system, noEmail, carol })
            await Service.QueueCustomerAsync(customer, ZendeskSyncSource.Event);
        // The event path queues none of the four: not a guest, a system account, a customer
        // without email, or a customer without orders.
        Assert.False(await links.AnyAsync());

        var (queued, skipped) = await Service.QueueCustomersAsync([guest.Id, carol.Id], ZendeskSyncSource.Admin);
        // The admin path refuses the guest but queues the other customer.
        Assert.Equal((1, 1), (queued, skipped));
        var carolLink = await links.GetByCustomerIdAsync(carol.Id);
        await Service.RunAsync();
        // The run then marks that link Skipped because the customer has no orders.
        Assert.Equal(ZendeskSyncStatus.Skipped, (await links.GetByIdAsync(carolLink.Id)).Status);

        var order = await HostSeeder.AddOrderAsync(_host.Services, carol, 9m, OrderStatus.Pending, PaymentStatus.Pending);
        // Publishing OrderPlacedEvent queues the customer again, now that an order exists.
        await _host.Get<IEventPublisher>().PublishAsync(new OrderPlacedEvent(order));
        Assert.Equal(ZendeskSyncStatus.Pending, (await links.GetByCustomerIdAsync(carol.Id)).Status);
    }

    [Fact]
    public async Task With_the_trial_expired_a_run_only_reports_the_licence()
    {
        await _host.ConfigureAsync(settings => settings.SyncCustomers = true);
        var jane = await AddCustomerAsync(_host.ExternalIdPrefix + "jane@shop.example");
        await Service.QueueCustomerAsync(jane, ZendeskSyncSource.Event);
        // The install date is moved one day past the trial length, so the trial counts as expired.
        await _host.Get<ISettingService>().SetSettingAsync(TestDataPlugin.InstalledOnSetting, DateTime.UtcNow.AddDays(-TestDataPlugin.TrialDays - 1));

        var result = await Service.RunAsync();
        // The run reports only the expiry, processes nothing and leaves the queued link pending.
        Assert.Contains("expired", Assert.Single(result.Errors));
        Assert.Equal(0, result.Processed);
        Assert.Equal(ZendeskSyncStatus.Pending, (await _host.Get<IZendeskCustomerLinkService>().GetByCustomerIdAsync(jane.Id)).Status);
    }

    [Fact]
    public async Task A_customer_reads_and_answers_their_own_tickets_only()
    {
        await _host.ConfigureAsync();
        var connection = await ConnectionAsync();
        var client = _host.Get<ZendeskHttpClient>();
        var customers = _host.Get<ICustomerService>();
        var jane = await AddCustomerAsync(_host.ExternalIdPrefix + "jane@shop.example");
        // Creates the ticket at once instead of queueing it, and returns the link with an error
        // text, which is null here.
        var (link, error) = await Service.CreateTicketNowAsync(new ZendeskTicketLink { StoreId = 1, CustomerId = jane.Id, RequesterEmail = jane.Email, Subject = "Broken mug", Body = "It arrived broken.", IsPublic = true, Source = ZendeskTicketSource.CustomerAccount });
        Assert.Null(error);
        // An agent solves the ticket and adds a private note.
        await client.UpdateTicketAsync(connection, link.ZendeskTicketId, new ZendeskTicket { Status = "solved", Comment = new ZendeskComment { Body = "Internal: refund approved", Public = false } });

        var (tickets, listError) = await Service.GetCustomerTicketsAsync(jane, 10);
        Assert.Null(listError);
        Assert.Equal(link.ZendeskTicketId, Assert.Single(tickets).Id);
        var (ticket, comments, _, _, _) = await Service.GetCustomerTicketAsync(jane, link.ZendeskTicketId);
        // Only the public opening comment is returned, because the private note is not shown to
        // the customer.
        Assert.Equal("It arrived broken.", Assert.Single(comments).Body);

        // A successful reply returns a null error and false, and it sets the solved ticket back to
        // open.
        Assert.Equal((null, false), await Service.ReplyAsync(jane, link.ZendeskTicketId, "Thank you!"));
        Assert.Equal("open", (await client.GetTicketAsync(connection, ticket.Id.Value)).Data.Ticket.Status);
        // The customer now sees two comments: the opening one and the reply.
        Assert.Equal(2, (await Service.GetCustomerTicketAsync(jane, link.ZendeskTicketId)).comments.Count);

        var bob = await AddCustomerAsync(_host.ExternalIdPrefix + "bob@shop.example");
        // Another customer gets no ticket for this id, and a reply attempt returns an error.
        Assert.Null((await Service.GetCustomerTicketAsync(bob, link.ZendeskTicketId)).ticket);
        Assert.NotNull((await Service.ReplyAsync(bob, link.ZendeskTicketId, "Let me in")).Error);
    }
}
