/*
 * Shows the sidebar's active project list with expandable folder trees, and an archive list that
 * slides in from the right over the same area. MainViewModel property and collection events go
 * through DeferRefresh, which queues one RefreshProjectVisuals pass on the dispatcher. That pass
 * walks the generated visual tree and syncs each row's folder tree, folder list, icons and colours
 * with the expand-state sets. Click handlers, search filtering and navigation change those sets
 * first and then refresh. Button-level mouse handlers arm a drag candidate and start a ReorderDrag
 * once the pointer passes the system drag threshold. Control-level preview handlers then route the
 * moves and the release to that drag, so a folder can be reordered within its project or moved to
 * another one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TalkRemind_WPF.Helpers;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views;

public partial class SidebarView : UserControl
{
    /// <summary>
    /// Hard cast, so every handler that touches Vm expects DataContext to already hold a
    /// MainViewModel; any other DataContext throws InvalidCastException on first use.
    /// </summary>
    private MainViewModel Vm => (MainViewModel)DataContext;

    /// <summary>
    /// Ids of active projects whose folder tree should be open. RefreshProjectVisuals reads this
    /// set, and clicks, search, navigation and drag drops write to it. GetExpandedProjectIds hands
    /// out this same instance rather than a copy.
    /// </summary>
    private readonly HashSet<string> _expandedProjectIds = new();
    /// <summary>
    /// The archive panel's own expand state, kept apart from the active list. Only
    /// RefreshArchiveVisuals reads it.
    /// </summary>
    private readonly HashSet<string> _expandedArchiveProjectIds = new();
    public SidebarView()
    {
        InitializeComponent();

        // One search box serves both panels: the callback stores the query and re-filters
        // whichever list is currently slid into view, based on _archivePanelOpen.
        new PanelSearch(SidebarSearchBox, q =>
        {
            _searchQuery = q;
            if (_archivePanelOpen)
                ApplyArchiveFilter();
            else
                ApplyActiveFilter();
        }, 180);

        // These control-level preview handlers receive moves and the button release during a drag,
        // because each drag start captures the mouse to this control with SubTree mode.
        PreviewMouseMove += SidebarView_PreviewMouseMove;
        PreviewMouseLeftButtonUp += SidebarView_PreviewMouseLeftButtonUp;
        LostMouseCapture += SidebarView_LostMouseCapture;
        // After load, the archive panel is parked one full control width to the right, so it
        // starts off-screen.
        Loaded += (_, _) => { UpdateSidebarMinWidth(); ArchivePanelTransform.X = ActualWidth; RefreshQuickNoteIconAsync(); };
        // Keeps the hidden panel exactly one width off-screen as the sidebar resizes. For example,
        // at width 240 with the archive closed, the archive panel sits at X = 240; with it open,
        // the active panel sits at X = -240.
        SizeChanged += (_, e) => { if (!_archivePanelOpen) ArchivePanelTransform.X = e.NewSize.Width; else ActivePanelTransform.X = -e.NewSize.Width; };

        // The add-project button's right margin depends on whether the vertical scrollbar is
        // showing, so it is recomputed whenever scrolling or loading can change that.
        ProjectScroll.ScrollChanged += (_, _) => UpdateFabMargin();
        ProjectScroll.Loaded += (_, _) => UpdateFabMargin();

        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainViewModel vm)
            {
                vm.QuickNotesMaybeChanged += RefreshQuickNoteIconAsync;
                RefreshQuickNoteIconAsync();
                // A newly selected folder auto-expands its project. HashSet.Add returns true only
                // when the id was not already present, so previews are preloaded only for projects
                // that were collapsed until now.
                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(MainViewModel.SelectedFolder))
                    {
                        if (vm.SelectedFolder != null &&
                            _expandedProjectIds.Add(vm.SelectedFolder.ProjectId))
                        {
                            _ = vm.PreloadProjectPreviewsAsync(vm.SelectedFolder.ProjectId);
                        }
                        DeferRefresh();
                    }
                    else if (e.PropertyName == nameof(MainViewModel.IsFavoritesMode))
                        UpdateFavoritesHighlight();
                    else if (e.PropertyName is nameof(MainViewModel.IsTrashMode))
                        UpdateTrashHighlight();
                    else if (e.PropertyName is nameof(MainViewModel.ThreadRooms)
                        or nameof(MainViewModel.Folders)
                        or nameof(MainViewModel.Projects))
                        DeferRefresh();
                };
                // Every structural change is funnelled through DeferRefresh, so a burst of
                // collection edits costs one visual-tree walk instead of one per item.
                vm.Projects.CollectionChanged += (_, _) => DeferRefresh();
                vm.Folders.CollectionChanged   += (_, _) => DeferRefresh();
                vm.ThreadRooms.CollectionChanged += (_, _) => DeferRefresh();
                // Archived-project changes use their own deferred refresh, so they do not walk the
                // active list.
                vm.ArchivedProjects.CollectionChanged += (_, _) => DeferRefreshArchive();
                // Covers a folder that was already selected before this view model was attached;
                // no SelectedFolder change event will fire for it.
                if (vm.SelectedFolder != null)
                {
                    _expandedProjectIds.Add(vm.SelectedFolder.ProjectId);
                    _ = vm.PreloadProjectPreviewsAsync(vm.SelectedFolder.ProjectId);
                }

                DeferRefresh();
                UpdateFavoritesHighlight();
                UpdateTrashHighlight();
            }
        };
    }

    private void UpdateFabMargin()
    {
        // With the scrollbar visible the right margin grows from 10 to 18, so the floating button
        // stays clear of the scrollbar.
        double scrollBarW = ProjectScroll.ComputedVerticalScrollBarVisibility == Visibility.Visible ? 8 : 0;
        AddProjectFabBorder.Margin = new Thickness(0, 0, 10 + scrollBarW, 10);
    }

    /// <summary>사이드바 섹션에 정해진 최소 폭(180px)을 메인 창에도 적용합니다.</summary>
    private void UpdateSidebarMinWidth()
    {
        // Only applies when the control is hosted in MainWindow; otherwise the window's column
        // keeps its own minimum.
        if (Window.GetWindow(this) is not MainWindow mainWin) return;
        mainWin.SidebarColDef.MinWidth = 180;
    }

    private void UpdateFavoritesHighlight() { }  // 즐겨찾기 사이드바 버튼 제거됨

    /// <summary>다음 디스패처 사이클로 비주얼 갱신을 예약합니다.
    /// ObservableCollection 대량 변경(열기 등) 시 매번 전체 VisualTree 스캔이 돌지 않게 합니다.</summary>
    private System.Windows.Threading.DispatcherOperation? _pendingRefresh;
    /// <summary>
    /// Aborting the queued operation first keeps at most one refresh pending. For example, fifty
    /// collection changes in one burst leave only the last BeginInvoke alive. Loaded priority runs
    /// after layout, so item containers created by those changes already exist when
    /// RefreshProjectVisuals searches for them.
    /// </summary>
    private void DeferRefresh()
    {
        _pendingRefresh?.Abort();
        _pendingRefresh = Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(RefreshProjectVisuals));
    }

    /// <summary>
    /// PromptDialog returns null when cancelled, and then no command runs.
    /// </summary>
    private async void AddProject_Click(object sender, RoutedEventArgs e)
    {
        var name = PromptDialog.Show("새 프로젝트", "프로젝트 이름을 입력하세요 (최대 20자):");
        if (name != null) await Vm.AddProjectCommand.ExecuteAsync(name);
    }

    /// <summary>
    /// Works as one toggle: if even one listed project is open, everything collapses; otherwise
    /// every project opens and its previews are preloaded. The refresh runs right away instead of
    /// being deferred.
    /// </summary>
    private void ToggleExpandAllProjects_Click(object sender, RoutedEventArgs e)
    {
        if (AreAnyProjectsExpanded())
        {
            _expandedProjectIds.Clear();
        }
        else
        {
            foreach (var project in Vm.Projects)
            {
                _expandedProjectIds.Add(project.Id);
                _ = Vm.PreloadProjectPreviewsAsync(project.Id);
            }
        }

        RefreshProjectVisuals();
    }

    /// <summary>
    /// Only ids of projects currently in Vm.Projects count, so ids left in the set for removed or
    /// archived projects do not keep the toggle in its "collapse" state.
    /// </summary>
    private bool AreAnyProjectsExpanded()
    {
        return Vm.Projects.Any(project => _expandedProjectIds.Contains(project.Id));
    }

    private void UpdateExpandAllVisual()
    {
        // The button and its rotated icon come from XAML and may not be ready yet; without a
        // RotateTransform there is nothing to turn, so the method returns.
        if (ToggleExpandAllBtn == null) return;
        if (ToggleExpandAllIcon?.RenderTransform is not RotateTransform rot) return;
        bool anyExpanded = AreAnyProjectsExpanded();
        ToggleExpandAllBtn.ToolTip = anyExpanded ? "모두 접기" : "모두 펼치기";
        // The chevron points one way (-90) when anything is open, meaning "collapse all", and the
        // other way (90) otherwise.
        rot.Angle = anyExpanded ? -90 : 90;
    }

    // ── 패널 검색 (프로젝트 리스트) ───────────────────────────────────────
    private string _searchQuery = "";

    /// <summary>
    /// An empty query restores the live collection, so later additions show up without
    /// re-filtering. Otherwise a project stays if its own name or any folder name contains the
    /// query, ignoring case. For example, "doc" keeps project "Work" with folder "Docs" and expands
    /// it. A project named "Docs" is kept but not expanded, since its match is already visible.
    /// </summary>
    private void ApplyActiveFilter()
    {
        if (string.IsNullOrEmpty(_searchQuery))
        {
            ProjectList.ItemsSource = Vm.Projects;
        }
        else
        {
            var q = _searchQuery;
            // StackPanel.Children에 동시참조되지 않도록 항상 새 리스트를 제공합니다.
            var filtered = Vm.Projects
                .Where(p => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                         || Vm.FoldersForProject(p.Id).Any(f => f.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // 검색으로 드러난 프로젝트는 폴더까지 펼쳐 매치된 결과가 보이게 합니다.
            foreach (var p in filtered)
            {
                // Ids added here stay in the set after the search is cleared, so those projects
                // remain open afterwards.
                if (!p.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                    _expandedProjectIds.Add(p.Id);
            }
            ProjectList.ItemsSource = filtered;
        }
        // Changing ItemsSource regenerates the rows, so the refresh is deferred until the new
        // containers exist.
        DeferRefresh();
    }

    /// <summary>아카이브 로비 검색 필터 적용 — ActiveProjectList와 동일한 방식.</summary>
    private void ApplyArchiveFilter()
    {
        // Same rules as the active list, but it expands into the archive set and refreshes only
        // the archive list.
        if (string.IsNullOrEmpty(_searchQuery))
        {
            ArchiveProjectList.ItemsSource = Vm.ArchivedProjects;
        }
        else
        {
            var q = _searchQuery;
            var filtered = Vm.ArchivedProjects
                .Where(p => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                         || Vm.FoldersForProject(p.Id).Any(f => f.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            foreach (var p in filtered)
            {
                if (!p.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                    _expandedArchiveProjectIds.Add(p.Id);
            }
            ArchiveProjectList.ItemsSource = filtered;
        }
        DeferRefreshArchive();
    }

    private void ShowNormalTree()
    {
        // Brings back the tree view by swapping visibility between the results scroller and the
        // project scroller.
        SearchResultsScroll.Visibility = Visibility.Collapsed;
        ProjectScroll.Visibility       = Visibility.Visible;
    }

    private void ShowSearchResults_Unused(string q)
    {
        SearchResultsList.Children.Clear();

        if (SearchResultsList.Children.Count == 0)
        {
            var empty = new TextBlock
            {
                Text = "검색 결과 없음", FontSize = 12,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 20, 0, 0)
            };
            empty.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            SearchResultsList.Children.Add(empty);
        }

        SearchResultsScroll.Visibility = Visibility.Visible;
        ProjectScroll.Visibility       = Visibility.Collapsed;
    }

    /// <summary>
    /// Builds one search-result row. The icon is chosen from the kind string: "project", "folder",
    /// or anything else gives the message icon. With a sub line, a DockPanel puts the name and sub
    /// text stacked beside the icon; otherwise a single horizontal row is used. The item goes into
    /// Tag, where SidebarSearchResult_Click reads it by type.
    /// </summary>
    private Button MakeResultButton(string kind, string name, string? sub, object item)
    {
        var iconKey = kind switch { "project" => "IconBox", "folder" => "IconFolder", _ => "IconMessageSquare" };
        var icon = new System.Windows.Shapes.Path
        {
            Data = (Geometry)FindResource(iconKey),
            Width = 14, Height = 14,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.3,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap   = PenLineCap.Round,
            StrokeLineJoin     = PenLineJoin.Round,
            Fill = Brushes.Transparent,
            VerticalAlignment   = System.Windows.VerticalAlignment.Center
        };
        // SetResourceReference keeps the stroke tied to the resource key, so a theme switch
        // recolours existing rows; a plain assignment would freeze the current brush.
        icon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "TextMutedBrush");

        var nameBlock = new TextBlock
        {
            Text = name, FontSize = 13,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

        FrameworkElement content;
        if (!string.IsNullOrEmpty(sub))
        {
            var subBlock = new TextBlock
            {
                Text = sub, FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            subBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var mid = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            mid.Children.Add(nameBlock);
            mid.Children.Add(subBlock);

            var dp = new DockPanel { LastChildFill = true, Margin = new Thickness(0) };
            DockPanel.SetDock(icon, Dock.Left);
            icon.Margin = new Thickness(0, 0, 8, 0);
            dp.Children.Add(icon);
            dp.Children.Add(mid);
            content = dp;
        }
        else
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            icon.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(icon);
            row.Children.Add(nameBlock);
            content = row;
        }

        var btn = new Button
        {
            Content = content,
            Tag     = item,
            Style   = (Style)FindResource("SidebarItem"),
            Padding = new Thickness(10, 7, 10, 7),
            Margin  = new Thickness(0, 1, 0, 1)
        };
        btn.Click += SidebarSearchResult_Click;
        return btn;
    }

    /// <summary>
    /// Dispatches on the runtime type of Tag, so one handler serves project, folder and room
    /// results. Any other Tag does nothing except clear the search box.
    /// </summary>
    private void SidebarSearchResult_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        switch (btn.Tag)
        {
            case Project proj:   NavigateToProject(proj); break;
            case Folder folder:  NavigateToFolder(folder); break;
            case ThreadRoom room: _ = NavigateToRoomAsync(room); break;
        }
        SidebarSearchBox.Clear();
    }

    /// <summary>
    /// Each navigation helper expands the owning project before changing selection, so the target
    /// row is visible once the refresh runs.
    /// </summary>
    private void NavigateToProject(Project proj)
    {
        _expandedProjectIds.Add(proj.Id);
        Vm.SelectedProject = proj;
        RefreshProjectVisuals();
    }

    private void NavigateToFolder(Folder folder)
    {
        _expandedProjectIds.Add(folder.ProjectId);
        Vm.SelectedFolder = folder;
        RefreshProjectVisuals();
    }

    /// <summary>
    /// A room whose folder is not in Vm.Folders is still opened; it just expands and selects
    /// nothing in the tree.
    /// </summary>
    private async Task NavigateToRoomAsync(ThreadRoom room)
    {
        var folder = Vm.Folders.FirstOrDefault(f => f.Id == room.FolderId);
        if (folder != null)
        {
            _expandedProjectIds.Add(folder.ProjectId);
            Vm.SelectedFolder = folder;
        }
        await Vm.SelectThreadRoomAsync(room);
        RefreshProjectVisuals();
    }

    /// <summary>
    /// A project with no folders does not toggle. Instead it asks for a first folder, since an
    /// empty tree has nothing to show. Otherwise the Add return value does the toggle: false means
    /// it was already open, so it is removed; true means it just opened, so previews load.
    /// </summary>
    private async void ProjectItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: Project p })
        {
            var folders = Vm.FoldersForProject(p.Id);
            if (!folders.Any())
            {
                var name = PromptDialog.Show("새 폴더", "폴더 이름을 입력하세요 (최대 20자):");
                if (name != null)
                {
                    await Vm.AddFolderCommand.ExecuteAsync((p.Id, name));
                    _expandedProjectIds.Add(p.Id);
                    Vm.SelectedProject = p;
                    RefreshProjectVisuals();
                }
                return;
            }
            if (!_expandedProjectIds.Add(p.Id))
            {
                _expandedProjectIds.Remove(p.Id);
            }
            else
            {
                _ = Vm.PreloadProjectPreviewsAsync(p.Id);
            }
            Vm.SelectedProject = p;
            RefreshProjectVisuals();
        }
    }

    private void ProjectItem_ContextMenu(object sender, ContextMenuEventArgs e) { }

    // ── 사이드바 항목 컨텍스트 메뉴 공통 핸들러 ─────────────────────────────
    private void SidebarItemContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Keeps the right-clicked button looking hovered while its menu is open, even though the
        // pointer has moved onto the menu.
        if (sender is ContextMenu menu && menu.PlacementTarget is Button btn)
            ApplyContextHoverState(btn, true);
    }

    private void SidebarItemContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        if (sender is ContextMenu menu && menu.PlacementTarget is Button btn)
            ApplyContextHoverState(btn, false);
    }

    /// <summary>마우스 위치에 관계없이 호버 양식을 강제 표시/숨김합니다.</summary>
    private void ApplyContextHoverState(Button btn, bool active)
    {
        if (active)
        {
            btn.SetResourceReference(Control.BackgroundProperty, "PanelSoftBrush");
            btn.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        }
        else
        {
            // ClearValue drops the local brushes so the button's style and triggers take over
            // again, instead of leaving a fixed colour behind.
            btn.ClearValue(Control.BackgroundProperty);
            btn.ClearValue(Control.ForegroundProperty);
        }
    }

    private async void AddFolderFromMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: Project p })
        {
            var name = PromptDialog.Show("새 폴더", "폴더 이름을 입력하세요 (최대 20자):");
            if (name != null)
            {
                await Vm.AddFolderCommand.ExecuteAsync((p.Id, name));
                _expandedProjectIds.Add(p.Id);
                Vm.SelectedProject = p;
                RefreshProjectVisuals();
            }
        }
    }

    /// <summary>
    /// Opens the event dialog for the clicked project, then saves the result through app.Supabase
    /// and reloads the calendar panel when it is hosted in MainWindow. The project list is reloaded
    /// fresh for the dialog, and the default is the reloaded copy with the same id, falling back to
    /// the clicked instance.
    /// </summary>
    private async void AddProjectEvent_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: Project p }) return;

        if (System.Windows.Application.Current is not TalkRemind_WPF.App app) return;

        var projects   = await LoadColoredProjectsAsync(app);
        var defaultProj = projects.FirstOrDefault(x => x.Id == p.Id) ?? p;

        var groups = new List<Group>();
        // If loading groups fails, the exception is swallowed and the dialog opens with an empty
        // group list.
        try { groups = await app.Supabase.LoadMyGroupsAsync(); } catch { }

        var dlg = new EventDialog(projects, DateTime.Today, null, defaultProj, groups: groups)
        {
            Owner = Window.GetWindow(this)
        };
        if (dlg.ShowDialog() == true)
        {
            await app.Supabase.AddEventAsync(
                dlg.ResultProject?.Id,
                dlg.ResultTitle, dlg.ResultContent,
                dlg.ResultStart, dlg.ResultEnd,
                dlg.ResultNotify,
                dlg.ResultNotifyOnStart,
                dlg.ResultNotifyDaily, dlg.ResultNotifyOnEnd,
                dlg.ResultRepeatType,
                dlg.ResultRepeatDays,
                dlg.ResultRepeatDayOfMonth,
                dlg.ResultGroup?.Id);

            if (Window.GetWindow(this) is MainWindow mw)
                await mw.CalendarPanel.ReloadAsync();
        }
    }


    /// <summary>
    /// A null name means the dialog was cancelled.
    /// </summary>
    private async void RenameProject_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: Project p })
        {
            var name = PromptDialog.Show("이름 바꾸기", "새 이름 (최대 20자):", p.Name);
            if (name != null) await Vm.RenameProjectCommand.ExecuteAsync((p.Id, name));
        }
    }

    /// <summary>
    /// The current colour is passed through SanitizeColor, so the picker only ever receives a
    /// palette value or null. Icon and colour are saved as two commands in sequence, and the
    /// refresh runs after both complete.
    /// </summary>
    private async void ChangeProjectIconPicker_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: Project p }) return;
        var result = IconPickerDialog.Show(p.Icon ?? "IconBox", SanitizeColor(p.Color), p.Name);
        if (result == null) return;
        await Vm.ChangeProjectIconCommand.ExecuteAsync((p.Id, result.Value.icon));
        await Vm.ChangeProjectColorCommand.ExecuteAsync((p.Id, result.Value.color));
        RefreshProjectVisuals();
    }

    private async void ChangeFolderIconPicker_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: Folder f }) return;
        var proj  = Vm.Projects.FirstOrDefault(p => p.Id == f.ProjectId);
        // The dialog title reads "Project · Folder" when the owning project is listed, and just
        // the folder name otherwise.
        var label = proj != null ? $"{proj.Name} · {f.Name}" : f.Name;
        var result = IconPickerDialog.Show(f.Icon ?? "IconFolder", SanitizeColor(f.Color), label);
        if (result == null) return;
        await Vm.ChangeFolderIconCommand.ExecuteAsync((f.Id, result.Value.icon));
        await Vm.ChangeFolderColorCommand.ExecuteAsync((f.Id, result.Value.color));
        RefreshProjectVisuals();
    }

    private async void LockProject_Click(object sender, RoutedEventArgs e)
    {
        // Sends the negation of the current IsLocked value, so each click flips the lock.
        if (sender is MenuItem { Tag: Project p })
            await Vm.SetProjectLockedCommand.ExecuteAsync((p.Id, !p.IsLocked));
    }

    /// <summary>프로젝트를 삭제합니다. 복구 불가능 — 확인 후 실행.</summary>
    private async void DeleteProject_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: Project p }) return;
        // Returns without deleting unless the danger-styled confirmation is accepted.
        if (!ConfirmDialog.Show(
                "프로젝트 삭제",
                $"'{p.Name}' 프로젝트를 삭제하시겠습니까?",
                "삭제",
                iconKey: "IconTrash2",
                danger: true)) return;
        await Vm.DeleteProjectCommand.ExecuteAsync(p.Id);
        RefreshProjectVisuals();
    }

    // ── 일반접수 ───────────────────────────────────────────────
    private async void QuickNoteBtn_Click(object sender, RoutedEventArgs e)
    {
        // Fetches the quick-notes room, creating it if needed. If it is already open as a popup,
        // that popup is brought back into the main view instead of being opened a second time.
        var room = await ((TalkRemind_WPF.App)System.Windows.Application.Current).Supabase.GetOrCreateQuickNotesRoomAsync();
        if (Vm.IsRoomOpenAsPopup(room.Id)) { Vm.BringPopupToMain(room.Id); return; }
        await Vm.SelectThreadRoomAsync(room);
    }

    /// <summary>일반접수에 메시지가 있으면 일반접수 아이콘을 하이라이트합니다.</summary>
    public async void RefreshQuickNoteIconAsync()
    {
        // async void, so it can be used directly as an event handler. Any exception is swallowed
        // and the icon keeps its previous look.
        if (QuickNoteIcon == null) return;
        try
        {
            var hasMsg = await ((TalkRemind_WPF.App)System.Windows.Application.Current).Supabase.HasQuickNotesMessagesAsync();
            // await 후 컨트롤이 해제됐을 수 있으므로 null 체크 필수
            if (QuickNoteIcon == null) return;
            // FindResource takes the brush's current value once. ClearValue hands the stroke back
            // to the style when there are no messages.
            if (hasMsg)
                QuickNoteIcon.Stroke = (Brush)FindResource("PrimaryBrush");
            else
                QuickNoteIcon.ClearValue(System.Windows.Shapes.Shape.StrokeProperty);
        }
        catch { }
    }

    // ── 아카이브 슬라이드 패널 ────────────────────────────────

    private bool _archivePanelOpen;
    /// <summary>
    /// The active drag in the archive list; null when no archive drag is running. The control-level
    /// mouse handlers check it before the project and folder drags.
    /// </summary>
    private ReorderDrag<Project>? _archiveDrag;
    /// <summary>
    /// Set on press and cleared once a drag starts or fails to start, so a drag needs a fresh press
    /// each time.
    /// </summary>
    private Project? _pendingArchiveProject;  // 아카이브 리스트 드래그 후보
    /// <summary>
    /// The queued archive refresh, tracked separately from _pendingRefresh so the two lists can
    /// each have one refresh pending.
    /// </summary>
    private System.Windows.Threading.DispatcherOperation? _pendingArchiveRefresh;

    private void ToggleArchivePanel_Click(object sender, RoutedEventArgs e)
    {
        OpenArchiveSlide();
    }

    private void ArchiveBack_Click(object sender, RoutedEventArgs e)
    {
        CloseArchiveSlide();
    }

    /// <summary>
    /// Clears the search and resets the active list to the live collection before flipping the
    /// flag, so the active panel is unfiltered when it slides back.
    /// </summary>
    private void OpenArchiveSlide()
    {
        _searchQuery = "";
        SidebarSearchBox.Clear();
        ProjectList.ItemsSource = Vm.Projects;   // 장시간 오픈 후 아카이브 열 때 필터 잔류 방지
        _archivePanelOpen = true;

        // Uses the section's width as the slide distance. For example, at 260 the active panel
        // animates 0 to -260 while the archive panel animates 260 to 0, both over 220 ms.
        double w = ProjectSection.ActualWidth;
        ArchivePanelTransform.X = w;

        AnimateTranslateX(ActivePanelTransform, 0, -w);
        AnimateTranslateX(ArchivePanelTransform, w, 0);

        HeaderTitleText.Visibility   = Visibility.Collapsed;
        ArchiveHeader.Visibility     = Visibility.Visible;
        ProjectModeButtons.Visibility = Visibility.Collapsed;

        DeferRefreshArchive();
    }

    /// <summary>
    /// Mirror of OpenArchiveSlide: the search and the archive list source are reset before both
    /// panels animate back.
    /// </summary>
    private void CloseArchiveSlide()
    {
        _searchQuery = "";
        SidebarSearchBox.Clear();
        ArchiveProjectList.ItemsSource = Vm.ArchivedProjects;  // 로비로 돌아올 때도 명시적 복구
        _archivePanelOpen = false;

        double w = ProjectSection.ActualWidth;

        AnimateTranslateX(ActivePanelTransform, -w, 0);
        AnimateTranslateX(ArchivePanelTransform, 0, w);

        HeaderTitleText.Visibility   = Visibility.Visible;
        ArchiveHeader.Visibility     = Visibility.Collapsed;
        ProjectModeButtons.Visibility = Visibility.Visible;

        DeferRefresh();
    }

    /// <summary>
    /// BeginAnimation replaces any running animation on X, so a quick open-then-close restarts from
    /// the given start value. By default the end value is held after completion.
    /// </summary>
    private static void AnimateTranslateX(TranslateTransform tr, double from, double to)
    {
        var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        tr.BeginAnimation(TranslateTransform.XProperty, anim);
    }

    // ── 아카이브 리스트 레이아웃 갱신 ────────────────────────

    private void DeferRefreshArchive()
    {
        // Same coalescing as DeferRefresh: a new request aborts the queued one, so at most one
        // archive refresh waits at Loaded priority.
        _pendingArchiveRefresh?.Abort();
        _pendingArchiveRefresh = Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(RefreshArchiveVisuals));
    }

    /// <summary>
    /// Archive counterpart of RefreshProjectVisuals. It finds each "ArchiveProjectBtn", steps up to
    /// its enclosing StackPanel row, and syncs that row's folder tree, folder list, chevron and
    /// icon with _expandedArchiveProjectIds. The button list is copied with ToList first, because
    /// the loop changes the tree it would otherwise still be enumerating.
    /// </summary>
    private void RefreshArchiveVisuals()
    {
        foreach (var btn in FindVisualChildren<Button>(ArchiveProjectList)
                                .Where(b => b.Name == "ArchiveProjectBtn")
                                .ToList())
        {
            if (btn.Tag is not Project p) continue;

            bool isExpanded = _expandedArchiveProjectIds.Contains(p.Id);

            var panel = FindParent<StackPanel>(btn);
            if (panel == null) continue;

            // 폴더 트리 - 검색 중에는 애니메이션 없이 즉시 전환 (일반 접수 버튼과 동일)
            var folderTree = FindInPanel<Border>(panel, "ArchiveFolderTree");
            if (folderTree != null)
            {
                // Only a mismatch between stored state and current visibility starts a transition,
                // so repeated refreshes do not restart the animation.
                bool isVisible = folderTree.Visibility == Visibility.Visible;
                if (isExpanded != isVisible)
                {
                    if (string.IsNullOrEmpty(_searchQuery))
                        AnimateFolderTree(folderTree, isExpanded);
                    else
                        SetFolderTreeVisibility(folderTree, isExpanded);
                }
            }

            // 폴더 리스트 ItemsSource
            var folderList = FindInPanel<ItemsControl>(panel, "ArchiveFolderList");
            if (folderList != null && isExpanded)
            {
                var folders = Vm.FoldersForProject(p.Id).ToList();
                // Room counts are recomputed on every refresh. For example, a folder with three
                // rooms whose FolderId matches gets ThreadRoomCount = 3.
                foreach (var f in folders)
                    f.ThreadRoomCount = Vm.ThreadRooms.Count(t => t.FolderId == f.Id);

                // While searching, a project that matched only through its folders shows just
                // those folders. A project whose own name matches shows all of them.
                if (!string.IsNullOrEmpty(_searchQuery) &&
                    !p.Name.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase))
                {
                    folders = folders.Where(f =>
                        f.Name.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                var current = folderList.ItemsSource as IEnumerable<Folder>;
                var curList = current?.ToList();
                // ItemsSource is replaced only when the folder id sequence differs, so unchanged
                // lists keep their containers. For example, current [A, B] against new [A, B] is
                // kept, while [B, A] is replaced.
                if (curList == null || curList.Count != folders.Count ||
                    !curList.Zip(folders, (a, b) => a.Id == b.Id).All(eq => eq))
                    folderList.ItemsSource = folders;
            }

            var chevron = FindVisualChild<System.Windows.Shapes.Path>(btn, "ArchiveChevron");
            if (chevron != null)
                chevron.Data = (Geometry)FindResource(isExpanded ? "IconChevronDown" : "IconChevronRight");

            var icon = FindVisualChild<System.Windows.Shapes.Path>(btn, "ArchiveProjIcon");
            if (icon != null)
            {
                var iconKey = string.IsNullOrEmpty(p.Icon) ? "IconBox" : p.Icon;
                // TryFindResource returns null for an unknown key, so an icon name with no
                // geometry falls back to "IconBox".
                icon.Data   = (TryFindResource(iconKey) ?? FindResource("IconBox")) as Geometry;
                icon.Stroke = ColorToBrush(SanitizeColor(p.Color), "TextMutedBrush");
            }

            if (folderList != null && isExpanded)
            {
                // A second Loaded-priority pass is queued because folder buttons for a newly
                // assigned ItemsSource are only generated after the next layout.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
                {
                    foreach (var fbtn in FindVisualChildren<Button>(folderList)
                                            .Where(b => b.Name == "ArchiveFolderBtn")
                                            .ToList())
                    {
                        if (fbtn.Tag is not Folder f) continue;

                        var fIcon = FindVisualChild<System.Windows.Shapes.Path>(fbtn, "ArchiveFolderBtnIcon");
                        if (fIcon != null)
                        {
                            var fIconKey = string.IsNullOrEmpty(f.Icon) ? "IconFolder" : f.Icon;
                            fIcon.Data   = (TryFindResource(fIconKey) ?? FindResource("IconFolder")) as Geometry;
                            fIcon.Stroke = ColorToBrush(SanitizeColor(f.Color), "TextMutedBrush");
                        }
                    }
                });
            }
        }
    }

    private void ArchiveProjectItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Project p }) return;
        // Remove returns false only when the id was absent, so one call both collapses an open
        // project and detects a closed one, which is then opened and preloaded.
        if (!_expandedArchiveProjectIds.Remove(p.Id))
        {
            _expandedArchiveProjectIds.Add(p.Id);
            _ = Vm.PreloadProjectPreviewsAsync(p.Id);
        }

        // Refreshes immediately instead of deferring, so the expand animation starts on the same
        // click.
        RefreshArchiveVisuals();
    }

    private async void UnarchiveProject_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: Project p }) return;
        var proj = p;
        // A failure to unarchive is swallowed; the list stays as it was and no message is shown.
        try { await Vm.UnarchiveProjectCommand.ExecuteAsync(proj.Id); }
        catch { /* 보관 해제 실패 — 토스트 없이 무시 */ }
    }

    private async void DeleteArchivedProject_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: Project p }) return;
        if (!ConfirmDialog.Show(
                "프로젝트 삭제",
                $"'{p.Name}' 프로젝트를 삭제하시겠습니까?",
                "삭제",
                iconKey: "IconTrash2",
                danger: true)) return;
        await Vm.DeleteProjectCommand.ExecuteAsync(p.Id);
    }

    private async void ArchiveProject_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: Project p }) return;
        // If archiving throws, the handler returns before refreshing, leaving the tree untouched.
        try { await Vm.ArchiveProjectCommand.ExecuteAsync(p.Id); }
        catch { return; }
        RefreshProjectVisuals();
    }

    private void FolderItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: Folder folder })
        {
            // Setting SelectedFolder also raises PropertyChanged, which queues a deferred refresh;
            // the direct call below updates the selected styling immediately.
            Vm.SelectedFolder = folder;
            RefreshProjectVisuals();
        }
    }

    /// <summary>
    /// Unlike the menu variant, this button path adds the folder without expanding or selecting the
    /// project.
    /// </summary>
    private async void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: Project p })
        {
            var name = PromptDialog.Show("새 폴더", "폴더 이름을 입력하세요 (최대 20자):");
            if (name != null)
            {
                await Vm.AddFolderCommand.ExecuteAsync((p.Id, name));
                RefreshProjectVisuals();
            }
        }
    }

    private async void RenameFolder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: Folder f })
        {
            var name = PromptDialog.Show("이름 바꾸기", "새 이름 (최대 20자):", f.Name);
            if (name != null) await Vm.RenameFolderCommand.ExecuteAsync((f.Id, name));
        }
    }

    private async void DeleteFolder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: Folder f })
        {
            // Deletion goes ahead only after the danger-styled confirmation is accepted.
            if (!ConfirmDialog.Show(
                    "폴더 삭제",
                    $"'{f.Name}' 폴더를 삭제하시겠습니까?",
                    "삭제",
                    iconKey: "IconTrash2",
                    danger: true)) return;
            await Vm.DeleteFolderCommand.ExecuteAsync(f.Id);
            RefreshProjectVisuals();
        }
    }

    // ── 폴더 트리 애니메이션 ──────────────────────────────────

    /// <summary>검색 필터 중에는 애니메이션 없이 즉시 표시 전환합니다.</summary>
    private static void SetFolderTreeVisibility(Border tree, bool visible)
    {
        // Passing null to BeginAnimation removes any running animation, so the local values set
        // next take effect instead of being masked by an animation caught halfway.
        tree.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
        tree.BeginAnimation(UIElement.OpacityProperty, null);
        tree.MaxHeight = double.PositiveInfinity;
        tree.Opacity = 1;
        tree.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Expanding animates MaxHeight from 0 to 2000 while fading in, so a tree shorter than 2000 px
    /// is fully shown well before the 220 ms end. On completion the cap is removed, so content
    /// taller than 2000 is no longer clipped. Collapsing animates from the current actual height to
    /// 0, then clears both animations, restores MaxHeight and Opacity, and collapses. That way the
    /// next expand starts from clean values.
    /// </summary>
    private static void AnimateFolderTree(Border tree, bool expand)
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        var dur  = new Duration(TimeSpan.FromMilliseconds(220));
        // Resets any layout transform left on the tree, so only the MaxHeight and Opacity
        // animations below change its size and look.
        tree.LayoutTransform = Transform.Identity;

        if (expand)
        {
            tree.MaxHeight = 0;
            tree.Opacity   = 0;
            tree.Visibility = Visibility.Visible;

            var heightAnim = new DoubleAnimation(0, 2000, dur) { EasingFunction = ease };
            heightAnim.Completed += (_, _) =>
            {
                tree.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                tree.MaxHeight = double.PositiveInfinity;
            };
            tree.BeginAnimation(FrameworkElement.MaxHeightProperty, heightAnim);
            tree.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, dur) { EasingFunction = ease });
        }
        else
        {
            var curHeight = tree.ActualHeight;
            var heightAnim = new DoubleAnimation(curHeight, 0, dur) { EasingFunction = ease };
            heightAnim.Completed += (_, _) =>
            {
                tree.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                tree.BeginAnimation(UIElement.OpacityProperty, null);
                tree.MaxHeight  = double.PositiveInfinity;
                tree.Opacity    = 1;
                tree.Visibility = Visibility.Collapsed;
            };
            tree.BeginAnimation(FrameworkElement.MaxHeightProperty, heightAnim);
            tree.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, dur) { EasingFunction = ease });
        }
    }

    // ── 휴지통 하이라이트 ─────────────────────────────────────────────────

    private void UpdateTrashHighlight() { }   // 휴지통 사이드바 버튼 제거됨

    // ── 색·아이콘 복원 헬퍼 ───────────────────────────────────────

    /// <summary>앱 전체에서 프로젝트/폴더 색 정보를 불러옵니다(개인 저장소는 숨김).</summary>
    private static async Task<List<Project>> LoadColoredProjectsAsync(TalkRemind_WPF.App app)
    {
        var projects = await app.Supabase.LoadProjectsAsync();
        return projects.Where(p => p.Name != "__tellator_storage__").ToList();
    }

    /// <summary>
    /// Returns the live set, not a snapshot, so the caller sees later expand and collapse changes.
    /// </summary>
    public IReadOnlyCollection<string> GetExpandedProjectIds()
    {
        return _expandedProjectIds;
    }

    /// <summary>
    /// Merges into the current set without clearing it or refreshing. The caller has to trigger a
    /// refresh, or wait for a deferred one, to see the result. Ids of unknown projects are kept but
    /// ignored.
    /// </summary>
    public void ApplyExpandedProjectIds(IEnumerable<string> ids)
    {
        foreach (var id in ids)
            _expandedProjectIds.Add(id);
    }

    /// <summary>프로젝트·폴더의 expand 상태와 색·아이콘을 일괄 재구성합니다.
    /// Color = 스트로크(Border 배경 미사용)으로 적용하며, 미설정(null)은 테마 뮤트로 되돌립니다.</summary>
    public void RefreshProjectVisuals()
    {
        // Updates the expand-all chevron first, since it depends only on the set.
        UpdateExpandAllVisual();
        foreach (var btn in FindVisualChildren<Button>(ProjectList).Where(b => b.Name == "ProjectBtn").ToList())
        {
            if (btn.Tag is not Project p) continue;
            bool isExpanded = _expandedProjectIds.Contains(p.Id);
            // The style is reassigned on every pass, which resets each project button to the base
            // sidebar look.
            btn.Style = (Style)FindResource("SidebarItem");

            var panel = FindParent<StackPanel>(btn);
            if (panel == null) continue;

            // ── 폴더 트리 ──────────────────────────────────────────────
            var folderTree = FindInPanel<Border>(panel, "FolderTree");
            if (folderTree != null)
            {
                bool isVisible = folderTree.Visibility == Visibility.Visible;
                if (isExpanded != isVisible)
                {
                    if (string.IsNullOrEmpty(_searchQuery))
                        AnimateFolderTree(folderTree, isExpanded);
                    else
                        SetFolderTreeVisibility(folderTree, isExpanded);
                }
            }

            // ── 폴더 리스트 ItemsSource ────────────────────────────────
            var folderList = FindInPanel<ItemsControl>(panel, "FolderList");
            if (folderList != null && isExpanded)
            {
                var folders = Vm.FoldersForProject(p.Id).ToList();
                foreach (var f in folders)
                    f.ThreadRoomCount = Vm.ThreadRooms.Count(t => t.FolderId == f.Id);

                if (!string.IsNullOrEmpty(_searchQuery) &&
                    !p.Name.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase))
                {
                    folders = folders.Where(f =>
                        f.Name.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                // 목록 구성(폴더 id 순서)이 같으면 리스트를 다시 만들지 않는다.
                var current = folderList.ItemsSource as IEnumerable<Folder>;
                var curList = current?.ToList();
                if (curList == null || curList.Count != folders.Count ||
                    !curList.Zip(folders, (a, b) => a.Id == b.Id).All(eq => eq))
                    folderList.ItemsSource = folders;
            }

            // ── 프로젝트 버튼 아이콘 ─────────────────────────────────
            var chevron = FindVisualChild<System.Windows.Shapes.Path>(btn, "Chevron");
            if (chevron != null)
                chevron.Data = (Geometry)FindResource(isExpanded ? "IconChevronDown" : "IconChevronRight");

            var icon = FindVisualChild<System.Windows.Shapes.Path>(btn, "FolderIcon");
            if (icon != null)
            {
                var iconKey = string.IsNullOrEmpty(p.Icon) ? "IconBox" : p.Icon;
                icon.Data   = (TryFindResource(iconKey) ?? FindResource("IconBox")) as Geometry;
                icon.Stroke = ColorToBrush(SanitizeColor(p.Color), "TextMutedBrush");
            }

            // ── 폴더 버튼들 색·아이콘·선택 상태 ────────────────────
            if (folderList != null && isExpanded)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
                {
                    foreach (var fbtn in FindVisualChildren<Button>(folderList).Where(b => b.Name == "FolderBtn").ToList())
                    {
                        if (fbtn.Tag is not Folder f) continue;

                        // Selection is compared by id, so a folder object rebuilt with the same id
                        // still counts as selected.
                        bool isSelected = Vm.SelectedFolder?.Id == f.Id;

                        var fIcon = FindVisualChild<System.Windows.Shapes.Path>(fbtn, "FolderBtnIcon");
                        if (fIcon != null)
                        {
                            // With no custom icon, a selected folder gets "IconFolderOpen" and
                            // others get "IconFolder". With a custom key that has no resource, it
                            // falls back to that same open or closed default.
                            var fIconKey  = string.IsNullOrEmpty(f.Icon) ? (isSelected ? "IconFolderOpen" : "IconFolder") : f.Icon;
                            var fDefault  = isSelected ? "IconFolderOpen" : "IconFolder";
                            fIcon.Data    = (TryFindResource(fIconKey) ?? FindResource(fDefault)) as Geometry;
                            fIcon.Stroke  = ColorToBrush(SanitizeColor(f.Color), "TextMutedBrush");
                        }

                        // The selected folder gets its own style, so it stands out from its
                        // siblings.
                        fbtn.Style = isSelected
                            ? (Style)FindResource("SidebarSubItemSelected")
                            : (Style)FindResource("SidebarSubItem");
                    }
                });
            }
        }
    }

    /// <summary>프로젝트/폴더 색은 정규화된 팔레트 hex 값만 허용하고, 그 외 값은 미설정(null)으로
    /// 되돌려 테마가 뮤트 색을 제공(스트로크 경로에서 null은 정상)하게 합니다.</summary>
    private static string? SanitizeColor(string? hex)
        => IconPickerDialog.ValidHexColors.Contains(hex ?? "") ? hex : null;

    /// <summary>HEX(#RRGGBB)를 SolidColorBrush로 변환합니다.
    /// 비어 있거나 변환 실패 시 테마의 뮤트 브러시로 폴백합니다.</summary>
    private Brush ColorToBrush(string? hex, string fallbackResourceKey)
    {
        if (!string.IsNullOrEmpty(hex))
        {
            try
            {
                var c = (Color)ColorConverter.ConvertFromString(hex);
                return new SolidColorBrush(c);
            }
            catch { /* 변환 실패 → 폴백 */ }
        }
        return FindResource(fallbackResourceKey) as Brush ?? Brushes.Gray;
    }

    // ── VisualTree 헬퍼 ──────────────────────────────────────────────────

    private static T? FindParent<T>(DependencyObject obj) where T : DependencyObject
    {
        // The search starts at the parent, so obj itself is never returned even if it is a T; the
        // nearest matching ancestor wins.
        var parent = VisualTreeHelper.GetParent(obj);
        while (parent != null)
        {
            if (parent is T t) return t;
            parent = VisualTreeHelper.GetParent(parent);
        }
        return null;
    }

    /// <summary>
    /// Depth-first, pre-order search for the first named element of type T in child order. It
    /// matches FindInVisualTree started at the panel, so in a row with nested names the earliest
    /// match in the tree wins.
    /// </summary>
    private static T? FindInPanel<T>(Panel panel, string name) where T : FrameworkElement
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(panel); i++)
        {
            var child = VisualTreeHelper.GetChild(panel, i);
            if (child is T t && t.Name == name) return t;
            var found = FindInVisualTree<T>(child, name);
            if (found != null) return found;
        }
        return null;
    }

    private static T? FindInVisualTree<T>(DependencyObject parent, string name) where T : FrameworkElement
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t && t.Name == name) return t;
            var found = FindInVisualTree<T>(child, name);
            if (found != null) return found;
        }
        return null;
    }

    private static T? FindVisualChild<T>(DependencyObject parent, string name) where T : FrameworkElement
        => FindInVisualTree<T>(parent, name);

    /// <summary>
    /// A lazy, pre-order walk that also yields nested matches. Callers call ToList before changing
    /// the tree, because each step reads the live child count.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent == null) yield break;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            if (child is T t) yield return t;

            foreach (T descendant in FindVisualChildren<T>(child))
                yield return descendant;
        }
    }

    // ── 프로젝트·폴더 클릭 드래그앤드롭 재정렬 ──────────────────
    // 폴더는 자기 프로젝트 안에서 재정렬되고, 다른 프로젝트 위에 놓으면
    // 그 프로젝트로 이동합니다.

    private ReorderDrag<Project>? _projectDrag;
    /// <summary>
    /// The active folder drag; only this kind of drag also updates the cross-project drop target on
    /// each move.
    /// </summary>
    private ReorderDrag<Folder>? _folderDrag;
    private Project? _pendingProject;   // 프로젝트 리스트 드래그 후보
    private Folder? _pendingFolder;     // 폴더 리스트 드래그 후보
    /// <summary>
    /// One origin is shared by all three candidate kinds, since each press handler overwrites it
    /// and only one press can be in progress.
    /// </summary>
    private Point _pressOrigin;         // 드래그 후보 시작점 (임계거리 판정용)

    // 타 프로젝트로 옮기는 중 열린 목표 프로젝트의 폴더 목록 — 마우스 아래로
    // 삽입 갭이 실시간으로 벌어지는 "프리뷰" 방식.
    // 보이는 행은 translate로만 밀고, 폴더 트리 높이를 한 행만큼 예약합니다.
    private Project? _folderDropProject;
    /// <summary>
    /// The project currently holding the preview gap. CloseDestGap resets it, and every new session
    /// first closes the previous one, so at most one project shows a gap.
    /// </summary>
    private string? _destGapProjId;        // 삽입 갭이 열린 목표 프로젝트
    private int _destGapIndex = -1;        // 열린 삽입 갭의 삽입 인덱스
    private double _destPitch;             // 폴더 행 간격
    private Border? _destFolderTree;       // 목표 프로젝트의 폴더 리스트 컨테이너
    private double _destFolderTreeNatural; // 세션 동안 캡처한 펼침(컨텐츠) 높이
    /// <summary>
    /// Row slots captured once at session start and sorted by top. Gap math keeps using these fixed
    /// positions, so rows shifting under the cursor do not move the gap boundaries.
    /// </summary>
    private List<(Button btn, Folder folder, double top, double height)>
        _destSlots = new();                // 목표 폴더의 행 슬롯
    /// <summary>
    /// Every button that may carry a translate from this session, so CloseDestGap can reset all of
    /// them, including ones currently at offset 0.
    /// </summary>
    private readonly List<FrameworkElement> _destShifted = new(); // 현재 밀려 있는 행
    /// <summary>
    /// Together with _folderDropBefore, this is what the release handler passes to
    /// MoveFolderToProjectAsync; null means drop without a specific position.
    /// </summary>
    private Folder? _folderDropAnchor;     // 갭의 앵커 폴더(기존 삽입 계산 입력)
    private bool _folderDropBefore;        // 갭 마커가 앵커보다 위에 그려지는지
    private readonly List<Button> _hoverSuppressed = new(); // 드래그 중 hover 잠금 버튼

    /// <summary>
    /// Exactly one drag acts per move: archive, then project, then folder. Marking the event
    /// handled keeps buttons underneath from reacting while the drag is running.
    /// </summary>
    private void SidebarView_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_archiveDrag != null)
        {
            _archiveDrag.Update(e);
            e.Handled = true;
            return;
        }
        if (_projectDrag != null)
        {
            _projectDrag.Update(e);
            e.Handled = true;
            return;
        }
        if (_folderDrag != null)
        {
            _folderDrag.Update(e);
            UpdateFolderDropTarget(e);
            e.Handled = true;
        }
    }

    /// <summary>사이드바 프로젝트 버튼 드래그 오버. 열린 목표 프로젝트 위 커서 지점에 그 프로젝트 자신의
    /// 폴더 삽입 갭을 프리뷰로 벌인다(다른 프로젝트 폴더를 드롭하면 이동). 자기 자신·비프로젝트 위는 해제.</summary>
    private void UpdateFolderDropTarget(MouseEventArgs e)
    {
        var src = _folderDrag?.Source;
        var win = src == null ? null : Window.GetWindow(this);
        // Without a folder drag or a window there is no target, so any highlight is cleared.
        if (src == null || win == null) { _folderDropProject = null; CrossDrag.ClearHighlight(); return; }

        // The target project comes either from a hovered project button or from the owning project
        // of a hovered folder button, so hovering a destination's folder rows keeps that project
        // as the target.
        var hovered = CrossDrag.ButtonUnderCursor(win, "ProjectBtn", "FolderBtn");
        var hoveredProj = hovered?.Tag as Project ?? (hovered?.Tag is Folder hf
            ? Vm.Projects.FirstOrDefault(pp => pp.Id == hf.ProjectId) : null);
        var proj = hoveredProj;
        if (proj == null)
        {
            // While the pointer is still over the list but between buttons, the current target and
            // gap are left as they are.
            if (CrossDrag.CursorOver(ProjectList)) return;   // 마우스 이동 간 깜빡임 방지
            ClearFolderDropTarget(); return;
        }
        // Hovering the folder's own project ends the cross-project preview, so the normal reorder
        // within the project applies.
        if (proj.Id == src.ProjectId) { ClearFolderDropTarget(); return; }

        _folderDropProject = proj;
        // Suspends the source drag's own reordering while it hovers another project, so rows
        // moving for the preview gap do not disturb its layout.
        _folderDrag?.SetSuspended(true);   // 행들이 밀리며 재배치돼도 지오메트리 고착
        // 1) 펼쳐진 목표 프로젝트에 처음 들어오면 보이는 폴더 행을 측정해 세션을 시작합니다.
        if (_expandedProjectIds.Contains(proj.Id) && _destGapProjId != proj.Id)
        {
            var rows = GetFolderRows(proj.Id);
            if (rows.Count > 0) BeginDestSession(proj, rows);
        }
        // 2) 갭 인덱스 — 0 = 위쪽 끝, count = 아래쪽 끝.
        if (_destGapProjId == proj.Id && _destSlots.Count > 0)
        {
            var idx = ComputeDestGapIndex(CrossDrag.CursorYIn(ProjectList));
            // Gap index to insert position. For example, with 3 slots, index 1 means "before slot
            // 1" and index 3 means "after slot 2"; index 0 is "before slot 0".
            if (idx < _destSlots.Count)
            { _folderDropAnchor = _destSlots[idx].Item2; _folderDropBefore = true; }
            else
            { _folderDropAnchor = _destSlots[^1].Item2; _folderDropBefore = false; }
            CrossDrag.ClearHighlight();
            // 3) 보이는 행들을 translate로만 민다
            ApplyDestGap(idx);
            return;
        }
        // 폴백(접힌 상태 등): 프로젝트 버튼 하이라이트 + 갭 해제
        _folderDropAnchor = null;
        CloseDestGap();
        // A collapsed destination cannot show a gap, so only its project button is highlighted and
        // the drop carries no anchor.
        CrossDrag.Highlight(GetProjectRows().FirstOrDefault(r => r.project.Id == proj.Id).btn);
    }

    private void ClearFolderDropTarget()
    {
        _folderDropProject = null;
        _folderDropAnchor = null;
        // Resumes the source drag's own reordering once no other project is targeted.
        _folderDrag?.SetSuspended(false);
        CrossDrag.ClearHighlight();
        CloseDestGap();
    }

    /// <summary>프리뷰 세션 시작 — 목표 폴더 행의 슬롯을 캡처하고
    /// 폴더 트리 높이를 한 행 간격만큼 예약합니다.</summary>
    private void BeginDestSession(Project destProj,
        List<(Button btn, Folder folder, double top, double height)> rows)
    {
        CloseDestGap();
        _destGapProjId = destProj.Id;
        _destSlots = rows;
        // 행이 하나뿐이면 행 높이 + 4를 간격으로 씁니다.
        _destPitch = rows.Count >= 2 ? rows[1].top - rows[0].top : rows[0].height + 4;
        _destFolderTree = FindAncestorByName(rows[0].btn, "FolderTree");
        if (_destFolderTree != null)
        {
            // 현재 펼침 높이를 캡처하고 한 행 간격만큼 높이를 예약합니다.
            _destFolderTreeNatural = _destFolderTree.ActualHeight;
            CrossDrag.AnimateMinHeight(_destFolderTree,
                _destFolderTreeNatural, _destFolderTreeNatural + _destPitch);
        }
        foreach (var r in rows) _destShifted.Add(r.btn);
    }

    /// <summary>커서 Y → 갭 인덱스(0..n). 행 중앙 기준 — 위쪽 절반이면 그 위,
    /// 아래쪽 절반이면 그 아래. NaN(프로젝트 리스트 밖)이면 직전 갭 인덱스.</summary>
    private int ComputeDestGapIndex(double cursorY)
    {
        if (double.IsNaN(cursorY)) return _destGapIndex >= 0 ? _destGapIndex : 0;
        for (int i = 0; i < _destSlots.Count; i++)
        {
            var (_, _, top, h) = _destSlots[i];
            if (cursorY < top + h / 2) return i;
        }
        return _destSlots.Count;
    }

    /// <summary>갭 인덱스 gapIndex 이상의 행을 pitch만큼 translate로 이동합니다
    /// (행 추가/제거·높이/Visibility 변경 없음). gapIndex == slotCount
    /// 는 아래쪽 끝(이동 없음)으로 유효합니다.</summary>
    private void ApplyDestGap(int gapIndex)
    {
        gapIndex = Math.Clamp(gapIndex, 0, _destSlots.Count);
        _destGapIndex = gapIndex;
        for (int i = 0; i < _destSlots.Count; i++)
        {
            var target = i >= gapIndex ? _destPitch : 0;
            CrossDrag.ShiftY(_destSlots[i].btn, target);
        }
    }

    /// <summary>프리뷰 세션 종료 — 밀려 있는 행을 원위치하고 높이 예약 해제.</summary>
    private void CloseDestGap()
    {
        foreach (var b in _destShifted) CrossDrag.ResetShiftY(b);
        _destShifted.Clear();
        _destSlots = new();
        if (_destFolderTree != null)
        {
            var tree = _destFolderTree;
            var minH = tree.MinHeight;
            if (minH > 0.5)
            {
                // 예약한 높이를 부드럽게 0으로 되돌립니다.
                var anim = new DoubleAnimation
                {
                    From = minH, To = 0,
                    Duration = TimeSpan.FromMilliseconds(160),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                anim.Completed += (_, _) =>
                {
                    tree.BeginAnimation(FrameworkElement.MinHeightProperty, null);
                    tree.MinHeight = 0;
                };
                tree.BeginAnimation(FrameworkElement.MinHeightProperty, anim);
            }
            else
            {
                tree.BeginAnimation(FrameworkElement.MinHeightProperty, null);
                tree.MinHeight = 0;
            }
            _destFolderTree = null;
        }
        _destGapProjId = null;
        _destGapIndex = -1;
    }

    /// <summary>
    /// Checks only Border ancestors, starting from the parent, and returns the nearest one with the
    /// given name.
    /// </summary>
    private static Border? FindAncestorByName(DependencyObject obj, string name)
    {
        for (var p = VisualTreeHelper.GetParent(obj); p != null; p = VisualTreeHelper.GetParent(p))
            if (p is Border b && b.Name == name) return b;
        return null;
    }

    /// <summary>
    /// An archive drag is finished first and exclusively. The drop target and anchor are copied
    /// into locals before FinishDragsAsync clears the fields.
    /// </summary>
    private async void SidebarView_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // 아카이브 리스트 드래그 완료
        if (_archiveDrag != null)
        {
            e.Handled = true;
            await FinishArchiveDragAsync(commit: true);
            return;
        }

        if (_projectDrag == null && _folderDrag == null) return;
        e.Handled = true;

        // 폴더가 다른 프로젝트 위에서 놓였다면 이동 우선 처리
        var moveProject = _folderDropProject;
        var anchorId    = _folderDropAnchor?.Id;
        var before      = _folderDropBefore;
        var draggedFolder = _folderDrag?.Source;

        // A folder released over another project is moved rather than reordered. The drag finishes
        // without committing, so no in-project reorder is applied, and the destination stays
        // expanded to show the moved folder.
        if (moveProject != null && draggedFolder != null)
        {
            await FinishDragsAsync(commit: false);
            await Vm.MoveFolderToProjectAsync(draggedFolder.Id, moveProject.Id, anchorId, before);
            _expandedProjectIds.Add(moveProject.Id);
            RefreshProjectVisuals();
            return;
        }

        await FinishDragsAsync(commit: true);
    }

    /// <summary>
    /// Ignores the event when capture is back on this control. Otherwise capture has moved
    /// elsewhere, and any running drag is finished without committing.
    /// </summary>
    private void SidebarView_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // 재캡처 시 일시 상실 시 완료 처리 방지
        if (Mouse.Captured == this) return;
        if (_archiveDrag != null) { _ = FinishArchiveDragAsync(commit: false); return; }
        if (_projectDrag != null || _folderDrag != null) _ = FinishDragsAsync(commit: false);
    }

    /// <summary>
    /// All drag fields are cleared before any await, so mouse events arriving during the awaits no
    /// longer find a running drag. Hover suppression and mouse capture are also released before
    /// each drag finishes.
    /// </summary>
    private async Task FinishDragsAsync(bool commit)
    {
        var pd = _projectDrag;
        var fd = _folderDrag;
        _projectDrag = null;
        _folderDrag = null;
        _pendingProject = null;
        _pendingFolder = null;
        _folderDropProject = null;
        _folderDropAnchor = null;
        CrossDrag.ClearHighlight();
        CloseDestGap();
        SuppressFolderHover(false);
        if (Mouse.Captured == this) Mouse.Capture(null);

        if (pd != null) await pd.FinishAsync(commit);
        if (fd != null) await fd.FinishAsync(commit);

        // Only a committed drag refreshes here; a cancelled one leaves the visuals to
        // ReorderDrag's own FinishAsync.
        if (commit) RefreshProjectVisuals();
    }

    // ── 아카이브 프로젝트 리스트 드래그 재정렬 ────────────────

    private void ArchiveProjectBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only records the candidate and leaves the event unhandled, so a plain click still
        // reaches the button's Click handler.
        if (sender is Button { Tag: Project p })
        {
            _pressOrigin = e.GetPosition(null);
            _pendingArchiveProject = p;
        }
    }

    private void ArchiveProjectBtn_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_archiveDrag != null) return;
        if (e.LeftButton != MouseButtonState.Pressed || _pendingArchiveProject == null) return;
        if (sender is not Button sourceBtn) return;

        var cur  = e.GetPosition(null);
        // The drag starts only after the pointer moves beyond the system's minimum drag distance
        // on either axis; smaller moves stay a click.
        var diff = _pressOrigin - cur;
        if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance) return;

        if (TryStartArchiveDrag(sourceBtn, _pendingArchiveProject))
        {
            _archiveDrag?.Update(e);
            e.Handled = true;
        }
        // Cleared whether or not the start succeeded, so a failed start needs a new press.
        _pendingArchiveProject = null;
    }

    /// <summary>
    /// Rows are whole StackPanel panels, so an archive project moves together with its folder tree.
    /// onCommit turns the drop index into an anchor among the remaining projects. For example, in
    /// [A, B, C], dragging A to index 2 gives others [B, C]; since 2 is not below 2, the anchor is
    /// C and A goes after it. Dragging C to 0 anchors on A with insertBefore.
    /// </summary>
    private bool TryStartArchiveDrag(Button sourceBtn, Project project)
    {
        var panel = FindParent<StackPanel>(sourceBtn) ?? (FrameworkElement)sourceBtn;
        var rows  = GetArchiveRows();
        var items = rows.Select(r => (project: r.project, element: (FrameworkElement)r.panel));

        _archiveDrag = ReorderDrag<Project>.TryStart(
            ArchiveProjectList, items, project, panel,
            onCommit: async (src, newIdx, oldIdx) =>
            {
                var ordered = GetArchiveRows().Select(r => r.project).ToList();
                var others  = ordered.Where(p => p.Id != src.Id).ToList();
                if (newIdx < 0 || newIdx >= ordered.Count) return;

                Project anchor;
                bool insertBefore;
                if (newIdx < others.Count)
                { anchor = others[newIdx]; insertBefore = true; }
                else
                { anchor = others[^1]; insertBefore = false; }

                await Vm.ReorderArchivedProjectAsync(src.Id, anchor.Id, insertBefore);
            },
            cancelOnScroll: true);

        if (_archiveDrag == null) return false;
        // SubTree capture sends moves and the release to this control's preview handlers even when
        // the pointer leaves the dragged row.
        Mouse.Capture(this, CaptureMode.SubTree);
        return true;
    }

    /// <summary>
    /// Clears the drag and candidate before awaiting, like FinishDragsAsync, then refreshes the
    /// archive list on commit.
    /// </summary>
    private async Task FinishArchiveDragAsync(bool commit)
    {
        var ad = _archiveDrag;
        _archiveDrag = null;
        _pendingArchiveProject = null;
        if (Mouse.Captured == this) Mouse.Capture(null);
        if (ad != null) await ad.FinishAsync(commit);
        if (commit) RefreshArchiveVisuals();
    }

    /// <summary>
    /// Rows sorted by their Y position within the archive list. Panels without a button or a
    /// Project tag are dropped; the trailing ! only silences the nullable warning left after that
    /// filter.
    /// </summary>
    private List<(StackPanel panel, Button btn, Project? project, double top, double height)> GetArchiveRows()
    {
        return FindVisualChildren<StackPanel>(ArchiveProjectList)
            .Where(p => p.Name == "ArchiveProjectPanel")
            .Select(panel =>
            {
                var btn = FindVisualChildren<Button>(panel).FirstOrDefault(b => b.Name == "ArchiveProjectBtn");
                var project = btn?.Tag as Project;
                double top = GetTopWithinArchiveList(panel);
                return (panel, btn, project, top, panel.ActualHeight);
            })
            .Where(x => x.btn != null && x.project != null)
            .OrderBy(x => x.top)
            .ToList()!;
    }

    /// <summary>
    /// Returns 0 when TransformToAncestor throws, for example while the element is not yet
    /// connected under the list.
    /// </summary>
    private double GetTopWithinArchiveList(FrameworkElement element)
    {
        try
        {
            var p = element.TransformToAncestor(ArchiveProjectList).Transform(new Point(0, 0));
            return p.Y;
        }
        catch { return 0; }
    }

    // ── 프로젝트 드래그 재정렬 ─────────────────

    private bool TryStartProjectDrag(Button sourceBtn, Project project)
    {
        // Same row and anchor logic as the archive drag, but committed through ReorderProjectAsync
        // and with folder hover suppressed while dragging.
        var panel = FindParent<StackPanel>(sourceBtn) ?? (FrameworkElement)sourceBtn;
        var rows  = GetProjectRows();
        var items = rows.Select(r => (project: r.project, element: (FrameworkElement)r.panel));

        _projectDrag = ReorderDrag<Project>.TryStart(
            ProjectList, items, project, panel,
            onCommit: async (src, newIdx, oldIdx) =>
            {
                var ordered = GetProjectRows().Select(r => r.project).ToList();
                var others  = ordered.Where(p => p.Id != src.Id).ToList();
                if (newIdx < 0 || newIdx >= ordered.Count) return;

                Project anchor;
                bool insertBefore;
                if (newIdx < others.Count)
                { anchor = others[newIdx]; insertBefore = true; }
                else
                { anchor = others[^1]; insertBefore = false; }

                await Vm.ReorderProjectAsync(src.Id, anchor.Id, insertBefore);
            },
            cancelOnScroll: true);   // 스크롤 중 끌어당김 방지

        if (_projectDrag == null) return false;
        Mouse.Capture(this, CaptureMode.SubTree);
        SuppressFolderHover(true);   // 폴더 행 hover translate 잠금
        return true;
    }

    /// <summary>폴더 리스트의 버튼에 대한 hover translate는 마우스 이동 중
    /// VisualState가 연이어 전환돼 행의 RenderTransform이 사라질 수 있어
    /// (UIElement.TransformToVisual 예외), 드래그 중에는 hit-test에서 제외합니다.</summary>
    private void SuppressFolderHover(bool suppress)
    {
        if (suppress)
        {
            _hoverSuppressed.Clear();
            foreach (var b in FindVisualChildren<Button>(ProjectList)
                .Where(b => b.Name is "FolderBtn" or "ProjectBtn"))
            {
                b.IsHitTestVisible = false;
                _hoverSuppressed.Add(b);
            }
        }
        else
        {
            foreach (var b in _hoverSuppressed) b.IsHitTestVisible = true;
            _hoverSuppressed.Clear();
        }
    }

    /// <summary>
    /// Only folders of the same project take part, and each row's element is the button itself, so
    /// a folder drag cannot reorder across projects; crossing projects is handled by the
    /// drop-target logic.
    /// </summary>
    private bool TryStartFolderDrag(Button sourceBtn, Folder folder)
    {
        var rows = GetFolderRows(folder.ProjectId);
        var items = rows.Select(r => (folder: r.folder, element: (FrameworkElement)r.btn));

        _folderDrag = ReorderDrag<Folder>.TryStart(
            ProjectList, items, folder, sourceBtn,
            onCommit: async (src, newIdx, oldIdx) =>
            {
                var ordered = GetFolderRows(src.ProjectId).Select(r => r.folder).ToList();
                var others  = ordered.Where(f => f.Id != src.Id).ToList();
                if (newIdx < 0 || newIdx >= ordered.Count) return;

                Folder anchor;
                bool insertBefore;
                if (newIdx < others.Count)
                { anchor = others[newIdx]; insertBefore = true; }
                else
                { anchor = others[^1]; insertBefore = false; }

                var reorder = Vm.ReorderFolderAsync(src.Id, anchor.Id, insertBefore);
                RefreshProjectVisuals();   // 낙관적 트리 갱신
                await reorder;
            },
            cancelOnScroll: true);

        if (_folderDrag == null) return false;
        Mouse.Capture(this, CaptureMode.SubTree);
        // translate가 덧씌워진 버튼이 이동 중 마우스 아래로 들어와
        // MouseEnter→visual state→translate 갱신을 유발하는 것을 차단합니다.
        SuppressFolderHover(true);
        return true;
    }

    /// <summary>
    /// Arming a project candidate clears any folder candidate, so a press on a nested folder
    /// followed by one on its project cannot start the wrong drag.
    /// </summary>
    private void ProjectBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Button { Tag: Project p })
        {
            _pressOrigin = e.GetPosition(null);
            _pendingProject = p;
            _pendingFolder = null;
        }
    }

    private void ProjectBtn_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // No new drag can start while one is running.
        if (_projectDrag != null || _folderDrag != null) return;
        if (e.LeftButton != MouseButtonState.Pressed || _pendingProject == null) return;
        if (sender is not Button sourceBtn) return;

        var cur = e.GetPosition(null);
        var diff = _pressOrigin - cur;
        if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance) return;   // 클릭 임계 미만

        if (TryStartProjectDrag(sourceBtn, _pendingProject))
        {
            _projectDrag?.Update(e);   // 시작 시점을 놓치지 않도록 즉시 갱신
            e.Handled = true;
        }
        _pendingProject = null;
    }

    /// <summary>
    /// Mirror of the project press: it arms a folder candidate and clears the project one.
    /// </summary>
    private void FolderBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Button { Tag: Folder f })
        {
            _pressOrigin = e.GetPosition(null);
            _pendingFolder = f;
            _pendingProject = null;
        }
    }

    private void FolderBtn_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_projectDrag != null || _folderDrag != null) return;
        if (e.LeftButton != MouseButtonState.Pressed || _pendingFolder == null) return;
        if (sender is not Button sourceBtn) return;

        var cur = e.GetPosition(null);
        var diff = _pressOrigin - cur;
        if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance) return;   // 클릭 임계 미만

        // sender는 드래그 갱신 중 translate로 이동해 마우스 이벤트 발신이 멈출 수 있으므로,
        // 시작 시점을 놓치지 않도록 갱신을 즉시 수행
        if (TryStartFolderDrag(sourceBtn, _pendingFolder))
        {
            _folderDrag?.Update(e);
            e.Handled = true;
        }
        _pendingFolder = null;
    }

    /// <summary>
    /// Project rows sorted by their Y position within ProjectList. The drag code reads this order
    /// to turn a drop index into an anchor.
    /// </summary>
    private List<(StackPanel panel, Button btn, Project project, double top, double height)> GetProjectRows()
    {
        return FindVisualChildren<StackPanel>(ProjectList)
            .Where(p => p.Name == "ProjectPanel")
            .Select(panel =>
            {
                var btn = FindVisualChildren<Button>(panel).FirstOrDefault(b => b.Name == "ProjectBtn");
                var project = btn?.Tag as Project;
                var top = GetTopWithinProjectList(panel);
                return (panel, btn, project, top, panel.ActualHeight);
            })
            .Where(x => x.btn != null && x.project != null)
            .OrderBy(x => x.top)
            .ToList()!;
    }

    /// <summary>
    /// Collects every "FolderBtn" of the given project currently in the list's visual tree, ordered
    /// by Y position. A project with no generated folder buttons returns an empty list, which keeps
    /// BeginDestSession from starting.
    /// </summary>
    private List<(Button btn, Folder folder, double top, double height)> GetFolderRows(string projectId)
    {
        return FindVisualChildren<Button>(ProjectList)
            .Where(b => b.Name == "FolderBtn" && b.Tag is Folder f && f.ProjectId == projectId)
            .Select(b =>
            {
                var folder = (Folder)b.Tag;
                var top = GetTopWithinProjectList(b);
                return (btn: b, folder, top, height: b.ActualHeight);
            })
            .OrderBy(x => x.top)
            .ToList();
    }

    /// <summary>요소의 ProjectList 기준 상대 Y좌표 (레이아웃 중 TransformToAncestor 예외 대비).</summary>
    private double GetTopWithinProjectList(FrameworkElement element)
    {
        // Same fallback as the archive version: a failed transform reports 0 instead of throwing
        // during a drag.
        try
        {
            var p = element.TransformToAncestor(ProjectList).Transform(new Point(0, 0));
            return p.Y;
        }
        catch
        {
            return 0;
        }
    }
}
