// Stand-in for the hosted backend's REST API (/rest/v1/<table>, /rest/v1/rpc/<fn>), PostgREST forms only as
// far as the app uses them. Identifiers are checked against the catalogue and quoted; values go as parameters.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;

namespace StandIn;

public static class Rest
{
    private sealed class BadRequest(string message, int status = 400, string code = "PGRST100") : Exception(message)
    {
        public int Status { get; } = status;
        public string Code { get; } = code;
    }

    private static readonly string[] Reserved = ["select", "order", "limit", "offset", "on_conflict", "columns"];

    public static void Map(WebApplication app)
    {
        // Functions can only be called by POST here, while PostgREST also accepts GET for them.
        app.MapPost("/rest/v1/rpc/{fn}", (HttpContext ctx, string fn) => Handle(ctx, () => RpcAsync(ctx, fn)));
        app.MapMethods("/rest/v1/{table}", ["GET", "POST", "PATCH", "DELETE"],
            (HttpContext ctx, string table) => Handle(ctx, () => TableAsync(ctx, table)));
    }

    private static async Task<IResult> Handle(HttpContext ctx, Func<Task<IResult>> work)
    {
        try { return await work(); }
        catch (BadRequest e) { return Error(e.Status, e.Code, e.Message); }
        catch (PostgresException e)
        {
            var status = e.SqlState switch
            {
                "42501" => ctx.Request.Headers.Authorization.Count == 0 ? 401 : 403,
                "23505" or "23503" => 409,
                "P0001" or "22P02" or "23502" or "23514" or "22007" or "22008" or "42804" => 400,
                _ => 400,
            };
            return Error(status, e.SqlState, e.MessageText);
        }
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { code, message, details = (string?)null, hint = (string?)null }, statusCode: status);

    private static IResult Json(string json, int status = 200) =>
        Results.Content(json, "application/json; charset=utf-8", Encoding.UTF8, status);

    /// <summary>Query pairs decoded without turning '+' into a space (timestamps carry "+00:00").</summary>
    private static List<(string Key, string Value)> QueryPairs(HttpContext ctx)
    {
        var q = ctx.Request.QueryString.Value ?? "";
        return q.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p =>
        {
            var i = p.IndexOf('=');
            return i < 0 ? (Uri.UnescapeDataString(p), "") : (Uri.UnescapeDataString(p[..i]), Uri.UnescapeDataString(p[(i + 1)..]));
        }).ToList();
    }

    private static TableInfo TableOf(string name) =>
        Backend.Tables.TryGetValue(name, out var t) ? t : throw new BadRequest($"relation \"public.{name}\" does not exist", 404, "42P01");

    private static Column ColumnOf(TableInfo t, string name) =>
        t.Columns.TryGetValue(name.Trim(), out var c) ? c
            : throw new BadRequest($"column {t.Name}.{name} does not exist", 400, "42703");

    private static async Task<IResult> TableAsync(HttpContext ctx, string table)
    {
        var t = TableOf(table);
        var query = QueryPairs(ctx);
        var prefer = ctx.Request.Headers["Prefer"].ToString();
        var representation = prefer.Contains("return=representation");
        var args = new List<object?>();
        var where = Where(t, query, args);
        var uid = await Backend.UserIdAsync(ctx);
        var method = ctx.Request.Method;

        if (method == "GET")
        {
            var cols = query.FirstOrDefault(p => p.Key == "select").Value;
            // Only plain column names are understood in select. Embedded resources, renames and
            // casts, which PostgREST supports, end in a "column does not exist" error.
            var list = string.IsNullOrEmpty(cols) || cols.Trim() == "*" ? "t.*"
                : string.Join(", ", cols.Split(',').Select(c => "t." + Backend.Quote(ColumnOf(t, c).Name)));
            var sql = new StringBuilder($"select {list} from public.{Backend.Quote(t.Name)} as t{where}");
            var order = query.FirstOrDefault(p => p.Key == "order").Value;
            if (!string.IsNullOrEmpty(order)) sql.Append(" order by ").Append(OrderBy(t, order));
            var (limit, offset) = Window(ctx, query);
            if (limit != null) sql.Append(" limit ").Append(limit.Value);
            if (offset != null) sql.Append(" offset ").Append(offset.Value);
            var json = await Backend.RunAsUserAsync(uid, (c, tx) => AggregateAsync(c, tx, t, $"with w as ({sql}) ", args));
            var count = JsonNode.Parse(json)!.AsArray().Count;
            // The total after the slash is always "*", because a Prefer count option is ignored
            // here, unlike PostgREST, which reports the count when asked.
            ctx.Response.Headers["Content-Range"] = count == 0 ? "*/*" : $"{offset ?? 0}-{(offset ?? 0) + count - 1}/*";
            return Json(json);
        }

        var returning = representation ? " returning t.*" : "";
        if (method == "DELETE")
        {
            var sql = $"delete from public.{Backend.Quote(t.Name)} as t{where}{returning}";
            return await WriteAsync(uid, t, sql, args, representation, 200);
        }

        var body = await JsonNode.ParseAsync(ctx.Request.Body) ?? throw new BadRequest("empty body");
        if (method == "PATCH")
        {
            var obj = body as JsonObject ?? throw new BadRequest("PATCH body must be a JSON object");
            var keys = obj.Select(p => ColumnOf(t, p.Key).Name).ToList();
            if (keys.Count == 0) return representation ? Json("[]") : Results.NoContent();
            args.Add(obj.ToJsonString());
            var list = string.Join(", ", keys.Select(Backend.Quote));
            var sql = $"update public.{Backend.Quote(t.Name)} as t set ({list}) = (select {list} from json_populate_record(null::public.{Backend.Quote(t.Name)}, ${args.Count}::json)){where}{returning}";
            return await WriteAsync(uid, t, sql, args, representation, 200);
        }

        // POST: insert, or upsert with resolution=merge-duplicates / ignore-duplicates.
        var rows = body is JsonArray a ? a : new JsonArray(body.DeepClone());
        var columns = rows.OfType<JsonObject>().SelectMany(o => o.Select(p => p.Key)).Distinct().Select(k => ColumnOf(t, k).Name).ToList();
        if (columns.Count == 0) throw new BadRequest("nothing to insert");
        var insertArgs = new List<object?> { rows.ToJsonString() };
        var collist = string.Join(", ", columns.Select(Backend.Quote));
        var insert = new StringBuilder($"insert into public.{Backend.Quote(t.Name)} as t ({collist}) select {collist} from json_populate_recordset(null::public.{Backend.Quote(t.Name)}, $1::json)");
        if (prefer.Contains("resolution="))
        {
            var conflictParam = query.FirstOrDefault(p => p.Key == "on_conflict").Value;
            var conflict = string.IsNullOrEmpty(conflictParam) ? t.PrimaryKey : conflictParam.Split(',').Select(c => ColumnOf(t, c).Name).ToList();
            var set = columns.Except(conflict).ToList();
            insert.Append($" on conflict ({string.Join(", ", conflict.Select(Backend.Quote))}) do ");
            insert.Append(prefer.Contains("ignore-duplicates") || set.Count == 0 ? "nothing"
                : "update set " + string.Join(", ", set.Select(c => $"{Backend.Quote(c)} = excluded.{Backend.Quote(c)}")));
        }
        insert.Append(returning);
        return await WriteAsync(uid, t, insert.ToString(), insertArgs, representation, 201);
    }

    private static async Task<IResult> WriteAsync(string? uid, TableInfo t, string sql, List<object?> args, bool representation, int status)
    {
        if (!representation)
        {
            await Backend.RunAsUserAsync(uid, async (c, tx) =>
            {
                await using var cmd = Backend.Command(c, tx, sql, args);
                return await cmd.ExecuteNonQueryAsync();
            });
            return status == 201 ? Results.StatusCode(201) : Results.NoContent();
        }
        var json = await Backend.RunAsUserAsync(uid, (c, tx) => AggregateAsync(c, tx, t, $"with w as ({sql}) ", args));
        return Json(json, status);
    }

    /// <summary>Runs "with w as (...)" and returns w's rows as a JSON array in the response format.</summary>
    private static async Task<string> AggregateAsync(NpgsqlConnection c, NpgsqlTransaction tx, TableInfo t, string with, List<object?> args)
    {
        await using var cmd = Backend.Command(c, tx, with + "select coalesce(json_agg(w), '[]'::json)::text from w", args);
        var text = (string)(await cmd.ExecuteScalarAsync())!;
        var arr = JsonNode.Parse(text)!.AsArray();
        foreach (var row in arr.OfType<JsonObject>()) Backend.Normalize(t, row);
        return arr.ToJsonString(Backend.JsonOptions);
    }

    private static (int? Limit, int? Offset) Window(HttpContext ctx, List<(string Key, string Value)> query)
    {
        int? limit = int.TryParse(query.FirstOrDefault(p => p.Key == "limit").Value, out var l) ? l : null;
        int? offset = int.TryParse(query.FirstOrDefault(p => p.Key == "offset").Value, out var o) ? o : null;
        var range = ctx.Request.Headers["Range"].ToString().Split('-');
        if (range.Length == 2 && int.TryParse(range[0], out var from))
        {
            offset ??= from;
            if (int.TryParse(range[1], out var to)) limit ??= to - from + 1;
        }
        return (limit, offset);
    }

    private static string OrderBy(TableInfo t, string order) => string.Join(", ", order.Split(',').Select(term =>
    {
        var parts = term.Trim().Split('.');
        var sql = "t." + Backend.Quote(ColumnOf(t, parts[0]).Name);
        foreach (var p in parts.Skip(1))
            sql += p switch
            {
                "asc" => " asc", "desc" => " desc", "nullsfirst" => " nulls first", "nullslast" => " nulls last",
                _ => throw new BadRequest($"bad order term \"{term}\""),
            };
        return sql;
    }));

    private static string Where(TableInfo t, List<(string Key, string Value)> query, List<object?> args)
    {
        // Every query key that is not reserved is taken as a column name. PostgREST's or= and and=
        // groups therefore fail here with "column does not exist".
        var conds = query.Where(p => !Reserved.Contains(p.Key)).Select(p => Condition(t, ColumnOf(t, p.Key), p.Value, args)).ToList();
        return conds.Count == 0 ? "" : " where " + string.Join(" and ", conds);
    }

    private static string Condition(TableInfo t, Column col, string filter, List<object?> args)
    {
        var negate = filter.StartsWith("not.");
        if (negate) filter = filter[4..];
        var dot = filter.IndexOf('.');
        if (dot < 0) throw new BadRequest($"bad filter \"{filter}\"");
        var op = filter[..dot];
        var value = filter[(dot + 1)..];
        var lhs = "t." + Backend.Quote(col.Name);
        string Param(object v) { args.Add(v); return "$" + args.Count; }
        // Only these operators are handled. PostgREST's others, such as cs, cd and fts, give an
        // "unknown operator" 400 here.
        var sql = op switch
        {
            "eq" => $"{lhs} = {Param(value)}::{col.Type}",
            "neq" => $"{lhs} <> {Param(value)}::{col.Type}",
            "lt" => $"{lhs} < {Param(value)}::{col.Type}",
            "lte" => $"{lhs} <= {Param(value)}::{col.Type}",
            "gt" => $"{lhs} > {Param(value)}::{col.Type}",
            "gte" => $"{lhs} >= {Param(value)}::{col.Type}",
            "like" => $"{lhs}::text like {Param(value.Replace('*', '%'))}",
            "ilike" => $"{lhs}::text ilike {Param(value.Replace('*', '%'))}",
            "is" => value switch
            {
                "null" => $"{lhs} is null", "true" => $"{lhs} is true", "false" => $"{lhs} is false",
                _ => throw new BadRequest($"bad is value \"{value}\""),
            },
            "in" => $"{lhs} = any({Param(InList(value))}::{col.Type}[])",
            _ => throw new BadRequest($"unknown operator \"{op}\""),
        };
        return negate ? $"not ({sql})" : sql;
    }

    /// <summary>Parses "(a,b,"c d")" into its values.</summary>
    private static string[] InList(string value)
    {
        if (!value.StartsWith('(') || !value.EndsWith(')')) throw new BadRequest($"bad in list \"{value}\"");
        var items = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false, wasQuoted = false;
        var body = value[1..^1];
        for (var i = 0; i < body.Length; i++)
        {
            var ch = body[i];
            if (quoted)
            {
                if (ch == '\\' && i + 1 < body.Length) cur.Append(body[++i]);
                else if (ch == '"') quoted = false;
                else cur.Append(ch);
            }
            else if (ch == '"') { quoted = true; wasQuoted = true; }
            else if (ch == ',') { items.Add(cur.ToString()); cur.Clear(); wasQuoted = false; }
            else cur.Append(ch);
        }
        if (body.Length > 0 || wasQuoted) items.Add(cur.ToString());
        return items.ToArray();
    }

    private static async Task<IResult> RpcAsync(HttpContext ctx, string name)
    {
        if (!Backend.Functions.TryGetValue(name, out var fn))
            throw new BadRequest($"function public.{name} does not exist", 404, "PGRST202");
        var body = ctx.Request.ContentLength == 0 ? null : await JsonNode.ParseAsync(ctx.Request.Body);
        var given = body as JsonObject ?? new JsonObject();
        var args = new List<object?>();
        var named = new List<string>();
        foreach (var (argName, type) in fn.Args)
        {
            if (!given.TryGetPropertyValue(argName, out var v)) continue;
            args.Add(v == null ? null : v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString());
            named.Add($"{Backend.Quote(argName)} => ${args.Count}::{type}");
        }
        var call = $"public.{Backend.Quote(fn.Name)}({string.Join(", ", named)})";
        var uid = await Backend.UserIdAsync(ctx);
        var sql = fn.ReturnsSet ? $"select coalesce(json_agg(r), '[]'::json)::text from (select * from {call}) r"
            : fn.ReturnsVoid ? $"select {call}::text" : $"select to_json({call})::text";
        var json = await Backend.RunAsUserAsync(uid, async (c, tx) =>
        {
            await using var cmd = Backend.Command(c, tx, sql, args);
            return await cmd.ExecuteScalarAsync() as string;
        });
        return fn.ReturnsVoid ? Results.NoContent() : Json(json ?? "null");
    }
}
