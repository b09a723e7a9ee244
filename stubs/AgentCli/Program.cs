// Stand-in for the coding-agent CLI (a host program, not part of the app). Built as "claude" so the
// app's ClaudeCliDetector finds it on PATH. The coding-agent room runs it in a pseudo console with
// --session-id <id> (first start) or --resume <id> (later starts): a line prompt that answers each message
// with a word count computed from it.
// Sessions are kept as small files so --resume continues the context and an unknown id is refused.
using System.Text;
using System.Text.Json;

var opts = ParseArgs(args);
var resume = opts.ContainsKey("--resume");
var sessionId = opts.GetValueOrDefault("--resume") ?? opts.GetValueOrDefault("--session-id") ?? Guid.NewGuid().ToString();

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
Save();

// ── interactive prompt (coding-agent room terminal) ──
// The pseudo console reads the bytes in its code page: switch it to UTF-8, so Korean text and symbols
// come out (and are read) as written.
Console.OutputEncoding = new UTF8Encoding(false);
Console.InputEncoding = new UTF8Encoding(false);
var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
stdout.WriteLine($"Agent CLI stand-in — session {sessionId} ({(resume ? "resumed" : "new")}), {state.Turns} turns so far");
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
    state.ContextTokens += (input.Length + 3) / 4;
    state.Turns++;
    Save();
}

void Save() => File.WriteAllText(sessionFile, JsonSerializer.Serialize(state));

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
}
