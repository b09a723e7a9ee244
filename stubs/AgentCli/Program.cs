// Stand-in for the coding-agent CLI (a host program, not part of the app). Built as "claude" so the
// app's ClaudeCliDetector finds it on PATH. Two modes, as the app starts the real one:
//  * --print --input-format stream-json --output-format stream-json (ClaudeAgentSession, AI-chat rooms):
//    reads one JSON line per user message / control request on stdin and answers with stream-json
//    events computed from the input: an init event, text deltas, one tool call (a word count of the
//    message) with its tool_result, a rate-limit notice and a final result with token/cost stats.
//    A slash command not in its command list ends the turn with an error result.
//  * interactive (coding-agent rooms, run in a pseudo console): a line prompt answering the same way.
// Sessions are kept as small files so --resume continues the context and an unknown id is refused.
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var opts = ParseArgs(args);
var model = opts.GetValueOrDefault("--model") ?? "stand-in-model";
var resume = opts.ContainsKey("--resume");
var sessionId = opts.GetValueOrDefault("--resume") ?? opts.GetValueOrDefault("--session-id") ?? Guid.NewGuid().ToString();
string[] commands = ["compact", "clear", "cost", "help"];
const long ContextWindow = 200_000;

var sessionDir = Path.Combine(Path.GetTempPath(), "agentcli-sessions");
Directory.CreateDirectory(sessionDir);
var sessionFile = Path.Combine(sessionDir, Sanitize(sessionId) + ".json");
var state = new SessionState();
if (resume)
{
    if (!File.Exists(sessionFile))
    {
        Console.Error.WriteLine($"No conversation found with session ID: {sessionId}");
        return 1;
    }
    state = JsonSerializer.Deserialize<SessionState>(File.ReadAllText(sessionFile)) ?? new SessionState();
}
else if (File.Exists(sessionFile))
{
    Console.Error.WriteLine($"Session ID {sessionId} is already in use.");
    return 1;
}
if (state.StartedUnix == 0) state.StartedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
Save();

var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
var outLock = new object();

if (!opts.ContainsKey("--print"))
    return Interactive();

bool initSent = false;
CancellationTokenSource? turnCts = null;
Task turn = Task.CompletedTask;
string? line;
while ((line = stdin.ReadLine()) != null)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    JsonNode? msg;
    try { msg = JsonNode.Parse(line); }
    catch (JsonException) { Console.Error.WriteLine("invalid JSON input line"); continue; }
    if (!initSent) { SendInit(); initSent = true; }

    switch ((string?)msg?["type"])
    {
        case "control_request":
            var reqId = (string?)msg!["request_id"];
            var subtype = (string?)msg["request"]?["subtype"];
            JsonObject payload = new();
            if (subtype == "initialize")
                payload = new JsonObject
                {
                    ["commands"] = new JsonArray(commands.Select(c => (JsonNode)new JsonObject { ["name"] = c }).ToArray()),
                    ["agents"] = new JsonArray("general-purpose")
                };
            else if (subtype == "interrupt")
                turnCts?.Cancel();
            Emit(new JsonObject
            {
                ["type"] = "control_response",
                ["response"] = new JsonObject { ["subtype"] = "success", ["request_id"] = reqId, ["response"] = payload }
            });
            break;

        case "user":
            var text = string.Concat(msg!["message"]?["content"]?.AsArray()
                .Where(b => (string?)b?["type"] == "text").Select(b => (string?)b?["text"]) ?? []);
            await turn; // one turn at a time, in order
            turnCts = new CancellationTokenSource();
            var ct = turnCts.Token;
            turn = Task.Run(() => RunTurn(text, ct));
            break;
    }
}
await turn;
return 0;

// ── one turn in stream-json ──
void RunTurn(string text, CancellationToken ct)
{
    var sw = Stopwatch.StartNew();
    var trimmed = text.Trim();
    var inputTokens = Tokens(text);
    string reply;
    bool isError = false;
    int numTurns = 1;

    if (trimmed.StartsWith('/'))
    {
        var name = trimmed[1..].Split(' ', 2)[0];
        if (!commands.Contains(name))
        {
            isError = true;
            reply = $"Unknown slash command: /{name}";
        }
        else
        {
            if (name is "clear" or "compact") state.ContextTokens = name == "clear" ? 0 : state.ContextTokens / 4;
            reply = $"/{name} done. Context now {state.ContextTokens} tokens.";
            StreamText(reply, ct);
        }
    }
    else
    {
        // assistant message 1: a short lead-in and a tool call counting the message's words
        Emit(StreamEvent(new JsonObject { ["type"] = "message_start", ["message"] = new JsonObject { ["model"] = model } }));
        StreamText("Counting your message.\n", ct, index: 0, framed: true);
        var toolId = "toolu_" + Guid.NewGuid().ToString("N")[..12];
        var toolInput = new JsonObject { ["text"] = text }.ToJsonString();
        Emit(StreamEvent(new JsonObject
        {
            ["type"] = "content_block_start", ["index"] = 1,
            ["content_block"] = new JsonObject { ["type"] = "tool_use", ["id"] = toolId, ["name"] = "WordCount", ["input"] = new JsonObject() }
        }));
        foreach (var part in Chunks(toolInput, 16))
            Emit(StreamEvent(new JsonObject
            {
                ["type"] = "content_block_delta", ["index"] = 1,
                ["delta"] = new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = part }
            }));
        Emit(StreamEvent(new JsonObject { ["type"] = "content_block_stop", ["index"] = 1 }));
        Emit(StreamEvent(new JsonObject { ["type"] = "message_stop" }));

        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        var toolResult = $"words={words} chars={text.Length} lines={text.Split('\n').Length}";
        Emit(new JsonObject
        {
            ["type"] = "user",
            ["message"] = new JsonObject
            {
                ["role"] = "user",
                ["content"] = new JsonArray(new JsonObject
                {
                    ["type"] = "tool_result", ["tool_use_id"] = toolId, ["is_error"] = false,
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = toolResult })
                })
            }
        });

        // assistant message 2: the answer built from the tool result
        reply = $"Your message has {words} words and {text.Length} characters.";
        Emit(StreamEvent(new JsonObject { ["type"] = "message_start", ["message"] = new JsonObject { ["model"] = model } }));
        StreamText(reply, ct, index: 0, framed: true);
        Emit(StreamEvent(new JsonObject { ["type"] = "message_stop" }));
        numTurns = 2;
    }

    var outputTokens = Tokens(reply);
    var cacheRead = state.ContextTokens;
    state.ContextTokens += inputTokens + outputTokens;
    state.Turns++;
    Save();
    Emit(new JsonObject
    {
        ["type"] = "rate_limit_event",
        ["rate_limit_info"] = new JsonObject
        {
            ["status"] = "allowed", ["rateLimitType"] = "five_hour",
            ["resetsAt"] = state.StartedUnix + 5 * 3600
        }
    });
    Emit(new JsonObject
    {
        ["type"] = "result",
        ["subtype"] = isError ? "error_during_execution" : "success",
        ["is_error"] = isError,
        ["result"] = reply,
        ["session_id"] = sessionId,
        ["num_turns"] = numTurns,
        ["duration_ms"] = sw.ElapsedMilliseconds,
        // $3 / $15 per million input / output tokens
        ["total_cost_usd"] = (inputTokens + cacheRead) * 3e-6 + outputTokens * 15e-6,
        ["usage"] = new JsonObject
        {
            ["input_tokens"] = inputTokens, ["cache_read_input_tokens"] = cacheRead,
            ["cache_creation_input_tokens"] = 0, ["output_tokens"] = outputTokens
        },
        ["modelUsage"] = new JsonObject
        {
            [model] = new JsonObject
            {
                ["inputTokens"] = inputTokens, ["outputTokens"] = outputTokens,
                ["cacheReadInputTokens"] = cacheRead, ["cacheCreationInputTokens"] = 0,
                ["contextWindow"] = ContextWindow
            }
        }
    });
}

void StreamText(string text, CancellationToken ct, int index = 0, bool framed = false)
{
    if (!framed) Emit(StreamEvent(new JsonObject { ["type"] = "message_start", ["message"] = new JsonObject { ["model"] = model } }));
    Emit(StreamEvent(new JsonObject { ["type"] = "content_block_start", ["index"] = index, ["content_block"] = new JsonObject { ["type"] = "text", ["text"] = "" } }));
    foreach (var part in Chunks(text, 8))
    {
        if (ct.IsCancellationRequested) break;
        Emit(StreamEvent(new JsonObject
        {
            ["type"] = "content_block_delta", ["index"] = index,
            ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = part }
        }));
        Thread.Sleep(5);
    }
    Emit(StreamEvent(new JsonObject { ["type"] = "content_block_stop", ["index"] = index }));
    if (!framed) Emit(StreamEvent(new JsonObject { ["type"] = "message_stop" }));
}

void SendInit() => Emit(new JsonObject
{
    ["type"] = "system", ["subtype"] = "init", ["session_id"] = sessionId, ["model"] = model,
    ["cwd"] = Environment.CurrentDirectory,
    ["slash_commands"] = new JsonArray(commands.Select(c => (JsonNode)JsonValue.Create(c)!).ToArray()),
    ["agents"] = new JsonArray("general-purpose"),
    ["skills"] = new JsonArray(),
    ["mcp_servers"] = new JsonArray()
});

JsonObject StreamEvent(JsonObject ev) => new() { ["type"] = "stream_event", ["session_id"] = sessionId, ["event"] = ev };

void Emit(JsonObject o)
{
    lock (outLock) stdout.WriteLine(o.ToJsonString());
}

// ── interactive prompt (coding-agent room terminal) ──
int Interactive()
{
    stdout.WriteLine($"Agent CLI stand-in — session {sessionId} ({(resume ? "resumed" : "new")}), model {model}");
    stdout.WriteLine($"cwd: {Environment.CurrentDirectory}");
    stdout.WriteLine("Type a message, /exit to quit.");
    while (true)
    {
        stdout.Write("> ");
        var input = stdin.ReadLine();
        if (input == null || input.Trim() == "/exit") return 0;
        if (input.Trim().Length == 0) continue;
        var words = input.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        stdout.WriteLine($"● WordCount → words={words} chars={input.Length}");
        stdout.WriteLine($"Your message has {words} words and {input.Length} characters.");
        state.ContextTokens += Tokens(input);
        state.Turns++;
        Save();
    }
}

void Save() => File.WriteAllText(sessionFile, JsonSerializer.Serialize(state));

static long Tokens(string s) => (s.Length + 3) / 4;

static IEnumerable<string> Chunks(string s, int size)
{
    for (int i = 0; i < s.Length; i += size) yield return s.Substring(i, Math.Min(size, s.Length - i));
}

static string Sanitize(string id) => string.Concat(id.Where(c => char.IsLetterOrDigit(c) || c == '-'));

static Dictionary<string, string?> ParseArgs(string[] a)
{
    var d = new Dictionary<string, string?>();
    for (int i = 0; i < a.Length; i++)
    {
        if (!a[i].StartsWith("--")) continue;
        var key = a[i];
        d[key] = i + 1 < a.Length && !a[i + 1].StartsWith("--") ? a[++i] : null;
    }
    return d;
}

class SessionState
{
    public long ContextTokens { get; set; }
    public int Turns { get; set; }
    public long StartedUnix { get; set; }
}
