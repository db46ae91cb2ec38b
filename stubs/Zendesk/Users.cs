// Stand-in for Zendesk Support: the users, identities and user import job endpoints.
namespace ZendeskStandIn;

public static class UserEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/api/v2");
        api.MapGet("/users/me", (HttpContext c) => Api.Ok(new { user = Api.Me(c) }));

        api.MapPost("/users", (HttpContext c, UserIn? b) =>
        {
            if (b?.User == null)
                return Api.Missing("user");
            var a = Api.Acct(c);
            lock (a)
                return a.SaveUser(b.User, null, out var u) is { } e ? Api.Invalid(e) : Api.Ok(new { user = u }, 201);
        });

        api.MapPost("/users/create_or_update", (HttpContext c, UserIn? b) =>
        {
            if (b?.User == null)
                return Api.Missing("user");
            var a = Api.Acct(c);
            lock (a)
            {
                var found = a.Match(b.User);
                return a.SaveUser(b.User, found, out var u) is { } e ? Api.Invalid(e) : Api.Ok(new { user = u }, found == null ? 201 : 200);
            }
        });

        api.MapPost("/users/create_or_update_many", (HttpContext c, UserIn? b) =>
        {
            if (b?.Users is not { Count: > 0 } users)
                return Api.Missing("users");
            if (users.Count > 100)
                return Api.Invalid(new Err("users", "TooManyValues", "Users: at most 100 users can be sent at once"));
            var a = Api.Acct(c);
            lock (a)
            {
                var job = new Job { Id = Account.NewSecret()[..32], Status = "queued", Total = users.Count };
                job.Url = $"{a.Base}job_statuses/{job.Id}.json";
                job.Pending = users.Select(a.Import).ToList();
                a.Jobs[job.Id] = job;
                return Api.Ok(new { job_status = job });
            }
        });

        api.MapGet("/job_statuses/{id}", (HttpContext c, string id) =>
        {
            var a = Api.Acct(c);
            lock (a)
            {
                if (!a.Jobs.TryGetValue(id, out var job))
                    return Api.NotFound();
                // A queued job turns completed, with all its results, on the first status request
                // in this stub, however soon that comes; Zendesk runs the job in the background
                // and can report it as queued or working, with partial progress, over several
                // polls.
                if (job.Status == "queued")
                    (job.Status, job.Progress, job.Results, job.Message) = ("completed", job.Total, job.Pending, "Completed at " + Api.Now);
                return Api.Ok(new { job_status = job });
            }
        });

        api.MapGet("/users/search", (HttpContext c) =>
        {
            var a = Api.Acct(c);
            string query = Api.Q(c, "query").Trim(), externalId = Api.Q(c, "external_id");
            var email = query.StartsWith("email:") ? query[6..].Trim('"', ' ') : null;
            lock (a)
            {
                var users = externalId != "" ? a.Users.Where(u => u.Active == true && u.ExternalId == externalId)
                    : email != null ? a.Users.Where(u => u == a.ByEmail(email))
                    : a.Users.Where(u => u.Active == true && query != "" && (u.Name!.Contains(query, StringComparison.OrdinalIgnoreCase) || u == a.ByEmail(query)));
                return Api.Page(c, "users", users.ToList());
            }
        });

        api.MapGet("/users/{id:long}", (HttpContext c, long id) =>
        {
            var a = Api.Acct(c);
            lock (a)
                return a.Find(id) is { } u ? Api.Ok(new { user = u }) : Api.NotFound();
        });

        api.MapGet("/users/{id:long}/identities", (HttpContext c, long id) =>
        {
            var a = Api.Acct(c);
            lock (a)
                return a.Find(id) == null ? Api.NotFound() : Api.Page(c, "identities", a.IdentitiesOf(id));
        });

        api.MapPut("/users/{id:long}/identities/{identityId:long}/make_primary", (HttpContext c, long id, long identityId) =>
        {
            var a = Api.Acct(c);
            lock (a)
            {
                var u = a.Find(id);
                var identity = a.Identities.Find(i => i.Id == identityId && i.UserId == id);
                if (u == null || identity == null)
                    return Api.NotFound();
                foreach (var i in a.Identities.Where(i => i.UserId == id))
                    (i.Primary, i.UpdatedAt) = (i == identity, Api.Now);
                (u.Email, u.UpdatedAt) = (identity.Value, Api.Now);
                return Api.Ok(new { identities = a.IdentitiesOf(id) });
            }
        });

        api.MapDelete("/users/{id:long}", (HttpContext c, long id) =>
        {
            var a = Api.Acct(c);
            lock (a)
            {
                if (a.Find(id) is not { } u)
                    return Api.NotFound();
                if (u == a.Owner)
                    return Api.Invalid(new Err("base", "InvalidValue", "The account owner cannot be deleted"));
                (u.Active, u.UpdatedAt) = (false, Api.Now);
                return Api.Ok(new { user = u });
            }
        });

        api.MapDelete("/deleted_users/{id:long}", (HttpContext c, long id) =>
        {
            var a = Api.Acct(c);
            lock (a)
            {
                if (a.Find(id) is not { Active: false } u)
                    return Api.NotFound();
                a.Users.Remove(u);
                a.Identities.RemoveAll(i => i.UserId == id);
                return Api.Ok(new { deleted_user = new { u.Id, u.Url, u.Name, u.Email, u.Phone, u.CreatedAt, u.UpdatedAt } });
            }
        });
    }
}
