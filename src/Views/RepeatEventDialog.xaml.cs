/*
 * Shows the repeating events in a window, lets the user add, edit, delete or switch notifications
 * for each card, and saves every change through app.Supabase. Add, edit and delete first wait for
 * the server call to finish. Then they update the ObservableCollection that RepeatList displays,
 * set NeedsReload for the window's owner and await the optional onChanged callback. The
 * notification toggle flips the flag locally before saving it. The empty-state panel has to be
 * refreshed by hand after an add or a delete.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Views;

public partial class RepeatEventDialog : Window
{
    /// <summary>
    /// Copied once so every edit dialog gets the same project snapshot.
    /// </summary>
    private readonly List<Project> _projects;
    private readonly Func<Task>? _onChanged;
    /// <summary>
    /// This collection is the ItemsSource of RepeatList, so adding or removing items here updates
    /// the visible cards.
    /// </summary>
    private readonly ObservableCollection<Event> _items = new();

    /// <summary>
    /// Becomes true after any change that was saved, so the caller knows to reload its own data
    /// once the window closes.
    /// </summary>
    public bool NeedsReload { get; private set; }

    public RepeatEventDialog(IEnumerable<Event> repeatEvents, IEnumerable<Project> projects, Func<Task>? onChanged = null)
    {
        InitializeComponent();
        _projects  = projects.ToList();
        _onChanged = onChanged;
        // Sorts by time of day only, so an 08:00 event comes before a 21:00 one whatever their
        // dates.
        foreach (var e in repeatEvents.OrderBy(e => e.StartAt.TimeOfDay))
            _items.Add(e);
        RepeatList.ItemsSource = _items;
        UpdateEmptyState();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    private void UpdateEmptyState()
        => EmptyState.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    // ── 카드 클릭 = 편집 ─────────────────────────────────────
    private async void Card_Click(object sender, MouseButtonEventArgs e)
    {
        // Each card stores its Event in Tag, and the click is ignored for any sender without one.
        if (sender is not FrameworkElement fe || fe.Tag is not Event ev) return;
        await OpenEditDialogAsync(ev);
    }

    // ── 카드 우클릭 "수정" ───────────────────────────────────
    private async void EditRepeat_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not Event ev) return;
        await OpenEditDialogAsync(ev);
    }

    private async Task OpenEditDialogAsync(Event ev)
    {
        // The dialog is prefilled from the existing event and uses the event's own date as its
        // base date.
        var editDlg = new RepeatEventEditDialog(_projects, ev.StartAt.Date, ev) { Owner = this };
        if (editDlg.ShowDialog() != true) return;

        var app = (App)Application.Current;
        if (editDlg.ResultDeleted)
        {
            await app.Supabase.DeleteEventAsync(ev.Id);
            _items.Remove(ev);
            UpdateEmptyState();
        }
        else
        {
            // ResultStart is passed as both start and end, and the event's GroupId is sent back
            // unchanged.
            await app.Supabase.UpdateEventAsync(
                ev.Id, editDlg.ResultTitle, editDlg.ResultContent,
                editDlg.ResultStart,
                editDlg.ResultStart,
                editDlg.ResultProject?.Id,
                true, true, false, false,
                editDlg.ResultRepeatType, editDlg.ResultRepeatDays, editDlg.ResultRepeatDayOfMonth, ev.GroupId);

            // Copies the saved values onto the shown object so the card updates without a reload.
            ev.Title             = editDlg.ResultTitle;
            ev.StartAt           = editDlg.ResultStart;
            ev.EndAt             = editDlg.ResultStart;
            ev.RepeatType        = editDlg.ResultRepeatType;
            ev.RepeatDays        = editDlg.ResultRepeatDays;
            ev.RepeatDayOfMonth  = editDlg.ResultRepeatDayOfMonth;
            // An edit that makes the event stop repeating removes it from this list, even though
            // the event is still stored.
            if (!ev.IsRepeating) _items.Remove(ev);
        }
        NeedsReload = true;
        if (_onChanged != null) await _onChanged();
    }

    // ── 카드 우클릭 "삭제" ───────────────────────────────────
    private async void DeleteRepeat_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not Event ev) return;
        // Nothing is deleted unless the user confirms.
        if (!ConfirmDialog.Show("반복 일정 삭제",
                $"'{ev.Title}' 반복 일정을 삭제할까요?", "삭제", "IconTrash2", danger: true)) return;

        var app = (App)Application.Current;
        await app.Supabase.DeleteEventAsync(ev.Id);
        _items.Remove(ev);
        NeedsReload = true;
        UpdateEmptyState();
        if (_onChanged != null) await _onChanged();
    }

    // ── 카드 ⋯버튼 "🔔 끄기/켜기" ────────────────────────────
    private async void NotifyToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not Event ev) return;
        // Marks the routed event handled so it stops bubbling up to the parent elements.
        e.Handled = true;

        // Flipped before the save, so the card already shows the new state while the call runs.
        ev.Notify = !ev.Notify;
        var app = (App)Application.Current;
        await app.Supabase.SetEventNotifyAsync(ev.Id, ev.Notify);
        NeedsReload = true;
        if (_onChanged != null) await _onChanged();
    }

    // ── 반복 일정 추가 ───────────────────────────────────────
    private async void AddRepeat_Click(object sender, RoutedEventArgs e)
    {
        // A new event takes today as its base date.
        var dlg = new RepeatEventEditDialog(_projects, DateTime.Today) { Owner = this };
        if (dlg.ShowDialog() != true) return;

        var app = (App)Application.Current;
        var newEv = await app.Supabase.AddEventAsync(
            dlg.ResultProject?.Id,
            dlg.ResultTitle, dlg.ResultContent,
            dlg.ResultStart, dlg.ResultStart,
            true, true, false, false,
            dlg.ResultRepeatType, dlg.ResultRepeatDays, dlg.ResultRepeatDayOfMonth);
        // Appended at the end, so it is not placed in time-of-day order until the list is rebuilt.
        _items.Add(newEv);
        NeedsReload = true;
        UpdateEmptyState();
        if (_onChanged != null) await _onChanged();
    }

    // ── 닫기 ─────────────────────────────────────────────────
    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

    // ── 창 드래그 ─────────────────────────────────────────────
    private void Header_DragMove(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is down, so other buttons are ignored.
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }
}
