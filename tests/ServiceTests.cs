/*
 * Unit tests for the plugin's services, built by hand over a TestDatabase without a host. They
 * cover the log service's mode filtering and retention, the per-store state service, the customer
 * link queue, the messaging token signature and the Zendesk app package. SettingService returns a
 * new SettingService on the same Setting repository each time it is read, so settings saved
 * through one instance are seen by the next.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Services;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json.Linq;
using Nop.Core.Caching;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.Zendesk.Tests;

public class ServiceTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    private SettingService SettingService => new(_db.Repository<Setting>());

    [Fact]
    public async Task Log_service_filters_by_mode_and_trims_by_retention()
    {
        var logs = _db.Repository<ZendeskLog>();
        var service = new ZendeskLogService(logs, SettingService);
        // Nine entries are written, one per mode and level. Six must be kept: three under All, two
        // under WarningsAndErrors and one under ErrorsOnly.
        foreach (var mode in new[] { IntegrationLogMode.All, IntegrationLogMode.WarningsAndErrors, IntegrationLogMode.ErrorsOnly })
            foreach (var level in new[] { ZendeskLogLevel.Success, ZendeskLogLevel.Warning, ZendeskLogLevel.Error })
                await service.LogAsync(new ZendeskSettings { LogMode = mode }, 0, ZendeskLogType.Connection, level, $"{mode}:{level}");

        var messages = (await service.SearchAsync()).Select(log => log.Message).ToList();
        Assert.Equal(6, messages.Count);
        Assert.Contains("WarningsAndErrors:Warning", messages);
        Assert.DoesNotContain("WarningsAndErrors:Success", messages);
        Assert.DoesNotContain("ErrorsOnly:Warning", messages);

        var old = await service.SearchAsync(searchText: "All:Success");
        // One kept entry is backdated ten days and written back through the repository.
        old[0].CreatedOnUtc = DateTime.UtcNow.AddDays(-10);
        await logs.UpdateAsync(old[0]);
        // A retention of 0 days must delete nothing, while 7 days removes only the backdated
        // entry, leaving 5.
        await SettingService.SaveSettingAsync(new ZendeskSettings { LogRetentionDays = 0 });
        await service.DeleteOldRecordsAsync();
        Assert.Equal(6, (await service.SearchAsync()).TotalCount);
        await SettingService.SaveSettingAsync(new ZendeskSettings { LogRetentionDays = 7 });
        await service.DeleteOldRecordsAsync();
        Assert.Equal(5, (await service.SearchAsync()).TotalCount);
    }

    [Fact]
    public async Task State_service_keeps_values_per_store()
    {
        var service = new ZendeskStateService(_db.Repository<ZendeskState>(), SettingService, new MemoryCacheManager());
        var date = new DateTime(2026, 5, 4, 3, 2, 1, DateTimeKind.Utc);
        // Store 0 acts as the fallback. Store 3 has no token of its own and reads store 0's, and
        // deleting store 2's token exposes store 0's again. A value set only for store 2 is not
        // seen from store 0.
        await service.SetAsync("token", 0, "global");
        await service.SetAsync("token", 2, "store");
        await service.SetAsync<DateTime?>("expires", 2, date);

        Assert.Equal("store", await service.GetAsync<string>("token", 2));
        Assert.Equal("global", await service.GetAsync<string>("token", 3));
        Assert.Equal(date, await service.GetAsync<DateTime?>("expires", 2));
        Assert.Null(await service.GetAsync<DateTime?>("expires", 0));

        await service.DeleteAsync("token", 2);
        Assert.Equal("global", await service.GetAsync<string>("token", 2));
    }

    [Fact]
    public async Task Customer_link_service_finds_due_links_and_queues_and_retries()
    {
        var repository = _db.Repository<ZendeskCustomerLink>();
        var service = new ZendeskCustomerLinkService(repository);
        var now = DateTime.UtcNow;
        async Task<ZendeskCustomerLink> add(int customerId, ZendeskSyncStatus status, DateTime? next = null, string jobId = null)
        {
            var link = new ZendeskCustomerLink { CustomerId = customerId, StoreId = 1, Status = status, NextAttemptOnUtc = next, JobId = jobId, CreatedOnUtc = now, UpdatedOnUtc = now };
            await repository.InsertAsync(link);
            return link;
        }

        // The six links cover these cases: pending, failed and due, failed but not yet due,
        // pending with a job id, synced, and abandoned.
        await add(1, ZendeskSyncStatus.Pending);
        await add(2, ZendeskSyncStatus.Failed, now.AddMinutes(-1));
        await add(3, ZendeskSyncStatus.Failed, now.AddMinutes(10));
        await add(4, ZendeskSyncStatus.Pending, jobId: "job");
        await add(5, ZendeskSyncStatus.Synced);
        await add(6, ZendeskSyncStatus.Abandoned);

        // Only customers 1 and 2 are due. Customer 3's next attempt is ten minutes ahead, customer
        // 4 holds a job id, and 5 and 6 are Synced and Abandoned. Order() removes any dependence
        // on result order.
        var due = await service.GetDueAsync([1], now, 10);
        Assert.Equal([1, 2], due.Select(link => link.CustomerId).Order());

        // Customer 1 already has a link, so only customer 7 is added. Its email is trimmed and
        // lower-cased, and its external id is the prefix plus the customer id.
        var added = await service.InsertMissingAsync([new Customer { Id = 1 }, new Customer { Id = 7, Email = " A@B.example ", RegisteredInStoreId = 1 }], "nop-", ZendeskSyncSource.Admin);
        Assert.Equal(1, added);
        var link7 = await service.GetByCustomerIdAsync(7);
        Assert.Equal(("nop-7", "a@b.example", ZendeskSyncStatus.Pending), (link7.ExternalId, link7.Email, link7.Status));

        // RetryFailedAsync for store 1 must report 3 links changed. That count matches the two
        // Failed links and the Abandoned one. Abandoned goes back to Pending, while Synced is left
        // as it was.
        Assert.Equal(3, await service.RetryFailedAsync(1));
        Assert.Equal(ZendeskSyncStatus.Pending, (await service.GetByCustomerIdAsync(6)).Status);
        Assert.Equal(ZendeskSyncStatus.Synced, (await service.GetByCustomerIdAsync(5)).Status);
    }

    [Fact]
    public void Messaging_token_is_signed_with_the_shared_secret()
    {
        var settings = new ZendeskSettings { MessagingKeyId = "app_1", MessagingSharedSecret = "secret", ExternalIdPrefix = "nop-", MessagingTokenLifetimeMinutes = 5 };
        var token = new ZendeskMessagingTokenService().CreateToken(new Customer { Id = 9, Email = "Jo@Shop.example" }, "Jo Doe", settings);

        // The token has header, payload and signature parts, and the header and payload are
        // base64url-encoded JSON.
        var parts = token.Split('.');
        var payload = JObject.Parse(Encoding.UTF8.GetString(WebEncoders.Base64UrlDecode(parts[1])));
        Assert.Equal("nop-9", (string)payload["external_id"]);
        Assert.Equal("jo@shop.example", (string)payload["email"]);
        Assert.Equal("app_1", (string)JObject.Parse(Encoding.UTF8.GetString(WebEncoders.Base64UrlDecode(parts[0])))["kid"]);
        // The signature is recomputed as HMAC-SHA256 with the shared secret over "header.payload",
        // as in a JWT signed with HS256.
        var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes("secret"), Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]));
        Assert.Equal(WebEncoders.Base64UrlEncode(signature), parts[2]);
    }

    [Fact]
    public async Task App_package_fills_the_manifest_from_the_settings()
    {
        var service = new ZendeskAppPackageService(new NopFileProvider(AppContext.BaseDirectory));
        var settings = new ZendeskSettings { AgentOrdersToShow = 40, OrderNumberTicketFieldId = 321 };
        // The store URL has a port and a path. The manifest domain keeps only the host,
        // storeAddress drops the scheme and trailing slash, and the script embeds the full URL.
        var (package, fileName) = await service.BuildPackageAsync("https://shop.example:8443/store/", settings);

        using var archive = new ZipArchive(new MemoryStream(package));
        using var reader = new StreamReader(archive.GetEntry("manifest.json")!.Open());
        var manifest = JObject.Parse(await reader.ReadToEndAsync());
        var parameters = manifest["parameters"]!.ToDictionary(p => (string)p["name"], p => p["value"]);
        Assert.Equal("shop.example", (string)manifest["domain"]![0]);
        Assert.Equal("shop.example:8443/store", (string)parameters["storeAddress"]);
        // AgentOrdersToShow of 40 comes out as 25 in the manifest, so the value is capped.
        Assert.Equal(25, (int)parameters["agentOrdersToShow"]);
        Assert.Equal(321, (long)parameters["orderNumberFieldId"]);
        using var script = new StreamReader(archive.GetEntry("assets/main.js")!.Open());
        Assert.Contains("https://shop.example:8443/store/", await script.ReadToEndAsync());
        Assert.EndsWith(".zip", fileName);
    }
}
