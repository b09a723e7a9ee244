// Stand-in for the backend's C# client library (realtime part): one websocket to {ws url}/realtime/v1/websocket,
// channels that subscribe to a table's changes and call their handlers with the changed row. The socket
// reconnects with backoff and rejoins the joined channels; it reconnects with the new token after sign-in/out.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Postgrest;
using Postgrest.Models;
using Supabase.Realtime.Constants;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;

namespace Supabase.Realtime.Constants
{
    public enum SocketState { Open, Reconnect, Error }
}

namespace Supabase.Realtime.PostgresChanges
{
    public class PostgresChangesOptions(string schema, string table, PostgresChangesOptions.ListenType eventType = PostgresChangesOptions.ListenType.All, string? filter = null)
    {
        public enum ListenType { All, Inserts, Updates, Deletes }
        public string Schema { get; } = schema;
        public string Table { get; } = table;
        public ListenType Event { get; } = eventType;
        public string? Filter { get; } = filter;
    }

    /// <summary>One change pushed by the server: the new row (INSERT/UPDATE) and the old row (UPDATE/DELETE).</summary>
    public class PostgresChangesResponse(string eventType, JsonObject? record, JsonObject? oldRecord)
    {
        public string Event { get; } = eventType;

        /// <summary>The new row; on DELETE the old one, so delete handlers can read its id.</summary>
        public T? Model<T>() where T : BaseModel, new() =>
            (Event == "DELETE" ? oldRecord : record ?? oldRecord) is { } o ? ModelMap.FromJson<T>(o) : null;

        /// <summary>
        /// Model&lt;T&gt; above gives the old row for a DELETE in this stub, whereas the library's
        /// Model&lt;T&gt; reads only the new record, which is null on DELETE; code run against the
        /// library must use OldModel&lt;T&gt; for deletes.
        /// </summary>
        public T? OldModel<T>() where T : BaseModel, new() => oldRecord is { } o ? ModelMap.FromJson<T>(o) : null;
    }
}

namespace Supabase.Realtime.Interfaces
{
    public interface IRealtimeClient<TSocket, TChannel>
    {
        TChannel Channel(string channelName);
        void AddStateChangedHandler(Action<IRealtimeClient<TSocket, TChannel>, SocketState> handler);
    }

    public interface IRealtimeChannel
    {
        IRealtimeChannel Register(PostgresChangesOptions options);
        void AddPostgresChangeHandler(PostgresChangesOptions.ListenType listenType, Action<IRealtimeChannel, PostgresChangesResponse> handler);
        Task<IRealtimeChannel> Subscribe(int timeoutMs = 10000);
        IRealtimeChannel Unsubscribe();
    }
}

namespace Supabase.Realtime
{
    /// <summary>One websocket connection; outgoing messages are queued so they leave in call order.</summary>
    public sealed class RealtimeSocket
    {
        private readonly ClientWebSocket _ws = new();
        private readonly System.Threading.Channels.Channel<string> _out = System.Threading.Channels.Channel.CreateUnbounded<string>();

        internal async Task ConnectAsync(Uri uri, CancellationToken ct)
        {
            await _ws.ConnectAsync(uri, ct);
            _ = Task.Run(async () =>
            {
                try
                {
                    await foreach (var text in _out.Reader.ReadAllAsync())
                        await _ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception) { Abort(); }
            });
        }

        internal void Send(JsonObject message) => _out.Writer.TryWrite(message.ToJsonString());

        /// <summary>Next text message, or null once the socket is closed.</summary>
        internal async Task<string?> ReceiveAsync()
        {
            var buffer = new byte[16384];
            using var ms = new MemoryStream();
            while (true)
            {
                var r = await _ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buffer, 0, r.Count);
                if (r.EndOfMessage) return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        internal void Abort()
        {
            _out.Writer.TryComplete();
            _ws.Abort();
        }
    }

    public class RealtimeChannel : IRealtimeChannel
    {
        private readonly RealtimeClient _client;
        private readonly List<(PostgresChangesOptions.ListenType Type, Action<IRealtimeChannel, PostgresChangesResponse> Handler)> _handlers = new();
        internal TaskCompletionSource<bool> Joined = new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal RealtimeChannel(RealtimeClient client, string topic) { _client = client; Topic = topic; }

        public string Topic { get; }
        internal PostgresChangesOptions? Options { get; private set; }

        public IRealtimeChannel Register(PostgresChangesOptions options) { Options = options; return this; }

        public void AddPostgresChangeHandler(PostgresChangesOptions.ListenType listenType, Action<IRealtimeChannel, PostgresChangesResponse> handler)
        {
            lock (_handlers) _handlers.Add((listenType, handler));
        }

        public Task<IRealtimeChannel> Subscribe(int timeoutMs = 10000) => _client.JoinAsync(this, timeoutMs);

        public IRealtimeChannel Unsubscribe() { _client.Leave(this); return this; }

        /// <summary>
        /// Unlike the library, which speaks the Phoenix protocol to the realtime server (phx_join
        /// messages and periodic heartbeats), this stub sends its own subscribe and unsubscribe
        /// JSON and no heartbeat.
        /// </summary>
        internal JsonObject SubscribeMessage(string reference) => new()
        {
            ["type"] = "subscribe", ["topic"] = Topic, ["schema"] = Options?.Schema ?? "public", ["table"] = Options?.Table,
            ["event"] = (Options?.Event ?? PostgresChangesOptions.ListenType.All) switch
            {
                PostgresChangesOptions.ListenType.Inserts => "INSERT",
                PostgresChangesOptions.ListenType.Updates => "UPDATE",
                PostgresChangesOptions.ListenType.Deletes => "DELETE",
                _ => "*",
            },
            ["filter"] = Options?.Filter, ["ref"] = reference,
        };

        internal void Dispatch(PostgresChangesResponse change)
        {
            var wanted = change.Event switch
            {
                "INSERT" => PostgresChangesOptions.ListenType.Inserts,
                "UPDATE" => PostgresChangesOptions.ListenType.Updates,
                _ => PostgresChangesOptions.ListenType.Deletes,
            };
            List<Action<IRealtimeChannel, PostgresChangesResponse>> targets;
            lock (_handlers)
                targets = _handlers.Where(h => h.Type == wanted || h.Type == PostgresChangesOptions.ListenType.All).Select(h => h.Handler).ToList();
            foreach (var h in targets)
                try { h(this, change); } catch (Exception) { } // a faulty handler must not stop the socket
        }
    }

    public class RealtimeClient : IRealtimeClient<RealtimeSocket, RealtimeChannel>
    {
        private static readonly int[] BackoffMs = { 1000, 2000, 5000, 10000 };
        private readonly string _url, _key;
        private readonly Func<string?> _token;
        private readonly object _gate = new();
        private readonly List<RealtimeChannel> _joined = new();
        private readonly List<Action<IRealtimeClient<RealtimeSocket, RealtimeChannel>, SocketState>> _stateHandlers = new();
        private readonly TaskCompletionSource _firstAttempt = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private RealtimeSocket? _socket;
        private bool _started, _tokenSwitch;
        private int _ref;

        internal RealtimeClient(string url, string key, Func<string?> token)
        {
            _url = url.TrimEnd('/');
            _key = key;
            _token = token;
        }

        /// <summary>
        /// Each call makes a new channel whose topic is the bare name; the library prefixes the
        /// name with realtime: and hands back the channel it already holds for that topic.
        /// </summary>
        public RealtimeChannel Channel(string channelName) => new(this, channelName);

        public void AddStateChangedHandler(Action<IRealtimeClient<RealtimeSocket, RealtimeChannel>, SocketState> handler)
        {
            lock (_stateHandlers) _stateHandlers.Add(handler);
        }

        private void Raise(SocketState state)
        {
            List<Action<IRealtimeClient<RealtimeSocket, RealtimeChannel>, SocketState>> handlers;
            lock (_stateHandlers) handlers = _stateHandlers.ToList();
            foreach (var h in handlers)
                try { h(this, state); } catch (Exception) { }
        }

        /// <summary>Starts the connection loop and waits for its first attempt (at most 5 s).</summary>
        internal Task ConnectAsync()
        {
            lock (_gate)
            {
                if (!_started) { _started = true; _ = Task.Run(RunAsync); }
            }
            return Task.WhenAny(_firstAttempt.Task, Task.Delay(5000));
        }

        /// <summary>The access token changed: reconnect so the server sees the new user.</summary>
        internal void Reauthenticate()
        {
            RealtimeSocket? old;
            lock (_gate) { old = _socket; _socket = null; _tokenSwitch |= old != null; }
            old?.Abort();
        }

        private Uri SocketUri(string token)
        {
            var baseUrl = _url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" + _url[8..]
                : _url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "ws://" + _url[7..] : _url;
            return new Uri($"{baseUrl}/realtime/v1/websocket?apikey={Uri.EscapeDataString(_key)}&token={Uri.EscapeDataString(token)}");
        }

        private async Task RunAsync()
        {
            var failures = 0;
            while (true)
            {
                var socket = new RealtimeSocket();
                var token = _token() ?? _key;
                try
                {
                    using var cts = new CancellationTokenSource(10000);
                    await socket.ConnectAsync(SocketUri(token), cts.Token);
                }
                catch (Exception)
                {
                    socket.Abort();
                    _firstAttempt.TrySetResult();
                    Raise(SocketState.Error);
                    await Task.Delay(BackoffMs[Math.Min(failures++, BackoffMs.Length - 1)]);
                    continue;
                }
                failures = 0;
                List<RealtimeChannel> rejoin;
                lock (_gate)
                {
                    // The token changed while connecting: this socket speaks for the old user.
                    if (token != (_token() ?? _key)) { socket.Abort(); continue; }
                    _socket = socket; _tokenSwitch = false; rejoin = _joined.ToList();
                }
                foreach (var ch in rejoin) socket.Send(ch.SubscribeMessage(NextRef()));
                _firstAttempt.TrySetResult();
                Raise(SocketState.Open);

                try
                {
                    while (await socket.ReceiveAsync() is { } text) OnMessage(text);
                }
                catch (Exception) { }
                socket.Abort();
                bool switching;
                lock (_gate)
                {
                    if (_socket == socket) _socket = null;
                    switching = _tokenSwitch;
                    _tokenSwitch = false;
                }
                if (switching) continue; // closed on purpose for the new token: reconnect at once
                Raise(SocketState.Reconnect);
                await Task.Delay(BackoffMs[0]);
            }
        }

        private string NextRef() => Interlocked.Increment(ref _ref).ToString();

        private void OnMessage(string text)
        {
            JsonObject? msg;
            try { msg = JsonNode.Parse(text) as JsonObject; } catch (Exception) { return; }
            if (msg == null) return;
            var topic = (string?)msg["topic"];
            List<RealtimeChannel> channels;
            lock (_gate) channels = _joined.Where(c => c.Topic == topic).ToList();
            switch ((string?)msg["type"])
            {
                case "subscribed":
                    foreach (var c in channels) c.Joined.TrySetResult(true);
                    break;
                case "error":
                    foreach (var c in channels) c.Joined.TrySetException(new InvalidOperationException((string?)msg["message"] ?? "subscribe failed"));
                    break;
                case "change":
                    var change = new PostgresChangesResponse((string?)msg["event"] ?? "", msg["record"] as JsonObject, msg["old_record"] as JsonObject);
                    foreach (var c in channels) c.Dispatch(change);
                    break;
            }
        }

        internal async Task<IRealtimeChannel> JoinAsync(RealtimeChannel channel, int timeoutMs)
        {
            _ = ConnectAsync();
            RealtimeSocket? socket;
            lock (_gate)
            {
                channel.Joined = new(TaskCreationOptions.RunContinuationsAsynchronously);
                if (!_joined.Contains(channel)) _joined.Add(channel);
                socket = _socket;
            }
            // Not connected yet: the connection loop sends the join once the socket is open.
            socket?.Send(channel.SubscribeMessage(NextRef()));
            try
            {
                await channel.Joined.Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs > 0 ? timeoutMs : 10000));
            }
            catch (Exception)
            {
                Leave(channel);
                throw;
            }
            return channel;
        }

        internal void Leave(RealtimeChannel channel)
        {
            RealtimeSocket? socket;
            lock (_gate)
            {
                if (!_joined.Remove(channel)) return;
                socket = _joined.Any(c => c.Topic == channel.Topic) ? null : _socket;
            }
            socket?.Send(new JsonObject { ["type"] = "unsubscribe", ["topic"] = channel.Topic });
        }
    }
}
