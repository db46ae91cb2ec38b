// Stand-in for Zendesk Support: one in-memory account (users, tickets, fields, jobs, tokens, rate limit).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZendeskStandIn;

public class Account
{
    static readonly Regex EmailRx = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    public readonly AccountConfig Config;
    public readonly string Base;
    public readonly User Owner;
    public readonly List<User> Users = [];
    public readonly List<Identity> Identities = [];
    public readonly List<Ticket> Tickets = [];
    public readonly List<Comment> Comments = [];
    public readonly List<UserField> UserFields = [];
    public readonly List<TicketField> TicketFields = [];
    public readonly Dictionary<string, Job> Jobs = [];
    public readonly Dictionary<string, (string Body, string Response)> Idempotency = [];
    public readonly Dictionary<string, Grant> Codes = [], AccessTokens = [], RefreshTokens = [];
    long seq = 360000000000, ticketSeq;
    DateTime windowEnd;
    int used;

    public Account(AccountConfig config)
    {
        Config = config;
        Base = $"https://{config.Subdomain.ToLowerInvariant()}.zendesk.com/api/v2/";
        SaveUser(new User { Name = config.AdminName, Email = config.AdminEmail, Role = "admin", Verified = true }, null, out Owner);
    }

    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    static bool Eq(string? a, string? b) => a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    static List<string> Tags(IEnumerable<string> tags) =>
        tags.SelectMany(t => t.Split(' ')).Select(t => t.Trim().ToLowerInvariant()).Where(t => t != "").Distinct().ToList();

    public User? Find(long id) => Users.Find(u => u.Id == id);
    public User? Live(long id) => Users.Find(u => u.Id == id && u.Active == true);
    public User? ByEmail(string? email) => Users.Find(u => u.Active == true && Identities.Any(i => i.UserId == u.Id && Eq(i.Value, email)));
    public User? ByExternalId(string? id) => string.IsNullOrEmpty(id) ? null : Users.Find(u => u.Active == true && Eq(u.ExternalId, id));
    public User? Match(User i) => ByExternalId(i.ExternalId) ?? ByEmail(i.Email);
    public Ticket? Ticket(long id) => Tickets.Find(t => t.Id == id);

    public User? Authenticate(string header)
    {
        lock (this)
        {
            if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return AccessTokens.TryGetValue(header[7..].Trim(), out var g) && g.Expires > DateTime.UtcNow ? Live(g.UserId) : null;
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            string text;
            try { text = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())); }
            catch (FormatException) { return null; }
            var colon = text.IndexOf(':');
            // Only the single API token from the account config is accepted, whereas a real
            // Zendesk account can hold several active API tokens at once.
            if (colon < 0 || !text[..colon].EndsWith("/token") || text[(colon + 1)..] != Config.ApiToken)
                return null;
            return ByEmail(text[..(colon - 6)]) is { Role: "admin" or "agent" } user ? user : null;
        }
    }

    public (int Remaining, int RetryAfter) CountRequest()
    {
        lock (this)
        {
            var now = DateTime.UtcNow;
            if (now >= windowEnd)
                (windowEnd, used) = (now.AddSeconds(Config.RateLimitWindowSeconds), 0);
            if (used >= Config.RateLimitPerMinute)
                return (0, Math.Max(1, (int)Math.Ceiling((windowEnd - now).TotalSeconds)));
            used++;
            return (Config.RateLimitPerMinute - used, 0);
        }
    }

    public IResult IssueToken(Dictionary<string, string> p)
    {
        string P(string key) => p.GetValueOrDefault(key) ?? "";
        IResult Fail(int status, string error, string text) => Api.Ok(new { error, error_description = text }, status);
        lock (this)
        {
            if (P("client_id") != Config.ClientId || P("client_secret") != Config.ClientSecret)
                return Fail(401, "invalid_client", "Client authentication failed: unknown client or wrong secret.");
            Grant? g;
            if (P("grant_type") == "authorization_code")
            {
                if (!Codes.Remove(P("code"), out g) || (P("redirect_uri") != "" && P("redirect_uri") != g.RedirectUri))
                    g = null;
            }
            else if (P("grant_type") == "refresh_token")
                RefreshTokens.Remove(P("refresh_token"), out g);
            else
                return Fail(400, "unsupported_grant_type", "The authorization grant type is not supported.");
            if (g == null || g.Expires < DateTime.UtcNow || g.ClientId != Config.ClientId || Live(g.UserId) == null)
                return Fail(400, "invalid_grant", "The provided authorization grant or refresh token is invalid, expired or revoked.");
            string access = NewSecret(), refresh = NewSecret();
            var life = Config.TokenLifetimeSeconds;
            AccessTokens[access] = g with { Expires = DateTime.UtcNow.AddSeconds(life) };
            RefreshTokens[refresh] = g with { Expires = DateTime.UtcNow.AddDays(30) };
            return Api.Ok(new { access_token = access, refresh_token = refresh, token_type = "bearer", scope = g.Scope, expires_in = life, refresh_token_expires_in = 30 * 86400 });
        }
    }

    public Err? SaveUser(User i, User? u, out User saved)
    {
        saved = u!;
        i.Email = string.IsNullOrWhiteSpace(i.Email) ? null : i.Email.Trim().ToLowerInvariant();
        var error = (u == null ? string.IsNullOrWhiteSpace(i.Name) : i.Name?.Trim() == "") ? new Err("name", "BlankValue", "Name: cannot be blank")
            : i.Email != null && !EmailRx.IsMatch(i.Email) ? new Err("email", "InvalidFormat", $"Email: {i.Email} is not properly formatted")
            : ByEmail(i.Email) is { } other && other != u ? new Err("email", "DuplicateValue", $"Email: {i.Email} is already being used by another user")
            : ByExternalId(i.ExternalId) is { } same && same != u ? new Err("external_id", "DuplicateValue", $"External: {i.ExternalId} has already been taken")
            : i.Role is not (null or "end-user" or "agent" or "admin") ? new Err("role", "InvalidValue", $"Role: {i.Role} is not valid")
            : null;
        if (error != null)
            return error;
        if (u == null)
        {
            u = new User { Id = ++seq, Role = "end-user", Locale = "en-US", Verified = false, Active = true, Suspended = false, Tags = [], CreatedAt = Api.Now };
            u.Url = $"{Base}users/{u.Id}.json";
            u.UserFields = UserFields.ToDictionary(f => f.Key!, f => (object?)null);
            Users.Add(u);
        }
        u.Name = i.Name?.Trim() ?? u.Name;
        u.Phone = i.Phone ?? u.Phone;
        u.Role = i.Role ?? u.Role;
        u.Locale = i.Locale ?? u.Locale;
        u.Verified = i.Verified ?? u.Verified;
        u.ExternalId = i.ExternalId ?? u.ExternalId;
        u.Notes = i.Notes ?? u.Notes;
        u.Details = i.Details ?? u.Details;
        u.Suspended = i.Suspended ?? u.Suspended;
        if (i.Tags != null)
            u.Tags = Tags(i.Tags);
        foreach (var (key, value) in i.UserFields ?? [])
            if (u.UserFields!.ContainsKey(key))
                u.UserFields[key] = value;
        if (i.Email != null && !Identities.Any(x => x.UserId == u.Id && Eq(x.Value, i.Email)))
        {
            // A new address joins as a secondary identity; make_primary turns it into the user's email.
            var primary = u.Email == null;
            var id = ++seq;
            Identities.Add(new Identity { Id = id, UserId = u.Id!.Value, Url = $"{Base}users/{u.Id}/identities/{id}.json", Type = "email", Value = i.Email, Verified = i.Verified == true || (primary && u.Verified == true), Primary = primary, CreatedAt = Api.Now, UpdatedAt = Api.Now });
            if (primary)
                u.Email = i.Email;
        }
        u.UpdatedAt = Api.Now;
        saved = u;
        return null;
    }

    public List<Identity> IdentitiesOf(long userId) =>
        Identities.Where(i => i.UserId == userId).OrderByDescending(i => i.Primary).ThenBy(i => i.Id).ToList();

    public JobResult Import(User i, int index)
    {
        var found = Match(i);
        if (SaveUser(i, found, out var u) is { } e)
            return new JobResult { Index = index, Status = "Failed", Email = i.Email, ExternalId = i.ExternalId, Error = e.Code, Details = e.Text };
        return new JobResult { Id = u.Id, Index = index, Action = found == null ? "create" : "update", Status = found == null ? "Created" : "Updated", Success = true, Email = u.Email, ExternalId = u.ExternalId };
    }

    static Err? CheckTicket(Ticket i) =>
        i.Status is not (null or "new" or "open" or "pending" or "hold" or "solved" or "closed") ? new Err("status", "InvalidValue", $"Status: {i.Status} is not valid")
        : i.Priority is not (null or "urgent" or "high" or "normal" or "low") ? new Err("priority", "InvalidValue", $"Priority: {i.Priority} is not valid")
        : i.Type is not (null or "problem" or "incident" or "question" or "task") ? new Err("type", "InvalidValue", $"Type: {i.Type} is not valid")
        : null;

    static string? CommentText(Comment? c) => c?.Body ?? (c?.HtmlBody == null ? null
        : WebUtility.HtmlDecode(Regex.Replace(c.HtmlBody, "<[^>]+>", " ")).Trim());

    public Err? CreateTicket(Ticket i, User me, out Ticket t)
    {
        t = null!;
        var body = CommentText(i.Comment);
        if (string.IsNullOrWhiteSpace(body))
            return new Err("description", "BlankValue", "Description: cannot be blank");
        if (CheckTicket(i) is { } bad)
            return bad;
        var submitter = i.SubmitterId is long sid ? Live(sid) : me;
        if (submitter == null)
            return new Err("submitter", "InvalidValue", "Submitter: is invalid");
        var author = i.Comment!.AuthorId is long aid ? Live(aid) : null;
        if (i.Comment.AuthorId != null && author == null)
            return new Err("author_id", "InvalidValue", "Author: is invalid");
        User? requester = me;
        if (i.RequesterId is long rid)
            requester = Live(rid);
        else if (!string.IsNullOrWhiteSpace(i.Requester?.Email))
        {
            requester = ByEmail(i.Requester.Email);
            if (requester == null && SaveUser(new User { Name = i.Requester.Name ?? i.Requester.Email.Split('@')[0], Email = i.Requester.Email }, null, out requester) is { } e)
                return e with { Field = "requester" };
        }
        if (requester == null)
            return new Err("requester", "InvalidValue", "Requester: is invalid");
        t = new Ticket
        {
            Id = ++ticketSeq, Via = new Via("api"), Status = "new", Description = body, RequesterId = requester.Id, SubmitterId = submitter.Id,
            Tags = [], CustomFields = TicketFields.Select(f => new CustomField { Id = f.Id!.Value }).ToList(), CreatedAt = Api.Now
        };
        t.Url = $"{Base}tickets/{t.Id}.json";
        Apply(t, i);
        AddComment(t, i.Comment, author ?? submitter, body);
        Tickets.Add(t);
        return null;
    }

    public Err? UpdateTicket(Ticket t, Ticket i, User me)
    {
        if (t.Status == "closed")
            return new Err("status", "ClosedPreventsUpdate", "Status: closed prevents ticket update");
        if (CheckTicket(i) is { } bad)
            return bad;
        var body = CommentText(i.Comment);
        User? author = null;
        if (!string.IsNullOrWhiteSpace(body) && (author = i.Comment!.AuthorId is long aid ? Live(aid) : me) == null)
            return new Err("author_id", "InvalidValue", "Author: is invalid");
        Apply(t, i);
        if (author != null)
        {
            AddComment(t, i.Comment!, author, body!);
            if (i.Status == null && author.Id == t.RequesterId && t.Status is "pending" or "solved")
                t.Status = "open";
        }
        return null;
    }

    void Apply(Ticket t, Ticket i)
    {
        t.Subject = i.Subject ?? t.Subject;
        t.Status = i.Status ?? t.Status;
        t.Priority = i.Priority ?? t.Priority;
        t.Type = i.Type ?? t.Type;
        t.AssigneeId = i.AssigneeId ?? t.AssigneeId;
        t.GroupId = i.GroupId ?? t.GroupId;
        t.BrandId = i.BrandId ?? t.BrandId;
        t.ExternalId = i.ExternalId ?? t.ExternalId;
        if (i.Tags != null)
            t.Tags = Tags(i.Tags);
        foreach (var f in i.CustomFields ?? [])
            if (t.CustomFields!.Find(x => x.Id == f.Id) is { } field)
                field.Value = f.Value;
        t.UpdatedAt = Api.Now;
    }

    void AddComment(Ticket t, Comment c, User author, string body) => Comments.Add(new Comment
    {
        Id = ++seq, TicketId = t.Id!.Value, Type = "Comment", AuthorId = author.Id, Body = body, PlainBody = body, Public = c.Public ?? true,
        HtmlBody = c.HtmlBody ?? $"<div class=\"zd-comment\" dir=\"auto\"><p dir=\"auto\">{WebUtility.HtmlEncode(body).Replace("\n", "<br>")}</p></div>",
        CreatedAt = Api.Now, Attachments = []
    });

    public Err? AddUserField(UserField f)
    {
        f.Key = f.Key?.Trim();
        var error = string.IsNullOrEmpty(f.Key) ? new Err("key", "BlankValue", "Key: cannot be blank")
            : !Regex.IsMatch(f.Key, "^[A-Za-z0-9_]+$") || f.Key.All(char.IsDigit) ? new Err("key", "InvalidFormat", $"Key: {f.Key} is invalid")
            : UserFields.Any(x => Eq(x.Key, f.Key)) ? new Err("key", "DuplicateValue", "Key: has already been taken")
            : string.IsNullOrWhiteSpace(f.Title) ? new Err("title", "BlankValue", "Title: cannot be blank")
            : f.Type is not ("text" or "textarea" or "checkbox" or "date" or "integer" or "decimal" or "regexp" or "dropdown" or "lookup" or "multiselect")
                ? new Err("type", "InvalidValue", $"Type: {f.Type} is not valid") : null;
        if (error != null)
            return error;
        (f.Id, f.Position, f.Active, f.CreatedAt, f.UpdatedAt) = (++seq, UserFields.Count, f.Active ?? true, Api.Now, Api.Now);
        f.Url = $"{Base}user_fields/{f.Id}.json";
        UserFields.Add(f);
        foreach (var u in Users)
            u.UserFields![f.Key!] = null;
        return null;
    }

    public Err? AddTicketField(TicketField f)
    {
        var error = string.IsNullOrWhiteSpace(f.Title) ? new Err("title", "BlankValue", "Title: cannot be blank")
            : f.Type is not ("text" or "textarea" or "checkbox" or "date" or "integer" or "decimal" or "regexp" or "partialcreditcard" or "tagger" or "multiselect" or "lookup")
                ? new Err("type", "InvalidValue", $"Type: {f.Type} is not valid") : null;
        if (error != null)
            return error;
        (f.Id, f.Active, f.Required, f.Removable, f.CreatedAt, f.UpdatedAt) = (++seq, f.Active ?? true, f.Required ?? false, true, Api.Now, Api.Now);
        (f.VisibleInPortal, f.EditableInPortal) = (f.VisibleInPortal ?? false, f.EditableInPortal ?? false);
        f.Url = $"{Base}ticket_fields/{f.Id}.json";
        TicketFields.Add(f);
        foreach (var t in Tickets)
            t.CustomFields!.Add(new CustomField { Id = f.Id.Value });
        return null;
    }
}
