/*
 * Code-behind for the trash panel. Three tabs (project, folder, thread) choose which list section
 * is visible, slide an underline under the chosen tab button, and show a per-tab empty message
 * driven by the view model's trash counts. Clicking an item sets MainViewModel.SelectedTrashItem.
 * The restore and permanent-delete buttons, menu items and detail buttons all go through two
 * shared async helpers, which check their precondition, clear the selection if it is the affected
 * item, and then run the view model's command. SetTrashTab keeps the tab index and tab key fields
 * in step; the indicator and empty-state updates read them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views
{
    public partial class TrashView : UserControl
    {
        /// <summary>
        /// Casts DataContext without a check, so handlers that use Vm assume a MainViewModel is
        /// already assigned; UpdateTabEmptyState uses a pattern check instead.
        /// </summary>
        private MainViewModel Vm => (MainViewModel)DataContext;

        /// <summary>
        /// The index picks the indicator's button, and the string key picks which trash count and
        /// message to show; both start on the project tab.
        /// </summary>
        private int _selectedTrashTabIndex;
        private string _selectedTrashTab = "project";

        public TrashView()
        {
            InitializeComponent();

            // On load this selects tab 0, which sets colours, indicator and section visibility. It
            // also re-checks the empty state whenever any of the three trash counts changes.
            Loaded += (_, _) =>
            {
                SetTrashTab(0);
                // Shifts the header icon down by 1 only when the saved font scale is exactly 1,
                // and leaves it unshifted otherwise.
                HdrTitleIcon.RenderTransform = new TranslateTransform(0,
                    Services.SettingsService.LoadFontScale() == 1 ? 1 : 0);

                if (DataContext is MainViewModel vm)
                    vm.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName is "TrashProjectCount" or "TrashFolderCount" or "TrashThreadCount")
                            UpdateTabEmptyState();
                    };
            };
            // Applies the same icon offset rule when the font scale changes while the view is
            // alive.
            App.FontScaleChanged += s =>
                HdrTitleIcon.RenderTransform = new TranslateTransform(0, s == 1 ? 1 : 0);
        }

        private void TrashTab_Click(object sender, RoutedEventArgs e)
        {
            // Tab buttons carry their index in Tag; a missing or non-numeric Tag is ignored.
            if (sender is Button btn && int.TryParse(btn.Tag?.ToString(), out var idx))
                SetTrashTab(idx);
        }

        private void SetTrashTab(int tabIndex)
        {
            _selectedTrashTabIndex = tabIndex;
            // Index 0 and 1 map to project and folder; the default arm gives thread.
            _selectedTrashTab = tabIndex switch { 0 => "project", 1 => "folder", _ => "thread" };

            var activeBrush = (Brush)FindResource("PrimaryBrush");
            var mutedBrush = (Brush)FindResource("TextMutedBrush");
            // The chosen tab's text gets the primary brush and semi-bold weight, and the other two
            // get the muted brush and normal weight.
            foreach (var (tb, idx) in new[] { (TabProjectText, 0), (TabFolderText, 1), (TabThreadText, 2) })
            {
                tb.Foreground = idx == tabIndex ? activeBrush : mutedBrush;
                tb.FontWeight = idx == tabIndex ? FontWeights.SemiBold : FontWeights.Normal;
            }

            UpdateTabIndicator(animate: true);

            ProjectSection.Visibility = tabIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            FolderSection.Visibility = tabIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            ThreadSection.Visibility = tabIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            UpdateTabEmptyState();
        }

        /// <summary>
        /// Resizing moves the tab buttons, so the indicator snaps without animation to stay under
        /// the selected one.
        /// </summary>
        private void TabBarGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateTabIndicator(false);
        }

        private void UpdateTabIndicator(bool animate)
        {
            var btns = new[] { TabBtn0, TabBtn1, TabBtn2 };
            var btn = btns[_selectedTrashTabIndex];

            // Before layout a button's width is 0, so the indicator is left as is until a later
            // SizeChanged call can measure it.
            if (btn.ActualWidth <= 0) return;

            // Left edge of the selected button in TabBarGrid coordinates; with three 100-wide
            // buttons, the second gives x = 100.
            double x = btn.TransformToAncestor(TabBarGrid)
                          .Transform(new Point(0, 0)).X;
            double targetWidth = btn.ActualWidth;

            var dur = new Duration(TimeSpan.FromMilliseconds(260));
            var ease = new QuinticEase { EasingMode = EasingMode.EaseOut };

            if (animate)
            {
                TabSlidingIndicator.BeginAnimation(WidthProperty,
                    new DoubleAnimation(targetWidth, dur) { EasingFunction = ease });
                TabIndicatorTranslate.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(x, dur) { EasingFunction = ease });
            }
            else
            {
                // Clearing the running animation with null lets the local Width and X values take
                // effect; otherwise the held animation value would override them.
                TabSlidingIndicator.BeginAnimation(WidthProperty, null);
                TabSlidingIndicator.Width = targetWidth;
                TabIndicatorTranslate.BeginAnimation(TranslateTransform.XProperty, null);
                TabIndicatorTranslate.X = x;
            }
        }

        private void UpdateTabEmptyState()
        {
            if (DataContext is not MainViewModel vm) return;
            var (count, msg) = _selectedTrashTab switch {
                "project" => (vm.TrashProjectCount, "삭제된 프로젝트가 없습니다"),
                "folder"  => (vm.TrashFolderCount,  "삭제된 폴더가 없습니다"),
                _         => (vm.TrashThreadCount,  "삭제된 채팅방이 없습니다")
            };
            TabEmptyText.Text = msg;
            // The message text is always set, but it only shows when the current tab's count is
            // zero.
            TabEmptyState.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Presses that start on a header button don't begin a window drag, so the buttons
            // still receive their clicks.
            if (e.OriginalSource is Button) return;
            Window.GetWindow(this)?.DragMove();
        }

        private void CloseTrash_Click(object sender, RoutedEventArgs e)
        {
            // Works both when hosted in its own TrashWindow and when embedded in MainWindow, where
            // the main window handles closing the trash.
            if (Window.GetWindow(this) is TrashWindow tw)
                tw.Close();
            else if (Window.GetWindow(this) is MainWindow mw)
                mw.RequestCloseTrash();
        }

        private void TrashItem_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A press inside a nested button of the item, such as restore or more, does not change
            // the selection.
            if (e.OriginalSource is System.Windows.DependencyObject src)
                if (FindParent<Button>(src) is not null) return;

            if (sender is FrameworkElement fe && fe.Tag is Models.TrashItem item)
                Vm.SelectedTrashItem = item;
        }

        private async void Restore_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is Models.TrashItem item)
                await RestoreItemAsync(item);
        }

        private async void DetailRestore_Click(object sender, RoutedEventArgs e)
        {
            if (Vm.SelectedTrashItem is { } item)
                await RestoreItemAsync(item);
        }

        private async void MenuRestore_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.Tag is Models.TrashItem item)
                await RestoreItemAsync(item);
        }

        private async Task RestoreItemAsync(Models.TrashItem item)
        {
            // A folder needs a non-empty ProjectId matching a live project, and a thread needs a
            // non-empty FolderId matching a live folder; other types count as restorable. For
            // example, a thread whose folder is still in the trash fails here.
            bool parentAlive = item.Type switch
            {
                "folder" => item.ProjectId is { Length: > 0 } pid && Vm.Projects.Any(p => p.Id == pid),
                "thread" => item.FolderId is { Length: > 0 } fid && Vm.Folders.Any(f => f.Id == fid),
                _        => true,
            };

            // Shows an alert and stops without changing the selection or calling the view model.
            if (!parentAlive)
            {
                Views.ConfirmDialog.Alert("복구 불가",
                    "원본 위치가 삭제되었습니다.\n원본 위치를 먼저 복구한 후 다시 시도해 주세요.",
                    "확인", "IconTrash2");
                return;
            }

            // Clears the selection first so the detail pane does not keep showing an item that is
            // leaving the trash.
            if (Vm.SelectedTrashItem == item) Vm.SelectedTrashItem = null;
            await Vm.RestoreTrashItemCommand.ExecuteAsync(item);
        }

        private void MoreBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's context menu on a normal left click.
            if (sender is Button btn && btn.ContextMenu is not null)
                btn.ContextMenu.IsOpen = true;
        }

        private async void PermanentDelete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.Tag is Models.TrashItem item)
                await PermanentDeleteItemAsync(item);
        }

        private async void DetailPermanentDelete_Click(object sender, RoutedEventArgs e)
        {
            if (Vm.SelectedTrashItem is { } item)
                await PermanentDeleteItemAsync(item);
        }

        private async Task PermanentDeleteItemAsync(Models.TrashItem item)
        {
            // Projects get a cascade warning covering all their folders and chats; other types are
            // named through their TypeLabel.
            string message = item.Type == "project"
                ? $"'{item.Name}' 프로젝트와 그 하위 모든 폴더 및 채팅방이 즉시 삭제됩니다.\n이 작업은 되돌릴 수 없습니다."
                : $"'{item.Name}' {item.TypeLabel}을(를) 즉시 삭제하시겠습니까?\n이 작업은 되돌릴 수 없습니다.";
            bool ok = Views.ConfirmDialog.Show("즉시 삭제", message,
                "즉시 삭제", "IconTrash2", danger: true);
            // If the user cancels, both the selection and the item are left untouched.
            if (!ok) return;
            if (Vm.SelectedTrashItem == item) Vm.SelectedTrashItem = null;
            await Vm.PermanentDeleteTrashItemCommand.ExecuteAsync(item);
        }

        /// <summary>
        /// Walks up the visual tree starting at obj's parent, so obj itself is never matched;
        /// returns null once the root is passed.
        /// </summary>
        private static T? FindParent<T>(System.Windows.DependencyObject obj) where T : System.Windows.DependencyObject
        {
            var parent = System.Windows.Media.VisualTreeHelper.GetParent(obj);
            while (parent is not null)
            {
                if (parent is T match) return match;
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
            return null;
        }
    }
}
