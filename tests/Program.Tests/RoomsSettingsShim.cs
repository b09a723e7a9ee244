namespace TalkRemind_WPF.Services;

/// <summary>
/// Test double for the per-room AI-chat settings of src/Services/SettingsService.cs (which touches WPF and
/// cannot be linked here): kept in memory, the members ClaudeAgentSessionManager calls. Partial so other
/// test files may add the members their linked code calls.
/// </summary>
public static partial class SettingsService
{
    private static readonly Dictionary<string, string> _aiChatDirs = new();
    private static readonly Dictionary<string, string> _aiChatSessions = new();
    private static readonly HashSet<string> _aiChatLaunched = new();

    public static void SaveAiChatRoomDir(string roomId, string dir) { lock (_aiChatDirs) _aiChatDirs[roomId] = dir; }
    public static string? LoadAiChatRoomDir(string roomId) { lock (_aiChatDirs) return _aiChatDirs.GetValueOrDefault(roomId); }
    public static string? LoadAiChatRoomSession(string roomId) { lock (_aiChatSessions) return _aiChatSessions.GetValueOrDefault(roomId); }
    public static void SaveAiChatRoomSession(string roomId, string? sessionId) { lock (_aiChatSessions) _aiChatSessions[roomId] = sessionId!; }
    public static bool IsAiChatRoomLaunched(string roomId) { lock (_aiChatLaunched) return _aiChatLaunched.Contains(roomId); }
    public static void MarkAiChatRoomLaunched(string roomId) { lock (_aiChatLaunched) _aiChatLaunched.Add(roomId); }
    public static void UnmarkAiChatRoomLaunched(string roomId) { lock (_aiChatLaunched) _aiChatLaunched.Remove(roomId); }
    public static string? LoadAiChatRoomModel(string roomId) => null;
    public static string? LoadAiChatRoomEffort(string roomId) => null;
    public static string? LoadAiChatRoomAgent(string roomId) => null;
}
