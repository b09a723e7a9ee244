/*
 * Persists a snapshot of the UI layout and selection as JSON in a Tellator folder under the user's
 * roaming AppData. SessionState is a plain property bag, and SessionService writes it whole with
 * Save and reads it back with Load. Errors are swallowed on both paths, so callers must treat a
 * null from Load as "nothing to restore".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TalkRemind_WPF.Services
{
    /// <summary>
    /// 세션 상태 — 기동 시 복원할 폴더·방·창 배치 같은 사용자 UI 컨텍스트.
    /// </summary>
    public sealed class SessionState
    {
        public string? ProjectId { get; set; }
        public string? FolderId { get; set; }
        public string? ThreadRoomId { get; set; }
        public bool HideChecked { get; set; }
        public double? WindowLeft { get; set; }
        public double? WindowTop { get; set; }
        public double? WindowWidth { get; set; }
        public double? WindowHeight { get; set; }
        /// <summary>
        /// Holds the WPF WindowState enum cast to int; null means no state was recorded.
        /// </summary>
        public int? WindowState { get; set; }   // (int)System.Windows.WindowState
        public double? SidebarWidth { get; set; }
        public double? ThreadWidth { get; set; }
        public double? FolderPanelWidth { get; set; }
        public double? FavoritesWidth { get; set; }
        public double? ShellPanelWidth { get; set; }
        public double? RedmineLeftWidth { get; set; }
        public double? RedmineRightWidth { get; set; }
        public double BubbleFontSize { get; set; } = 14;
        public bool RailExpanded { get; set; }
        // 즐겨찾기 정렬 순서.
        public Dictionary<string, int> FavoriteOrder { get; set; } = new();
        public List<string> ExpandedProjectIds { get; set; } = new();
    }

    public static class SessionService
    {
        /// <summary>
        /// Resolved once per process, so Save and Load always target the same file.
        /// </summary>
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "ui_state.json");

        public static void Save(SessionState state)
        {
            try
            {
                // WriteAllText fails if the folder is absent; CreateDirectory does nothing when
                // the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(state));
            }
            catch { /* 무시 */ }
        }

        /// <summary>ui_state.json이 있으면 상태를 반환, 없거나 읽지 못하면 null.</summary>
        public static SessionState? Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                // Properties absent from the JSON keep their initializers, so BubbleFontSize stays
                // 14 and the collections stay empty.
                return JsonSerializer.Deserialize<SessionState>(File.ReadAllText(FilePath));
            }
            catch { return null; }
        }
    }
}
