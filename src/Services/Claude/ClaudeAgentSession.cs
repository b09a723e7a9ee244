/*
 * Runs a command-line agent as a child process that exchanges newline-delimited JSON over stdin
 * and stdout, and turns its output into .NET events. Start launches the process and two background
 * loops. One loop reads stdout line by line and sends each JSON object through ParseLine to the
 * matching event; the other keeps stderr text for LastError. Callers write through SendUserText,
 * Initialize and Interrupt, which share one locked writer. A result message ends the turn, clears
 * the interrupt flag and yields a ClaudeTurnStats, while Dispose closes stdin, waits briefly, then
 * kills the process tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalkRemind_WPF.Services.Claude;

/// <summary>세션 첫 system/init 메시지에서 추출한 메타정보 (슬래시 팝업 그룹화용).</summary>
public sealed class ClaudeSessionMeta
{
    public IReadOnlyList<string> Agents     { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Skills     { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Each entry is either a bare server name or "name:status"; ParseMeta drops the suffix when
    /// the status field is missing.
    /// </summary>
    public IReadOnlyList<string> McpServers { get; init; } = Array.Empty<string>(); // "name:status"

    /// <summary>init 이벤트의 model 필드.</summary>
    public string Model { get; init; } = "";
}

/// <summary>턴 종료(result)에서 추출한 비용·용량 지표.</summary>
public readonly struct ClaudeTurnStats
{
    /// <summary>입력 캐시 토큰 합 — 컨텍스트창 실제 점유.</summary>
    public long   ContextTokens { get; init; }
    public long   OutputTokens  { get; init; }
    public double CostUsd       { get; init; }
    public int    NumTurns      { get; init; }
    public long   DurationMs    { get; init; }
    /// <summary>
    /// Taken from the modelUsage entry with the largest token total, not from the last or first
    /// entry; 0 when modelUsage or contextWindow is absent.
    /// </summary>
    public long   ContextWindow { get; init; }
    /// <summary>
    /// Empty string, not null, when the result carries no modelUsage object.
    /// </summary>
    public string ModelId       { get; init; }

    /// <summary>result 이벤트 JSON에서 캐시 토큰·비용·모델별 컨텍스트창을 추출한다.</summary>
    public static ClaudeTurnStats Parse(JsonElement root)
    {
        long inTok = 0, outTok = 0;
        // A missing usage object, or one that is not a JSON object, leaves both token counts at 0
        // instead of throwing.
        if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
        {
            // All three input counters are summed because cached reads and cache writes still
            // occupy the context window; e.g. 1200 fresh + 50000 cache read + 3000 cache creation
            // gives 54200.
            inTok  = Get("input_tokens")
                   + Get("cache_read_input_tokens")
                   + Get("cache_creation_input_tokens");
            outTok = Get("output_tokens");

            // A local function declared after its use is legal here; it captures usage and turns a
            // missing or non-integer field into 0.
            long Get(string k) =>
                usage.TryGetProperty(k, out var v) && v.TryGetInt64(out var n) ? n : 0;
        }

        long ctxWindow = 0;
        string modelId = "";
        if (root.TryGetProperty("modelUsage", out var md) && md.ValueKind == JsonValueKind.Object)
        {
            // 메인 모델 = 가장 큰 토큰 사용량의 엔트리 ({"claude-opus-4-8":{"contextWindow":1000000,...}})
            long best = -1;
            // best starts at -1, so the first entry wins even with zero tokens; the strict > keeps
            // the earlier entry on ties. Example: totals 900 then 40000 select the second model
            // and its contextWindow.
            foreach (var p in md.EnumerateObject())
            {
                var e = p.Value;
                long cur = GetI(e, "inputTokens") + GetI(e, "outputTokens")
                         + GetI(e, "cacheReadInputTokens") + GetI(e, "cacheCreationInputTokens");
                if (cur > best)
                {
                    best     = cur;
                    modelId  = p.Name;
                    ctxWindow = e.TryGetProperty("contextWindow", out var cw) && cw.TryGetInt64(out var n) ? n : 0;
                }
            }
        }

        // Cost, turn count and duration each default to 0 when the field is missing or has the
        // wrong numeric type.
        return new ClaudeTurnStats
        {
            ContextTokens = inTok,
            OutputTokens  = outTok,
            CostUsd       = root.TryGetProperty("total_cost_usd", out var cost) && cost.TryGetDouble(out var d) ? d : 0,
            NumTurns      = root.TryGetProperty("num_turns", out var nt) && nt.TryGetInt32(out var ni) ? ni : 0,
            DurationMs    = root.TryGetProperty("duration_ms", out var dm) && dm.TryGetInt64(out var dms) ? dms : 0,
            ContextWindow = ctxWindow,
            ModelId       = modelId
        };
    }

    /// <summary>
    /// Same missing-or-invalid-to-0 rule as the local Get, but takes the element explicitly because
    /// it is used on each modelUsage entry in the loop.
    /// </summary>
    static long GetI(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.TryGetInt64(out var n) ? n : 0;
}

/// <summary>CLI가 rate_limit_event로 주는 구독 한도 상태. 색 코드용(utilization 숫자는 없음).</summary>
public readonly struct ClaudeRateLimitInfo
{
    public string Status        { get; init; }   // "allowed" | "limited"
    public string RateLimitType { get; init; }   // e.g. "five_hour_session"
    public long   ResetsAt      { get; init; }   // unix 초 — 갱신 예정 시각

    /// <summary>rate_limit_event 세그먼트의 rate_limit_info 객체를 파싱한다.</summary>
    public static ClaudeRateLimitInfo Parse(JsonElement rl) => new()
    {
        Status        = rl.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "",
        RateLimitType = rl.TryGetProperty("rateLimitType", out var t) ? t.GetString() ?? "" : "",
        ResetsAt      = rl.TryGetProperty("resetsAt", out var r) && r.TryGetInt64(out var n) ? n : 0
    };
}

/// <summary>
/// `claude.exe --print --input-format stream-json --output-format stream-json` 와
/// 1:1 stdin/stdout 스트리밍 세션.
///
/// 수명주기: Start → SendUserText(반복) → (Dispose)
/// 인터럽트: Interrupt()로 control_request를 보내 진행 중인 턴만 중단(프로세스 유지).
/// </summary>
public sealed class ClaudeAgentSession : IDisposable
{
    /// <summary>
    /// The child process; its stdout and stderr are owned by the two read loops started in Start.
    /// </summary>
    readonly Process _proc;
    readonly StreamWriter _stdin;
    /// <summary>
    /// Serializes every stdin write with the stdin close in Dispose, since callers may write from
    /// any thread.
    /// </summary>
    readonly object _writeLock = new();
    /// <summary>
    /// Keyed by content-block index within the current message; holds the tool id, its name and the
    /// partial argument JSON gathered so far.
    /// </summary>
    readonly Dictionary<int, (string id, string name, StringBuilder args)> _toolBlocks = new();
    /// <summary>
    /// Every non-blank stderr line, appended by ReadErrLoopAsync and never cleared, so LastError
    /// reflects the whole session.
    /// </summary>
    readonly StringBuilder _stderr = new();

    /// <summary>마지막 턴 실패 시 서브프로세스 stderr 꼬리(최근 ~500자) — 원인 진단용.</summary>
    public string LastError
    {
        get
        {
            // Null rather than an empty string when stderr produced nothing after trimming.
            var t = _stderr.ToString().Trim();
            if (t.Length == 0) return null;
            // Keeps only the tail: a 1,200-character log returns characters 700 through 1,199.
            return t.Length <= 500 ? t : t[^500..];
        }
    }

    /// <summary>
    /// Private so that Start is the only way in, which guarantees the Exited hook and both read
    /// loops are always attached.
    /// </summary>
    ClaudeAgentSession(Process proc, StreamWriter stdin)
    {
        _proc  = proc;
        _stdin = stdin;
    }

    /// <summary>
    /// Set first from Start's argument and then overwritten by the session_id of the init event.
    /// </summary>
    public string SessionId { get; private set; }
    /// <summary>
    /// False after Dispose even if the process is still shutting down.
    /// </summary>
    public bool IsAlive => !_disposed && !_proc.HasExited;

    public event Action<string> Initialized;          // init 이벤트 (session_id)
    public event Action<IReadOnlyList<string>> SlashCommandsLoaded; // init의 slash_commands
    public event Action<ClaudeSessionMeta> MetaLoaded;               // init 메타(에이전트/스킬/MCP) — 그룹화용
    public event Action<string> TextDelta;            // 실시간 텍스트 델타
    public event Action<string, string> ToolStarted;  // (tool_use_id, name)
    public event Action<string, string> ToolInput;    // (tool_use_id, 완성된 args JSON)
    public event Action<string, string, bool> ToolResult; // (tool_use_id, text, isError)
    public event Action<string> TurnCompleted;        // 턴 종료(최종 result 텍스트). is_error면 ErrorOccurred 이후 호출.
    public event Action<string> ErrorOccurred;        // 오류
    public event Action<ClaudeRateLimitInfo> RateLimitUpdated; // rate_limit_event (턴당 1회 경량 통지)
    public event Action<ClaudeTurnStats> TurnStatsUpdated;     // result 이벤트의 비용·토큰 스탯
    /// <summary>
    /// Raised for any exit that happens before Dispose, whatever the exit code; exits caused by
    /// Dispose are not reported.
    /// </summary>
    public event Action Exited;                       // 프로세스 비정상 종료
    /// <summary>
    /// Reset by SendUserText and set on the first non-empty text delta of the turn.
    /// </summary>
    public bool HasStreamedText { get; private set; } // 이번 턴에 텍스트 델타 수신 여부

    public static ClaudeAgentSession Start(
        string exePath, string workingDir, string sessionId, bool resume, string model = null, string effort = null, string agent = null)
    {
        // A missing working directory falls back to the user profile instead of making
        // Process.Start fail.
        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
            WorkingDirectory = Directory.Exists(workingDir)
                ? workingDir
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
        };
        // Streaming JSON both ways plus partial messages is what makes stream_event deltas and
        // tool_use blocks appear on stdout for ParseLine.
        psi.ArgumentList.Add("--print");
        psi.ArgumentList.Add("--input-format");
        psi.ArgumentList.Add("stream-json");
        psi.ArgumentList.Add("--output-format");
        psi.ArgumentList.Add("stream-json");
        psi.ArgumentList.Add("--include-partial-messages");
        psi.ArgumentList.Add("--verbose");
        psi.ArgumentList.Add("--permission-mode");
        psi.ArgumentList.Add("auto"); // 일반턴은 분류기가 자동 승인

        // 신규 세션: --session-id로 지정한 ID(=앱 로컬과 동일)를 CLI가 그대로 저장.
        if (resume)
        {
            // Resume reattaches to an existing session, while --session-id creates a new one under
            // the caller's id; both pass the same sessionId.
            psi.ArgumentList.Add("--resume");
            psi.ArgumentList.Add(sessionId);
        }
        else
        {
            psi.ArgumentList.Add("--session-id");
            psi.ArgumentList.Add(sessionId);
        }
        // Each optional flag is added only when its value is non-empty, so null and "" both leave
        // the CLI default.
        if (!string.IsNullOrEmpty(model))
        {
            psi.ArgumentList.Add("--model");
            psi.ArgumentList.Add(model);
        }
        if (!string.IsNullOrEmpty(effort))
        {
            psi.ArgumentList.Add("--effort");
            psi.ArgumentList.Add(effort);
        }
        if (!string.IsNullOrEmpty(agent))
        {
            psi.ArgumentList.Add("--agent");
            psi.ArgumentList.Add(agent);
        }

        // 환경에 남아있는 다른 provider 설정(ANTHROPIC_API_KEY/TOKEN) 충돌 방지를 위해 제거
        psi.Environment.Remove("ANTHROPIC_API_KEY");
        psi.Environment.Remove("ANTHROPIC_AUTH_TOKEN");

        var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Exceptions from Process.Start, such as a missing executable, propagate to the caller; no
        // session object exists yet.
        proc.Start();
        // Wraps the raw stream in a UTF-8 writer without a byte-order mark so the first JSON line
        // starts with '{'.
        var stdin = new StreamWriter(proc.StandardInput.BaseStream, new UTF8Encoding(false))
        {
            AutoFlush = true
        };

        var session = new ClaudeAgentSession(proc, stdin)
        {
            SessionId = sessionId
        };

        // Works only because EnableRaisingEvents is set above; the _disposed check hides the exit
        // that Dispose itself causes.
        proc.Exited += (_, _) =>
        {
            if (!session._disposed) session.Exited?.Invoke();
        };

        // Both loops run fire-and-forget on the thread pool, so every event is raised on a
        // background thread, not on the caller's.
        _ = Task.Run(session.ReadLoopAsync);
        _ = Task.Run(session.ReadErrLoopAsync);

        return session;
    }

    /// <summary>stdin에 JSON 1줄을 보낸다. 실패 시 ErrorOccurred로 통지(셸에 스택트레이스가 뜨던 것 방지).</summary>
    void WriteLine(string json)
    {
        try
        {
            // The newline terminates one message in the line-delimited protocol; writing it and
            // flushing under the same lock keeps two messages from interleaving.
            lock (_writeLock)
            {
                _stdin.Write(json);
                _stdin.Write('\n');
                _stdin.Flush();
            }
        }
        catch (Exception ex)
        {
            // Failures such as a broken pipe after the process exits are reported as an event
            // instead of thrown to the caller.
            ErrorOccurred?.Invoke("메시지 전송 실패: " + ex.Message);
        }
    }

    /// <summary>사용자 텍스트 메시지 1건 전송.</summary>
    public void SendUserText(string text)
    {
        if (_disposed) return;
        // Per-turn state is reset before writing, so the flags are already set by the time the
        // first response line arrives.
        HasStreamedText = false;
        // Marks a turn in progress so Interrupt will act; the result case in ParseLine clears it.
        _turnActive = true;
        var payload = new
        {
            type = "user",
            message = new { role = "user", content = new[] { new { type = "text", text } } }
        };
        WriteLine(JsonSerializer.Serialize(payload));
    }

    /// <summary>세션 초기화 결과 이벤트를 요청한다.</summary>
    public void Initialize()
    {
        // One-shot: a second call does nothing, even if the first write failed.
        if (_disposed || _initialized) return;
        _initialized = true;

        // The counter is shared with Interrupt, so ids stay unique across both kinds, e.g.
        // req_init_1 then req_interrupt_2.
        var requestId = $"req_init_{Interlocked.Increment(ref _controlSeq)}";
        var payload = new
        {
            type = "control_request",
            request_id = requestId,
            request = new { subtype = "initialize" }
        };
        WriteLine(JsonSerializer.Serialize(payload));
    }

    /// <summary>
    /// 프로토콜 레벨 인터럽트 — 프로세스를 죽이지 않고 진행 중인 턴만 중단한다.
    /// 중단되면 result가 오고 세션은 살아있다.
    /// </summary>
    public void Interrupt()
    {
        // Ignored when no turn is running, so an interrupt sent between turns never reaches the
        // process.
        if (_disposed || !_turnActive) return;
        var requestId = $"req_interrupt_{Interlocked.Increment(ref _controlSeq)}";
        var payload = new
        {
            type = "control_request",
            request_id = requestId,
            request = new { subtype = "interrupt" }
        };
        WriteLine(JsonSerializer.Serialize(payload));
    }

    async Task ReadLoopAsync()
    {
        try
        {
            string line;
            // ReadLineAsync returns null at end of stream, which ends the loop when the process
            // exits or its stdout closes.
            while ((line = await _proc.StandardOutput.ReadLineAsync()) != null)
            {
                // A line already read after Dispose is dropped so no events fire on a disposed
                // session.
                if (_disposed) break;
                if (string.IsNullOrWhiteSpace(line)) continue;
                // A malformed or unexpectedly shaped line is skipped on its own; one bad line
                // never ends the loop.
                try { ParseLine(line); } catch { }
            }
        }
        catch { }
    }

    async Task ReadErrLoopAsync()
    {
        try
        {
            string line;
            while ((line = await _proc.StandardError.ReadLineAsync()) != null)
            {
                if (_disposed) break;
                // Blank lines are skipped so LastError is not padded with empty lines.
                if (!string.IsNullOrWhiteSpace(line)) _stderr.AppendLine(line); // 버리지 않고 보관 — 실패 원인 진단용
            }
        }
        catch { }
    }

    void ParseLine(string line)
    {
        // The document is disposed at the end of this method, so handlers pass on only strings and
        // copied structs, never JsonElement values.
        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;

        if (!root.TryGetProperty("type", out var t)) return;
        var type = t.GetString();

        switch (type)
        {
            case "system":
                if (root.TryGetProperty("subtype", out var sub) && sub.GetString() == "init")
                {
                    if (root.TryGetProperty("session_id", out var sid))
                    {
                        SessionId = sid.GetString();
                        // Initialized fires only for a non-null id, though a null one still
                        // replaces SessionId.
                        if (SessionId != null) Initialized?.Invoke(SessionId);
                    }
                    if (root.TryGetProperty("slash_commands", out var cmds) && cmds.ValueKind == JsonValueKind.Array)
                    {
                        var list = new List<string>();
                        foreach (var c in cmds.EnumerateArray())
                        {
                            var n = c.GetString();
                            if (!string.IsNullOrEmpty(n)) list.Add(n);
                        }
                        // An empty or missing command list raises nothing, leaving whatever list
                        // the subscriber already had.
                        if (list.Count > 0) SlashCommandsLoaded?.Invoke(list);
                    }
                    // Raised on every init event, even when agents, skills and servers are all
                    // empty.
                    MetaLoaded?.Invoke(ParseMeta(root));
                }
                break;

            case "stream_event":
                if (root.TryGetProperty("event", out var ev))
                    ParseStreamEvent(ev);
                break;

            case "user":
                // 최종 user 메시지의 tool_result 블록
                ParseToolResults(root);
                break;

            case "rate_limit_event":
                if (root.TryGetProperty("rate_limit_info", out var rl))
                    RateLimitUpdated?.Invoke(ClaudeRateLimitInfo.Parse(rl));
                break;

            // Every control_response goes here, including replies to interrupts; ones without a
            // nested response object are ignored by the parser.
            case "control_response":
                ParseInitializeResponse(root);
                break;

            case "result":
                // Cleared before raising events so a handler that calls Interrupt sees the turn as
                // finished.
                _turnActive = false;
                var isError = root.TryGetProperty("is_error", out var iserr) && iserr.GetBoolean();
                var resultText = root.TryGetProperty("result", out var rt) ? rt.GetString() : null;
                if (isError)
                {
                    // 컨텍스트 초과/사용량 한도/인증 실패 등 → 수동 조치 필요, 사용자에게 알린다
                    var msg = !string.IsNullOrEmpty(resultText) ? resultText
                            : root.TryGetProperty("subtype", out var sub2) ? sub2.GetString()
                            : null;
                    ErrorOccurred?.Invoke(msg ?? "오류가 발생했습니다.");
                }
                // Stats are raised for failed turns too, after ErrorOccurred and before
                // TurnCompleted.
                TurnStatsUpdated?.Invoke(ClaudeTurnStats.Parse(root));
                TurnCompleted?.Invoke(resultText);
                break;
        }
    }

    void ParseStreamEvent(JsonElement ev)
    {
        if (!ev.TryGetProperty("type", out var et)) return;
        var etype = et.GetString();

        switch (etype)
        {
            case "message_start":
                // Clearing here also drops blocks whose stop event never arrived.
                _toolBlocks.Clear(); // 새 메시지마다 index는 0부터 다시 시작된다. 같은 메시지의 블록은 보존.
                break;

            case "content_block_start":
                if (ev.TryGetProperty("content_block", out var cb)
                    && cb.TryGetProperty("type", out var cbt)
                    && cbt.GetString() == "tool_use"
                    && cb.TryGetProperty("name", out var nm))
                {
                    // A missing index still announces the tool through ToolStarted, but its
                    // arguments are not tracked and no ToolInput follows.
                    int eventIdx = ev.TryGetProperty("index", out var idxEl) ? idxEl.GetInt32() : -1;
                    var name = nm.GetString() ?? "";
                    var id = cb.TryGetProperty("id", out var cid) ? cid.GetString() ?? "" : "";
                    // A repeated start at the same index replaces the earlier block and its
                    // gathered arguments.
                    if (eventIdx >= 0) _toolBlocks[eventIdx] = (id, name, new StringBuilder());
                    ToolStarted?.Invoke(id, name);
                }
                break;

            case "content_block_delta":
                if (ev.TryGetProperty("delta", out var delta) && delta.TryGetProperty("type", out var dt))
                {
                    var dtype = dt.GetString();
                    if (dtype == "text_delta" && delta.TryGetProperty("text", out var txt))
                    {
                        var chunk = txt.GetString();
                        if (!string.IsNullOrEmpty(chunk))
                        {
                            // Only non-empty chunks count as streamed text.
                            HasStreamedText = true;
                            TextDelta?.Invoke(chunk);
                        }
                    }
                    else if (dtype == "input_json_delta" && delta.TryGetProperty("partial_json", out var pj))
                    {
                        int eventIdx = ev.TryGetProperty("index", out var idxEl) ? idxEl.GetInt32() : -1;
                        // Argument pieces for an index without a tool block are dropped.
                        if (eventIdx >= 0 && _toolBlocks.TryGetValue(eventIdx, out var tb))
                            tb.args.Append(pj.GetString());
                    }
                }
                break;

            case "content_block_stop":
                {
                    int eventIdx = ev.TryGetProperty("index", out var idxEl) ? idxEl.GetInt32() : -1;
                    // Text blocks also send stop events but have no entry, so only tool blocks
                    // raise ToolInput; pieces {"pa and th":"a"} arrive as {"path":"a"}.
                    if (eventIdx >= 0 && _toolBlocks.TryGetValue(eventIdx, out var tb))
                        ToolInput?.Invoke(tb.id, tb.args.ToString());
                }
                break;
        }
    }

    /// <summary>
    /// initialize control_response의 response 필드(슬래시 커맨드·에이전트) 파싱.
    /// </summary>
    void ParseInitializeResponse(JsonElement root)
    {
        // The useful data sits two levels down, in response.response, and must be a JSON object.
        if (!root.TryGetProperty("response", out var body)
            || !body.TryGetProperty("response", out var payload)
            || payload.ValueKind != JsonValueKind.Object)
            return;

        var cmds = JsonNames(payload, "commands");
        if (cmds.Count > 0) SlashCommandsLoaded?.Invoke(cmds);

        var agents = JsonNames(payload, "agents");
        // This meta carries only Agents; Skills, McpServers and Model keep their empty defaults,
        // so subscribers get partial data.
        if (agents.Count > 0) MetaLoaded?.Invoke(new ClaudeSessionMeta { Agents = agents });
    }

    /// <summary>init 이벤트의 agents/skills/mcp_servers/model.</summary>
    static ClaudeSessionMeta ParseMeta(JsonElement root)
    {
        var mcp = new List<string>();
        if (root.TryGetProperty("mcp_servers", out var mcps) && mcps.ValueKind == JsonValueKind.Array)
            foreach (var m in mcps.EnumerateArray())
            {
                var name = m.TryGetProperty("name", out var n) ? n.GetString() : null;
                var status = m.TryGetProperty("status", out var s) ? s.GetString() : null;
                // A name without status is kept bare; entries without a name are dropped whatever
                // their status.
                if (!string.IsNullOrEmpty(name)) mcp.Add(status is null ? name : $"{name}:{status}");
            }

        return new ClaudeSessionMeta
        {
            Agents = JsonStrings(root, "agents"),
            Skills = JsonStrings(root, "skills"),
            McpServers = mcp,
            Model = root.TryGetProperty("model", out var md) ? md.GetString() ?? "" : ""
        };
    }

    /// <summary>문자열 배열이거나 {"name":"..."} 객체 배열인 항목에서 이름만.</summary>
    internal static List<string> JsonNames(JsonElement parent, string key)
    {
        var list = new List<string>();
        if (parent.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var el in arr.EnumerateArray())
            {
                // Accepts both plain strings and objects with a name property; the init event's
                // agents, read by JsonStrings, accept strings only.
                var n = el.ValueKind == JsonValueKind.String
                    ? el.GetString()
                    : el.TryGetProperty("name", out var nm) ? nm.GetString() : null;
                if (!string.IsNullOrEmpty(n)) list.Add(n);
            }
        return list;
    }

    /// <summary>배열 항목 중 비어 있지 않은 문자열만.</summary>
    internal static List<string> JsonStrings(JsonElement parent, string key)
    {
        var list = new List<string>();
        if (parent.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var el in arr.EnumerateArray())
            {
                // Non-string items, such as objects, are skipped rather than converted.
                if (el.ValueKind != JsonValueKind.String) continue;
                var n = el.GetString();
                if (!string.IsNullOrEmpty(n)) list.Add(n);
            }
        return list;
    }

    void ParseToolResults(JsonElement root)
    {
        if (!root.TryGetProperty("message", out var msg)) return;
        if (!msg.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array) return;

        foreach (var item in content.EnumerateArray())
        {
            if (!item.TryGetProperty("type", out var it) || it.GetString() != "tool_result") continue;

            var tuid = item.TryGetProperty("tool_use_id", out var tu) ? tu.GetString() ?? "" : "";
            // Only a literal JSON true counts as an error; any other value, or none, means
            // success.
            var isErr = item.TryGetProperty("is_error", out var ie) && ie.ValueKind == JsonValueKind.True;
            var text = ExtractResultText(item);

            ToolResult?.Invoke(tuid, text, isErr);
        }
    }

    static string ExtractResultText(JsonElement item)
    {
        if (!item.TryGetProperty("content", out var c)) return "";
        if (c.ValueKind == JsonValueKind.String) return c.GetString() ?? "";
        if (c.ValueKind == JsonValueKind.Array)
        {
            var sb = new StringBuilder();
            foreach (var b in c.EnumerateArray())
            {
                if (b.TryGetProperty("type", out var bt) && bt.GetString() == "text"
                    && b.TryGetProperty("text", out var bx))
                {
                    // Text blocks are joined with newlines and non-text blocks are skipped, so
                    // blocks "a" and "b" give "a\nb".
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append(bx.GetString());
                }
            }
            return sb.ToString();
        }
        // Content that is neither a string nor an array, such as a number, yields an empty string.
        return "";
    }

    // ===== Dispose =====

    volatile bool _disposed;
    /// <summary>
    /// Written by the caller's thread and by the stdout loop, so it is volatile to keep reads
    /// current.
    /// </summary>
    volatile bool _turnActive;
    bool _initialized;
    /// <summary>
    /// Incremented only through Interlocked, so concurrent control requests get distinct ids.
    /// </summary>
    int _controlSeq;

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so the read loops and the Exited hook stop raising events during shutdown.
        _disposed = true;
        try
        {
            // Closing stdin under the lock waits for any write in progress and ends the process's
            // input.
            lock (_writeLock) _stdin.Close();
        }
        catch { }
        try
        {
            // Gives the process 800 ms to exit on its own after stdin closes, then kills it with
            // its child processes.
            if (!_proc.HasExited && !_proc.WaitForExit(800))
                _proc.Kill(entireProcessTree: true);
        }
        catch { }
        try { _proc.Dispose(); } catch { }
    }
}
