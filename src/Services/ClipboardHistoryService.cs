using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.IO;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 클립보드 히스토리 — 앱에서 복사한 내용을 모아 다시 붙여넣기.
/// 저장 위치: %APPDATA%\Tellator\clipboard_history.json
/// </summary>
public class ClipboardHistoryItem
{
    public string Text { get; set; } = "";
    public DateTime CopiedAt { get; set; }

    [JsonIgnore] public string Preview
    {
        get
        {
            // Line breaks and tabs become spaces and runs of spaces collapse to one. Anything past
            // 200 characters is cut and ends in "…".
            var s = Text.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            return s.Length <= 200 ? s : s[..200] + "…";
        }
    }

    [JsonIgnore] public string RelativeTime
    {
        get
        {
            // Local time is used on both sides. For example, 90 minutes gives "1시간 전" and 36 hours
            // gives "어제". A future CopiedAt gives "방금 전".
            var d = DateTime.Now - CopiedAt;
            if (d < TimeSpan.FromMinutes(1)) return "방금 전";
            if (d < TimeSpan.FromHours(1)) return $"{(int)d.TotalMinutes}분 전";
            if (d < TimeSpan.FromDays(1)) return $"{(int)d.TotalHours}시간 전";
            if (d < TimeSpan.FromDays(2)) return "어제";
            return $"{(int)d.TotalDays}일 전";
        }
    }

    [JsonIgnore] public string LengthLabel => $"{Text.Length:N0}자";
}

public static class ClipboardHistoryService
{
    private const int MaxItems = 50;
    private const int MaxTextLength = 50000;
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    private static bool _loaded;

    public static ObservableCollection<ClipboardHistoryItem> Items { get; } = new();

    // 목록이 바뀌면 구독자에게 알림
    public static event Action? Changed;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "clipboard_history.json");

    // ── DB 동기화 (설정 ON 일 때만 — fire-and-forget, 실패해도 로컬은 유지) ──
    private static SupabaseService? Supa => (Application.Current as App)?.Supabase;
    private static bool SyncOn => SettingsService.LoadClipboardSyncEnabled();

    public static void EnsureLoaded()
    {
        if (_loaded) return;
        // The flag is set before reading, so a corrupt file is not retried; Items then keeps
        // whatever it already held.
        _loaded = true;
        try
        {
            if (File.Exists(FilePath))
            {
                var list = JsonSerializer.Deserialize<List<ClipboardHistoryItem>>(File.ReadAllText(FilePath));
                if (list != null)
                {
                    Items.Clear();
                    foreach (var item in list) Items.Add(item);
                    // Loading prunes without rewriting the file.
                    Prune(save: false);
                }
            }
        }
        catch { /* 손상 등 → 비운 채 진행 */ }

        // (설정 ON 이면) DB 내용 가져오기 — 실패해도 로컬 그대로
        if (SyncOn) _ = RefreshFromDbAsync();
    }

    /// <summary>DB → 로컬 (다른 PC 에서 복사한 것 가져오기).</summary>
    public static async Task RefreshFromDbAsync()
    {
        if (!SyncOn) return;

        var supa = Supa;
        if (supa is not { IsLoggedIn: true }) return;
        try
        {
            var started = DateTime.Now;
            var items = await supa.LoadClipboardHistoryAsync();

            // Items is an ObservableCollection, so changes go through the UI dispatcher. The
            // database list replaces the local list, except entries copied while the fetch was
            // in flight, before it is pruned and saved.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var pending = Items.Where(l => l.CopiedAt >= started).ToList();
                Items.Clear();
                foreach (var it in pending) Items.Add(it);
                foreach (var it in items) if (!pending.Any(p => p.Text == it.Text)) Items.Add(it);
                Prune(save: false);
                Save();
                Changed?.Invoke();
            });
        }
        catch { /* 실패해도 로컬 그대로 */ }
    }

    // 백그라운드 DB 호출: 예외 관찰 (fire-and-forget 관례 통일)
    private static async Task Safe(Task t)
    {
        try { await t; } catch { /* fire-and-forget — 실패해도 로컬은 유지 */ }
    }

    public static void Add(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // Text that is too long is silently not recorded.
        if (text.Length > MaxTextLength) return;
        EnsureLoaded();
        var now = DateTime.Now;

        // 같은 내용이 이미 있으면 맨 위로 끌어올림
        int existing = -1;
        for (int i = 0; i < Items.Count; i++)
        {
            // Matching is exact ordinal equality, so the list holds at most one entry per text.
            if (Items[i].Text == text) { existing = i; break; }
        }

        if (existing >= 0)
        {
            // An existing entry keeps its object; only its time changes and it moves to the top.
            Items[existing].CopiedAt = now;
            if (existing != 0) Items.Move(existing, 0);
        }
        else
        {
            Items.Insert(0, new ClipboardHistoryItem { Text = text, CopiedAt = now });
        }

        // Prune, then write once, then notify, so subscribers see the final list.
        Prune(save: false);
        Save();
        Changed?.Invoke();

        // DB 저장 (설정 ON 일 때) — 미로그인/실패 시 로컬로만 동작
        if (SyncOn) { var supa = Supa; if (supa is { IsLoggedIn: true }) _ = Safe(supa.AddClipboardAsync(text, now)); }
    }

    public static void Remove(ClipboardHistoryItem item)
    {
        if (!Items.Remove(item)) return;
        Save();
        Changed?.Invoke();

        // The database delete goes by text, which works because Add keeps texts unique.
        if (SyncOn) { var supa = Supa; if (supa is { IsLoggedIn: true }) _ = Safe(supa.DeleteClipboardAsync(item.Text)); }
    }

    public static void Clear()
    {
        if (Items.Count == 0) return;
        Items.Clear();
        Save();
        Changed?.Invoke();

        if (SyncOn) { var supa = Supa; if (supa is { IsLoggedIn: true }) _ = Safe(supa.ClearClipboardAsync()); }
    }

    private static void Prune(bool save)
    {
        var cutoff = DateTime.Now - MaxAge;
        bool changed = false;

        // Iterating backwards keeps RemoveAt from shifting entries not yet checked.
        for (int i = Items.Count - 1; i >= 0; i--)
        {
            if (Items[i].CopiedAt < cutoff)
            {
                Items.RemoveAt(i);
                changed = true;
            }
        }
        // The newest entries are first, so trimming the tail drops the oldest, e.g. 51 entries
        // become 50.
        while (Items.Count > MaxItems)
        {
            Items.RemoveAt(Items.Count - 1);
            changed = true;
        }

        if (save && changed) Save();
    }

    private static void Save()
    {
        try
        {
            // Creates the folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(Items, new JsonSerializerOptions { WriteIndented = false });
            File.WriteAllText(FilePath, json);
        }
        catch { /* 로컬 저장 실패는 조용히 — 클립보드 자체는 유지됨 */ }
    }
}
