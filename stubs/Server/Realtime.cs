// Stand-in for the hosted backend's realtime service: a websocket at /realtime/v1/websocket speaking the simple
// subscribe/change protocol of notes/wire.md. Each change is pushed only to subscribers whose user can select
// the row (checked by re-selecting it as that user).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class Realtime
{
    private sealed record Subscription(string Topic, string Table, string Event, string? FilterColumn, string? FilterValue, string? UserId);

    private sealed class Connection(WebSocket socket, string? userId)
    {
        public WebSocket Socket { get; } = socket;
        public string? UserId { get; } = userId;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public ConcurrentDictionary<string, Subscription> Subscriptions { get; } = new();
    }

    public sealed record Outgoing(int Order, object Target, string Message);

    private static readonly ConcurrentDictionary<Connection, byte> Connections = new();

    public static void Map(WebApplication app) => app.Map("/realtime/v1/websocket", async ctx =>
    {
        var stopping = app.Lifetime.ApplicationStopping;
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        var uid = await Backend.UserIdForTokenAsync(ctx.Request.Query["token"].ToString());
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var conn = new Connection(ws, uid);
        Connections[conn] = 0;
        try { await ReceiveLoopAsync(conn, stopping); }
        catch (WebSocketException) { }
        catch (OperationCanceledException) { }
        finally { Connections.TryRemove(conn, out _); }
    });

    private static async Task ReceiveLoopAsync(Connection conn, CancellationToken stopping)
    {
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        while (conn.Socket.State == WebSocketState.Open)
        {
            var r = await conn.Socket.ReceiveAsync(buffer, stopping);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                await conn.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return;
            }
            message.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            var text = Encoding.UTF8.GetString(message.ToArray());
            message.SetLength(0);
            JsonObject? msg;
            try { msg = JsonNode.Parse(text) as JsonObject; } catch { continue; }
            if (msg != null) await HandleAsync(conn, msg);
        }
    }

    private static async Task HandleAsync(Connection conn, JsonObject msg)
    {
        var type = (string?)msg["type"];
        var topic = (string?)msg["topic"] ?? "";
        if (type == "unsubscribe") { conn.Subscriptions.TryRemove(topic, out _); return; }
        if (type != "subscribe") return;
        var reply = new JsonObject { ["topic"] = topic, ["ref"] = msg["ref"]?.DeepClone() };
        var table = (string?)msg["table"] ?? "";
        var filter = (string?)msg["filter"];
        string? col = null, val = null;
        if (!string.IsNullOrEmpty(filter))
        {
            // Only the "column=eq.value" filter form is accepted; any other filter makes the
            // subscription fail.
            var eq = filter.IndexOf("=eq.", StringComparison.Ordinal);
            if (eq > 0) (col, val) = (filter[..eq], filter[(eq + 4)..]);
        }
        var token = (string?)msg["token"];
        var uid = string.IsNullOrEmpty(token) ? conn.UserId : await Backend.UserIdForTokenAsync(token);
        if (!Backend.Tables.TryGetValue(table, out var t) || (col != null && !t.Columns.ContainsKey(col))
            || (!string.IsNullOrEmpty(filter) && col == null))
        {
            reply["type"] = "error";
            reply["message"] = $"cannot subscribe to {table} ({filter})";
        }
        else
        {
            conn.Subscriptions[topic] = new Subscription(topic, table, ((string?)msg["event"] ?? "*").ToUpperInvariant(), col, val, uid);
            reply["type"] = "subscribed";
        }
        await SendOneAsync(conn, reply.ToJsonString());
    }

    /// <summary>Matches changes (only deletes, or only the others) to subscriptions whose user may see the row.</summary>
    public static async Task<List<Outgoing>> MatchAsync(List<Change> changes, bool deletes)
    {
        var result = new List<Outgoing>();
        if (Connections.IsEmpty) return result;
        for (var i = 0; i < changes.Count; i++)
        {
            var ch = changes[i];
            if ((ch.Op == "DELETE") != deletes) continue;
            var row = ch.Op == "DELETE" ? ch.OldRecord : ch.Record;
            if (row == null) continue;
            var visible = new Dictionary<string, bool>();
            foreach (var conn in Connections.Keys)
                foreach (var sub in conn.Subscriptions.Values)
                {
                    if (sub.Table != ch.Table || (sub.Event != "*" && sub.Event != ch.Op)) continue;
                    if (sub.FilterColumn != null && JsonText(row[sub.FilterColumn]) != sub.FilterValue) continue;
                    var key = sub.UserId ?? "";
                    if (!visible.TryGetValue(key, out var ok)) visible[key] = ok = await VisibleAsync(sub.UserId, ch.Table, row);
                    if (!ok) continue;
                    var message = new JsonObject
                    {
                        ["type"] = "change", ["topic"] = sub.Topic, ["table"] = ch.Table, ["event"] = ch.Op,
                        ["record"] = ch.Record?.DeepClone(), ["old_record"] = ch.OldRecord?.DeepClone(),
                    };
                    result.Add(new Outgoing(i, conn, message.ToJsonString(Backend.JsonOptions)));
                }
        }
        return result;
    }

    public static async Task SendAsync(List<Outgoing> outgoing)
    {
        foreach (var o in outgoing.OrderBy(o => o.Order))
            await SendOneAsync((Connection)o.Target, o.Message);
    }

    private static string? JsonText(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n?.ToJsonString();

    private static async Task<bool> VisibleAsync(string? uid, string table, JsonObject row)
    {
        var t = Backend.Tables[table];
        if (t.PrimaryKey.Count == 0) return false;
        var pk = string.Join(", ", t.PrimaryKey.Select(Backend.Quote));
        try
        {
            await using var c = await Backend.OpenAsync();
            await using var tx = await c.BeginTransactionAsync();
            await Backend.SetUserAsync(c, tx, uid);
            await using var cmd = Backend.Command(c, tx,
                $"select exists (select 1 from public.{Backend.Quote(t.Name)} where ({pk}) = (select {pk} from json_populate_record(null::public.{Backend.Quote(t.Name)}, $1::json)))",
                [row.ToJsonString()]);
            return await cmd.ExecuteScalarAsync() is true;
        }
        catch (Npgsql.PostgresException) { return false; }
    }

    private static async Task SendOneAsync(Connection conn, string text)
    {
        await conn.SendLock.WaitAsync();
        try
        {
            if (conn.Socket.State == WebSocketState.Open)
                await conn.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { conn.SendLock.Release(); }
    }
}
