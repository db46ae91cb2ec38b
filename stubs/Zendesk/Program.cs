// Stand-in for Zendesk Support: start-up, account by Host header, authentication, rate limit and OAuth.
using System.Net;
using System.Text.Json;

namespace ZendeskStandIn;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => Api.Setup(o.SerializerOptions));
        var app = builder.Build();
        var configs = app.Configuration.GetSection("Zendesk:Accounts").Get<List<AccountConfig>>() ?? [];
        if (configs.Count == 0)
            configs.Add(new AccountConfig());
        var accounts = configs.ToDictionary(c => c.Subdomain.ToLowerInvariant(), c => new Account(c));

        app.Use(async (c, next) =>
        {
            var path = c.Request.Path.Value ?? "";
            if (path.EndsWith(".json"))
                c.Request.Path = path = path[..^5];
            var host = c.Request.Host.Host.ToLowerInvariant();
            if (!host.EndsWith(".zendesk.com") || !accounts.TryGetValue(host[..^12], out var a))
            {
                await Api.Send(c, 404, new { error = "InvalidEndpoint", description = "Not found" });
                return;
            }
            c.Items["account"] = a;
            if (path.StartsWith("/api/v2/"))
            {
                if (a.Authenticate(c.Request.Headers.Authorization.ToString()) is not { } user)
                {
                    await Api.Send(c, 401, new { error = "Couldn't authenticate you" });
                    return;
                }
                c.Items["user"] = user;
                var (remaining, retryAfter) = a.CountRequest();
                c.Response.Headers["X-Rate-Limit"] = a.Config.RateLimitPerMinute.ToString();
                c.Response.Headers["X-Rate-Limit-Remaining"] = remaining.ToString();
                if (retryAfter > 0)
                {
                    c.Response.Headers.RetryAfter = retryAfter.ToString();
                    await Api.Send(c, 429, new { error = "APIRateLimitExceeded", description = "Number of allowed API requests per minute exceeded" });
                    return;
                }
            }
            await next();
        });
        app.UseRouting();

        // The grant always goes to the account owner with no sign-in step in this stub, unlike
        // Zendesk, which has the user sign in first and grants for that user.
        app.MapGet("/oauth/authorizations/new", (HttpContext c) =>
        {
            var a = Api.Acct(c);
            string clientId = Api.Q(c, "client_id"), redirect = Api.Q(c, "redirect_uri"), scope = Api.Q(c, "scope"), state = "&state=" + Uri.EscapeDataString(Api.Q(c, "state"));
            if (clientId != a.Config.ClientId || Api.Q(c, "response_type") != "code" || !Uri.TryCreate(redirect, UriKind.Absolute, out _))
                return Results.Content("<html><body><h1>Invalid authorization request</h1><p>Unknown client, response type or redirect URI.</p></body></html>", "text/html", null, 400);
            var back = redirect + (redirect.Contains('?') ? "&" : "?");
            if (Api.Q(c, "deny") == "1")
                return Results.Redirect(back + "error=access_denied" + state);
            if (Api.Q(c, "approve") == "1")
                lock (a)
                {
                    var code = Account.NewSecret();
                    a.Codes[code] = new Grant(a.Owner.Id!.Value, clientId, redirect, scope == "" ? "read" : scope, DateTime.UtcNow.AddMinutes(5));
                    return Results.Redirect(back + "code=" + code + state);
                }
            string E(string s) => WebUtility.HtmlEncode(s);
            var self = E(c.Request.Path + c.Request.QueryString);
            return Results.Content($"<html><body><h1>Allow {E(clientId)} to access {E(a.Config.Subdomain)}.zendesk.com?</h1><p>Signed in as {E(a.Owner.Name!)}. Scope: {E(scope)}</p>"
                + $"<a id=\"approve\" href=\"{self}&amp;approve=1\">Approve</a> <a id=\"deny\" href=\"{self}&amp;deny=1\">Deny</a></body></html>", "text/html");
        });

        app.MapPost("/oauth/tokens", async (HttpContext c) =>
        {
            var p = new Dictionary<string, string>();
            if (c.Request.HasFormContentType)
                foreach (var (key, value) in await c.Request.ReadFormAsync())
                    p[key] = value.ToString();
            else
                try
                {
                    foreach (var (key, value) in await JsonSerializer.DeserializeAsync<Dictionary<string, JsonElement>>(c.Request.Body) ?? [])
                        p[key] = value.ToString();
                }
                catch (JsonException) { }
            return Api.Acct(c).IssueToken(p);
        });

        UserEndpoints.Map(app);
        TicketEndpoints.Map(app);
        app.MapFallback((HttpContext c) => Api.Ok(new { error = "InvalidEndpoint", description = "Not found" }, 404));
        return app;
    }
}
