/*
 * A WPF user control that shows saved file shortcuts as cards, filters them by a search query, and
 * lets the user run them, open their folder, add, edit, delete and drag-reorder them. The list
 * lives in one ObservableCollection shown through its default collection view, whose filter reads
 * the shared query field. Each edit goes through Persist, which saves the whole list and refreshes
 * the view and the count. A card press first arms a pending drag, which becomes a ReorderDrag once
 * the mouse moves past the system drag distance; the control-level mouse handlers then drive it
 * until release or lost capture.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using TalkRemind_WPF.Helpers;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views
{
    public partial class ShortcutPanelView : UserControl
    {
        /// <summary>
        /// The saved order is the order of this collection; the view only hides items and never
        /// reorders them.
        /// </summary>
        private readonly ObservableCollection<FileShortcut> _items = new();
        private readonly ICollectionView _view;
        /// <summary>
        /// An empty query means every item passes the filter.
        /// </summary>
        private string _query = "";
        private Point _pressOrigin;
        /// <summary>
        /// Set on a card press and cleared once a drag starts, fails to start or finishes.
        /// </summary>
        private FileShortcut? _pendingDrag;
        /// <summary>
        /// Non-null only while a reorder is active; the root mouse handlers do nothing otherwise.
        /// </summary>
        private ReorderDrag<FileShortcut>? _drag;

        public event EventHandler? CloseRequested;

        public ShortcutPanelView()
        {
            InitializeComponent();
            ShortcutList.ItemsSource = _items;
            _view = CollectionViewSource.GetDefaultView(_items);
            _view.Filter = o => Match((FileShortcut)o);

            // The query is stored before Refresh because both the filter and RefreshCount read
            // _query.
            new PanelSearch(SearchBox, q => { _query = q; _view.Refresh(); RefreshCount(); }, 180);
            // A font scale of 0 shifts the header icon up by one unit, and any other scale resets
            // it; Loaded applies the same rule from the saved setting.
            App.FontScaleChanged += s => HdrTitleIcon.RenderTransform = new TranslateTransform(0, s == 0 ? -1 : 0);
            Loaded += (_, _) => HdrTitleIcon.RenderTransform = new TranslateTransform(0, SettingsService.LoadFontScale() == 0 ? -1 : 0);

            // These handlers sit on the whole control so a drag keeps updating after the pointer
            // leaves its card.
            PreviewMouseMove += Root_PreviewMouseMove;
            PreviewMouseLeftButtonUp += Root_PreviewMouseLeftButtonUp;
            LostMouseCapture += Root_LostMouseCapture;

            Reload();
        }

        public void Reload()
        {
            _items.Clear();
            foreach (var r in SettingsService.LoadFileShortcuts()) _items.Add(r);
            _view.Refresh();
            RefreshCount();
            // 파일 아이콘 비동기 로드 (즉시 로드 X → UI 렌더 차단 방지)
            _ = LoadIconsAsync(_items.ToList());
        }

        /// <summary>
        /// Icons are fetched one item at a time: each lookup runs on the thread pool, and the await
        /// resumes on the calling UI context before IconSource is set.
        /// </summary>
        private static async Task LoadIconsAsync(IEnumerable<FileShortcut> items)
        {
            foreach (var item in items)
            {
                var icon = await Task.Run(() => ShortcutIconService.GetIcon(item.Path));
                item.IconSource = icon;
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            var shortcut = FileShortcutDialog.ShowCreate(Window.GetWindow(this));
            if (shortcut == null) return;
            _items.Add(shortcut);
            Persist();
            // Only the new item's icon is loaded, so existing icons are not fetched again.
            _ = LoadIconsAsync(new[] { shortcut });
        }

        private void ShortcutCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border card || card.Tag is not FileShortcut shortcut) return;
            CardClickAnimation.PlayBounce(card);
            RunShortcut(shortcut);
        }

        private void Card_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border card || card.Tag is not FileShortcut shortcut) return;
            // A press on a button inside the card does not arm a drag, so the card's action
            // buttons keep working.
            if (IsInsideActionButton(e.OriginalSource as DependencyObject, card)) return;
            _pressOrigin = e.GetPosition(null);
            _pendingDrag = shortcut;
        }

        private void Card_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_drag != null) return; // 전역 핸들러가 처리

            if (e.LeftButton != MouseButtonState.Pressed || _pendingDrag == null) return;
            if (sender is not Border sourceCard) return;
            // The drag starts when the move exceeds the system minimum on either axis. For
            // example, with a minimum of 4 on both axes, a move of 3 across and 5 down starts it.
            if (Math.Abs((_pressOrigin - e.GetPosition(null)).X) <= SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs((_pressOrigin - e.GetPosition(null)).Y) <= SystemParameters.MinimumVerticalDragDistance) return;

            if (TryStartDrag(sourceCard, _pendingDrag))
            {
                // The move that started the drag is passed on at once, so the drag does not wait
                // for the next mouse event.
                _drag?.Update(e);
                e.Handled = true;
            }
            // Cleared whether or not the start succeeded, so a failed start is not retried until
            // the next press.
            _pendingDrag = null;
        }

        private void RunShortcut_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { Tag: FileShortcut shortcut })
                RunShortcut(shortcut);
            e.Handled = true;
        }

        private void OpenShortcutFolder_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: FileShortcut shortcut }) return;
            try { FileShortcutRunner.OpenContainingFolder(shortcut, GetTargetScreen()); }
            catch (Exception ex) { ConfirmDialog.Alert("폴더 열기 실패", ex.Message, iconKey: "IconTriangleAlert"); }
            e.Handled = true;
        }

        private void EditShortcut_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: FileShortcut shortcut }) return;
            var edited = FileShortcutDialog.ShowEdit(shortcut, Window.GetWindow(this));
            if (edited == null) return;
            // If the original shortcut is no longer in the list, the edited copy is dropped and
            // nothing is saved.
            int idx = _items.IndexOf(shortcut);
            if (idx < 0) return;
            // Replacing in place keeps the edited shortcut at its old position.
            _items[idx] = edited;
            Persist();
            _ = LoadIconsAsync(new[] { edited });
        }

        private void DeleteShortcut_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: FileShortcut shortcut }) return;
            if (!ConfirmDialog.Show("파일 바로가기 삭제",
                $"'{shortcut.DisplayName}' 바로가기를 삭제하시겠습니까?",
                "삭제", "IconTrash2", danger: true)) return;
            _items.Remove(shortcut);
            Persist();
        }

        /// <summary>
        /// The full list is saved in its current order, including items the filter hides.
        /// </summary>
        private void Persist()
        {
            SettingsService.SaveFileShortcuts(_items.ToList());
            _view.Refresh();
            RefreshCount();
        }

        /// <summary>
        /// Case-insensitive substring test on the display name or the path; a null field counts as
        /// no match. The query "doc" matches the path "C:\Docs\a.txt".
        /// </summary>
        private bool Match(FileShortcut r)
        {
            if (string.IsNullOrEmpty(_query)) return true;
            return (r.DisplayName?.Contains(_query, StringComparison.OrdinalIgnoreCase) ?? false)
                || (r.Path?.Contains(_query, StringComparison.OrdinalIgnoreCase) ?? false);
        }

        private void RefreshCount()
        {
            // When the query is empty, the total is used directly without running Match. The empty
            // state shows whether the list is empty or the filter hides every item.
            int n = string.IsNullOrEmpty(_query) ? _items.Count : _items.Count(Match);
            CountText.Text = $"{n}건";
            EmptyState.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ── Drag ─────────────────────────────────────────────────────────────

        private void Root_PreviewMouseMove(object sender, MouseEventArgs e)
        {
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
            // With subtree capture, focus moving inside this control keeps Mouse.Captured equal to
            // this; only a real loss of capture cancels the drag without committing.
            if (Mouse.Captured == this) return;
            if (_drag != null) _ = FinishDragAsync(commit: false);
        }

        private async Task FinishDragAsync(bool commit)
        {
            // _drag is cleared before awaiting, so mouse events during the finish are not
            // forwarded and a second call has nothing to finish.
            var drag = _drag;
            _drag = null;
            _pendingDrag = null;
            // Releasing capture here raises LostMouseCapture, but _drag is already null, so that
            // handler does nothing.
            if (Mouse.Captured == this) Mouse.Capture(null);
            if (drag != null) await drag.FinishAsync(commit);
            // Saves after the commit callback has moved the item within _items.
            if (commit) Persist();
        }

        private bool TryStartDrag(Border sourceCard, FileShortcut source)
        {
            try
            {
                // The card's visual parent is the element that gets dragged; without one, no drag
                // starts.
                if (VisualTreeHelper.GetParent(sourceCard) is not FrameworkElement item) return false;
                // Layout is brought up to date so the positions read by GetCardRows are current.
                item.UpdateLayout();
                var cards = GetCardRows()
                    .Select(r => (Shortcut: r.Shortcut, Element: r.Element))
                    .ToList();

                _drag = ReorderDrag<FileShortcut>.TryStart(
                    ShortcutList, cards, source, item,
                    onCommit: (src, newIdx, _) =>
                    {
                        int old = _items.IndexOf(src);
                        if (old < 0) return Task.CompletedTask;
                        // newIdx counts only the shown cards, so the card shown at that index
                        // gives the position in the full list. 7 with 5 cards becomes 4.
                        int target = _items.IndexOf(cards[Math.Clamp(newIdx, 0, cards.Count - 1)].Shortcut);
                        if (target < 0 || target == old) return Task.CompletedTask;
                        _items.Move(old, target);
                        return Task.CompletedTask;
                    },
                    sourceCard: sourceCard);
                if (_drag == null) return false;
                // Subtree capture keeps mouse events coming to this control and its children while
                // the pointer is outside.
                Mouse.Capture(this, CaptureMode.SubTree);
                return true;
            }
            catch (Exception)
            {
                // Any failure while starting leaves no drag in progress, and the press falls back
                // to a plain click.
                _drag = null;
                return false;
            }
        }

        /// <summary>
        /// Collects each Border named CardBorder that has a FileShortcut tag, together with its
        /// parent element and that parent's top offset in the list, sorted from top to bottom. A
        /// card whose offset cannot be computed is skipped.
        /// </summary>
        private List<(FrameworkElement Element, FileShortcut Shortcut, double Y)> GetCardRows()
        {
            var rows = new List<(FrameworkElement Element, FileShortcut Shortcut, double Y)>();
            foreach (var card in FindVisualChildren<Border>(ShortcutList).Where(b => b.Name == "CardBorder"))
            {
                if (card.Tag is not FileShortcut s || VisualTreeHelper.GetParent(card) is not FrameworkElement itemElement) continue;
                double y;
                try { y = itemElement.TransformToAncestor(ShortcutList).Transform(new Point(0, 0)).Y; }
                catch { continue; }
                rows.Add((itemElement, s, y));
            }
            rows.Sort((a, b) => a.Y.CompareTo(b.Y));
            return rows;
        }

        /// <summary>
        /// Depth-first search that yields a parent before its descendants; a null parent yields
        /// nothing.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null) yield break;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t) yield return t;
                foreach (var d in FindVisualChildren<T>(child)) yield return d;
            }
        }

        /// <summary>
        /// Walks up from the clicked element and returns true if a Button appears before the card
        /// is reached. If the card is never reached, the walk ends at the root.
        /// </summary>
        private static bool IsInsideActionButton(DependencyObject? source, Border card)
        {
            while (source != null && !ReferenceEquals(source, card))
            {
                if (source is Button) return true;
                source = VisualTreeHelper.GetParent(source);
            }
            return false;
        }

        /// <summary>
        /// Returns null on every call, so Run and OpenContainingFolder always receive no screen
        /// bounds.
        /// </summary>
        private static WindowMover.ScreenBounds? GetTargetScreen() => null;

        /// <summary>
        /// A failure to run the shortcut is shown as an alert and does not propagate.
        /// </summary>
        private void RunShortcut(FileShortcut shortcut)
        {
            try { FileShortcutRunner.Run(shortcut, GetTargetScreen()); }
            catch (Exception ex) { ConfirmDialog.Alert("파일 열기 실패", ex.Message, iconKey: "IconTriangleAlert"); }
        }
    }
}
