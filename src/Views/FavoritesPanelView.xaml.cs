/*
 * Shows the favorite thread rooms in a searchable list and lets the user reorder them by dragging
 * cards. UpdateFavoritesList rebuilds the favorites from the view model and adjusts `_items` in
 * place to match, filling in folder and project display fields. The default collection view
 * filters `_items` by the search text. A press on a card records a pending drag, and once the
 * pointer passes the system drag distance TryStartDrag starts a ReorderDrag and captures the mouse
 * to the panel. The panel's preview handlers then feed the moves and finish the drag on release or
 * lost capture, and a committed drag writes the new order back through ApplyFavoriteOrder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views
{
    public partial class FavoritesPanelView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Uses a direct cast, so any non-null DataContext that is not a MainViewModel throws here;
        /// the handlers below read it with `Vm!`.
        /// </summary>
        private MainViewModel? Vm => (MainViewModel?)DataContext;
        public event EventHandler? CloseRequested;

        // 즐겨찾기 목록은 한 컬렉션에 Add/Move/Remove로 맞춰 두어
        // 드래그 재배치가 그대로 비친다.
        private readonly ObservableCollection<ThreadRoom> _items = new();
        private readonly ICollectionView _view;
        private string _query = "";

        public FavoritesPanelView()
        {
            InitializeComponent();
            FavList.ItemsSource = _items;
            _view = CollectionViewSource.GetDefaultView(_items);
            // The filter runs Match on each item, and `_view.Refresh()` has to be called again
            // whenever `_query` changes.
            _view.Filter = o => Match((ThreadRoom)o);
            // The callback stores the query before refreshing, because both Match and RefreshCount
            // read `_query`.
            new Helpers.PanelSearch(SearchBox, q => { _query = q; _view.Refresh(); RefreshCount(); }, 180);

            // 패널이 캐시로 재사용되므로 새로 열릴 때마다 목록을 갱신
            DataContextChanged += (_, _) => RefreshList();

            // 글씨 크기 조절
            App.FontScaleChanged += s =>
            {
                // Maps font scale 0 to a -2 offset, 1 to -1 and anything else to 0, nudging the
                // header icon up at the smaller scales.
                HdrTitleIcon.RenderTransform = new System.Windows.Media.TranslateTransform(0, s == 0 ? -2 : s == 1 ? -1 : 0);
            };
            Loaded += (_, _) =>
            {
                // Applies the same mapping from the saved scale on load, so the icon is placed
                // correctly before any FontScaleChanged event arrives.
                int scale = Services.SettingsService.LoadFontScale();
                HdrTitleIcon.RenderTransform = new System.Windows.Media.TranslateTransform(0, scale == 0 ? -2 : scale == 1 ? -1 : 0);
            };

            // 드래그 재배치는 패널 전체에서 이벤트를 받아 처리한다.
            // 마우스를 떼는 순간까지 추적하니 갭이 여러 칸 건너뛰어도 따라간다.
            PreviewMouseMove += Root_PreviewMouseMove;
            PreviewMouseLeftButtonUp += Root_PreviewMouseLeftButtonUp;
            // Losing capture ends an active drag without committing it (see
            // Root_LostMouseCapture).
            LostMouseCapture += Root_LostMouseCapture;
        }

        /// <summary>
        /// 패널을 이미 열어둔 상태라면 DataContextChanged가 발생하지
        /// 않으므로, 목록을 최신화하려면 이 메서드를 명시적으로 호출한다.
        /// </summary>
        public void Reload()
        {
            UpdateFavoritesList();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void RefreshList()
        {
            if (!(DataContext is MainViewModel vm)) return;
            // Rebuilds the favorites when the view model reports a change to ThreadRooms or
            // HideChecked.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "ThreadRooms" || e.PropertyName == "HideChecked")
                    UpdateFavoritesList();
            };
            UpdateFavoritesList();
        }

        private void UpdateFavoritesList()
        {
            if (DataContext is not MainViewModel vm) return;
            // Reconciles `_items` with the ordered favorites by removing, inserting and moving
            // items rather than replacing the whole list.
            var favs = vm.GetFavoritesOrdered().ToList();
            foreach (var r in favs)
            {
                var f = vm.Folders.FirstOrDefault(x => x.Id == r.FolderId);
                var p = vm.Projects.FirstOrDefault(x => x.Id == r.ProjectId);
                // A missing folder or project leaves empty names, and a missing or empty project
                // icon falls back to "IconBox".
                r.FolderName = f?.Name ?? "";
                r.ProjectName = p?.Name ?? "";
                r.ProjectIcon = string.IsNullOrEmpty(p?.Icon) ? "IconBox" : p!.Icon;
                r.ProjectColor = p?.Color;
            }
            var keep = new HashSet<string>(favs.Select(r => r.Id));
            // Walks backwards so that RemoveAt does not shift indices the loop has yet to visit.
            for (int i = _items.Count - 1; i >= 0; i--)
                if (!keep.Contains(_items[i].Id)) _items.RemoveAt(i);
            // Positions before i are already final, so the search starts at i. Example: with
            // `_items` [A,B,C] and favorites [C,A], B is removed to give [A,C], then C moves from
            // 1 to 0 to give [C,A].
            for (int i = 0; i < favs.Count; i++)
            {
                int cur = -1;
                for (int j = i; j < _items.Count; j++)
                    if (_items[j].Id == favs[i].Id) { cur = j; break; }
                if (cur < 0) _items.Insert(i, favs[i]);
                else if (cur != i) _items.Move(cur, i);
            }
            RefreshCount();
        }

        private bool Match(ThreadRoom r)
        {
            // An empty query matches every item; otherwise any of title, project name or folder
            // name may contain the text, ignoring case.
            if (string.IsNullOrEmpty(_query)) return true;
            return Hit(r.Title) || Hit(r.ProjectName) || Hit(r.FolderName);
        }

        private bool Hit(string? s)
        {
            return !string.IsNullOrEmpty(s) && s.Contains(_query, StringComparison.OrdinalIgnoreCase);
        }

        private void RefreshCount()
        {
            // Counts only the items that pass the filter, and skips the Match pass when there is
            // no query.
            int n = string.IsNullOrEmpty(_query) ? _items.Count : _items.Count(Match);
            CountText.Text = $"{n}건";
            // The empty state also appears when favorites exist but the search hides all of them.
            EmptyState.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CardBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var border = (Border)sender;
            // Expects the card's child to be a Grid whose first child is the accent Border; any
            // other layout is left unclipped.
            if (!(border.Child is Grid inner) || !(inner.Children[0] is Border accentBorder)) return;
            // Clips the accent strip to the card's current size with 9-unit rounded corners, so it
            // follows the card's shape after each resize.
            accentBorder.Clip = new RectangleGeometry(new Rect(0, 0, border.ActualWidth, border.ActualHeight), 9, 9);
        }

        // 패널 전체에서 마우스를 추적해 드래그 중이면 그 위치대로 재배치한다.
        private void Root_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Runs only while a drag is active, and marks the event handled so that cards do not
            // also react to it.
            if (_drag == null) return;
            _drag.Update(e);
            e.Handled = true;
        }

        private async void Root_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_drag == null) return;
            e.Handled = true;
            await FinishDragAsync(commit: true);
        }

        private void Root_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Any other loss of capture while dragging cancels the drag without committing.
            if (Mouse.Captured == this) return; // 캡처를 거는 중인 전환 — 무시
            if (_drag != null) _ = FinishDragAsync(commit: false);
        }

        private async Task FinishDragAsync(bool commit)
        {
            // Clears the drag fields before releasing capture. The LostMouseCapture raised by the
            // release then finds `_drag` null and does nothing.
            var drag = _drag;
            _drag = null;
            _pendingDrag = null;
            if (Mouse.Captured == this) Mouse.Capture(null);
            if (drag != null) await drag.FinishAsync(commit);
            if (commit)
            {
                // Saves the order of the whole `_items` list, including items the filter currently
                // hides, and then reloads it from the view model.
                Vm!.ApplyFavoriteOrder(_items.Select(x => x.Id));
                UpdateFavoritesList();
            }
        }

        // ----------------------------------------
        // 카드/메뉴 이벤트 핸들러
        // ----------------------------------------

        private async void ThreadRoom_Card_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.Tag is ThreadRoom tr)
            {
                // Sets the selection first and then awaits the room load.
                Vm!.SelectedThreadRoom = tr;
                await Vm.SelectThreadRoomAsync(tr);
            }
        }

        private async void RenameThreadRoom_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.Tag is ThreadRoom tr)
            {
                // A null result means the prompt was cancelled, and the room is left unchanged.
                string? newName = PromptDialog.Show("이름 바꾸기", "새 이름:", tr.Title);
                if (newName != null)
                {
                    await Vm!.RenameThreadRoomCommand.ExecuteAsync((tr.Id, newName));
                    UpdateFavoritesList();
                }
            }
        }

        private async void ToggleFavorite_Click(object sender, RoutedEventArgs e)
        {
            ThreadRoom? tr = null;
            // The same handler serves the context menu item and the card button; each carries its
            // room in Tag.
            if (sender is MenuItem mi && mi.Tag is ThreadRoom t1) tr = t1;
            else if (sender is Button btn && btn.Tag is ThreadRoom t2) tr = t2;
            if (tr == null) return;

            await Vm!.ToggleFavoriteCommand.ExecuteAsync(tr.Id);
            UpdateFavoritesList();
            e.Handled = true;
        }

        private async void DeleteThreadRoom_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.Tag is ThreadRoom tr)
            {
                if (ConfirmDialog.Show("기록방 삭제", $"'{tr.Title}'을 삭제하시겠습니까?", "삭제", "IconTrash2", true))
                {
                    await Vm!.DeleteThreadRoomCommand.ExecuteAsync(tr.Id);
                    UpdateFavoritesList();
                }
            }
        }

        // ----------------------------------------
        // 드래그 재배치
        // ----------------------------------------
        private Point _pressOrigin;
        /// <summary>
        /// The room under the last card press, kept until the pointer moves far enough to start a
        /// drag.
        /// </summary>
        private ThreadRoom? _pendingDrag;
        /// <summary>
        /// The active drag, or null when no drag is active; the panel-level mouse handlers act only
        /// when it is set.
        /// </summary>
        private ReorderDrag<ThreadRoom>? _drag;

        private void Card_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border card) || !(card.Tag is ThreadRoom tr)) return;
            // A press that lands on a button inside the card is left to the button and does not
            // arm a drag.
            if (IsInsideActionButton(e.OriginalSource as DependencyObject, card)) return;

            _pressOrigin = e.GetPosition(null);
            _pendingDrag = tr;
        }

        private static bool IsInsideActionButton(DependencyObject? source, Border card)
        {
            // Walks up the visual tree toward the card. It stops with false at a non-visual
            // element, because VisualTreeHelper.GetParent accepts only Visual or Visual3D.
            while (source != null && !ReferenceEquals(source, card))
            {
                if (source is Button) return true;
                if (!(source is Visual || source is System.Windows.Media.Media3D.Visual3D))
                    return false;
                source = VisualTreeHelper.GetParent(source);
            }
            return false;
        }

        private void Card_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_drag != null) return;
            if (e.LeftButton != MouseButtonState.Pressed || _pendingDrag == null) return;
            if (!(sender is Border card)) return;

            // Both positions are read relative to the window. The drag starts as soon as either
            // axis goes past its system minimum.
            var diff = _pressOrigin - e.GetPosition(null);
            if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance
             && Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance) return;

            if (TryStartDrag(card, _pendingDrag))
            {
                _drag!.Update(e);
                e.Handled = true;
            }
            // The pending press is cleared even when starting fails, so another drag needs a new
            // press.
            _pendingDrag = null;
        }

        private bool TryStartDrag(Border sourceCard, ThreadRoom source)
        {
            try
            {
                var host = VisualTreeHelper.GetParent(sourceCard) as FrameworkElement;
                if (host == null) return false;
                // Forces layout first so that the card positions read by GetCardRows are up to
                // date.
                host.UpdateLayout();

                var rows = GetCardRows().Select(r => (r.row, r.card));
                _drag = ReorderDrag<ThreadRoom>.TryStart(FavList, rows,
                    source, host,
                    (src, newIdx, _) =>
                    {
                        // The reorder callback receives newIdx as a position among the visible
                        // rows and maps it back onto `_items` by going through the filtered view.
                        int oldIdx = _items.IndexOf(src);
                        if (oldIdx < 0) return Task.CompletedTask;
                        // Clamp the target into the visible list. With 5 visible items, a newIdx
                        // of 7 becomes 4. The visible item there gives the full-list position.
                        var visible = _view.Cast<ThreadRoom>().ToList();
                        if (visible.Count == 0) return Task.CompletedTask;
                        int target = _items.IndexOf(visible[Math.Clamp(newIdx, 0, visible.Count - 1)]);
                        if (target == oldIdx) return Task.CompletedTask;
                        _items.Move(oldIdx, target);
                        return Task.CompletedTask;
                    },
                    sourceCard: sourceCard);

                // A null result from ReorderDrag.TryStart means no drag began and the mouse is not
                // captured.
                if (_drag == null) return false;

                // 패널 밖으로 나가도 갭이 이어지도록 패널이 포인터를 잡는다.
                Mouse.Capture(this, CaptureMode.SubTree);
                return true;
            }
            catch (Exception)
            {
                _drag = null;
                return false;
            }
        }

        /// <summary>
        /// Collects every Border named CardBorder with a ThreadRoom Tag and uses its parent as the
        /// row element, sorted top to bottom by its offset within FavList. A card that cannot be
        /// transformed to FavList is skipped.
        /// </summary>
        private List<(FrameworkElement card, ThreadRoom row, double y)> GetCardRows()
        {
            var rows = new List<(FrameworkElement card, ThreadRoom row, double y)>();
            foreach (var b in FindVisualChildren<Border>(FavList))
            {
                if (b.Name != "CardBorder") continue;
                var r = b.Tag as ThreadRoom;
                if (r == null) continue;
                if (!(VisualTreeHelper.GetParent(b) is FrameworkElement card)) continue;
                double y;
                try { y = card.TransformToAncestor(FavList).Transform(new Point(0, 0)).Y; }
                catch { continue; }
                rows.Add((card, r, y));
            }
            rows.Sort((a, b) => a.y.CompareTo(b.y));
            return rows;
        }

        /// <summary>
        /// Lazy, depth-first, pre-order search that also yields matches nested inside other
        /// matches.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null) yield break;
            int n = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t) yield return t;
                foreach (var descendant in FindVisualChildren<T>(child)) yield return descendant;
            }
        }
    }
}
