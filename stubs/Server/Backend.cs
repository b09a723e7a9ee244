// Stand-in for the hosted backend's shared plumbing: database access, the catalogue of tables and functions,
// the signed-in user of a request, and running a request as that user (row-level security, auth.uid()).
using System.Text.Json.Nodes;
using Npgsql;
using NpgsqlTypes;

namespace StandIn;

public sealed record Column(string Name, string Type, bool IsTimestamp);
public sealed record TableInfo(string Name, Dictionary<string, Column> Columns, List<string> PrimaryKey);
public sealed record FunctionInfo(string Name, List<(string Name, string Type)> Args, bool ReturnsSet, bool ReturnsVoid);
public sealed record Change(string Table, string Op, JsonObject? Record, JsonObject? OldRecord);

public static class Backend
{
    public static string ConnectionString { get; set; } = "";
    /// <summary>Output JSON keeps '+' and non-ASCII text as they are.</summary>
    public static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static Dictionary<string, TableInfo> Tables { get; private set; } = new();
    public static Dictionary<string, FunctionInfo> Functions { get; private set; } = new();

    /// <summary>User id from "Authorization: Bearer &lt;access token&gt;", null if none or invalid.</summary>
    public static async Task<string?> UserIdAsync(HttpContext ctx)
    {
        var h = ctx.Request.Headers.Authorization.ToString();
        if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        return await UserIdForTokenAsync(h[7..].Trim());
    }

    /// <summary>
    /// Tokens never expire in this stub, because created_at is not checked; a hosted backend's
    /// access tokens are JWTs that carry an expiry.
    /// </summary>
    public static async Task<string?> UserIdForTokenAsync(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        await using var c = await OpenAsync();
        await using var cmd = new NpgsqlCommand("select user_id::text from auth.access_tokens where token = $1 and not refresh", c);
        cmd.Parameters.AddWithValue(token);
        return await cmd.ExecuteScalarAsync() as string;
    }

    public static async Task<NpgsqlConnection> OpenAsync()
    {
        var c = new NpgsqlConnection(ConnectionString);
        await c.OpenAsync();
        return c;
    }

    // Stand-in only pieces: access tokens and change capture for realtime (a hosted backend reads its WAL instead).
    private const string StandInSql = """
        create table if not exists auth.access_tokens (
          token text primary key,
          user_id uuid not null references auth.users (id) on delete cascade,
          session_id uuid not null,
          refresh boolean not null default false,
          created_at timestamptz not null default now());
        create schema if not exists standin;
        create unlogged table if not exists standin.changes (
          id bigserial primary key, txid bigint not null default txid_current(),
          tbl text not null, op text not null, rec jsonb, old jsonb);
        create or replace function standin.capture() returns trigger language plpgsql security definer
        set search_path = pg_catalog, public as $$
        begin
          insert into standin.changes (tbl, op, rec, old) values (tg_table_name, tg_op,
            case when tg_op <> 'DELETE' then to_jsonb(new) end, case when tg_op <> 'INSERT' then to_jsonb(old) end);
          perform pg_notify('standin_changes', txid_current()::text);
          return null;
        end $$;
        create or replace function standin.take_changes() returns table (tbl text, op text, rec jsonb, old jsonb)
        language sql security definer set search_path = pg_catalog, public as $$
          with d as (delete from standin.changes where txid = txid_current() returning *)
          select tbl, op, rec, old from d order by id
        $$;
        grant usage on schema standin to anon, authenticated;
        grant execute on function standin.take_changes() to anon, authenticated;
        do $$ declare t text; begin
          for t in select tablename from pg_tables where schemaname = 'public' loop
            execute format('drop trigger if exists zz_standin_capture on public.%I', t);
            execute format('create trigger zz_standin_capture after insert or update or delete on public.%I for each row execute function standin.capture()', t);
          end loop;
        end $$;
        """;

    /// <summary>Runs the schema file (when given), installs the stand-in pieces and reads the catalogue.</summary>
    public static async Task SetUpAsync(string? schemaSql)
    {
        await using var c = await OpenAsync();
        if (!string.IsNullOrEmpty(schemaSql))
            await using (var cmd = new NpgsqlCommand(schemaSql, c)) await cmd.ExecuteNonQueryAsync();
        await using (var cmd = new NpgsqlCommand(StandInSql, c)) await cmd.ExecuteNonQueryAsync();
        await LoadCatalogueAsync(c);
    }

    private static async Task LoadCatalogueAsync(NpgsqlConnection c)
    {
        var tables = new Dictionary<string, TableInfo>();
        await using (var cmd = new NpgsqlCommand("""
            select cl.relname, a.attname, format_type(a.atttypid, a.atttypmod), a.atttypid = 'timestamptz'::regtype
            from pg_class cl join pg_namespace n on n.oid = cl.relnamespace join pg_attribute a on a.attrelid = cl.oid
            where n.nspname = 'public' and cl.relkind = 'r' and a.attnum > 0 and not a.attisdropped
            order by cl.relname, a.attnum
            """, c))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
            {
                var t = r.GetString(0);
                if (!tables.TryGetValue(t, out var info)) tables[t] = info = new TableInfo(t, new(), new());
                info.Columns[r.GetString(1)] = new Column(r.GetString(1), r.GetString(2), r.GetBoolean(3));
            }
        await using (var cmd = new NpgsqlCommand("""
            select cl.relname, a.attname from pg_index i join pg_class cl on cl.oid = i.indrelid
            join pg_namespace n on n.oid = cl.relnamespace join pg_attribute a on a.attrelid = cl.oid and a.attnum = any(i.indkey)
            where i.indisprimary and n.nspname = 'public' order by cl.relname, array_position(i.indkey::int2[], a.attnum)
            """, c))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                if (tables.TryGetValue(r.GetString(0), out var info)) info.PrimaryKey.Add(r.GetString(1));
        var fns = new Dictionary<string, FunctionInfo>();
        await using (var cmd = new NpgsqlCommand("""
            select p.proname, coalesce(p.proargnames, '{}'), array(select format_type(t, null) from unnest(p.proargtypes) t),
                   p.proretset, p.prorettype = 'void'::regtype
            from pg_proc p join pg_namespace n on n.oid = p.pronamespace
            where n.nspname = 'public' and p.prokind = 'f' and p.prorettype <> 'trigger'::regtype
            """, c))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
            {
                var names = r.GetFieldValue<string[]>(1);
                var types = r.GetFieldValue<string[]>(2);
                var args = types.Select((t, i) => (i < names.Length ? names[i] : $"arg{i}", t)).ToList();
                fns[r.GetString(0)] = new FunctionInfo(r.GetString(0), args, r.GetBoolean(3), r.GetBoolean(4));
            }
        Tables = tables;
        Functions = fns;
    }

    public static string Quote(string ident) => "\"" + ident.Replace("\"", "\"\"") + "\"";

    /// <summary>The one timestamp text form every response uses (UTC, microseconds).</summary>
    public static string FormatTimestamp(DateTimeOffset t) =>
        t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Rewrites a row's timestamptz values into <see cref="FormatTimestamp"/>.</summary>
    public static JsonObject Normalize(TableInfo t, JsonObject row)
    {
        foreach (var col in t.Columns.Values.Where(c => c.IsTimestamp))
            if (row[col.Name] is JsonValue v && v.TryGetValue<string>(out var s)
                && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var d))
                row[col.Name] = FormatTimestamp(d);
        return row;
    }

    public static NpgsqlCommand Command(NpgsqlConnection c, NpgsqlTransaction? tx, string sql, IEnumerable<object?>? args = null)
    {
        var cmd = new NpgsqlCommand(sql, c, tx);
        foreach (var a in args ?? [])
            cmd.Parameters.Add(a switch
            {
                null => new NpgsqlParameter { Value = DBNull.Value, NpgsqlDbType = NpgsqlDbType.Text },
                string[] arr => new NpgsqlParameter { Value = arr, NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Text },
                _ => new NpgsqlParameter { Value = a.ToString(), NpgsqlDbType = NpgsqlDbType.Text },
            });
        return cmd;
    }

    /// <summary>Sets the request's user (null = anon) for the open transaction.</summary>
    public static async Task SetUserAsync(NpgsqlConnection c, NpgsqlTransaction tx, string? uid)
    {
        // Only the sub claim is set here. PostgREST also sets request.jwt.claims with the whole
        // token, so SQL that reads other claims from it gets nothing in this stub.
        await using var cmd = Command(c, tx,
            "select set_config('request.jwt.claim.sub', $1, true), set_config('role', $2, true), set_config('TimeZone', 'UTC', true)",
            [uid ?? "", uid == null ? "anon" : "authenticated"]);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs <paramref name="body"/> in one transaction as <paramref name="uid"/>, then pushes the rows the
    /// transaction inserted, updated or deleted to the realtime subscribers allowed to see them.
    /// </summary>
    public static async Task<T> RunAsUserAsync<T>(string? uid, Func<NpgsqlConnection, NpgsqlTransaction, Task<T>> body)
    {
        await using var c = await OpenAsync();
        await using var tx = await c.BeginTransactionAsync();
        await SetUserAsync(c, tx, uid);
        var result = await body(c, tx);
        List<Change> changes;
        await using (var cmd = Command(c, tx, "select tbl, op, rec::text, old::text from standin.take_changes()"))
            changes = await ReadChangesAsync(cmd);
        // A deleted row can only be re-selected before the delete commits; the others after.
        var outgoing = await Realtime.MatchAsync(changes, deletes: true);
        await tx.CommitAsync();
        outgoing.AddRange(await Realtime.MatchAsync(changes, deletes: false));
        await Realtime.SendAsync(outgoing);
        return result;
    }

    private static async Task<List<Change>> ReadChangesAsync(NpgsqlCommand cmd)
    {
        var changes = new List<Change>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            if (!Tables.TryGetValue(r.GetString(0), out var t)) continue;
            JsonObject? Row(int i) => r.IsDBNull(i) ? null : Normalize(t, JsonNode.Parse(r.GetString(i))!.AsObject());
            changes.Add(new Change(t.Name, r.GetString(1), Row(2), Row(3)));
        }
        return changes;
    }

    /// <summary>
    /// Pushes inserts and updates committed outside the server's own requests (e.g. a release row an administrator
    /// writes with psql). A request takes its own changes before it commits, so only those others are left here.
    /// </summary>
    public static async Task ListenAsync(CancellationToken stopping)
    {
        try
        {
            await using var c = await OpenAsync();
            var pending = new System.Collections.Concurrent.ConcurrentQueue<string>();
            c.Notification += (_, e) => pending.Enqueue(e.Payload);
            await using (var listen = Command(c, null, "listen standin_changes")) await listen.ExecuteNonQueryAsync();
            while (!stopping.IsCancellationRequested)
            {
                await c.WaitAsync(stopping);
                while (pending.TryDequeue(out var txid))
                {
                    await using var cmd = Command(c, null, """
                        with d as (delete from standin.changes where txid = $1::bigint returning *)
                        select tbl, op, rec::text, old::text from d order by id
                        """, [txid]);
                    await Realtime.SendAsync(await Realtime.MatchAsync(await ReadChangesAsync(cmd), deletes: false));
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (NpgsqlException) { }
    }

    public static void Map(WebApplication app)
    {
        Rest.Map(app);
        Auth.Map(app);
        Realtime.Map(app);
    }
}
