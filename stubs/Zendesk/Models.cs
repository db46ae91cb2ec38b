// Stand-in for Zendesk Support: the JSON objects (snake_case) and small helpers.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZendeskStandIn;

public class AccountConfig
{
    public string Subdomain { get; set; } = "demo";
    public string AdminName { get; set; } = "Demo Admin";
    public string AdminEmail { get; set; } = "admin@demo.example";
    public string ApiToken { get; set; } = "demo-token";
    public string ClientId { get; set; } = "demo-client";
    public string ClientSecret { get; set; } = "demo-secret";
    public int RateLimitPerMinute { get; set; } = 700;
    public int RateLimitWindowSeconds { get; set; } = 60;
    public int TokenLifetimeSeconds { get; set; } = 7200;
}

public class User
{
    public long? Id;
    public string? Url, Name, Email, ExternalId, Phone, Role, Locale, Notes, Details, CreatedAt, UpdatedAt;
    public bool? Verified, Active, Suspended;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? SkipVerifyEmail;
    public List<string>? Tags;
    public Dictionary<string, object?>? UserFields;
}

public class Identity
{
    public long Id, UserId;
    public string? Url, Type, Value, CreatedAt, UpdatedAt;
    public bool Verified, Primary;
}

public class Ticket
{
    public long? Id, RequesterId, SubmitterId, AssigneeId, GroupId, BrandId;
    public string? Url, ExternalId, Type, Subject, Description, Priority, Status, CreatedAt, UpdatedAt;
    public Via? Via;
    public List<string>? Tags;
    public List<CustomField>? CustomFields;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Comment? Comment;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Requester? Requester;
}

public record Via(string Channel);
public class CustomField { public long Id; public object? Value; }
public class Requester { public string? Name, Email; public long? LocaleId; }

public class Comment
{
    public long? Id, AuthorId;
    public string? Type, Body, HtmlBody, PlainBody, CreatedAt;
    public bool? Public;
    public List<object>? Attachments;
    [JsonIgnore] public long TicketId;
}

public class UserField
{
    public long? Id, Position;
    public string? Url, Key, Title, Type, Description, CreatedAt, UpdatedAt;
    public bool? Active;
}

public class TicketField
{
    public long? Id;
    public string? Url, Title, Type, Description, CreatedAt, UpdatedAt;
    public bool? Active, Required, Removable, VisibleInPortal, EditableInPortal;
}

public class Job
{
    public string? Id, Url, Status, Message;
    public int Total, Progress;
    public List<JobResult>? Results;
    [JsonIgnore] public List<JobResult> Pending = [];
}

public class JobResult
{
    public long? Id;
    public int Index;
    public string? Action, Status, Email, ExternalId, Error, Details;
    public bool Success;
}

public record UserIn(User? User, List<User>? Users);
public record TicketIn(Ticket? Ticket);
public record UserFieldIn(UserField? UserField);
public record TicketFieldIn(TicketField? TicketField);
public record Err(string Field, string Code, string Text);
public record Grant(long UserId, string ClientId, string? RedirectUri, string Scope, DateTime Expires);

public static class Api
{
    public static readonly JsonSerializerOptions Opts = Setup(new JsonSerializerOptions(JsonSerializerDefaults.Web));

    public static JsonSerializerOptions Setup(JsonSerializerOptions o)
    {
        o.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
        o.DictionaryKeyPolicy = null;
        o.IncludeFields = true;
        o.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
        return o;
    }

    public static string Now => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    public static Account Acct(HttpContext c) => (Account)c.Items["account"]!;
    public static User Me(HttpContext c) => (User)c.Items["user"]!;
    public static string Q(HttpContext c, string key) => c.Request.Query[key].ToString();
    public static IResult Ok(object? o, int status = 200) => Results.Json(o, Opts, statusCode: status);
    public static IResult NotFound() => Ok(new { error = "RecordNotFound", description = "Not found" }, 404);
    public static IResult Missing(string name) => Ok(new { error = "InvalidValue", description = $"Parameter {name} is required" }, 400);

    /// <summary>
    /// In this stub, details holds one field with one error per response, while Zendesk can list
    /// several failing fields of the record.
    /// </summary>
    public static IResult Invalid(Err e) => Ok(new
    {
        error = "RecordInvalid",
        description = "Record validation errors",
        details = new Dictionary<string, object> { [e.Field] = new[] { new { description = e.Text, error = e.Code } } }
    }, 422);

    public static Task Send(HttpContext c, int status, object body)
    {
        c.Response.StatusCode = status;
        return c.Response.WriteAsJsonAsync(body, Opts);
    }

    public static IResult Page<T>(HttpContext c, string name, List<T> all)
    {
        int Int(string key, int fallback) => int.TryParse(Q(c, key), out var v) && v > 0 ? v : fallback;
        var per = Math.Min(Int("per_page", 100), 100);
        var page = Int("page", 1);
        string? Link(int p) => p < 1 || (p - 1) * per >= all.Count ? null
            : $"https://{c.Request.Host}{c.Request.Path}.json?" + string.Join("&", c.Request.Query.Where(q => q.Key != "page")
                .Select(q => q.Key + "=" + Uri.EscapeDataString(q.Value.ToString())).Append("page=" + p));
        return Ok(new Dictionary<string, object?>
        {
            [name] = all.Skip((page - 1) * per).Take(per).ToList(),
            ["next_page"] = Link(page + 1),
            ["previous_page"] = Link(page - 1),
            ["count"] = all.Count
        });
    }
}
