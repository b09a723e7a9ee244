// Stand-in for the user's issue-tracker server (its REST API, JSON flavour), for the tracker page,
// panel, detail and change toasts. Data lives in memory for the life of the process.
// Reads: GET /issues/{id} (the issue's page for the browser, no key), /users/current.json, /issues/{id}.json?include=children,relations,journals,attachments,
// /issues.json (issue_id=1,2 | subject=~text | status_id=open|closed|*, limit, offset, sort=updated_on:desc),
// /issue_statuses.json, /enumerations/issue_priorities.json, /trackers.json, /attachments/download/{id}/{name}.
// Writes, as the real API has them (how tests and people add or change issues):
// POST /issues.json {"issue":{subject, description, status_id, priority_id, tracker_id, parent_issue_id,
// assigned_to_id, done_ratio, uploads:[{filename, content_type, content(base64)}]}},
// PUT /issues/{id}.json {"issue":{...same fields..., notes}} (changes are logged as a journal),
// POST /issues/{id}/relations.json {"relation":{issue_to_id, relation_type}}, DELETE /relations/{id}.json.
// Every call needs the header X-Redmine-API-Key with a known key: setting "Tracker:ApiKey" (user 1),
// or keys added with AddUser.
using System.Globalization;
using System.Text.Json.Nodes;

namespace StandIn;

public static class TrackerRoutes
{
    private sealed class Issue
    {
        public int Id, StatusId = 1, PriorityId = 2, TrackerId = 1, AuthorId, AssignedToId, DoneRatio, ParentId;
        public string Subject = "", Description = "";
        public DateTime CreatedOn, UpdatedOn;
        public readonly List<Journal> Journals = [];
        public readonly List<int> AttachmentIds = [];
    }
    private sealed record Journal(int Id, int UserId, string Notes, DateTime CreatedOn, List<JsonObject> Details);
    private sealed record Relation(int Id, int From, int To, string Type);
    private sealed record Attachment(int Id, string FileName, string ContentType, byte[] Content, int AuthorId, DateTime CreatedOn);

    private static readonly object Gate = new();
    private static readonly Dictionary<string, (int Id, string Name)> Users = new();
    private static readonly Dictionary<int, Issue> Issues = new();
    private static readonly List<Relation> Relations = [];
    private static readonly Dictionary<int, Attachment> Attachments = new();
    private static int _nextIssue = 1, _nextJournal = 1, _nextRelation = 1, _nextAttachment = 1, _nextUser = 2;

    private static readonly (int Id, string Name, bool Closed)[] Statuses =
        [(1, "신규", false), (2, "진행", false), (3, "해결", true), (4, "의견", false), (5, "완료", true), (6, "거절", true)];
    private static readonly (int Id, string Name)[] Priorities = [(1, "낮음"), (2, "보통"), (3, "높음"), (4, "긴급")];
    private static readonly (int Id, string Name)[] Trackers = [(1, "결함"), (2, "새기능"), (3, "지원")];
    private const string ProjectName = "기본 프로젝트";

    /// <summary>Registers a user and the API key that stands for it; returns the user id.</summary>
    public static int AddUser(string name, string apiKey)
    {
        lock (Gate)
        {
            if (Users.TryGetValue(apiKey, out var u)) return u.Id;
            var id = _nextUser++;
            Users[apiKey] = (id, name);
            return id;
        }
    }

    public static void Map(WebApplication app)
    {
        var key = app.Configuration["Tracker:ApiKey"];
        if (!string.IsNullOrWhiteSpace(key)) lock (Gate) Users[key.Trim()] = (1, "관리자");

        app.MapGet("/users/current.json", (HttpContext ctx) =>
            Authed(ctx, u => Results.Json(new { user = new { id = u.Id, login = u.Name, firstname = u.Name, lastname = "" } })));
        app.MapGet("/issue_statuses.json", (HttpContext ctx) => Authed(ctx, _ => Results.Json(new
        {
            issue_statuses = Statuses.Select(s => new { id = s.Id, name = s.Name, is_closed = s.Closed })
        })));
        app.MapGet("/enumerations/issue_priorities.json", (HttpContext ctx) => Authed(ctx, _ => Results.Json(new
        {
            issue_priorities = Priorities.Select(p => new { id = p.Id, name = p.Name })
        })));
        app.MapGet("/trackers.json", (HttpContext ctx) => Authed(ctx, _ => Results.Json(new
        {
            trackers = Trackers.Select(t => new { id = t.Id, name = t.Name })
        })));
        app.MapGet("/issues/{id:int}.json", (HttpContext ctx, int id) => Authed(ctx, _ =>
        {
            var include = (ctx.Request.Query["include"].ToString()).Split(',', StringSplitOptions.TrimEntries);
            lock (Gate)
                return Issues.TryGetValue(id, out var issue)
                    ? Results.Json(new JsonObject { ["issue"] = IssueJson(issue, include, ctx) })
                    : Results.NotFound();
        }));
        app.MapGet("/issues.json", (HttpContext ctx) => Authed(ctx, _ => ListIssues(ctx)));
        // The page the app opens in the browser (no key: a browser sends none).
        app.MapGet("/issues/{id:int}", (int id) =>
        {
            lock (Gate)
            {
                if (!Issues.TryGetValue(id, out var i)) return Results.NotFound();
                static string H(string s) => System.Net.WebUtility.HtmlEncode(s);
                var journals = string.Concat(i.Journals.Select(j =>
                    $"<li>{H(UserName(j.UserId))} · {j.CreatedOn:yyyy-MM-dd HH:mm}<br>{H(j.Notes)}</li>"));
                return Results.Content($"<!doctype html><meta charset=utf-8><title>#{id} {H(i.Subject)}</title>" +
                    $"<h1>#{id} {H(i.Subject)}</h1><p>{H(Statuses.First(x => x.Id == i.StatusId).Name)} · {i.DoneRatio}%</p>" +
                    $"<pre>{H(i.Description)}</pre><ul>{journals}</ul>", "text/html; charset=utf-8");
            }
        });
        app.MapPost("/issues.json", (Func<HttpContext, Task<IResult>>)(ctx => AuthedAsync(ctx, async u =>
        {
            var f = await ReadAsync(ctx, "issue");
            if (f == null || string.IsNullOrWhiteSpace(Str(f, "subject")))
                return Results.Json(new { errors = new[] { "제목을 입력하세요" } }, statusCode: 422);
            lock (Gate)
            {
                var now = DateTime.UtcNow;
                // The real server also requires a project_id to create an issue; this stub reads
                // none and files every issue under its one fixed project.
                var issue = new Issue { Id = _nextIssue++, AuthorId = u.Id, CreatedOn = now, UpdatedOn = now };
                var error = Apply(issue, f, u.Id, null);
                if (error != null) { _nextIssue--; return Results.Json(new { errors = new[] { error } }, statusCode: 422); }
                Issues[issue.Id] = issue;
                return Results.Json(new JsonObject { ["issue"] = IssueJson(issue, [], ctx) }, statusCode: 201);
            }
        })));
        app.MapPut("/issues/{id:int}.json", (HttpContext ctx, int id) => AuthedAsync(ctx, async u =>
        {
            var f = await ReadAsync(ctx, "issue");
            if (f == null) return Results.Json(new { errors = new[] { "issue 항목이 없습니다" } }, statusCode: 422);
            lock (Gate)
            {
                if (!Issues.TryGetValue(id, out var issue)) return Results.NotFound();
                var details = new List<JsonObject>();
                var error = Apply(issue, f, u.Id, details);
                if (error != null) return Results.Json(new { errors = new[] { error } }, statusCode: 422);
                var notes = Str(f, "notes") ?? "";
                if (details.Count > 0 || notes.Length > 0)
                {
                    issue.UpdatedOn = DateTime.UtcNow;
                    issue.Journals.Add(new Journal(_nextJournal++, u.Id, notes, issue.UpdatedOn, details));
                }
                return Results.NoContent();
            }
        }));
        app.MapPost("/issues/{id:int}/relations.json", (HttpContext ctx, int id) => AuthedAsync(ctx, async _ =>
        {
            var f = await ReadAsync(ctx, "relation");
            var to = f == null ? 0 : Int(f, "issue_to_id") ?? 0;
            lock (Gate)
            {
                if (!Issues.ContainsKey(id)) return Results.NotFound();
                if (!Issues.ContainsKey(to) || to == id)
                    return Results.Json(new { errors = new[] { "연결할 일감이 올바르지 않습니다" } }, statusCode: 422);
                // Any relation_type is stored as given, and posting the same pair twice adds a
                // second relation, whereas the real server accepts only its known relation types
                // and refuses a duplicate pair with 422.
                var rel = new Relation(_nextRelation++, id, to, Str(f!, "relation_type") ?? "relates");
                Relations.Add(rel);
                Issues[id].UpdatedOn = Issues[to].UpdatedOn = DateTime.UtcNow;
                return Results.Json(new { relation = RelationJson(rel) }, statusCode: 201);
            }
        }));
        app.MapDelete("/relations/{id:int}.json", (HttpContext ctx, int id) => Authed(ctx, _ =>
        {
            lock (Gate) return Relations.RemoveAll(r => r.Id == id) > 0 ? Results.NoContent() : Results.NotFound();
        }));
        app.MapGet("/attachments/download/{id:int}/{name}", (HttpContext ctx, int id, string name) => Authed(ctx, _ =>
        {
            lock (Gate)
                return Attachments.TryGetValue(id, out var a)
                    ? Results.File(a.Content, a.ContentType, a.FileName)
                    : Results.NotFound();
        }));
    }

    private static IResult Authed(HttpContext ctx, Func<(int Id, string Name), IResult> then)
    {
        var u = UserOf(ctx);
        return u == null ? Results.Unauthorized() : then(u.Value);
    }

    private static async Task<IResult> AuthedAsync(HttpContext ctx, Func<(int Id, string Name), Task<IResult>> then)
    {
        var u = UserOf(ctx);
        return u == null ? Results.Unauthorized() : await then(u.Value);
    }

    private static (int Id, string Name)? UserOf(HttpContext ctx)
    {
        var key = ctx.Request.Headers["X-Redmine-API-Key"].ToString().Trim();
        if (key.Length == 0) key = ctx.Request.Query["key"].ToString().Trim();
        lock (Gate) return key.Length > 0 && Users.TryGetValue(key, out var u) ? u : null;
    }

    private static string UserName(int id)
    {
        if (id == 1) return Users.Values.FirstOrDefault(u => u.Id == 1).Name ?? "관리자";
        return Users.Values.FirstOrDefault(u => u.Id == id).Name ?? $"#{id}";
    }

    private static async Task<JsonObject?> ReadAsync(HttpContext ctx, string root)
    {
        try { return (await JsonNode.ParseAsync(ctx.Request.Body))?[root] as JsonObject; }
        catch { return null; }
    }

    private static string? Str(JsonObject o, string k) => o[k] is JsonValue v ? v.ToString() : null;
    private static int? Int(JsonObject o, string k) => int.TryParse(Str(o, k), out var n) ? n : null;

    /// <summary>
    /// Copies the given fields onto the issue. With a details list (an update) every changed
    /// attribute is logged as {property:"attr", name, old_value, new_value}; uploads become
    /// attachments logged as {property:"attachment"}. Returns an error text for unknown ids.
    /// </summary>
    private static string? Apply(Issue issue, JsonObject f, int userId, List<JsonObject>? details)
    {
        void Set(string name, string? oldV, string? newV)
        {
            if (oldV == newV) return;
            details?.Add(new JsonObject { ["property"] = "attr", ["name"] = name, ["old_value"] = oldV, ["new_value"] = newV });
        }
        static string? IdText(int v) => v == 0 ? null : v.ToString();

        if (Str(f, "subject") is { } subject) { Set("subject", issue.Subject, subject); issue.Subject = subject; }
        if (Str(f, "description") is { } desc) { Set("description", issue.Description, desc); issue.Description = desc; }
        if (Int(f, "status_id") is { } st)
        {
            if (Statuses.All(s => s.Id != st)) return "상태가 올바르지 않습니다";
            Set("status_id", IdText(issue.StatusId), IdText(st)); issue.StatusId = st;
        }
        if (Int(f, "priority_id") is { } pr)
        {
            if (Priorities.All(p => p.Id != pr)) return "우선순위가 올바르지 않습니다";
            Set("priority_id", IdText(issue.PriorityId), IdText(pr)); issue.PriorityId = pr;
        }
        if (Int(f, "tracker_id") is { } tr)
        {
            if (Trackers.All(t => t.Id != tr)) return "유형이 올바르지 않습니다";
            Set("tracker_id", IdText(issue.TrackerId), IdText(tr)); issue.TrackerId = tr;
        }
        // Any assignee id is taken, even one that no user has, whereas the real server refuses an
        // assignee who cannot be assigned in the project.
        if (Int(f, "assigned_to_id") is { } at) { Set("assigned_to_id", IdText(issue.AssignedToId), IdText(at)); issue.AssignedToId = at; }
        // A ratio outside 0 to 100 is clamped here, whereas the real server refuses it with 422.
        if (Int(f, "done_ratio") is { } dr) { Set("done_ratio", issue.DoneRatio.ToString(), dr.ToString()); issue.DoneRatio = Math.Clamp(dr, 0, 100); }
        if (Int(f, "parent_issue_id") is { } pid)
        {
            if (pid != 0 && (pid == issue.Id || !Issues.ContainsKey(pid))) return "상위 일감이 올바르지 않습니다";
            Set("parent_id", IdText(issue.ParentId), IdText(pid)); issue.ParentId = pid;
        }
        // Files come inline as base64 here, whereas the real API takes uploads only as tokens
        // returned by an earlier POST to /uploads.json, so requests in this form work against this
        // stub alone.
        if (f["uploads"] is JsonArray uploads)
            foreach (var up in uploads.OfType<JsonObject>())
            {
                var name = Str(up, "filename") ?? "file";
                byte[] content;
                try { content = Convert.FromBase64String(Str(up, "content") ?? ""); }
                catch (FormatException) { return "첨부 내용이 base64가 아닙니다"; }
                var a = new Attachment(_nextAttachment++, name, Str(up, "content_type") ?? "application/octet-stream", content, userId, DateTime.UtcNow);
                Attachments[a.Id] = a;
                issue.AttachmentIds.Add(a.Id);
                details?.Add(new JsonObject { ["property"] = "attachment", ["name"] = a.Id.ToString(), ["old_value"] = null, ["new_value"] = name });
            }
        issue.UpdatedOn = DateTime.UtcNow;
        return null;
    }

    private static JsonObject Named(int id, string name) => new() { ["id"] = id, ["name"] = name };

    private static JsonObject RelationJson(Relation r) => new()
    {
        ["id"] = r.Id, ["issue_id"] = r.From, ["issue_to_id"] = r.To, ["relation_type"] = r.Type
    };

    private static JsonObject IssueJson(Issue i, string[] include, HttpContext ctx)
    {
        // The real issue JSON also carries start and due dates, estimated hours and is_private,
        // and this stub sends only the fields below.
        var o = new JsonObject
        {
            ["id"] = i.Id,
            ["project"] = Named(1, ProjectName),
            ["tracker"] = Named(i.TrackerId, Trackers.First(t => t.Id == i.TrackerId).Name),
            ["status"] = Named(i.StatusId, Statuses.First(s => s.Id == i.StatusId).Name),
            ["priority"] = Named(i.PriorityId, Priorities.First(p => p.Id == i.PriorityId).Name),
            ["author"] = Named(i.AuthorId, UserName(i.AuthorId)),
            ["subject"] = i.Subject,
            ["description"] = i.Description,
            ["done_ratio"] = i.DoneRatio,
            ["created_on"] = i.CreatedOn.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            ["updated_on"] = i.UpdatedOn.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        };
        if (i.AssignedToId != 0) o["assigned_to"] = Named(i.AssignedToId, UserName(i.AssignedToId));
        if (i.ParentId != 0) o["parent"] = new JsonObject { ["id"] = i.ParentId };
        if (include.Contains("children"))
            o["children"] = new JsonArray(Issues.Values.Where(c => c.ParentId == i.Id).OrderBy(c => c.Id)
                .Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = c.Id, ["tracker"] = Named(c.TrackerId, Trackers.First(t => t.Id == c.TrackerId).Name), ["subject"] = c.Subject
                }).ToArray());
        if (include.Contains("relations"))
            o["relations"] = new JsonArray(Relations.Where(r => r.From == i.Id || r.To == i.Id)
                .Select(r => (JsonNode)RelationJson(r)).ToArray());
        if (include.Contains("attachments"))
        {
            var host = $"{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.PathBase}";
            o["attachments"] = new JsonArray(i.AttachmentIds.Select(id => Attachments[id]).Select(a => (JsonNode)new JsonObject
            {
                ["id"] = a.Id, ["filename"] = a.FileName, ["filesize"] = a.Content.Length, ["content_type"] = a.ContentType,
                ["content_url"] = $"{host}/attachments/download/{a.Id}/{Uri.EscapeDataString(a.FileName)}",
                ["author"] = Named(a.AuthorId, UserName(a.AuthorId)), ["created_on"] = a.CreatedOn.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
            }).ToArray());
        }
        if (include.Contains("journals"))
            o["journals"] = new JsonArray(i.Journals.Select(j => (JsonNode)new JsonObject
            {
                ["id"] = j.Id, ["user"] = Named(j.UserId, UserName(j.UserId)), ["notes"] = j.Notes,
                ["created_on"] = j.CreatedOn.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                ["details"] = new JsonArray(j.Details.Select(d => d.DeepClone()).ToArray())
            }).ToArray());
        return o;
    }

    private static IResult ListIssues(HttpContext ctx)
    {
        var q = ctx.Request.Query;
        lock (Gate)
        {
            IEnumerable<Issue> list = Issues.Values;
            var ids = q["issue_id"].ToString();
            if (ids.Length > 0)
            {
                var wanted = ids.Split(',').Select(s => int.TryParse(s.Trim(), out var n) ? n : 0).ToHashSet();
                list = list.Where(i => wanted.Contains(i.Id));
            }
            var subject = q["subject"].ToString();
            if (subject.StartsWith('~'))
                list = list.Where(i => i.Subject.Contains(subject[1..], StringComparison.OrdinalIgnoreCase));
            else if (subject.Length > 0)
                list = list.Where(i => i.Subject == subject);
            // Without status_id only open issues are listed, as the real server does.
            var status = q["status_id"].ToString();
            if (status is "" or "open") list = list.Where(i => !Statuses.First(s => s.Id == i.StatusId).Closed);
            else if (status == "closed") list = list.Where(i => Statuses.First(s => s.Id == i.StatusId).Closed);
            else if (status != "*" && int.TryParse(status, out var sid)) list = list.Where(i => i.StatusId == sid);
            var sort = q["sort"].ToString();
            // Only updated_on is honoured as a sort key, and any other sort, which the real server
            // would apply, falls back to newest id first.
            list = sort.StartsWith("updated_on")
                ? (sort.EndsWith(":desc") ? list.OrderByDescending(i => i.UpdatedOn).ThenByDescending(i => i.Id) : list.OrderBy(i => i.UpdatedOn))
                : list.OrderByDescending(i => i.Id);
            var all = list.ToList();
            int limit = Math.Clamp(int.TryParse(q["limit"], out var l) ? l : 25, 1, 100);
            int offset = Math.Max(0, int.TryParse(q["offset"], out var off) ? off : 0);
            var page = all.Skip(offset).Take(limit).Select(i => (JsonNode)IssueJson(i, [], ctx)).ToArray();
            return Results.Json(new JsonObject
            {
                ["issues"] = new JsonArray(page), ["total_count"] = all.Count, ["offset"] = offset, ["limit"] = limit
            });
        }
    }
}
