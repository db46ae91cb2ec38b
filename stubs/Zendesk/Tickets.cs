// Stand-in for Zendesk Support: the tickets, comments, search and field endpoints.
using System.Text.Json;

namespace ZendeskStandIn;

public static class TicketEndpoints
{
    static List<Ticket> Sort(HttpContext c, IEnumerable<Ticket> tickets)
    {
        Func<Ticket, string?> key = Api.Q(c, "sort_by") switch { "updated_at" => t => t.UpdatedAt, "status" => t => t.Status, _ => t => t.CreatedAt };
        var list = tickets.OrderBy(key, StringComparer.Ordinal).ThenBy(t => t.Id).ToList();
        if (Api.Q(c, "sort_order") == "desc")
            list.Reverse();
        return list;
    }

    static bool Matches(Ticket t, string term)
    {
        var colon = term.IndexOf(':');
        var (key, value) = colon > 0 ? (term[..colon].ToLowerInvariant(), term[(colon + 1)..].Trim('"').ToLowerInvariant()) : ("", term.Trim('"').ToLowerInvariant());
        return key switch
        {
            "type" => value == "ticket",
            "tags" or "tag" => t.Tags!.Contains(value),
            "status" => t.Status == value,
            "external_id" => t.ExternalId?.ToLowerInvariant() == value,
            _ => t.Tags!.Contains(term.ToLowerInvariant()) || (t.Subject + " " + t.Description).Contains(term.Trim('"'), StringComparison.OrdinalIgnoreCase)
        };
    }

    public static void Map(IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/api/v2");

        api.MapPost("/tickets", async (HttpContext c) =>
        {
            var a = Api.Acct(c);
            var raw = await new StreamReader(c.Request.Body).ReadToEndAsync();
            TicketIn? b;
            try { b = JsonSerializer.Deserialize<TicketIn>(raw, Api.Opts); }
            catch (JsonException) { b = null; }
            if (b?.Ticket == null)
                return Api.Missing("ticket");
            var key = c.Request.Headers["Idempotency-Key"].ToString();
            lock (a)
            {
                if (key != "" && a.Idempotency.TryGetValue(key, out var prior))
                {
                    if (prior.Body != raw)
                        return Api.Ok(new { error = "IdempotentRequestError", description = "Idempotency-Key has already been taken by a different request" }, 400);
                    c.Response.Headers["x-idempotency-lookup"] = "hit";
                    return Results.Content(prior.Response, "application/json", null, 201);
                }
                if (a.CreateTicket(b.Ticket, Api.Me(c), out var t) is { } e)
                    return Api.Invalid(e);
                var response = JsonSerializer.Serialize(new { ticket = t }, Api.Opts);
                if (key != "")
                    a.Idempotency[key] = (raw, response);
                return Results.Content(response, "application/json", null, 201);
            }
        });

        api.MapGet("/tickets", (HttpContext c) =>
        {
            var a = Api.Acct(c);
            var externalId = Api.Q(c, "external_id");
            lock (a)
                return Api.Page(c, "tickets", a.Tickets.Where(t => externalId == "" || t.ExternalId == externalId).ToList());
        });

        api.MapGet("/tickets/{id:long}", (HttpContext c, long id) =>
        {
            var a = Api.Acct(c);
            lock (a)
                return a.Ticket(id) is { } t ? Api.Ok(new { ticket = t }) : Api.NotFound();
        });

        api.MapPut("/tickets/{id:long}", (HttpContext c, long id, TicketIn? b) =>
        {
            if (b?.Ticket == null)
                return Api.Missing("ticket");
            var a = Api.Acct(c);
            lock (a)
            {
                if (a.Ticket(id) is not { } t)
                    return Api.NotFound();
                return a.UpdateTicket(t, b.Ticket, Api.Me(c)) is { } e ? Api.Invalid(e) : Api.Ok(new { ticket = t });
            }
        });

        api.MapGet("/users/{id:long}/tickets/requested", (HttpContext c, long id) =>
        {
            var a = Api.Acct(c);
            lock (a)
                return a.Find(id) == null ? Api.NotFound() : Api.Page(c, "tickets", Sort(c, a.Tickets.Where(t => t.RequesterId == id)));
        });

        api.MapGet("/tickets/{id:long}/comments", (HttpContext c, long id) =>
        {
            var a = Api.Acct(c);
            lock (a)
            {
                if (a.Ticket(id) == null)
                    return Api.NotFound();
                var comments = a.Comments.Where(x => x.TicketId == id).OrderBy(x => x.Id).ToList();
                if (Api.Q(c, "sort_order") == "desc")
                    comments.Reverse();
                // All comments come back in one page with null links in this stub, whereas Zendesk
                // pages ticket comments.
                var body = new Dictionary<string, object?> { ["comments"] = comments, ["next_page"] = null, ["previous_page"] = null, ["count"] = comments.Count };
                if (Api.Q(c, "include").Split(',').Contains("users"))
                    body["users"] = comments.Select(x => a.Find(x.AuthorId ?? 0)).Where(u => u != null).Distinct().ToList();
                return Api.Ok(body);
            }
        });

        api.MapGet("/search", (HttpContext c) =>
        {
            var a = Api.Acct(c);
            var terms = Api.Q(c, "query").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            lock (a)
            {
                var found = Sort(c, a.Tickets.Where(t => terms.Length > 0 && terms.All(term => Matches(t, term))));
                return Api.Page(c, "results", found.Select(t =>
                {
                    var node = JsonSerializer.SerializeToNode(t, Api.Opts)!.AsObject();
                    node["result_type"] = "ticket";
                    return node;
                }).ToList());
            }
        });

        api.MapGet("/user_fields", (HttpContext c) =>
        {
            var a = Api.Acct(c);
            lock (a)
                return Api.Page(c, "user_fields", a.UserFields.ToList());
        });

        api.MapPost("/user_fields", (HttpContext c, UserFieldIn? b) =>
        {
            if (b?.UserField is not { } f)
                return Api.Missing("user_field");
            var a = Api.Acct(c);
            lock (a)
                return a.AddUserField(f) is { } e ? Api.Invalid(e) : Api.Ok(new { user_field = f }, 201);
        });

        api.MapGet("/ticket_fields", (HttpContext c) =>
        {
            var a = Api.Acct(c);
            lock (a)
                return Api.Page(c, "ticket_fields", a.TicketFields.ToList());
        });

        api.MapPost("/ticket_fields", (HttpContext c, TicketFieldIn? b) =>
        {
            if (b?.TicketField is not { } f)
                return Api.Missing("ticket_field");
            var a = Api.Acct(c);
            lock (a)
                return a.AddTicketField(f) is { } e ? Api.Invalid(e) : Api.Ok(new { ticket_field = f }, 201);
        });
    }
}
