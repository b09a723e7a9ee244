namespace TalkRemind_WPF.Services;

/// <summary>
/// Test double for the members of src/Services/SettingsService.cs (which touches WPF and cannot be linked here) that
/// SupabaseService and the linked models call: kept in memory.
/// </summary>
public static partial class SettingsService
{
    public sealed class BackendTestSettings
    {
        public string? StorageRoomId { get; set; }
        public string Theme { get; set; } = "minimal";
        public bool Use12Hour { get; set; }
        public bool ClipboardSyncEnabled { get; set; }
    }

    public static BackendTestSettings Current { get; } = new();

    public static void SaveStorageIds(string projectId, string folderId, string roomId) => Current.StorageRoomId = roomId;

    public static bool LoadUse12Hour() => Current.Use12Hour;
    public static bool LoadClipboardSyncEnabled() => Current.ClipboardSyncEnabled;

    public static UserSettingsRow ToDbRow(string theme) => new() { Theme = Current.Theme = theme, SettingsJson = "{}" };
}
