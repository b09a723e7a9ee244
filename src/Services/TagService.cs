/*
 * Keeps the tag list in memory as an observable collection, applies each add, edit, delete or move
 * to it at once and raises Changed, then sends the matching Db call without waiting for it. Every
 * background call goes through Run, so a failed save is only written to the debug output and the
 * in-memory list keeps the change. RefreshFromDbAsync replaces the whole list with the loaded
 * rows, and EnsureLoaded starts that load at most once.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 사용자 태그 목록(정렬 순서대로)을 한 곳에 들고, 추가/수정/삭제/순서 변경을 즉시 반영한 뒤
/// SupabaseService 의 tags 호출로 저장한다. 바뀔 때마다 Changed.
/// </summary>
public static partial class TagService
{
    public static ObservableCollection<TagItem> Items { get; } = new();
    /// <summary>XAML x:Static 용 — Items 와 같은 컬렉션.</summary>
    public static ObservableCollection<TagItem> Tags => Items;
    public static event Action? Changed;
    private static bool _loaded;

    public static void EnsureLoaded()
    {
        if (_loaded) return;
        // The flag is set before the load finishes, so a second EnsureLoaded while the first load
        // is still running returns at once.
        _loaded = true;
        _ = Run(RefreshFromDbAsync(), nameof(EnsureLoaded));
    }

    public static async Task RefreshFromDbAsync()
    {
        var rows = await Db.LoadTagsAsync();
        _loaded = true;
        Items.Clear();
        foreach (var t in rows) Items.Add(t);
        Changed?.Invoke();
    }

    public static TagItem? GetById(string id) => Items.FirstOrDefault(t => t.Id == id);

    public static void Add(TagItem item)
    {
        // New tags go to the end: with three tags present, the new one gets SortOrder 3.
        item.SortOrder = Items.Count;
        Items.Add(item);
        Changed?.Invoke();
        _ = Run(AddAsync(item), nameof(Add));
    }

    private static async Task AddAsync(TagItem item)
    {
        var id = await Db.AddTagAsync(item.Name, item.Color, item.SortOrder);
        // A null id leaves the tag's Id as it was, and Changed fires a second time only when an id
        // arrives.
        if (id != null) { item.Id = id; Changed?.Invoke(); }
    }

    public static void Update(TagItem item, string name, string color)
    {
        item.Name = name;
        item.Color = color;
        Changed?.Invoke();
        _ = Run(Db.UpdateTagAsync(item.Id, name, color), nameof(Update));
    }

    public static void Remove(TagItem item)
    {
        if (!Items.Remove(item)) return;
        Changed?.Invoke();
        _ = Run(Db.DeleteTagAsync(item.Id), nameof(Remove));
    }

    /// <summary>항목을 newIndex 로 옮기고, 자리가 바뀐 항목의 sort_order 를 새 위치로 저장한다.</summary>
    public static void Reorder(TagItem item, int newIndex)
    {
        int old = Items.IndexOf(item);
        if (old < 0) return;
        // Items is never empty here because IndexOf found the item, so Count - 1 is never below
        // zero; with three tags, a newIndex of 10 becomes 2.
        newIndex = Math.Clamp(newIndex, 0, Items.Count - 1);
        if (old != newIndex) Items.Move(old, newIndex);
        // Saves every tag whose SortOrder no longer matches its index: moving C in A,B,C to index
        // 0 gives C,A,B and three updates. ToList runs this at once, so every SortOrder is set
        // before Changed fires.
        var tasks = Items.Select((t, i) => (t, i)).Where(x => x.t.SortOrder != x.i).Select(x =>
        {
            x.t.SortOrder = x.i;
            return Db.UpdateTagSortOrderAsync(x.t.Id, x.i);
        }).ToList();
        Changed?.Invoke();
        _ = Run(Task.WhenAll(tasks), nameof(Reorder));
    }

    private static async Task Run(Task t, string where)
    {
        // Exceptions from the awaited task are caught here and only written to the debug output,
        // so callers that discard the returned task never see them.
        try { await t; }
        catch (Exception ex) { Debug.WriteLine($"[TagService.{where}] {ex.Message}"); }
    }
}
