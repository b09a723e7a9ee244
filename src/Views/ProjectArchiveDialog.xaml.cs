/*
 * Shows a modal window listing the view model's archived projects, with a menu to unarchive or
 * delete each one and drag-to-reorder. A left press on an item only records a pending project.
 * Once the pointer passes the system drag threshold, a ReorderDrag starts and the whole window
 * captures the mouse, so the window-level preview handlers feed it moves and finish it on button
 * release or lost capture. Item icons, colours and folder/room counts are filled in after layout
 * by walking the visual tree, and are redrawn whenever ArchivedProjects changes. The collection
 * and font-scale handlers are detached when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views;

public partial class ProjectArchiveDialog : Window
{
    /// <summary>드래그 기준점.</summary>
    private Point _pressOrigin;

    /// <summary>마우스 다운은 됐지만 드래그 시작 전 상태(임계 이동 대기).</summary>
    private Project? _pending;

    /// <summary>
    /// Active drag session. It is non-null only between a successful TryStart and FinishDragAsync,
    /// and its presence routes the window-level mouse handlers to the drag.
    /// </summary>
    private ReorderDrag<Project>? _drag;

    private MainViewModel Vm => (MainViewModel)DataContext;

    /// <summary>
    /// Private, so callers go through Open, which also picks the owner window.
    /// </summary>
    private ProjectArchiveDialog(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        PreviewMouseMove += Dialog_PreviewMouseMove;
        PreviewMouseLeftButtonUp += Dialog_PreviewMouseLeftButtonUp;
        LostMouseCapture += Dialog_LostMouseCapture;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };
        Loaded += (_, _) =>
        {
            RefreshVisuals();
            // Shifts the header icon down by 1 only when the stored font scale is exactly 1. The
            // handler below applies the same rule to later changes.
            HdrTitleIcon.RenderTransform = new TranslateTransform(0, SettingsService.LoadFontScale() == 1 ? 1 : 0);
        };
        // Kept in a local so that Closed can unsubscribe this exact delegate instance; a fresh
        // lambda would not match.
        Action<int> fontScaleHandler = s => HdrTitleIcon.RenderTransform = new TranslateTransform(0, s == 1 ? 1 : 0);
        App.FontScaleChanged += fontScaleHandler;
        vm.ArchivedProjects.CollectionChanged += ArchivedProjects_Changed;
        // Detaching here stops the longer-lived view model collection and App event from holding
        // this window or redrawing it after it closes.
        Closed += (_, _) =>
        {
            vm.ArchivedProjects.CollectionChanged -= ArchivedProjects_Changed;
            App.FontScaleChanged -= fontScaleHandler;
        };
    }

    /* ── 호출 진입점: 보관함 열기 ─────────── */
    public static void Open(MainViewModel vm)
    {
        var dlg = new ProjectArchiveDialog(vm);
        var owner = Application.Current.MainWindow;
        // WPF refuses an owner that has not been shown, or the window itself, so the owner is set
        // only when the main window is loaded and is another window.
        if (owner != null && owner.IsLoaded && owner != dlg)
            dlg.Owner = owner;
        dlg.ShowDialog();
    }

    /* ── 프로젝트 목록 변경 시 다시 그리기 ──────────────────── */
    private void ArchivedProjects_Changed(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RefreshVisuals();

    private void ArchiveItem_Click(object sender, RoutedEventArgs e) { }

    private async void UnarchiveProject_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi) return;
        if (mi.Tag is not Project p) return;
        // Unarchive failures are swallowed and the dialog stays open. If the command did change
        // the collection, the list redraws through CollectionChanged.
        try { await Vm.UnarchiveProjectCommand.ExecuteAsync(p.Id); }
        catch { }
    }

    private async void DeleteProject_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi) return;
        if (mi.Tag is not Project p) return;
        // Deletion runs only after the user confirms. Cancelling leaves the project untouched.
        if (!ConfirmDialog.Show("프로젝트 삭제", $"'{p.Name}' 프로젝트를 삭제하시겠습니까?", "삭제", "IconTrash2", true))
            return;
        await Vm.DeleteProjectCommand.ExecuteAsync(p.Id);
    }

    /* ── 드래그 재정렬 ───────────────────────────────────── */
    private void ArchiveBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Button b) return;
        if (b.Tag is not Project p) return;
        // Both press and move positions use GetPosition(null), so they share the same
        // root-relative coordinates and their difference is a true offset.
        _pressOrigin = e.GetPosition(null);
        _pending = p;
    }

    private void ArchiveBtn_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Once a drag is live, Dialog_PreviewMouseMove drives it instead.
        if (_drag != null) return;
        if (e.LeftButton != MouseButtonState.Pressed || _pending == null) return;
        if (sender is not Button b) return;

        var delta = _pressOrigin - e.GetPosition(null);
        // A move no larger than the threshold on both axes still counts as a click. Exceeding it
        // on either axis starts the drag.
        if (Math.Abs(delta.X) <= SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) <= SystemParameters.MinimumVerticalDragDistance)
            return;

        if (TryStartDrag(b, _pending))
        {
            _drag?.Update(e);
            e.Handled = true;
        }
        // Cleared whether or not the drag started, so a refused start is not retried on every move
        // until the next press.
        _pending = null;
    }

    private bool TryStartDrag(Button sourceBtn, Project project)
    {
        // GetRows returns rows sorted by their on-screen top, so row indices match the visual
        // order.
        var rows = GetRows().Select(r => (r.Data, (FrameworkElement)r.Elem)).ToList();
        _drag = ReorderDrag<Project>.TryStart(ArchiveList, rows, project, sourceBtn,
            async (src, newIdx, oldIdx) =>
            {
                // Rows are re-read at drop time. newIdx is taken as a slot in the list without the
                // dragged item: with A,B,C and A dragged, newIdx 1 gives "before C", and newIdx 2
                // gives "after C" because it is past the remaining two.
                var allRows = GetRows().ToList();
                var ids = allRows.Select(r => r.Data).ToList();
                var remaining = ids.Where(p => p.Id != src.Id).ToList();
                if (newIdx < 0 || newIdx >= ids.Count) return;
                string beforeId;
                bool before;
                if (newIdx < remaining.Count) { beforeId = remaining[newIdx].Id; before = true; }
                else { beforeId = remaining[^1].Id; before = false; }
                await Vm.ReorderArchivedProjectAsync(src.Id, beforeId, before);
            });
        if (_drag == null) return false;
        // SubTree capture keeps events flowing to elements inside the window while guaranteeing it
        // sees moves and the release even outside the list.
        Mouse.Capture(this, CaptureMode.SubTree);
        return true;
    }

    private void Dialog_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_drag != null)
        {
            _drag.Update(e);
            e.Handled = true;
        }
    }

    private async void Dialog_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag != null)
        {
            e.Handled = true;
            await FinishDragAsync(true);
        }
    }

    private void Dialog_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // Still captured by this window means the event came from capture shifting within its
        // subtree. Only a real loss of capture cancels the drag without committing.
        if (Mouse.Captured == this) return;
        if (_drag != null) _ = FinishDragAsync(false);
    }

    private async Task FinishDragAsync(bool commit)
    {
        // Fields are cleared before anything else so that releasing capture, which raises
        // LostMouseCapture, finds no active drag and cannot finish it a second time.
        var d = _drag;
        _drag = null;
        _pending = null;
        if (Mouse.Captured == this) Mouse.Capture(null);

        if (d != null) await d.FinishAsync(commit);
        // Only a committed drop can change the order, so only then are the visuals redrawn.
        if (commit) RefreshVisuals();
    }

    /// <summary>
    /// Collects every ArchiveItemBtn whose Tag is a Project, measures its top relative to
    /// ArchiveList, and sorts by that top. A button that cannot be transformed to ArchiveList is
    /// given top 0.
    /// </summary>
    private List<(Button Elem, Project Data, double Top, double Height)> GetRows()
    {
        return FindVisualChildren<Button>(ArchiveList)
            .Where(b => b.Name == "ArchiveItemBtn")
            .Select(b =>
            {
                double top;
                try { top = b.TransformToAncestor(ArchiveList).Transform(new Point(0, 0)).Y; }
                catch { top = 0; }
                return (b, b.Tag as Project, top, b.ActualHeight);
            })
            .Where(x => x.Item2 != null)
            .OrderBy(x => x.Item3)
            .Select(x => (x.b, x.Item2!, x.Item3, x.Item4))
            .ToList();
    }

    /* ── 속성 기반 갱신 ──────────────────────────────────── */
    private void RefreshVisuals()
    {
        // Deferred to Loaded priority so that item containers created by a collection change have
        // their templates applied before the tree is searched.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            foreach (var button in FindVisualChildren<Button>(ArchiveList).Where(b => b.Name == "ArchiveItemBtn").ToList())
            {
                if (button.Tag is not Project p) continue;

                var iconPath = FindVisualChild<Path>(button, "ArchiveItemIcon");
                if (iconPath != null)
                {
                    // An empty icon name, or a key no resource matches, falls back to the IconBox
                    // geometry.
                    var key = string.IsNullOrEmpty(p.Icon) ? "IconBox" : p.Icon;
                    iconPath.Data = (TryFindResource(key) ?? FindResource("IconBox")) as Geometry;
                    // Only colours in the picker's allowed set are used. Anything else gets the
                    // muted text brush.
                    iconPath.Stroke = ColorToBrush(SanitizeColor(p.Color), "TextMutedBrush");
                }

                var countText = FindVisualChild<TextBlock>(button, "ArchiveItemCount");
                if (countText != null)
                {
                    // Counts come from the view model's folders and rooms whose ProjectId matches
                    // this project.
                    int folderCount = Vm.Folders.Count(f => f.ProjectId == p.Id);
                    int roomCount = Vm.ThreadRooms.Count(t => t.ProjectId == p.Id);
                    countText.Text = $"폴더 {folderCount} · 채팅방 {roomCount}";
                }
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Null is looked up as an empty string. The original value is returned only when it is in
    /// ValidHexColors.
    /// </summary>
    private static string? SanitizeColor(string? hex) =>
        IconPickerDialog.ValidHexColors.Contains(hex ?? "") ? hex : null;

    private Brush ColorToBrush(string? hex, string fallbackResourceKey)
    {
        if (!string.IsNullOrEmpty(hex))
        {
            // ConvertFromString throws on an unparsable string, which falls through to the
            // resource brush, or Gray if that resource is not a Brush.
            try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
            catch { }
        }
        return FindResource(fallbackResourceKey) as Brush ?? Brushes.Gray;
    }

    /// <summary>
    /// Depth-first search returning the first element of type T with the given Name, in child
    /// order, or null if none matches.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent, string name) where T : FrameworkElement
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T fe && fe.Name == name) return fe;
            var found = FindVisualChild<T>(child, name);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Lazily yields every descendant of type T at any depth, depth-first, parents before their
    /// children. A null parent yields nothing.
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

    private void Header_DragMove(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is down, so other buttons are ignored.
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
}
