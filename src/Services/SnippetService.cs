/*
 * Holds the user's snippets in an observable list and keeps the server copy in step. Each change
 * updates Items and raises Changed at once, then starts the database call without waiting. Run
 * awaits that call and only logs a failure, so the local list is not rolled back when a save
 * fails. EnsureLoaded fetches only on its first call, and RefreshFromDbAsync replaces the whole
 * list from the server.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalkRemind_WPF.Services;

/// <summary>스니펫 한 개 — "/단축어" 로 불러 넣는 저장 글.</summary>
public partial class SnippetItem : ObservableObject
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Changing Shortcut also raises a change for DisplayShortcut, and changing Content one for
    /// Preview, because both are computed from them; Preview of "a\r\nb" is "a".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayShortcut))]
    private string _shortcut = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Preview))]
    private string _content = "";
    [ObservableProperty] private bool _isEditing;
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public string DisplayShortcut => "/" + Shortcut;
    /// <summary>본문 첫 줄(목록 미리보기용).</summary>
    public string Preview => Content.Replace("\r\n", "\n").Split('\n')[0];
}

/// <summary>
/// 사용자 스니펫 목록(정렬 순서대로). 변경은 즉시 목록에 반영하고 SupabaseService 의 snippets 호출로 저장한다.
/// </summary>
public static partial class SnippetService
{
    public static ObservableCollection<SnippetItem> Items { get; } = new();
    public static event Action? Changed;
    private static bool _loaded;

    public static void EnsureLoaded()
    {
        if (_loaded) return;
        // The flag is set before the load starts, so calls made during a pending or failed load do
        // not fetch again.
        _loaded = true;
        _ = Run(RefreshFromDbAsync(), nameof(EnsureLoaded));
    }

    public static async Task RefreshFromDbAsync()
    {
        var rows = await Db.LoadSnippetsAsync();
        _loaded = true;
        Items.Clear();
        foreach (var s in rows) Items.Add(s);
        Changed?.Invoke();
    }

    /// <summary>단축어가 다른 스니펫(exceptId 제외)과 겹치지 않으면 true (대소문자 무시).</summary>
    public static bool IsShortcutAvailable(string shortcut, string? exceptId)
        => !Items.Any(s => s.Id != exceptId && string.Equals(s.Shortcut, shortcut, StringComparison.OrdinalIgnoreCase));

    public static void Add(SnippetItem item)
    {
        // The new item goes last, so its sort order is the count before adding; with three items
        // it gets 2.
        item.SortOrder = Items.Count;
        Items.Add(item);
        Changed?.Invoke();
        _ = Run(AddAsync(item), nameof(Add));
    }

    private static async Task AddAsync(SnippetItem item)
    {
        // The id stays "" until the server returns one, and a null id leaves it that way.
        var id = await Db.AddSnippetAsync(item.Shortcut, item.Content, item.SortOrder);
        if (id != null) { item.Id = id; Changed?.Invoke(); }
    }

    public static void Update(SnippetItem item, string shortcut, string content)
    {
        item.Shortcut = shortcut;
        item.Content = content;
        Changed?.Invoke();
        _ = Run(Db.UpdateSnippetAsync(item.Id, shortcut, content), nameof(Update));
    }

    public static void Remove(SnippetItem item)
    {
        // An item not in the list is ignored, and nothing is deleted on the server.
        if (!Items.Remove(item)) return;
        Changed?.Invoke();
        _ = Run(Db.DeleteSnippetAsync(item.Id), nameof(Remove));
    }

    /// <summary>항목을 newIndex 로 옮기고, 자리가 바뀐 항목의 sort_order 를 새 위치로 저장한다.</summary>
    public static void Reorder(SnippetItem item, int newIndex)
    {
        int old = Items.IndexOf(item);
        if (old < 0) return;
        // Targets outside the list are clamped to its first or last index.
        newIndex = Math.Clamp(newIndex, 0, Items.Count - 1);
        if (old != newIndex) Items.Move(old, newIndex);
        // Only items whose stored order differs from their new index are renumbered and saved.
        // Moving the last of A, B, C to the front renumbers all three, while swapping the first
        // two leaves C untouched. ToList runs this at once, before Changed fires.
        var tasks = Items.Select((s, i) => (s, i)).Where(x => x.s.SortOrder != x.i).Select(x =>
        {
            x.s.SortOrder = x.i;
            return Db.UpdateSnippetSortOrderAsync(x.s.Id, x.i);
        }).ToList();
        Changed?.Invoke();
        _ = Run(Task.WhenAll(tasks), nameof(Reorder));
    }

    /// <summary>
    /// Awaits a task that no caller waits on and writes any exception to debug output with the
    /// caller's name, so errors never reach the caller.
    /// </summary>
    private static async Task Run(Task t, string where)
    {
        try { await t; }
        catch (Exception ex) { Debug.WriteLine($"[SnippetService.{where}] {ex.Message}"); }
    }
}
