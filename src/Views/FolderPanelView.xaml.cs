/*
 * Shows a searchable list of folder shortcuts that are loaded from settings, and lets the user
 * add, edit, delete, open and drag-reorder them. Every change goes through _items, which the list
 * shows through its default collection view; the view's filter reads the current search text.
 * Persist saves each change and then refreshes the view and the count. A drag starts in two steps:
 * a left press on a card records a pending item, and a move past the system drag distance hands
 * that item to ReorderDrag. The control then captures the mouse, and the root handlers feed moves
 * to the drag and finish or cancel it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TalkRemind_WPF.Helpers;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views;

public partial class FolderPanelView : UserControl
{
    /// <summary>
    /// Raised only by the close button; the control itself does not hide.
    /// </summary>
    public event EventHandler? CloseRequested;

    private readonly ObservableCollection<FolderShortcut> _items = new();
    private readonly ICollectionView _view;
    /// <summary>
    /// Search text set by the PanelSearch callback; while it is empty, every item passes the filter
    /// and the count.
    /// </summary>
    private string _query = "";

    // 누른 뒤 일정 거리 이상 움직이면 시작하는 드래그
    private Point _pressOrigin;
    /// <summary>
    /// A card that has been pressed but not yet moved far enough to drag; it is cleared once the
    /// first qualifying move has tried to start a drag.
    /// </summary>
    private FolderShortcut? _pendingDrag;
    /// <summary>
    /// The active reorder drag; while it is set, the root-level mouse handlers send moves and the
    /// release to it.
    /// </summary>
    private ReorderDrag<FolderShortcut>? _drag;

    public FolderPanelView()
    {
        InitializeComponent();
        ShortcutList.ItemsSource = _items;

        // The filter sits on the default view of _items, so ShortcutList shows only matches while
        // _items keeps the full order that gets saved.
        _view = CollectionViewSource.GetDefaultView(_items);
        _view.Filter = o => Match((FolderShortcut)o);

        // 검색 입력 — 디바운스 후 갱신 (대소문자 무시)
        new PanelSearch(SearchBox, q =>
        {
            _query = q;
            _view.Refresh();
            RefreshCount();
        }, 180);

        // 본문 글씨 크기가 축소 모드일 때 타이틀 아이콘을 1px 올림
        App.FontScaleChanged += s => HdrTitleIcon.RenderTransform = new TranslateTransform(0, s == 0 ? -1 : 0);
        // The same offset is applied from the saved font scale on load, so the icon is placed
        // right even before any FontScaleChanged event.
        Loaded += (_, _) => HdrTitleIcon.RenderTransform = new TranslateTransform(0,
            SettingsService.LoadFontScale() == 0 ? -1 : 0);

        // 드래그 리오더: 패널 밖으로 놓는 경우 어느 카드에서도 잡히지 않으므로 루트에서 일괄 처리
        PreviewMouseMove += Root_PreviewMouseMove;
        PreviewMouseLeftButtonUp += Root_PreviewMouseLeftButtonUp;
        LostMouseCapture += Root_LostMouseCapture;

        Reload();
    }

    // ── 데이터 ───────────────────────────────────────────────────────

    public void Reload()
    {
        // The list is refilled in place rather than replaced, so ItemsSource and the filtered view
        // stay attached to the same collection.
        _items.Clear();
        foreach (var r in SettingsService.LoadFolderShortcuts())
            _items.Add(r);

        _view.Refresh();
        RefreshCount();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    private void AddBtn_Click(object sender, RoutedEventArgs e)
    {
        var created = FolderShortcutDialog.ShowCreate(Window.GetWindow(this));
        if (created is null) return;
        // A new shortcut is appended at the end of the full list and saved at once.
        _items.Add(created);
        Persist();
    }

    private void ShortcutCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border card) return;
        if (card.Tag is not FolderShortcut item) return;
        CardClickAnimation.PlayBounce(card);
        RunShortcut(item);
    }

    private void Card_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border card || card.Tag is not FolderShortcut item) return;
        // A press that starts inside any button on the card never arms a drag, so the card's
        // buttons keep working as plain clicks.
        if (IsInsideActionButton(e.OriginalSource as DependencyObject, card)) return;

        // Positions are taken relative to the window root here and in the move handler, so the two
        // can be subtracted.
        _pressOrigin = e.GetPosition(null);
        _pendingDrag = item;
    }

    private void Card_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_drag is not null) return;
        if (e.LeftButton != MouseButtonState.Pressed || _pendingDrag is null) return;
        if (sender is not Border card) return;

        // For example, if both system limits are 4, a move of 3 px right and 2 px down returns
        // early and keeps the pending item; 5 px on either axis tries to start the drag.
        var delta = _pressOrigin - e.GetPosition(null);
        if (Math.Abs(delta.X) <= SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) <= SystemParameters.MinimumVerticalDragDistance) return;

        if (TryStartDrag(card, _pendingDrag))
        {
            // The starting move is forwarded right away, so the drag begins at the current pointer
            // position.
            _drag?.Update(e);
            e.Handled = true;
        }

        // Cleared whether or not the drag started, so a failed start is not retried until the next
        // press.
        _pendingDrag = null;
    }

    private void RunShortcut_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is FolderShortcut item)
            RunShortcut(item);

        // Marked handled even when the tag is not a shortcut, so the click goes no further up the
        // tree.
        e.Handled = true;
    }

    private void EditShortcut_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || mi.Tag is not FolderShortcut item) return;
        var updated = FolderShortcutDialog.ShowEdit(item, Window.GetWindow(this));
        if (updated is null) return;

        // The shortcut is found by reference; if it is no longer in the list, the edit is dropped.
        // Replacing it at the same index keeps its place in the order.
        var idx = _items.IndexOf(item);
        if (idx < 0) return;

        _items[idx] = updated;
        Persist();
    }

    private void DeleteShortcut_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || mi.Tag is not FolderShortcut item) return;

        // Nothing is removed or saved unless the user confirms.
        if (!ConfirmDialog.Show(
                "폴더 바로가기 삭제",
                $"'{item.Name}' 바로가기를 삭제하시겠습니까?",
                "삭제",
                "IconTrash2",
                danger: true)) return;

        _items.Remove(item);
        Persist();
    }

    private void Persist()
    {
        // The whole list is saved in its current order, including items hidden by the filter.
        SettingsService.SaveFolderShortcuts(_items.ToList());
        // The filter is applied again, because an edited name or path may no longer match the
        // query.
        _view.Refresh();
        RefreshCount();
    }

    // ── 검색 / 드래그 리오더 ──

    private bool Match(FolderShortcut r)
    {
        if (string.IsNullOrEmpty(_query)) return true;
        // For example, the query "doc" matches a shortcut named "Documents", or one whose path
        // contains "docs", in any letter case.
        return Contains(r.Name) || Contains(r.Path);
    }

    private bool Contains(string? s)
        => !string.IsNullOrEmpty(s) && s.Contains(_query, StringComparison.OrdinalIgnoreCase);

    private void RefreshCount()
    {
        // With no query, the count comes straight from _items without running Match on each item.
        var shown = string.IsNullOrEmpty(_query) ? _items.Count : _items.Count(Match);
        CountText.Text = $"{shown}건";
        // The empty state shows both when there are no shortcuts and when none match the search.
        EmptyState.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Root_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_drag is not null)
        {
            _drag.Update(e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// A release during a drag commits the new order and saves it; the event is consumed so the
    /// release does not also act as a card click.
    /// </summary>
    private async void Root_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag is null) return;
        e.Handled = true;
        await FinishDragAsync(commit: true);
    }

    private void Root_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // A capture loss is ignored while this control still holds the capture; any other loss
        // during a drag cancels it without saving.
        if (ReferenceEquals(Mouse.Captured, this)) return;
        if (_drag is not null)
            _ = FinishDragAsync(commit: false);
    }

    private async Task FinishDragAsync(bool commit)
    {
        // The fields are cleared before awaiting, so events that arrive during FinishAsync see no
        // active drag, and a second finish has nothing to do.
        var drag = _drag;
        _drag = null;
        _pendingDrag = null;
        if (ReferenceEquals(Mouse.Captured, this)) Mouse.Capture(null);
        if (drag is not null) await drag.FinishAsync(commit);
        // Only a committed drag is saved.
        if (commit) Persist();
    }

    private bool TryStartDrag(Border sourceCard, FolderShortcut source)
    {
        try
        {
            // The card's parent is laid out first, so the row positions that GetCardRows reads are
            // up to date.
            if (VisualTreeHelper.GetParent(sourceCard) is not FrameworkElement nmfe) return false;
            nmfe.UpdateLayout();

            var rows = GetCardRows();
            var pairs = rows.Select(r => (r.shortcut, r.visual));
            // A snapshot of the visible order at drag start; the reorder callback maps drop
            // indexes against it.
            var visible = rows.Select(r => r.shortcut).ToList();

            _drag = ReorderDrag<FolderShortcut>.TryStart(
                ShortcutList, pairs, source, nmfe,
                (src, newIdx, _) =>
                {
                    var old = _items.IndexOf(src);
                    if (old < 0) return Task.CompletedTask;
                    // newIdx counts visible rows only, so it is turned into a place in the full
                    // list next to the visible neighbour the item was dropped by.
                    var others = visible.Where(s => !ReferenceEquals(s, src)).ToList();
                    var target = old;
                    if (others.Count > 0)
                    {
                        // For example, with _items A,B,C,D,E and the filter showing B,D,E,
                        // dragging B leaves others as D,E. A newIdx of 1 anchors on E at index 4;
                        // since 4 > 1, the target is 3, and Move gives A,C,D,B,E. A newIdx of 2
                        // falls past the end, anchors on E again, and gives target 4, so B goes
                        // last.
                        var at = Math.Clamp(newIdx, 0, others.Count);
                        var anchor = _items.IndexOf(at < others.Count ? others[at] : others[^1]);
                        if (anchor < 0) return Task.CompletedTask;
                        if (at < others.Count) target = anchor > old ? anchor - 1 : anchor;
                        else target = anchor < old ? anchor + 1 : anchor;
                    }
                    // Math.Max keeps the upper bound from going below the lower one. For example,
                    // with 5 items, a target of 7 becomes 4.
                    var safe = Math.Clamp(target, 0, Math.Max(0, _items.Count - 1));
                    if (safe != old) _items.Move(old, safe);
                    return Task.CompletedTask;
                },
                sourceCard: sourceCard);

            if (_drag is null) return false;
            // SubTree capture sends moves and the release to this control's handlers even when the
            // pointer leaves the panel.
            Mouse.Capture(this, CaptureMode.SubTree);
            return true;
        }
        catch (Exception)
        {
            // Any failure during setup leaves no drag, so the press is simply dropped.
            _drag = null;
            return false;
        }
    }

    // 보이는 카드(행)별 (카드, 모델, 현재 Y) 목록
    private List<(FrameworkElement visual, FolderShortcut shortcut, double y)> GetCardRows()
    {
        var list = new List<(FrameworkElement, FolderShortcut, double)>();
        foreach (var border in FindVisualChildren<Border>(ShortcutList))
        {
            // Only borders named CardBorder that carry a shortcut in Tag count as cards; other
            // borders inside the templates are skipped.
            if (border.Name != "CardBorder") continue;
            if (border.Tag is not FolderShortcut item) continue;
            if (VisualTreeHelper.GetParent(border) is not FrameworkElement wrapper) continue;

            double y;
            // TransformToAncestor throws when the element is not under ShortcutList; such rows are
            // left out rather than failing the whole drag.
            try { y = wrapper.TransformToAncestor(ShortcutList).Transform(new Point(0, 0)).Y; }
            catch { continue; }

            list.Add((wrapper, item, y));
        }

        // Rows are sorted by their top edge, so the list follows on-screen order whatever order
        // the visual tree walk returns.
        list.Sort((a, b) => a.Item3.CompareTo(b.Item3));
        return list;
    }

    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? parent)
        where T : DependencyObject
    {
        if (parent is null) yield break;

        // The walk is depth-first, and the children of a match are still searched, so nested
        // matches are returned too.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            if (child is T match) yield return match;

            foreach (var nested in FindVisualChildren<T>(child))
                yield return nested;
        }
    }

    private static bool IsInsideActionButton(DependencyObject? source, Border card)
    {
        // The walk goes up from the click source and stops at the card; a source outside the card
        // climbs to the tree root and returns false.
        while (source is not null && !ReferenceEquals(source, card))
        {
            if (source is System.Windows.Controls.Button) return true;
            source = VisualTreeHelper.GetParent(source);
        }

        return false;
    }

    private static WindowMover.ScreenBounds? GetTargetScreen()
        => null;

    private void RunShortcut(FolderShortcut shortcut)
    {
        try
        {
            FolderShortcutRunner.Run(shortcut, GetTargetScreen());
        }
        catch (Exception ex)
        {
            // An error from opening the folder is shown in an alert and goes no further.
            ConfirmDialog.Alert("폴더 열기 실패", ex.Message, "확인", "IconTriangleAlert");
        }
    }
}
