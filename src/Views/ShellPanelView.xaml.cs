/*
 * Shows a searchable, reorderable list of shell shortcuts that are loaded from settings and
 * launched when a card is clicked. An observable list feeds a default collection view, and that
 * view's filter matches the search text against each shortcut's name or command. Adding, editing
 * or deleting a shortcut, and committing a reorder, each save the whole list to settings and then
 * refresh the filter and the count. A reorder happens in stages. A left press records a candidate
 * card, moving past the system drag distance starts a ReorderDrag and captures the mouse for this
 * control's subtree, and root handlers then feed the moves and finish the drag on release or lost
 * capture. The command-hiding toggle is a dependency property that is saved separately.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using TalkRemind_WPF.Helpers;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views
{
    /// <summary>
    /// [쉘] 패널 - shell 실행 바로가기 리스트.
    /// ShortcutCard 리스트를 렌더링하고, 카드 클릭 시 shell 실행.
    /// ⌨ 버튼으로 각 카드의 [커맨드] 라인만 숨김.
    /// </summary>
    public partial class ShellPanelView : UserControl
    {
        /// <summary>
        /// Holds the items in display order, and this order is what gets saved and what a reorder
        /// changes. Filtering never removes entries from it.
        /// </summary>
        private readonly ObservableCollection<ShellShortcut> _items = new ObservableCollection<ShellShortcut>();
        /// <summary>
        /// This is the default view of _items. It is the same view the list control uses, so
        /// filtering it changes what is shown without touching _items.
        /// </summary>
        private readonly ICollectionView _view;
        /// <summary>
        /// Holds the current search text. An empty string lets every item pass Match.
        /// </summary>
        private string _query = "";

        // 드래그(길게 눌러 위치 이동)
        private Point _pressOrigin;
        /// <summary>
        /// Holds the card pressed but not yet dragged. It is set on a left press and cleared once
        /// the move threshold is passed or a drag finishes.
        /// </summary>
        private ShellShortcut _pendingDrag;
        /// <summary>
        /// While this is non-null, the root handlers send mouse moves and the release to the drag
        /// instead of the cards.
        /// </summary>
        private ReorderDrag<ShellShortcut> _drag;

        /// <summary>
        /// Starts false and takes the saved value when the control loads.
        /// </summary>
        public static readonly DependencyProperty HideCommandsProperty =
            DependencyProperty.Register(nameof(HideCommands), typeof(bool), typeof(ShellPanelView),
                new PropertyMetadata(false));

        public bool HideCommands
        {
            get => (bool)GetValue(HideCommandsProperty);
            set => SetValue(HideCommandsProperty, value);
        }

        /// <summary>
        /// Raised by the close button. The panel does not hide or remove itself.
        /// </summary>
        public event System.EventHandler CloseRequested;

        public ShellPanelView()
        {
            InitializeComponent();

            ShortcutList.ItemsSource = _items;
            _view = CollectionViewSource.GetDefaultView(_items);
            // Runs Match on every item each time the view is refreshed.
            _view.Filter = o => Match((ShellShortcut)o);

            new TalkRemind_WPF.Helpers.PanelSearch(SearchBox, q =>
            {
                // The query is stored before refreshing because both the filter and RefreshCount
                // read _query.
                _query = q;
                _view.Refresh();
                RefreshCount();
            }, 180);

            // 패널 상단 아이콘 수직 오프셋 (로드/전역에서 동일하게 적용되도록 런타임 스냅)
            App.FontScaleChanged += scale =>
            {
                // Font scale 2 gets no offset, and any other scale shifts the icon up by one unit.
                HdrTitleIcon.RenderTransform = new TranslateTransform(0, scale == 2 ? 0 : -1);
            };

            Loaded += (_, _) =>
            {
                // Applies the same rule on load, because the event above only fires on later scale
                // changes.
                HdrTitleIcon.RenderTransform = new TranslateTransform(0, SettingsService.LoadFontScale() == 2 ? 0 : -1);
                HideCommands = SettingsService.LoadShellHideCommands();
                // Runs after HideCommands is set so the icon matches the saved state.
                ApplyEyeIcon();
            };

            // 카드 순서 편집용 루트 핸들러
            PreviewMouseMove += Root_PreviewMouseMove;
            PreviewMouseLeftButtonUp += Root_PreviewMouseLeftButtonUp;
            // Mouse capture is taken on this control with SubTree mode, so these handlers keep
            // receiving moves and the release even outside the cards.
            LostMouseCapture += Root_LostMouseCapture;

            Reload();
        }

        public void Reload()
        {
            // Clears and refills the existing collection so the ItemsSource and view stay bound to
            // the same instance.
            _items.Clear();
            foreach (var s in SettingsService.LoadShellShortcuts()) _items.Add(s);
            _view.Refresh();
            RefreshCount();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) =>
            CloseRequested?.Invoke(this, System.EventArgs.Empty);

        private void ToggleCommandsBtn_Click(object sender, RoutedEventArgs e)
        {
            HideCommands = !HideCommands;
            ApplyEyeIcon();
            // The new state is shown first and then saved for the next load.
            SettingsService.SaveShellHideCommands(HideCommands);
        }

        /// <summary>커맨드 숨김 상태에 따라 ⌨ 버튼 아이콘을 눈 / 눈 사선으로 전환</summary>
        private void ApplyEyeIcon()
        {
            // FindResource throws if neither key can be found in the resource lookup chain.
            EyeIcon.Data = (Geometry)FindResource(HideCommands ? "IconEyeOff" : "IconEye");
        }

        /// <summary>
        /// + shell 바로가기 추가 - [쉘 바로가기 파일 만들기] 윈도우를 생성 모드로 연다.
        /// 생성하기 → 카드 리스트에 추가 → 저장.
        /// </summary>
        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            var created = ShellShortcutDialog.ShowCreate(Window.GetWindow(this));
            // A null result leaves the list and settings unchanged.
            if (created == null) return;

            // The new shortcut goes to the end of the full list. It may still be hidden by the
            // current search.
            _items.Add(created);
            Persist();
        }

        // ════════════════════════════════════════════
        //   카드 (클릭 시 shell 실행)
        // ════════════════════════════════════════════

        private void ShortcutCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border card) || !(card.Tag is ShellShortcut s)) return;
            // RunShortcut is async void, so the bounce plays and this handler returns without
            // waiting for the shell to run.
            CardClickAnimation.PlayBounce(card);
            RunShortcut(s);
        }

        // 우클릭 메뉴 - 실행
        private void RunShortcut_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is ShellShortcut s)
                RunShortcut(s);
            e.Handled = true;
        }

        // 우클릭 메뉴 - 새 창에서 실행
        private void RunShortcutNewWindow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is ShellShortcut s)
                RunShortcut(s, forceNewWindow: true);
            e.Handled = true;
        }

        private void Card_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border card) || !(card.Tag is ShellShortcut s)) return;
            // A press that starts on a Button inside the card is not recorded as a drag candidate,
            // so that button's Click still works.
            if (IsInsideActionButton(e.OriginalSource as DependencyObject, card)) return; // 카드 안 버튼 → Click 정상 동작 보장
            // Uses window-relative coordinates so later moves are measured in the same frame.
            _pressOrigin = e.GetPosition(null);
            _pendingDrag = s;
        }

        private void Card_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Once a drag has started, Root_PreviewMouseMove tunnels first and marks moves
            // handled, so this handler is only for starting.
            if (_drag != null) return;
            if (e.LeftButton != MouseButtonState.Pressed || _pendingDrag == null) return;
            if (!(sender is Border card)) return;
            var diff = _pressOrigin - e.GetPosition(null);
            // The move is ignored only while both axes stay within the system minimum. Exceeding
            // either one starts the drag.
            if (System.Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance &&
                System.Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance) return;

            if (TryStartDrag(card, _pendingDrag))
            {
                // Feeds the current move at once so the drag follows the pointer without waiting
                // for the next event.
                _drag?.Update(e);
                e.Handled = true;
            }
            // Cleared even when the start fails, so a failed start is not retried on every move
            // until the next press.
            _pendingDrag = null;
        }

        // 카드 휠(가운데) 클릭 → 즉시 shell 새 창 실행
        private void ShortcutCard_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Other buttons pass through unhandled to the card's other handlers.
            if (e.ChangedButton != MouseButton.Middle) return;
            if (sender is Border card && card.Tag is ShellShortcut s)
            {
                CardClickAnimation.PlayBounce((Border)sender);
                RunShortcut(s, forceNewWindow: true);
            }
            e.Handled = true;
        }

        // 우클릭 메뉴 - 수정: [쉘 바로가기 파일 만들기] 윈도우를 수정 모드로 연다.
        private void EditShortcut_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.Tag is ShellShortcut s)
            {
                var edited = ShellShortcutDialog.ShowEdit(s, Window.GetWindow(this));
                if (edited == null) return;
                var i = _items.IndexOf(s);
                // If the original item is no longer in the list, the edited copy is dropped and
                // nothing is saved.
                if (i < 0) return;
                // Replacing by index keeps the shortcut in its position.
                _items[i] = edited;
                Persist();
            }
        }

        // 우클릭 메뉴 - 삭제
        private void DeleteShortcut_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.Tag is ShellShortcut s)
            {
                if (!ConfirmDialog.Show("Shell 바로가기 삭제",
                        "'" + s.Name + "' 바로가기를 삭제하시겠습니까?", "삭제", "IconTrash2", danger: true))
                    return;
                _items.Remove(s);
                Persist();
            }
        }

        private void Persist()
        {
            // Saves a copy of the full list, including items hidden by the search.
            SettingsService.SaveShellShortcuts(_items.ToList());
            _view.Refresh();
            RefreshCount();
        }

        private bool Match(ShellShortcut r)
        {
            if (string.IsNullOrEmpty(_query)) return true;
            return ContainsQuery(r.Name) || ContainsQuery(r.Command);
        }

        private bool ContainsQuery(string s) =>
            !string.IsNullOrEmpty(s) && s.Contains(_query, System.StringComparison.OrdinalIgnoreCase);

        private void RefreshCount()
        {
            // When no query is set, Match would pass everything, so the filter pass is skipped.
            // The count is therefore the visible count.
            int count = string.IsNullOrEmpty(_query) ? _items.Count : _items.Count(Match);
            CountText.Text = $"{count}건";
            // The empty state shows both when the list is empty and when the search matches
            // nothing.
            EmptyState.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ════════════════════════════════════════════
        //   카드 순서 편집(길게 눌러 드래그) - 루트 핸들러
        //   드래그 공통 기능은 ReorderDrag에 위임
        // ════════════════════════════════════════════

        private void Root_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Preview events tunnel from the root, so this runs before any card's move handler,
            // and marking the move handled keeps the cards out of an active drag.
            if (_drag != null) { _drag.Update(e); e.Handled = true; }
        }

        private async void Root_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_drag == null) return;
            e.Handled = true;
            await FinishDragAsync(commit: true);
        }

        private void Root_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Capture staying on this control is not a loss. Only capture moving elsewhere cancels
            // the drag, without committing.
            if (Mouse.Captured == this) return;
            if (_drag != null) _ = FinishDragAsync(commit: false);
        }

        private async System.Threading.Tasks.Task FinishDragAsync(bool commit)
        {
            var drag = _drag;
            // Fields are cleared before awaiting, so events raised during the await, such as
            // LostMouseCapture from the release below, find no drag and do nothing.
            _drag = null;
            _pendingDrag = null;
            if (Mouse.Captured == this) Mouse.Capture(null);
            if (drag != null) await drag.FinishAsync(commit);
            // Runs after FinishAsync so the saved order includes any move made by onCommit.
            if (commit) Persist();
        }

        private bool TryStartDrag(Border sourceCard, ShellShortcut source)
        {
            try
            {
                if (!(VisualTreeHelper.GetParent(sourceCard) is FrameworkElement slot)) return false;
                // Forces a layout pass so the slot's position is current when the drag measures
                // it.
                slot.UpdateLayout();

                var rows = GetCardRows().Select(r => (r.item, r.slot));

                _drag = ReorderDrag<ShellShortcut>.TryStart(
                    ShortcutList, rows, source, slot,
                    onCommit: (src, newIdx, _) =>
                    {
                        int i = _items.IndexOf(src);
                        if (i < 0) return System.Threading.Tasks.Task.CompletedTask;
                        // Keeps the target inside the visible list. With 5 visible items, newIdx 7
                        // becomes 4 and -1 becomes 0. The visible item at that index gives the
                        // position in the full list.
                        var visible = _items.Where(Match).ToList();
                        int clamped = System.Math.Clamp(newIdx, 0, System.Math.Max(0, visible.Count - 1));
                        // This happens only when no item is visible. The count is then 0, the
                        // clamp gives 0, and 0 >= 0 leaves the list unchanged.
                        if (clamped >= visible.Count) return System.Threading.Tasks.Task.CompletedTask;
                        int target = _items.IndexOf(visible[clamped]);
                        if (target < 0 || target == i) return System.Threading.Tasks.Task.CompletedTask;
                        // Move shifts the items in between. Moving from 1 to 4 places the source
                        // at 4 and moves the old entries at 2 to 4 up one place.
                        _items.Move(i, target);
                        return System.Threading.Tasks.Task.CompletedTask;
                    },
                    sourceCard: sourceCard);

                if (_drag == null) return false;
                Mouse.Capture(this, CaptureMode.SubTree);
                return true;
            }
            catch (System.Exception)
            {
                _drag = null;
                return false;
            }
        }

        private List<(FrameworkElement slot, ShellShortcut item, double y)> GetCardRows()
        {
            var rows = new List<(FrameworkElement slot, ShellShortcut item, double y)>();
            foreach (var b in FindVisualChildren<Border>(ShortcutList))
            {
                // Only Borders named CardBorder whose Tag is a shortcut count as rows. Other
                // Borders in the templates are skipped.
                if (b.Name != "CardBorder") continue;
                if (!(b.Tag is ShellShortcut s)) continue;
                if (!(VisualTreeHelper.GetParent(b) is FrameworkElement slot)) continue;
                double y;
                // TransformToAncestor throws for an element that is not under ShortcutList, and
                // such elements are skipped.
                try { y = slot.TransformToAncestor(ShortcutList).Transform(new Point(0, 0)).Y; }
                catch { continue; }
                rows.Add((slot, s, y));
            }
            // Sorts by vertical offset so the rows follow on-screen order rather than tree
            // traversal order.
            rows.Sort((a, b) => a.y.CompareTo(b.y));
            return rows;
        }

        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) yield break;
            // Depth-first: each child is yielded before its own descendants.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed) yield return typed;
                foreach (var grand in FindVisualChildren<T>(child))
                    yield return grand;
            }
        }

        private static bool IsInsideActionButton(DependencyObject source, Border card)
        {
            // Walks up from the pressed element and stops at the card, so buttons outside the card
            // are never counted.
            while (source != null && !ReferenceEquals(source, card))
            {
                if (source is Button) return true;
                source = VisualTreeHelper.GetParent(source);
            }
            return false;
        }

        // ════════════════════════════════════════════
        //   실행
        // ════════════════════════════════════════════

        private static Services.WindowMover.ScreenBounds GetTargetScreen()
        {
            return null;
        }

        private async void RunShortcut(ShellShortcut shortcut, bool forceNewWindow = false)
        {
            var screen = GetTargetScreen();
            try
            {
                // The runner executes on a thread-pool thread to keep the UI responsive. The await
                // resumes on the UI thread, so the alert below is shown there.
                await System.Threading.Tasks.Task.Run(() =>
                    TalkRemind_WPF.Services.ShellShortcutRunner.Run(shortcut, screen, forceNewWindow));
            }
            catch (System.Exception ex)
            {
                // Any exception from the runner is caught here and its message shown. It does not
                // escape the async void method.
                ConfirmDialog.Alert("쉘 실행 실패", ex.Message, "확인", "IconTriangleAlert");
            }
        }
    }
}
