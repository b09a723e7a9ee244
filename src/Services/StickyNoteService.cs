/*
 * Keeps the in-memory list of sticky notes in step with the Supabase store and with per-note local
 * settings, and manages one floating window per floating note. Title, content, colour and order go
 * to Supabase, while the floating flag, bounds and font size go to SettingsService. Each kind of
 * edit has its own per-note debounce, so a burst of changes writes only the last value.
 * WindowFactory must be set before windows can open, and NotifyShuttingDown should precede closing
 * windows at exit so the saved floating flag is kept.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Services;

public class StickyNoteService
{
    private readonly SupabaseService _supabase;
    /// <summary>
    /// Builds the window for a floating note; while it is null, OpenWindow does nothing and
    /// SetFloatingAsync only changes the flag and the setting.
    /// </summary>
    public Func<StickyNote, Window>? WindowFactory { get; set; }

    public ObservableCollection<StickyNote> Notes { get; } = new();
    /// <summary>
    /// Open floating windows keyed by note id; there is at most one per note, since OpenWindow
    /// skips an id already present.
    /// </summary>
    private readonly Dictionary<string, Window> _openWindows = new();
    /// <summary>
    /// Each debounce map holds the token of the latest pending save per note id; a new edit cancels
    /// the previous token before replacing it.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _contentDebounce = new();
    private readonly Dictionary<string, CancellationTokenSource> _boundsDebounce = new();
    private readonly Dictionary<string, CancellationTokenSource> _titleDebounce = new();
    private readonly Dictionary<string, CancellationTokenSource> _fontSizeDebounce = new();
    private readonly Dictionary<string, CancellationTokenSource> _bgColorDebounce = new();
    /// <summary>
    /// Set by NotifyShuttingDown so that window Closed handlers leave IsFloating and its saved
    /// setting as they are.
    /// </summary>
    private bool _isShuttingDown;
    /// <summary>
    /// Nesting count of unmatched BeginModalTopmostSuppression calls.
    /// </summary>
    private int _modalDepth;

    public StickyNoteService(SupabaseService supabase) { _supabase = supabase; }

    public void NotifyShuttingDown() => _isShuttingDown = true;

    public void BeginModalTopmostSuppression()
    {
        // Only the outermost call clears Topmost. With two nested dialogs, the depth goes 0 to 1
        // and clears it, then 1 to 2 and does nothing.
        if (++_modalDepth == 1)
        {
            foreach (var w in _openWindows.Values)
                w.Topmost = false;
        }
    }

    public void EndModalTopmostSuppression()
    {
        // An unmatched End is ignored, so the depth never goes below zero.
        if (_modalDepth == 0) return;
        if (--_modalDepth == 0)
        {
            foreach (var w in _openWindows.Values)
                w.Topmost = true;
        }
    }

    public async Task LoadAsync()
    {
        var rows = await _supabase.LoadStickyNotesAsync();
        // Existing note objects are reused by id so bound views and open windows keep the same
        // instances. Only server-held fields are refreshed on them, and local state is applied
        // only to notes new to the list.
        var existing = Notes.ToDictionary(n => n.Id);
        // The list is rebuilt in the order the server returns; notes the server no longer returns
        // drop out.
        Notes.Clear();
        foreach (var r in rows)
        {
            if (existing.TryGetValue(r.Id, out var n))
            {
                n.Title = r.Title ?? "";
                n.Content = r.Content;
                n.SortOrder = r.SortOrder;
                n.BgColor = r.BgColor ?? "";
            }
            else
            {
                n = Map(r);
                ApplyLocalState(n);
            }
            Notes.Add(n);
        }
    }

    public async Task<StickyNote> CreateAsync(string title = "")
    {
        // The note is added locally only after AddStickyNoteAsync returns its row, which supplies
        // the id.
        var note = Map(await _supabase.AddStickyNoteAsync(title));
        ApplyLocalState(note);
        Notes.Add(note);
        return note;
    }

    public void ScheduleTitleSave(StickyNote note, string title)
    {
        if (_titleDebounce.TryGetValue(note.Id, out var old)) old.Cancel();
        var cts = new CancellationTokenSource();
        _titleDebounce[note.Id] = cts;
        // Delays are 500 ms for title, bounds and font size, 1000 ms for content and 300 ms for
        // colour. The continuation runs on the thread pool, and save errors are ignored except for
        // content, whose failed save is scheduled again.
        _ = Task.Delay(500, cts.Token).ContinueWith(async t =>
        {
            // A cancelled delay means a newer edit or a delete has replaced this save.
            if (t.IsCanceled) return;
            try { await _supabase.UpdateStickyNoteTitleAsync(note.Id, title); } catch { }
        }, TaskScheduler.Default);
    }

    public void ScheduleContentSave(StickyNote note, string content)
    {
        if (_contentDebounce.TryGetValue(note.Id, out var old)) old.Cancel();
        var cts = new CancellationTokenSource();
        _contentDebounce[note.Id] = cts;
        _ = Task.Delay(1000, cts.Token).ContinueWith(async t =>
        {
            if (t.IsCanceled) return;
            try { await _supabase.UpdateStickyNoteContentAsync(note.Id, content); }
            catch
            {
                // Scheduled again unless a newer edit or a delete has replaced this save.
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    if (_contentDebounce.TryGetValue(note.Id, out var cur) && cur == cts)
                        ScheduleContentSave(note, content);
                });
            }
        }, TaskScheduler.Default);
    }

    public Task SetFloatingAsync(StickyNote note, bool floating)
    {
        // The flag and setting change before the window opens or closes, so a Closed handler run
        // by CloseWindow sees IsFloating false and skips its own save.
        note.IsFloating = floating;
        SettingsService.SaveStickyNoteFloating(note.Id, floating);
        if (floating) OpenWindow(note); else CloseWindow(note.Id);
        return Task.CompletedTask;
    }

    public void ScheduleBoundsSave(StickyNote note, double x, double y, double w, double h)
    {
        // The note's bounds change at once; only the settings write is debounced, and it saves the
        // values captured by this call.
        note.FloatX = x;
        note.FloatY = y;
        note.FloatWidth = w;
        note.FloatHeight = h;
        if (_boundsDebounce.TryGetValue(note.Id, out var old)) old.Cancel();
        var cts = new CancellationTokenSource();
        _boundsDebounce[note.Id] = cts;
        _ = Task.Delay(500, cts.Token).ContinueWith(async t =>
        {
            if (t.IsCanceled) return;
            try { SettingsService.SaveStickyNoteBounds(note.Id, x, y, w, h); } catch { }
        }, TaskScheduler.Default);
    }

    public void ScheduleFontSizeSave(StickyNote note, double fontSize)
    {
        if (_fontSizeDebounce.TryGetValue(note.Id, out var old)) old.Cancel();
        var cts = new CancellationTokenSource();
        _fontSizeDebounce[note.Id] = cts;
        _ = Task.Delay(500, cts.Token).ContinueWith(async t =>
        {
            if (t.IsCanceled) return;
            try { SettingsService.SaveStickyNoteFontSize(note.Id, fontSize); } catch { }
        }, TaskScheduler.Default);
    }

    public void ScheduleBgColorSave(StickyNote note, string bgColor)
    {
        if (_bgColorDebounce.TryGetValue(note.Id, out var old)) old.Cancel();
        var cts = new CancellationTokenSource();
        _bgColorDebounce[note.Id] = cts;
        _ = Task.Delay(300, cts.Token).ContinueWith(async t =>
        {
            if (t.IsCanceled) return;
            try { await _supabase.UpdateStickyNoteBgColorAsync(note.Id, bgColor); } catch { }
        }, TaskScheduler.Default);
    }

    public async Task ReorderAsync(StickyNote note, int newIndex)
    {
        var list = Notes.ToList();
        list.Remove(note);
        // The clamp runs after removal, so an index past the end places the note last. For
        // example, with 5 notes and newIndex 10, the remaining 4 give a clamp to 4, the last slot.
        list.Insert(Math.Clamp(newIndex, 0, list.Count), note);
        Notes.Clear();
        foreach (var n in list) Notes.Add(n);
        // Every note's SortOrder is rewritten to its position, and one update per note is started
        // without awaiting.
        for (int i = 0; i < list.Count; i++)
        {
            list[i].SortOrder = i;
            _ = _supabase.UpdateStickyNoteSortOrderAsync(list[i].Id, i);
        }
    }

    public async Task DeleteAsync(StickyNote note)
    {
        // The window closes first; its Closed handler may save floating as false, and
        // RemoveStickyNoteState below then clears that along with the rest of the local state.
        CloseWindow(note.Id);
        Notes.Remove(note);
        // Pending saves are cancelled and their entries removed, so a queued content retry finds
        // no matching token and stops.
        if (_contentDebounce.TryGetValue(note.Id, out var cts1)) { cts1.Cancel(); _contentDebounce.Remove(note.Id); }
        if (_boundsDebounce.TryGetValue(note.Id, out var cts2)) { cts2.Cancel(); _boundsDebounce.Remove(note.Id); }
        if (_titleDebounce.TryGetValue(note.Id, out var cts3)) { cts3.Cancel(); _titleDebounce.Remove(note.Id); }
        if (_fontSizeDebounce.TryGetValue(note.Id, out var cts4)) { cts4.Cancel(); _fontSizeDebounce.Remove(note.Id); }
        if (_bgColorDebounce.TryGetValue(note.Id, out var cts5)) { cts5.Cancel(); _bgColorDebounce.Remove(note.Id); }
        SettingsService.RemoveStickyNoteState(note.Id);
        // The server delete comes last; the note is already gone locally if it throws.
        await _supabase.SoftDeleteStickyNoteAsync(note.Id);
    }

    public void RestoreFloatingWindows()
    {
        // Snapshot of the floating notes taken before any window opens.
        foreach (var n in Notes.Where(n => n.IsFloating).ToList())
            OpenWindow(n);
    }

    private void OpenWindow(StickyNote note)
    {
        if (_openWindows.ContainsKey(note.Id) || WindowFactory == null) return;
        var win = WindowFactory(note);
        _openWindows[note.Id] = win;
        // A window closed by the user turns floating off and saves that. During shutdown the flag
        // is left as is, so the saved floating state survives exit.
        win.Closed += (_, _) =>
        {
            _openWindows.Remove(note.Id);
            if (note.IsFloating && !_isShuttingDown)
            {
                note.IsFloating = false;
                SettingsService.SaveStickyNoteFloating(note.Id, false);
            }
        };
        win.Show();
        // A window opened while a modal is up starts non-topmost; the outermost
        // EndModalTopmostSuppression sets it back.
        if (_modalDepth > 0) win.Topmost = false;
    }

    private void CloseWindow(string noteId)
    {
        if (_openWindows.TryGetValue(noteId, out var win))
        {
            // Removed before Close, so the map never lists a window that is closing.
            _openWindows.Remove(noteId);
            win.Close();
        }
    }

    /// <summary>
    /// Builds a note from server fields only; a null title, colour or creation time becomes an
    /// empty string.
    /// </summary>
    private static StickyNote Map(StickyNoteRow r) => new()
    {
        Id        = r.Id,
        Title     = r.Title ?? "",
        Content   = r.Content,
        SortOrder = r.SortOrder,
        BgColor   = r.BgColor ?? "",
        CreatedAt = r.CreatedAt ?? "",
    };

    private static void ApplyLocalState(StickyNote note)
    {
        // With no saved state the note keeps its defaults. Position is applied as is, while width,
        // height and font size apply only when positive, so a saved 0 keeps the default.
        var local = SettingsService.LoadStickyNoteState(note.Id);
        if (local is null) return;
        note.IsFloating = local.IsFloating;
        if (local.X      is { } x)         note.FloatX      = x;
        if (local.Y      is { } y)         note.FloatY      = y;
        if (local.Width  is { } wdt and > 0) note.FloatWidth  = wdt;
        if (local.Height is { } hgt and > 0) note.FloatHeight = hgt;
        if (local.FontSize is { } fs and > 0) note.FontSize = fs;
    }
}
