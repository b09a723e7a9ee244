/*
 * Keeps one ClaudeAgentSession and one in-memory transcript per room id for the whole process,
 * with both dictionaries guarded by one lock. A transcript is loaded lazily from a JSON file under
 * ApplicationData and written back by SaveTranscript, and it outlives the session process.
 * GetOrCreate starts a session from the room's settings and stores a session id and a "launched"
 * flag, so later starts resume the same conversation. RestartRoom, ResetRoom and DisposeRoom clear
 * different amounts of state: only the process; the process plus the transcript contents, session
 * id, flag and file; or the process plus the cached transcript and file.
 */
using System.IO;
using System.Collections.ObjectModel;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services.Terminal;

namespace TalkRemind_WPF.Services.Claude;

/// <summary>
/// 앱 프로세스 전역에서 팀원별 ClaudeAgentSession을 재사용한다.
/// </summary>
public sealed class ClaudeAgentSessionManager
{
    public static ClaudeAgentSessionManager Instance { get; } = new();

    /// <summary>
    /// Both maps are keyed by room id and are only touched inside _lock.
    /// </summary>
    private readonly Dictionary<string, ClaudeAgentSession> _sessions = [];
    private readonly Dictionary<string, ObservableCollection<AiChatMessage>> _transcripts = [];
    private readonly object _lock = new();

    /// <summary>모델이 알려준 슬래시명령(스킬·/compact 포함).</summary>
    public IReadOnlyList<string> SlashCommands { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// A null or empty list is ignored, so the last non-empty command list stays in place.
    /// </summary>
    public void SetSlashCommands(IReadOnlyList<string> cmds)
    {
        if (cmds != null && cmds.Count > 0) SlashCommands = cmds;
    }

    // ── 세션 메타 (팀원 공유 캐시) ──
    private ClaudeAgentSessionManager() { }

    public ClaudeSessionMeta? Meta { get; private set; }

    public event Action? MetaChanged;

    /// <summary>
    /// MetaChanged fires on every call, even when the same meta is set again.
    /// </summary>
    public void SetMeta(ClaudeSessionMeta meta)
    {
        Meta = meta;
        MetaChanged?.Invoke();
    }

    /// <summary>팀원 진행 중단(stop-work) 후: 살아 있는 세션을 죽여 다음 메시지에서 --resume으로 새로 띄우되
    /// 대화(transcript)는 유지한다. ResetRoom과 달리 세션ID·기록을 지우지 않는다.</summary>
    public void RestartRoom(string roomId)
    {
        // Errors from Dispose are swallowed, so the entry is always removed. The settings flag
        // stays set, so the next GetOrCreate passes alreadyLaunched as true and resumes the
        // session.
        lock (_lock)
        {
            if (_sessions.TryGetValue(roomId, out var existing))
            {
                try { existing.Dispose(); } catch { }
                _sessions.Remove(roomId);
            }
        }
    }

    // ── 대화 기록 영속화 (에이전트가 재시작돼도 이어보기용) ──

    private static string TranscriptDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "ai-chat");

    /// <summary>
    /// Drops every character that is not a word character or '-', so "room/a b" becomes "rooma"
    /// before ".json" is added.
    /// </summary>
    private static string SafeName(string roomId) =>
        System.Text.RegularExpressions.Regex.Replace(roomId, @"[^\w\-]", "");

    private static string TranscriptPath(string roomId) =>
        Path.Combine(TranscriptDir, SafeName(roomId) + ".json");

    /// <summary>팀원의 대화 기록. 최초 호출 시 디스크에서 로드해 이후 인메모리를 재사용(세션보다 오래 유지).</summary>
    public ObservableCollection<AiChatMessage> GetTranscript(string roomId)
    {
        // Every call for a room returns the same collection instance, so bound views and
        // SaveTranscript share it.
        lock (_lock)
        {
            if (_transcripts.TryGetValue(roomId, out var cached)) return cached;
            var loaded = LoadTranscript(roomId);
            _transcripts[roomId] = loaded;
            return loaded;
        }
    }

    /// <summary>
    /// Any read or JSON error is swallowed. An error on the first read returns an empty list, and
    /// one in the middle returns the messages added so far. Restored tool activities get Running =
    /// false because the default is true. Ids are not saved, so restored activities have an empty
    /// Id.
    /// </summary>
    private static ObservableCollection<AiChatMessage> LoadTranscript(string roomId)
    {
        var list = new ObservableCollection<AiChatMessage>();
        try
        {
            var path = TranscriptPath(roomId);
            if (!File.Exists(path)) return list;
            var rows = System.Text.Json.JsonSerializer.Deserialize<List<TranscriptRow>>(File.ReadAllText(path));
            if (rows == null) return list;
            foreach (var r in rows)
            {
                var msg = new AiChatMessage
                {
                    Role = r.Role ?? "user",
                    Content = r.Content ?? "",
                    Error = r.Error,
                    CreatedAt = r.CreatedAt ?? "",
                };
                // When both lists are present, ToolDetails wins over the older Tools list of plain
                // names.
                if (r.ToolDetails != null)
                {
                    foreach (var t in r.ToolDetails)
                    {
                        var act = new AiToolActivity
                        {
                            Name = t.Name ?? "",
                            InputSummary = t.InputSummary ?? "",
                            InputFull = t.InputFull ?? "",
                            Result = t.Result ?? "",
                            IsError = t.IsError,
                            Running = false,
                        };
                        if (t.Diff != null)
                            foreach (var d in t.Diff)
                                act.Diff.Add(new DiffLine { Text = d.Text ?? "", Kind = d.Kind ?? "ctx" });
                        msg.ToolActivities.Add(act);
                    }
                }
                else if (r.Tools != null)
                {
                    foreach (var name in r.Tools)
                        msg.ToolActivities.Add(new AiToolActivity { Name = name, Running = false });
                }
                list.Add(msg);
            }
        }
        catch { }
        return list;
    }

    /// <summary>팀원의 대화 기록을 디스크에 저장한다(스트리밍 중인 메시지는 제외).</summary>
    public void SaveTranscript(string roomId)
    {
        ObservableCollection<AiChatMessage>? list;
        // A room whose transcript was never loaded writes nothing, which leaves any existing file
        // untouched.
        lock (_lock) { _transcripts.TryGetValue(roomId, out list); }
        if (list == null) return;
        try
        {
            Directory.CreateDirectory(TranscriptDir);
            // Messages still streaming are skipped. Empty tool and diff lists are written as null,
            // and LoadTranscript treats null as nothing to restore.
            var rows = list.Where(m => !m.IsStreaming).Select(m => new TranscriptRow
            {
                Role = m.Role,
                Content = m.Content,
                Error = m.Error,
                CreatedAt = m.CreatedAt,
                ToolDetails = m.ToolActivities.Count > 0
                    ? m.ToolActivities.Select(t => new ToolRow
                    {
                        Name = t.Name,
                        InputSummary = t.InputSummary,
                        InputFull = t.InputFull,
                        Result = t.Result,
                        IsError = t.IsError,
                        Diff = t.Diff.Count > 0 ? t.Diff.Select(d => new DiffRow { Text = d.Text, Kind = d.Kind }).ToList() : null,
                    }).ToList()
                    : null,
            }).ToList();
            // Write failures are swallowed, so a failed save leaves the previous file or none.
            File.WriteAllText(TranscriptPath(roomId), System.Text.Json.JsonSerializer.Serialize(rows));
        }
        catch { }
    }

    private sealed class TranscriptRow
    {
        public string? Role { get; set; }
        public string? Content { get; set; }
        public string? Error { get; set; }
        public string? CreatedAt { get; set; }
        public List<string>? Tools { get; set; }            // 구버전 호환(이름만)
        public List<ToolRow>? ToolDetails { get; set; }     // 상세(입력·출력·diff)
    }

    private sealed class ToolRow
    {
        public string? Name { get; set; }
        public string? InputSummary { get; set; }
        public string? InputFull { get; set; }
        public string? Result { get; set; }
        public bool IsError { get; set; }
        public List<DiffRow>? Diff { get; set; }
    }

    private sealed class DiffRow
    {
        public string? Text { get; set; }
        public string? Kind { get; set; }
    }

    /// <summary>
    /// A dead cached session is disposed and replaced. The method returns null when the CLI path
    /// can't be resolved or Start throws, and the room directory falls back to the user profile
    /// folder.
    /// </summary>
    public ClaudeAgentSession? GetOrCreate(string roomId)
    {
        lock (_lock)
        {
            if (_sessions.TryGetValue(roomId, out var existing))
            {
                if (existing.IsAlive) return existing;
                existing.Dispose();
                _sessions.Remove(roomId);
            }

            if (ClaudeCliDetector.ResolvePath() is not { } claudePath) return null;

            var roomDir = SettingsService.LoadAiChatRoomDir(roomId)
                          ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            // 인간-Claude 대화의 세션 ID를 재시작 간에 유지한다. 프로세스를 새로 띄우되
            // --resume으로 같은 대화 기록을 부활시켜 이전 맥락을 보존.
            var sessionId = SettingsService.LoadAiChatRoomSession(roomId);
            // The first start for a room saves a new GUID before launching, so a later start can
            // find and resume it.
            if (sessionId == null)
            {
                sessionId = Guid.NewGuid().ToString();
                SettingsService.SaveAiChatRoomSession(roomId, sessionId);
            }
            // The flag tells Start whether to resume the existing session id or begin a new
            // session under that id.
            var alreadyLaunched = SettingsService.IsAiChatRoomLaunched(roomId);

            var model = SettingsService.LoadAiChatRoomModel(roomId);
            var effort = SettingsService.LoadAiChatRoomEffort(roomId);
            var agent = SettingsService.LoadAiChatRoomAgent(roomId);
            ClaudeAgentSession session;
            try
            {
                session = ClaudeAgentSession.Start(claudePath, roomDir, sessionId, alreadyLaunched, model, effort, agent);
            }
            catch
            {
                return null;
            }

            // 정상적으로 기동된 "이후"에만 launched 플래그를 마크한다.
            // 시작 전에 마크하면 실패 시 세션 ID가 바뀌는데 플래그는 "존재" 상태로 남아,
            // 다음 시도에서 --resume으로 존재하지 않는 세션을 가리키게 된다.
            SettingsService.MarkAiChatRoomLaunched(roomId);

            _sessions[roomId] = session;
            return session;
        }
    }

    /// <summary>
    /// Unlike GetOrCreate, this neither starts a session nor checks IsAlive.
    /// </summary>
    public ClaudeAgentSession? Get(string roomId)
    {
        lock (_lock) { return _sessions.TryGetValue(roomId, out var s) ? s : null; }
    }

    /// <summary>대화를 완전히 비운다: 프로세스 종료 + 기록 화면 비우기 + 디스크 기록 삭제 + 새 세션 ID.</summary>
    public void ResetRoom(string roomId)
    {
        // The transcript is cleared in place rather than replaced, so views already bound to it
        // show the empty list.
        lock (_lock)
        {
            if (_sessions.TryGetValue(roomId, out var existing))
            {
                try { existing.Dispose(); } catch { }
                _sessions.Remove(roomId);
            }
            // 화면(대화 기록) 비우기.
            if (_transcripts.TryGetValue(roomId, out var transcript))
                transcript.Clear();
        }

        // The new session id and the cleared flag make the next GetOrCreate start a fresh session
        // instead of resuming.
        SettingsService.SaveAiChatRoomSession(roomId, Guid.NewGuid().ToString());
        SettingsService.UnmarkAiChatRoomLaunched(roomId);

        // 저장된 대화 기록도 삭제(다음에 열어도 비어 있게).
        try { File.Delete(TranscriptPath(roomId)); }
        catch { }
    }

    /// <summary>
    /// The cached transcript is removed and its file deleted, so a later GetTranscript loads an
    /// empty new collection.
    /// </summary>
    public void DisposeRoom(string roomId)
    {
        lock (_lock)
        {
            if (_sessions.TryGetValue(roomId, out var session))
            {
                try { session.Dispose(); }
                catch { }
                _sessions.Remove(roomId);
            }
            _transcripts.Remove(roomId);
        }

        // 팀원 삭제 시 저장된 대화 기록도 정리한다.
        try { File.Delete(TranscriptPath(roomId)); }
        catch { }
    }

    /// <summary>
    /// Only processes are stopped. Transcripts, files and saved session settings stay, so rooms can
    /// resume later.
    /// </summary>
    public void DisposeAll()
    {
        lock (_lock)
        {
            foreach (var session in _sessions.Values)
            {
                try { session.Dispose(); }
                catch { }
            }
            _sessions.Clear();
        }
    }
}
