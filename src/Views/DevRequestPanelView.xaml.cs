/*
 * Shows the developer-request inbox as a list of bubbles and keeps it in step with
 * SupabaseService. LoadAsync fills `_items` from the server and then subscribes, so new rows are
 * appended live; UnloadAsync drops that subscription. Each bubble can be marked done (by
 * double-click or the context menu) or deleted, or several can be selected with Ctrl, Shift, a
 * rubber band or Ctrl+A and deleted in bulk. Selection state lives in `_isSelectionMode` and
 * `_anchorIndex`, shared by the mouse and key handlers. After every change to the list or to
 * completion state, SyncBadgeCount pushes the count of unfinished items to MainVm.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views;

public partial class DevRequestPanelView : UserControl
{
    /// <summary>
    /// Model behind one bubble; Checked and IsSelected raise PropertyChanged so the bound template
    /// restyles, and assigning the value they already hold raises nothing.
    /// </summary>
    public sealed class DevRequestItem : INotifyPropertyChanged
    {
        public string Id { get; init; } = "";
        public string Content { get; init; } = "";
        public string SenderLabel { get; init; } = "";
        public string TimeLabel { get; init; } = "";

        private bool _checked;
        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value) return;
                _checked = value;
                OnPropertyChanged();
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Bound as InboxList's ItemsSource, so an index here is also the container index used by range
    /// and rubber-band selection.
    /// </summary>
    private readonly ObservableCollection<DevRequestItem> _items = new();

    /// <summary>
    /// While true, plain single clicks toggle selection, Escape and Delete are handled, and a
    /// double-click no longer toggles completion.
    /// </summary>
    private bool _isSelectionMode;
    /// <summary>
    /// Start point for Shift ranges, set by a click that turns an item on or by Ctrl+A; -1 means
    /// none, and a Shift click then ranges from index 0.
    /// </summary>
    private int _anchorIndex = -1;

    /// <summary>
    /// True from a left press on empty pane area until the button is released.
    /// </summary>
    private bool _rubberActive;
    /// <summary>
    /// Drag start point in InboxPane coordinates.
    /// </summary>
    private Point _rubberOrigin;

    private SupabaseService Supabase => ((App)System.Windows.Application.Current).Supabase;
    private MainViewModel? MainVm => ((App)System.Windows.Application.Current).MainVm;

    private bool _showHeader = true;
    /// <summary>팝업(고정창) 부동창처럼 쓸 때만 true.</summary>
    public bool ShowHeader
    {
        get => _showHeader;
        set
        {
            _showHeader = value;
            // Before load the header element is not touched; the Loaded handler applies the stored
            // value instead.
            if (IsLoaded)
                PanelHeader.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public event EventHandler? CloseRequested;

    public DevRequestPanelView()
    {
        InitializeComponent();
        InboxList.ItemsSource = _items;

        Loaded += (_, _) =>
        {
            PanelHeader.Visibility = _showHeader ? Visibility.Visible : Visibility.Collapsed;
            // FontSize is bound to MainVm here, so Ctrl+wheel changes to BubbleFontSize resize
            // every bubble.
            if (MainVm != null)
                InboxList.SetBinding(Control.FontSizeProperty, new System.Windows.Data.Binding(nameof(MainViewModel.BubbleFontSize)) { Source = MainVm });
        };
    }

    private void InboxScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Without Ctrl the wheel scrolls as usual; with Ctrl each notch moves the size by one
        // within 10–28, so 28 plus a notch up stays 28.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        e.Handled = true;
        if (MainVm == null) return;
        MainVm.BubbleFontSize = Math.Clamp(MainVm.BubbleFontSize + (e.Delta > 0 ? 1 : -1), 10, 28);
    }

    public async Task LoadAsync()
    {
        // The inbox is loaded before subscribing; Dispatcher.Invoke runs each insertion on the UI
        // thread that owns the bound collection.
        await ReloadInboxAsync();
        await Supabase.SubscribeDevRequestChangesAsync(row =>
            Dispatcher.Invoke(() =>
            {
                _items.Add(ToItem(row));
                InboxEmptyText.Visibility = Visibility.Collapsed;
                InboxScroll.ScrollToEnd();
                SyncBadgeCount();
            }));
    }

    /// <summary>
    /// Pair with LoadAsync so the live subscription ends when the panel is put away.
    /// </summary>
    public Task UnloadAsync() => Supabase.UnsubscribeDevRequestChangesAsync();

    private async Task ReloadInboxAsync()
    {
        try
        {
            // If the load throws, the list is left as it was and only the empty-text label
            // switches to the error message.
            var rows = await Supabase.LoadDevRequestsAsync();
            _items.Clear();
            foreach (var r in rows)
                _items.Add(ToItem(r));

            InboxEmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            InboxScroll.ScrollToEnd();
            SyncBadgeCount();
        }
        catch
        {
            InboxEmptyText.Text = "개발요청을 불러오지 못했습니다.";
            InboxEmptyText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>수신함 완료(Checked) 상태를 푸터 버튼 뱃지(개발요청 미확인 건수)에 반영합니다.</summary>
    private void SyncBadgeCount()
    {
        if (MainVm != null)
            MainVm.DevRequestUncheckedCount = _items.Count(i => !i.Checked);
    }

    private static DevRequestItem ToItem(DevRequestRow r)
    {
        string time = "";
        // The timestamp is normalised to UTC and shown in local time as month, day and 24-hour
        // time; an unparsable value leaves the label empty.
        if (DateTime.TryParse(r.CreatedAt, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var utc))
            time = utc.ToLocalTime().ToString("M월 d일 HH:mm");

        return new DevRequestItem
        {
            Id = r.Id,
            Content = r.Content,
            SenderLabel = string.IsNullOrWhiteSpace(r.UserName) ? "(이름 없음)" : r.UserName,
            TimeLabel = time,
            Checked = r.Checked
        };
    }


    private async void Bubble_LeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not DevRequestItem item) return;

        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        // Only a plain double-click outside selection mode toggles completion; the second click of
        // a double-click in other cases has ClickCount 2 and is ignored below.
        if (e.ClickCount == 2 && !_isSelectionMode && !shift && !ctrl)
        {
            e.Handled = true;
            await ToggleCheckedAsync(item);
            return;
        }

        if (e.ClickCount != 1) return;

        int index = _items.IndexOf(item);
        // Ctrl+click enters selection mode if needed and toggles this item; when the last
        // selection is turned off, the mode ends.
        if (ctrl)
        {
            e.Handled = true;
            if (!_isSelectionMode) EnterSelectionMode();
            item.IsSelected = !item.IsSelected;
            if (item.IsSelected) _anchorIndex = index;
            if (!_items.Any(x => x.IsSelected)) ExitSelectionMode();
        }
        else if (shift && _isSelectionMode)
        {
            e.Handled = true;
            // Shift does not move the anchor, so with anchor 2, Shift-clicking 5 selects 2–5, then
            // Shift-clicking 1 selects 1–2.
            ApplyRangeSelection(_anchorIndex >= 0 ? _anchorIndex : 0, index);
        }
        else if (_isSelectionMode)
        {
            e.Handled = true;
            item.IsSelected = !item.IsSelected;
            if (item.IsSelected) _anchorIndex = index;
            if (!_items.Any(x => x.IsSelected)) ExitSelectionMode();
        }
    }

    /// <summary>
    /// Replaces the whole selection with the inclusive range, whichever end is larger.
    /// </summary>
    private void ApplyRangeSelection(int from, int to)
    {
        int lo = Math.Min(from, to);
        int hi = Math.Max(from, to);
        for (int i = 0; i < _items.Count; i++)
            _items[i].IsSelected = i >= lo && i <= hi;
    }

    private void EnterSelectionMode()
    {
        _isSelectionMode = true;
        // Focus moves to the pane so its PreviewKeyDown sees Escape, Delete and Ctrl+A.
        InboxPane.Focus();
    }

    private void ExitSelectionMode()
    {
        _isSelectionMode = false;
        // Also clears the anchor so a later Shift click starts from index 0.
        _anchorIndex = -1;
        foreach (var item in _items)
            item.IsSelected = false;
    }

    #region 러버밴드 선택

    private void InboxPane_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses on a bubble are left to the bubble handlers; only a single press on empty area
        // starts a band.
        if (IsHitOnBubble(e.OriginalSource as DependencyObject)) return;
        if (e.ClickCount != 1) return;

        _rubberOrigin = e.GetPosition(InboxPane);
        _rubberActive = true;
        RubberBandRect.Width = 0;
        RubberBandRect.Height = 0;
        // Capture keeps move and release events coming to the pane even when the pointer leaves
        // it.
        Mouse.Capture(InboxPane);
        RubberBandCanvas.Visibility = Visibility.Visible;
        InboxPane.Focus();
        e.Handled = true;
    }

    private void InboxPane_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_rubberActive || e.LeftButton != MouseButtonState.Pressed) return;
        UpdateRubberBand(e.GetPosition(InboxPane));
    }

    private void InboxPane_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_rubberActive) return;
        EndRubberBand();
        e.Handled = true;
    }

    private bool IsHitOnBubble(DependencyObject? element)
    {
        // Walks up the visual tree from the hit element to InboxPane; any element tagged with a
        // DevRequestItem counts as a bubble.
        while (element != null && element != (DependencyObject)InboxPane)
        {
            if (element is FrameworkElement fe && fe.Tag is DevRequestItem)
                return true;
            element = System.Windows.Media.VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    private void UpdateRubberBand(Point current)
    {
        // Rect built from two points has a positive size whichever way the drag goes.
        var band = new Rect(_rubberOrigin, current);

        Canvas.SetLeft(RubberBandRect, band.Left);
        Canvas.SetTop(RubberBandRect, band.Top);
        RubberBandRect.Width = Math.Max(0, band.Width);
        RubberBandRect.Height = Math.Max(0, band.Height);

        bool anyHit = false;
        for (int i = 0; i < _items.Count; i++)
        {
            // Items with no generated container are skipped and keep their previous selection.
            if (InboxList.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement fe)
                continue;

            // Bounds are mapped into InboxPane coordinates to match the band; selection is
            // recomputed on each move, so shrinking the band deselects items.
            var topLeft = fe.TransformToAncestor(InboxPane).TransformBounds(new Rect(fe.RenderSize));
            _items[i].IsSelected = band.IntersectsWith(topLeft);
            if (_items[i].IsSelected) anyHit = true;
        }

        // Selection mode starts on the first hit but is not left mid-drag; EndRubberBand exits it
        // if nothing ended up selected.
        if (anyHit && !_isSelectionMode)
            EnterSelectionMode();
    }

    private void EndRubberBand()
    {
        _rubberActive = false;
        Mouse.Capture(null);
        RubberBandCanvas.Visibility = Visibility.Collapsed;
        RubberBandRect.Width = 0;
        RubberBandRect.Height = 0;
        if (!_items.Any(x => x.IsSelected))
            ExitSelectionMode();
    }

    #endregion

    #region 일괄 삭제 (Delete)

    private async void InboxPane_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape and Delete act only in selection mode; Ctrl+A works any time the list is not
        // empty and sets the anchor to the last item.
        if (e.Key == Key.Escape && _isSelectionMode)
        {
            e.Handled = true;
            ExitSelectionMode();
            return;
        }

        if (e.Key == Key.Delete && _isSelectionMode)
        {
            e.Handled = true;
            await BulkDeleteAsync();
            return;
        }

        if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && _items.Count > 0)
        {
            e.Handled = true;
            foreach (var item in _items)
                item.IsSelected = true;
            _anchorIndex = _items.Count - 1;
            if (!_isSelectionMode) EnterSelectionMode();
        }
    }

    private async Task BulkDeleteAsync()
    {
        // Targets are copied to a list because items are removed from `_items` during the loop.
        var targets = _items.Where(x => x.IsSelected).ToList();
        if (targets.Count == 0) return;

        string message = targets.Count == 1
            ? "이 개발요청을 수신함에서 삭제할까요?"
            : $"선택한 개발요청 {targets.Count}개를 삭제할까요?";

        if (!ConfirmDialog.Show("개발요청 삭제", message, "삭제", "IconTrash2", danger: true))
            return;

        // Deletes run one at a time; an item whose call fails stays in the list, and
        // ExitSelectionMode then deselects it.
        foreach (var item in targets)
        {
            try
            {
                await Supabase.SoftDeleteDevRequestAsync(item.Id);
                _items.Remove(item);
            }
            catch { /* 개별 실패는 건너뜀 */ }
        }
        InboxEmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ExitSelectionMode();
        SyncBadgeCount();
    }

    #endregion

    #region 우클릭 컨텍스트 메뉴 (디자인 컨트롤 재사용)

    private void Bubble_RightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not DevRequestItem item) return;

        // The menu is rebuilt on each right-click, so its completion label and icon reflect
        // Checked at that moment.
        var menu = new ContextMenu
        {
            Items =  
            {
                BuildMenuItem("복사", "IconCopy", (_, _) => ClipboardTextService.TrySetText(item.Content)),
                new Separator()
            }
        };
        menu.Items.Add(BuildMenuItem(
            item.Checked ? "완료 해제" : "완료 처리",
            item.Checked ? "IconRotateCcw" : "IconCheck",
            async (_, _) => await ToggleCheckedAsync(item)));
        menu.Items.Add(new Separator());
        menu.Items.Add(BuildMenuItem("삭제", "IconTrash2", async (_, _) => await DeleteAsync(item), isDanger: true));

        menu.PlacementTarget = fe;
        menu.IsOpen = true;
    }

    private static MenuItem BuildMenuItem(string header, string iconKey, RoutedEventHandler onClick, bool isDanger = false, double iconSize = 14)
    {
        var mi = new MenuItem { Header = header };
        // DangerBrush and TextBrush are looked up with FindResource and must exist; a missing icon
        // geometry only leaves the item without an icon.
        if (isDanger) mi.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("DangerBrush");

        if (System.Windows.Application.Current.TryFindResource(iconKey) is System.Windows.Media.Geometry geo)
        {
            var brush = isDanger
                ? (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("DangerBrush")
                : (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("TextBrush");
            // The path is drawn at 24×24 and the Viewbox scales it to iconSize, 14 by default.
            var tile = new System.Windows.Shapes.Path
            {
                Data = geo,
                Width = 24,
                Height = 24,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Stroke = brush,
                StrokeThickness = 2,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                Fill = System.Windows.Media.Brushes.Transparent,
                SnapsToDevicePixels = true
            };
            mi.Icon = new System.Windows.Controls.Viewbox { Width = iconSize, Height = iconSize, Stretch = System.Windows.Media.Stretch.Uniform, Child = tile };
        }

        mi.Click += onClick;
        return mi;
    }

    private async Task ToggleCheckedAsync(DevRequestItem item)
    {
        // The change is shown at once and undone if the server call fails; the badge is synced
        // either way.
        bool newValue = !item.Checked;
        item.Checked = newValue;
        try
        {
            await Supabase.SetDevRequestCheckedAsync(item.Id, newValue);
            SyncBadgeCount();
        }
        catch
        {
            item.Checked = !newValue;
            SyncBadgeCount();
        }
    }

    private async Task DeleteAsync(DevRequestItem item)
    {
        bool ok = ConfirmDialog.Show("개발요청 삭제", "이 개발요청을 수신함에서 삭제할까요?", "삭제", "IconTrash2", danger: true);
        if (!ok) return;

        try
        {
            // The item is removed only after the server call succeeds; a failure keeps it and
            // shows an alert.
            await Supabase.SoftDeleteDevRequestAsync(item.Id);
            _items.Remove(item);
            InboxEmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            SyncBadgeCount();
        }
        catch
        {
            ConfirmDialog.Alert("삭제 실패", "삭제하지 못했습니다. 잠시 후 다시 시도해주세요.");
        }
    }

    #endregion

    private async void RefreshBtn_Click(object sender, RoutedEventArgs e)
    {
        // Reloads the list without touching the live subscription.
        await ReloadInboxAsync();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // The host decides how to close the panel.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
