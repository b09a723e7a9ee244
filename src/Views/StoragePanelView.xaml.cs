/*
 * Builds a two-pane storage browser: a collapsible project, folder and room tree on one side and,
 * for the selected room, an image grid or a sortable file table on the other. LoadAsync builds the
 * tree from the main view model's projects, folders and rooms. LoadAllFilesAsync then fetches
 * attachment messages, decrypts and parses them into one flat list, and the per-node counts from
 * that list decide which tree nodes show. Each tree or selection change rebuilds a panel from
 * scratch through RenderTree or RenderFiles. Those methods read shared state: the selected path
 * ids, the multi-selection of message ids, the active tab and sort, and the ids being deleted.
 * Save and delete act on the clicked item or on the whole multi-selection, and a delete afterwards
 * refreshes counts, tree, files and the storage usage bar.
 */
using Microsoft.Win32;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using TalkRemind_WPF.Behaviors;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using Path = System.Windows.Shapes.Path;

namespace TalkRemind_WPF.Views;

public partial class StoragePanelView : UserControl
{
    /// <summary>
    /// Raised only by CloseBtn_Click, with empty event args.
    /// </summary>
    public event EventHandler CloseRequested;

    /// <summary>
    /// One attachment message flattened for display: the parsed attachment plus the room, folder
    /// and project labels resolved in LoadAllFilesAsync. Unresolved names fall back to a
    /// placeholder label and unresolved ids to an empty string.
    /// </summary>
    private sealed class FileItem
    {
        public string MessageId  { get; init; } = "";
        public string RoomId     { get; init; } = "";
        public string RoomTitle  { get; init; } = "";
        public string FolderId   { get; init; } = "";
        public string FolderName { get; init; } = "";
        public string? FolderIcon { get; init; }
        public string? FolderColor { get; init; }
        public string ProjectId  { get; init; } = "";
        public string ProjectName { get; init; } = "";
        public string? ProjectIcon { get; init; }
        public string? ProjectColor { get; init; }
        /// <summary>
        /// Items built in LoadAllFilesAsync always have it set, because rows whose content does not
        /// parse are skipped there.
        /// </summary>
        public AttachmentInfo Att { get; init; }
        /// <summary>
        /// Local time, converted from the row's UTC timestamp; the 30-day expiry checks throughout
        /// the view compare it against DateTime.Now.
        /// </summary>
        public DateTime CreatedAt { get; init; }
    }
    /// <summary>
    /// Leaf of the sidebar tree. Count is the number of loaded attachments in the room; once files
    /// are loaded, RenderTree hides rooms whose count is zero.
    /// </summary>
    private sealed class RoomNode
    {
        public string Id    { get; init; } = "";
        public string Title { get; init; } = "";
        public int    Count { get; set; }
    }
    /// <summary>
    /// Middle level of the tree. Expanded decides whether RenderTree emits its rooms, and a zero
    /// Count hides the folder once files are loaded.
    /// </summary>
    private sealed class FolderNode
    {
        public string Id    { get; init; } = "";
        public string Name  { get; init; } = "";
        public string? Icon  { get; init; }
        public string? Color { get; init; }
        public int    Count { get; set; }
        public bool   Expanded { get; set; }
        public List<RoomNode> Rooms { get; } = new();
    }
    /// <summary>
    /// Top level of the tree, built in LoadAsync from the view model's projects. Count covers every
    /// attachment whose resolved project id matches, which can include items from rooms not listed
    /// under any of its folders.
    /// </summary>
    private sealed class ProjectNode
    {
        public string Id    { get; init; } = "";
        public string Name  { get; init; } = "";
        public string? Icon  { get; init; }
        public string? Color { get; init; }
        public int    Count { get; set; }
        public bool   Expanded { get; set; }
        public List<FolderNode> Folders { get; } = new();
    }

    /// <summary>
    /// Every parsed attachment across all rooms. RenderFiles filters it by the selected room on
    /// each render, and ExecuteDeleteSelected removes entries after a successful delete.
    /// </summary>
    private List<FileItem> _all = new();
    /// <summary>
    /// Project nodes rebuilt on every LoadAsync; expansion flags live on the nodes, so a reload
    /// collapses everything except the path NavigateToRoomAsync reopens.
    /// </summary>
    private List<ProjectNode> _tree = new();
    /// <summary>
    /// The three selected ids describe the current path in the tree, and _selRoomId is the one
    /// RenderFiles reads. _allLoaded is set only after LoadAllFilesAsync fills _all; until then the
    /// tree shows every node regardless of its count.
    /// </summary>
    private string? _selProjectId, _selFolderId, _selRoomId; private bool _allLoaded;
    /// <summary>
    /// The handler and the collection it was attached to are kept as a pair, so the next LoadAsync
    /// can detach from exactly that collection before subscribing again.
    /// </summary>
    private NotifyCollectionChangedEventHandler _roomsChangedHandler;
    private System.Collections.ObjectModel.ObservableCollection<ThreadRoom> _subscribedRooms;
    /// <summary>
    /// 200 × 1024 × 1024 bytes, the divisor for the usage percentage in UpdateStorageUsageAsync.
    /// </summary>
    private const long StorageQuota = 209_715_200; // 200 MB
    /// <summary>
    /// Message ids picked with Ctrl+click or the file-table checkboxes. Context-menu actions use
    /// the whole set when the clicked item belongs to it.
    /// </summary>
    private readonly HashSet<string> _selectedIds = new();

    /// <summary>
    /// Switched by TabBtn_Click and forced back to the image tab by ApplyAdminTabVisibility when
    /// the file tab is hidden.
    /// </summary>
    private string _activeTab = "image"; // "image" | "file"
    private bool _sortDesc = true;

    /// <summary>
    /// Sort column for the file table: "name", "size" or "date". Any other value sorts like "date"
    /// in ApplyFileSort.
    /// </summary>
    private string _fileSort = "date";
    private bool _fileSortDesc = true;

    private string _viewMode = "grid";
    /// <summary>
    /// Message ids whose deletion is in progress. Both file layouts draw these items dimmed,
    /// without input and under an overlay until ExecuteDeleteSelected removes them.
    /// </summary>
    private readonly HashSet<string> _deletingIds = new();

    /// <summary>
    /// Maps a project or folder id to the Border that wraps its children in the latest RenderTree.
    /// The collapse handlers read that Border's ActualHeight as the start of the shrink animation.
    /// </summary>
    private readonly Dictionary<string, Border> _treeBorders = new();
    // “RenderTree 재진입 시 애니메이션 재생 대상” 태그 id 집합
    private readonly HashSet<string> _animateInIds = new();

    public StoragePanelView()
    {
        InitializeComponent();
        // The tab buttons have no width before layout, and UpdateTabIndicator returns early in
        // that case, so the indicator is first placed on Loaded, without animation.
        Loaded += (_, _) => UpdateTabIndicator(animate: false);
    }

    /// <summary>
    /// Clears data, selections and both panels, and restores the usage readout to its placeholder.
    /// Unlike LoadAsync it also clears the room selection, so a following load starts by asking for
    /// a room.
    /// </summary>
    public void Reset()
    {
        // The selected-path ids are reset here, so LoadAllFilesAsync will not navigate back to a
        // room afterwards.
        _all = new(); _tree = new(); _allLoaded = false; _selProjectId = _selFolderId = _selRoomId = null; _selectedIds.Clear();
        TreePanel.Children.Clear();
        FilePanel.Children.Clear();
        TabBarBorder.Visibility = Visibility.Visible;
        ApplyAdminTabVisibility();
        StorageUsageText.Text = "- / 200 MB";
        StorageBar.Value = 0;
        ShowLoading("채팅방을 선택하세요.");
    }

    /// <summary>
    /// Fetches the bytes used and updates the text and the bar. Any failure of the fetch leaves
    /// used at 0, so the bar shows empty rather than an error. Example: 52,428,800 bytes gives
    /// 52,428,800 / 209,715,200 × 100 = 25.0%.
    /// </summary>
    private async Task UpdateStorageUsageAsync()
    {
        long used = 0;
        try { used = await ((App)Application.Current).Supabase.GetMyStorageBytesAsync(); }
        catch { }
        double pct = StorageQuota > 0 ? (double)used / StorageQuota * 100.0 : 0.0;
        string usedStr = AttachmentInfo.FormatSize(used);
        // An empty formatted size gets a fixed zero-usage text instead of the composed one.
        StorageUsageText.Text = string.IsNullOrEmpty(usedStr)
            ? "0 B / 200 MB (0.0%)"
            : $"{usedStr} / 200 MB ({pct:F1}%)";
        // Usage can exceed the quota. The bar is capped at 100 while the text keeps the real
        // percentage; for example, 250 MB reads 125.0%.
        StorageBar.Value = Math.Min(pct, 100);
    }

    /// <summary>
    /// The file tab is shown only when the main view model exists and reports CanUploadFiles.
    /// Otherwise the tab is collapsed, and if it was active the view switches to images, so a
    /// hidden tab never stays active.
    /// </summary>
    private void ApplyAdminTabVisibility()
    {
        bool isAdmin = ((App)Application.Current).MainVm?.CanUploadFiles ?? false;
        TabFileBtn.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        if (!isAdmin && _activeTab == "file")
        {
            _activeTab = "image";
            UpdateTabStyle();
        }
    }

    /// <summary>
    /// Searches the tree for the room, expands its project and folder, makes that path the current
    /// selection and re-renders. Files are drawn only when loaded. The first match wins, and a room
    /// that is not in the tree changes nothing.
    /// </summary>
    public async Task NavigateToRoomAsync(string roomId)
    {
        foreach (var proj in _tree)
            foreach (var folder in proj.Folders)
                foreach (var room in folder.Rooms)
                    if (room.Id == roomId)
                    {
                        proj.Expanded = true;
                        folder.Expanded = true;
                        _selProjectId = proj.Id;
                        _selFolderId = folder.Id;
                        _selRoomId = roomId;
                        RenderTree();
                        if (_allLoaded) RenderFiles();
                        return;
                    }
    }

    /// <summary>
    /// Rebuilds the tree from the view model, resubscribes to room additions, then loads every
    /// attachment. Only the files and the tree are reset, so the selected room id survives and
    /// LoadAllFilesAsync can navigate back to it after fetching.
    /// </summary>
    public async Task LoadAsync()
    {
        string previousRoomId = _selRoomId;
        _all = new(); _tree = new(); _allLoaded = false; _selectedIds.Clear();
        FilePanel.Children.Clear();
        // The message depends on whether a room was selected before this reload.
        ShowLoading(previousRoomId is not null ? "불러오는 중..." : "채팅방을 선택하세요.");

        var app = (App)Application.Current;
        // A missing view model yields empty lists and therefore an empty tree.
        var projects = app.MainVm?.Projects ?? new();
        var folders  = app.MainVm?.Folders  ?? new();
        var rooms    = app.MainVm?.ThreadRooms ?? new();

        // Detach from the previous collection first; without this, each earlier call would leave a
        // handler attached and OnThreadRoomsChanged would run once per call.
        if (_roomsChangedHandler is not null && _subscribedRooms is not null)
            _subscribedRooms.CollectionChanged -= _roomsChangedHandler;
        _roomsChangedHandler = null;
        _subscribedRooms = null;
        // Folders attach to projects by ProjectId and rooms to folders by FolderId, so a folder or
        // room whose parent id matches nothing is left out of the tree.
        foreach (var p in projects)
        {
            var pNode = new ProjectNode { Id = p.Id, Name = p.Name, Icon = p.Icon, Color = p.Color };
            foreach (var f in folders.Where(f => f.ProjectId == p.Id))
            {
                var fNode = new FolderNode { Id = f.Id, Name = f.Name, Icon = f.Icon, Color = f.Color };
                foreach (var r in rooms.Where(r => r.FolderId == f.Id))
                    fNode.Rooms.Add(new RoomNode { Id = r.Id, Title = r.Title });
                pNode.Folders.Add(fNode);
            }
            _tree.Add(pNode);
        }

        var liveRooms = app.MainVm?.ThreadRooms;
        if (liveRooms is not null)
        {
            // Listening to the live collection lets rooms added later appear in the tree without a
            // full reload.
            _roomsChangedHandler = OnThreadRoomsChanged;
            _subscribedRooms = liveRooms;
            liveRooms.CollectionChanged += _roomsChangedHandler;
        }

        ApplyAdminTabVisibility();
        // The tree shows a loading message until LoadAllFilesAsync replaces it with the counted
        // tree.
        ShowTreeLoading("불러오는 중...");
        await LoadAllFilesAsync();
    }

    /// <summary>
    /// Handles only Add notifications; removals, moves and resets are ignored. For each new room it
    /// finds the folder with the same FolderId and appends a RoomNode when the id is not already
    /// there. It re-renders only when that folder is expanded. A new node starts with Count 0, and
    /// once files are loaded RenderTree lists only rooms with a positive count.
    /// </summary>
    private void OnThreadRoomsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action != NotifyCollectionChangedAction.Add || e.NewItems is null) return;
        foreach (ThreadRoom room in e.NewItems)
        {
            foreach (var proj in _tree)
            {
                foreach (var folder in proj.Folders)
                {
                    if (folder.Id != room.FolderId) continue;
                    if (folder.Rooms.Any(r => r.Id == room.Id)) return; // 이미 있음
                    folder.Rooms.Add(new RoomNode { Id = room.Id, Title = room.Title });
                    if (folder.Expanded) RenderTree();
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Fetches attachment messages, turns each into a FileItem, computes counts on every tree node,
    /// then re-renders. An exception outside the per-row decrypt, including one from the fetch,
    /// shows the error text in the file area and leaves _allLoaded false.
    /// </summary>
    private async Task LoadAllFilesAsync()
    {
        try
        {
            var app = (App)Application.Current;
            var rows = await app.Supabase.LoadAttachmentMessagesAsync(100);
            var rooms = app.MainVm?.ThreadRooms ?? new();
            var folders = app.MainVm?.Folders ?? new();
            var projects = app.MainVm?.Projects ?? new();
            // With no key the stored content is used as is. With a key, rows that fail to decrypt
            // are skipped by the catch below.
            var key = app.KeyStore.GetKey();

            // ToDictionary throws on a duplicate id, which lands in the outer catch and shows the
            // error message instead of any files.
            var roomMap = rooms.ToDictionary(r => r.Id);
            var folderMap = folders.ToDictionary(f => f.Id);
            var projMap = projects.ToDictionary(p => p.Id);

            _all = new();
            foreach (var row in rows)
            {
                string plain;
                try { plain = key != null ? CryptoService.Decrypt(key, row.Content) : row.Content; }
                catch { continue; }

                // Rows whose plain text is not an attachment description are left out of _all.
                var att = AttachmentInfo.TryParse(plain);
                if (att is null) continue;

                // A room missing from the map leaves room null, so folderId becomes "" and the
                // folder and project lookups below run on empty keys, leaving the names at the
                // placeholder label.
                roomMap.TryGetValue(row.ThreadRoomId, out var room);
                var folderId = room?.FolderId ?? "";
                folderMap.TryGetValue(folderId, out var folder);
                // The room's own ProjectId is preferred and the folder's is used next, so an item
                // whose room lacks a project still counts toward its folder's project.
                var projId = room?.ProjectId ?? folder?.ProjectId ?? "";
                projMap.TryGetValue(projId, out var proj);

                // The stored timestamp is read as UTC and converted to local time below. The
                // return value is ignored, so a text that fails to parse leaves dt at its default
                // value.
                DateTime.TryParse(row.CreatedAt,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var dt);
                _all.Add(new FileItem
                {
                    MessageId = row.Id,
                    RoomId = row.ThreadRoomId, RoomTitle = room?.Title ?? "(알 수 없음)",
                    FolderId = folderId,       FolderName = folder?.Name ?? "(알 수 없음)",
                    FolderIcon = folder?.Icon, FolderColor = folder?.Color,
                    ProjectId = projId,        ProjectName = proj?.Name ?? "(알 수 없음)",
                    ProjectIcon = proj?.Icon,  ProjectColor = proj?.Color,
                    Att = att, CreatedAt = dt.ToLocalTime(),
                });
            }

            // Set before counting, so the next RenderTree hides nodes that have no attachments.
            _allLoaded = true;
            // Counts come from scanning _all once per node. ExecuteDeleteSelected repeats the same
            // loop after deleting.
            foreach (var proj in _tree)
            {
                proj.Count = _all.Count(f => f.ProjectId == proj.Id);
                foreach (var folder in proj.Folders)
                {
                    folder.Count = _all.Count(f => f.FolderId == folder.Id);
                    foreach (var room in folder.Rooms)
                        room.Count = _all.Count(f => f.RoomId == room.Id);
                }
            }

            // When a room was selected before the reload, its branch is reopened and its files
            // shown; otherwise only the tree is drawn.
            if (_selRoomId is not null)
                await NavigateToRoomAsync(_selRoomId);
            else
                RenderTree();

            await UpdateStorageUsageAsync();
        }
        catch (Exception ex)
        {
            ShowLoading("오류: " + ex.Message);
        }
    }

    /// <summary>
    /// Replaces the tree with a single muted message whose size and color follow the theme
    /// resources.
    /// </summary>
    private void ShowTreeLoading(string msg)
    {
        TreePanel.Children.Clear();
        var tb = new TextBlock { Text = msg,
                                  Margin = new Thickness(12, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        tb.SetResourceReference(TextBlock.FontSizeProperty, "Fs13");
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        TreePanel.Children.Add(tb);
    }

    /// <summary>
    /// Rebuilds the whole tree from _tree on every call, recreating the buttons and handlers and
    /// refilling _treeBorders. After files load, projects, folders and rooms with no attachments
    /// are skipped. Expanded nodes wrap their children in a Border so the click handlers can
    /// animate a collapse. Ids queued in _animateInIds get a one-time expand animation.
    /// </summary>
    private void RenderTree()
    {
        _treeBorders.Clear();
        TreePanel.Children.Clear();
        TreePanel.Margin = new Thickness(6, 10, 6, 12);

        foreach (var proj in _tree)
        {
            // Before loading finishes, every node is drawn, so the tree is usable while files are
            // fetched.
            if (_allLoaded && proj.Count == 0) continue;
            var capturedProj = proj;
            var projOuter = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };

            var projBtn = MakeProjectBtn(proj);
            // Clicking toggles expansion. A collapse animates the children's MaxHeight from the
            // current height to 0 and fades them out over 220 ms; only when that ends does it
            // clear the folder and room selection and re-render. An expand marks the node, selects
            // the project and queues the expand animation.
            projBtn.Click += (_, _) =>
            {
                if (capturedProj.Expanded)
                {
                    if (_treeBorders.TryGetValue(capturedProj.Id, out var projTree))
                    {
                        double fromH = projTree.ActualHeight;
                        var cubicOut = new CubicEase { EasingMode = EasingMode.EaseInOut };
                        var dur = TimeSpan.FromMilliseconds(220);
                        var heightAnim = new DoubleAnimation(fromH, 0, new Duration(dur)) { EasingFunction = cubicOut };
                        // The state change waits for the animation to finish, because RenderTree
                        // discards and rebuilds the Border being animated.
                        heightAnim.Completed += (_, _) => { capturedProj.Expanded = false; _selFolderId = _selRoomId = null; RenderTree(); if (_selRoomId == null) ShowLoading("채팅방을 선택하세요."); };
                        projTree.BeginAnimation(FrameworkElement.MaxHeightProperty, heightAnim);
                        projTree.BeginAnimation(UIElement.OpacityProperty,
                            new DoubleAnimation(1, 0, new Duration(dur)) { EasingFunction = cubicOut });
                    }
                    else
                    {
                        // No Border was rendered for this node, so there is nothing to animate and
                        // the collapse happens at once.
                        capturedProj.Expanded = false; _selFolderId = _selRoomId = null; RenderTree();
                    }
                }
                else
                {
                    capturedProj.Expanded = true;
                    _selProjectId = capturedProj.Id;
                    // Consumed by the next RenderTree, which plays AnimateTreeIn on this project's
                    // Border and removes the id, so later re-renders do not replay it.
                    _animateInIds.Add(capturedProj.Id);
                    RenderTree();
                }
            };
            projOuter.Children.Add(projBtn);

            if (proj.Expanded)
            {
                var allFoldersStack = new StackPanel();
                foreach (var folder in proj.Folders)
                {
                    if (_allLoaded && folder.Count == 0) continue;
                    var capturedFolder = folder;
                    var capturedProj2 = proj;
                    var folderBtn = MakeFolderBtn(folder);
                    folderBtn.Margin = new Thickness(12, 1, 4, 1);
                    // Same toggle as the project button, one level down. Collapsing a folder
                    // clears only the room selection; expanding selects both the parent project
                    // and the folder.
                    folderBtn.Click += (_, _) =>
                    {
                        if (capturedFolder.Expanded)
                        {
                            if (_treeBorders.TryGetValue(capturedFolder.Id, out var folderTree))
                            {
                                double fromH = folderTree.ActualHeight;
                                var cubicOut = new CubicEase { EasingMode = EasingMode.EaseInOut };
                                var dur = TimeSpan.FromMilliseconds(220);
                                var heightAnim = new DoubleAnimation(fromH, 0, new Duration(dur)) { EasingFunction = cubicOut };
                                heightAnim.Completed += (_, _) => { capturedFolder.Expanded = false; _selRoomId = null; RenderTree(); if (_selRoomId == null) ShowLoading("채팅방을 선택하세요."); };
                                folderTree.BeginAnimation(FrameworkElement.MaxHeightProperty, heightAnim);
                                folderTree.BeginAnimation(UIElement.OpacityProperty,
                                    new DoubleAnimation(1, 0, new Duration(dur)) { EasingFunction = cubicOut });
                            }
                            else
                            {
                                capturedFolder.Expanded = false; _selRoomId = null; RenderTree();
                            }
                        }
                        else
                        {
                            capturedFolder.Expanded = true;
                            _selProjectId = capturedProj2.Id; _selFolderId = capturedFolder.Id;
                            _animateInIds.Add(capturedFolder.Id);
                            RenderTree();
                        }
                    };
                    allFoldersStack.Children.Add(folderBtn);

                    if (folder.Expanded)
                    {
                        // Empty rooms are hidden only after loading. isLast below is taken from
                        // this filtered list, so the connector line ends at the last visible room.
                        var visRooms = _allLoaded ? folder.Rooms.Where(r => r.Count > 0).ToList() : folder.Rooms.ToList();
                        var roomsStack = new StackPanel();
                        for (int ri = 0; ri < visRooms.Count; ri++)
                        {
                            var room = visRooms[ri];
                            var capturedRoom = room;
                            var capturedProj3 = proj;
                            var capturedFolder3 = folder;
                            // Recomputed on every render, so the highlighted style follows
                            // _selRoomId.
                            bool isSelected = _selRoomId == room.Id;
                            var isLast = ri == visRooms.Count - 1;
                            var roomBtn = MakeRoomBtn(room, isSelected, isLast);
                            roomBtn.Margin = new Thickness(36, 1, 4, 1);
                            // Selecting a room sets the full path, clears the multi-selection and
                            // re-renders the tree to move the highlight. It loads files first if
                            // needed, then draws the room's files. If loading fails, _allLoaded
                            // stays false and the error text remains.
                            roomBtn.Click += async (_, _) =>
                            {
                                _selProjectId = capturedProj3.Id; _selFolderId = capturedFolder3.Id; _selRoomId = capturedRoom.Id; _selectedIds.Clear();
                                RenderTree();
                                if (!_allLoaded)
                                {
                                    ShowLoading("불러오는 중...");
                                    await LoadAllFilesAsync();
                                }
                                if (_allLoaded) RenderFiles();
                            };
                            roomsStack.Children.Add(roomBtn);
                        }
                        var roomTree = new Border { BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 0, 0) };
                        roomTree.ClipToBounds = false;
                        roomTree.Child = roomsStack;
                        // Registered under the folder id so the folder's collapse handler can find
                        // it and read its height.
                        _treeBorders[folder.Id] = roomTree;
                        if (_animateInIds.Remove(folder.Id)) AnimateTreeIn(roomTree);

                        allFoldersStack.Children.Add(roomTree);
                    }
                }
                var projTree = new Border { BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 0, 4) };
                // Clipping lets the MaxHeight animation hide the part of the folders that does not
                // fit yet.
                projTree.ClipToBounds = true;
                projTree.Child = allFoldersStack;
                _treeBorders[proj.Id] = projTree;
                // Remove returns true only for the node that was just expanded, so the animation
                // plays once.
                if (_animateInIds.Remove(proj.Id)) AnimateTreeIn(projTree);

                projOuter.Children.Add(projTree);
            }

            TreePanel.Children.Add(projOuter);
        }

        // Once files are loaded, an empty panel means no project had attachments, so an
        // empty-state message replaces it.
        if (_allLoaded && TreePanel.Children.Count == 0)
            ShowTreeLoading("첨부 파일이 없습니다.");
    }

    /// <summary>
    /// Grows a freshly rendered Border by animating MaxHeight from 0 to 2000 and opacity from 0 to
    /// 1 over 220 ms. 2000 is only a ceiling for the grow effect. When it ends, the animation is
    /// removed and MaxHeight set to infinity; a held animation value outranks the local value, and
    /// keeping it would cap taller content at 2000.
    /// </summary>
    private static void AnimateTreeIn(Border tree)
    {
        var cubicOut = new CubicEase { EasingMode = EasingMode.EaseInOut };
        var dur = TimeSpan.FromMilliseconds(220);
        tree.LayoutTransform = System.Windows.Media.Transform.Identity;
        tree.MaxHeight = 0;
        tree.Opacity = 0;
        tree.Visibility = Visibility.Visible;
        var heightAnim = new DoubleAnimation(0, 2000, new Duration(dur)) { EasingFunction = cubicOut };
        heightAnim.Completed += (_, _) =>
        {
            tree.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
            tree.MaxHeight = double.PositiveInfinity;
        };
        tree.BeginAnimation(FrameworkElement.MaxHeightProperty, heightAnim);
        tree.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, new Duration(dur)) { EasingFunction = cubicOut });
    }

    /// <summary>
    /// Builds a project row with a 36-px icon column and a trimmed name. The icon uses proj.Icon
    /// only if that names an existing resource, and IconBox otherwise. Its stroke comes from the
    /// project's color string or, failing that, the muted brush.
    /// </summary>
    private Button MakeProjectBtn(ProjectNode proj)
    {
        // FindResource throws for a missing key, so the key is checked with TryFindResource first.
        string iconKey = !string.IsNullOrEmpty(proj.Icon) && TryFindResource(proj.Icon) is not null
                             ? proj.Icon : "IconBox";
        var icon = new Path
        {
            Data = (System.Windows.Media.Geometry)FindResource(iconKey),
            Width = 14, Height = 14,
            Stretch = Stretch.Uniform, StrokeThickness = 1.5,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };

        icon.Stroke = NodeColorToBrush(proj.Color, "TextMutedBrush");

        var text = new TextBlock
        {
            Text = proj.Name,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming      = TextTrimming.CharacterEllipsis,
            FontWeight        = FontWeights.SemiBold,
        };
        text.SetResourceReference(TextBlock.FontSizeProperty, "Fs13");

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        return new Button
        {
            Style   = (Style)FindResource("SidebarItem"),
            Content = grid,
            Padding = new Thickness(0, 0, 8, 0),
            Height  = 30,
        };
    }

    /// <summary>
    /// Builds a folder row with an extra 12-px column holding a vertical tree line. RenderTree
    /// gives the 30-px button 1-px margins above and below, making each row 32 px. The 32-px line
    /// starts 1 px above the button, so the lines of adjacent rows meet.
    /// </summary>
    private Button MakeFolderBtn(FolderNode folder)
    {
        string iconKey = !string.IsNullOrEmpty(folder.Icon) && TryFindResource(folder.Icon) is not null
                             ? folder.Icon : "IconFolder";
        var linePath = new Rectangle { Width = 1, Height = 32 };
        Canvas.SetLeft(linePath, 5);
        Canvas.SetTop(linePath, -1);
        linePath.SetResourceReference(Shape.FillProperty, "LineBrush");

        var lineCanvas = new Canvas { Width = 12 };
        lineCanvas.ClipToBounds = false;
        lineCanvas.Children.Add(linePath);

        var icon = new Path
        {
            Data = (System.Windows.Media.Geometry)FindResource(iconKey),
            Width = 14, Height = 14,
            Stretch = Stretch.Uniform, StrokeThickness = 1.5,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };

        icon.Stroke = NodeColorToBrush(folder.Color, "TextMutedBrush");

        var text = new TextBlock
        {
            Text = folder.Name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        };
        text.SetResourceReference(TextBlock.FontSizeProperty, "Fs13");

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(lineCanvas, 0); grid.Children.Add(lineCanvas);
        Grid.SetColumn(icon, 1); grid.Children.Add(icon);
        Grid.SetColumn(text, 2); grid.Children.Add(text);

        var btn = new Button
        {
            Style   = (Style)FindResource("SidebarSubItem"),
            Content = grid,
            Padding = new Thickness(0, 0, 8, 0),
            Height  = 30,
            Tag     = new Thickness(12, 0, 0, 0),
        };
        return btn;
    }

    /// <summary>
    /// Builds a room row whose connector lines sit on a canvas spanning the first two columns.
    /// vLine at x −19 continues the folder-level line to the left. subVLine at x 6 runs the full 32
    /// px, or only 10 px for the last room, so it stops at the horizontal branch at y 9 and forms a
    /// corner. hLine runs 17 px right from x 6 toward the icon.
    /// </summary>
    private Button MakeRoomBtn(RoomNode room, bool isSelected, bool isLastChild = false)
    {
        var vLine = new Rectangle { Width = 1, Height = 32 };
        Canvas.SetLeft(vLine, -19); Canvas.SetTop(vLine, -1);
        vLine.SetResourceReference(Shape.FillProperty, "LineBrush");

        var subVLine = new Rectangle { Width = 1, Height = isLastChild ? 10 : 32 };
        Canvas.SetLeft(subVLine, 6); Canvas.SetTop(subVLine, -1);
        subVLine.SetResourceReference(Shape.FillProperty, "LineBrush");

        var hLine = new Rectangle { Width = 17, Height = 1 };
        Canvas.SetLeft(hLine, 6); Canvas.SetTop(hLine, 9);
        hLine.SetResourceReference(Shape.FillProperty, "LineBrush");

        var wiresCanvas = new Canvas();
        wiresCanvas.ClipToBounds = false;
        wiresCanvas.Children.Add(vLine);
        wiresCanvas.Children.Add(subVLine);
        wiresCanvas.Children.Add(hLine);

        var icon = new Path
        {
            Data = (System.Windows.Media.Geometry)FindResource("IconMessageSquare"),
            Width = 14, Height = 14, Stretch = Stretch.Uniform, StrokeThickness = 1.5,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        icon.SetResourceReference(Shape.StrokeProperty, "PrimaryBrush");

        var text = new TextBlock { Text = room.Title, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        text.SetResourceReference(TextBlock.FontSizeProperty, "Fs13");

        var textStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(text);
        // The count is shown only when it is positive.
        if (room.Count > 0)
        {
            var countTb = new TextBlock
            {
                Text = $"  {room.Count}",
                VerticalAlignment = VerticalAlignment.Center,
            };
            countTb.SetResourceReference(TextBlock.FontSizeProperty, "Fs13");
            countTb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            textStack.Children.Add(countTb);
        }

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(wiresCanvas, 0); Grid.SetColumnSpan(wiresCanvas, 2); grid.Children.Add(wiresCanvas);
        Grid.SetColumn(icon, 1); grid.Children.Add(icon);
        Grid.SetColumn(textStack, 2); grid.Children.Add(textStack);

        // The style is chosen at build time, so RenderTree must run again for the selection
        // highlight to move.
        var btn = new Button
        {
            Style   = (Style)FindResource(isSelected ? "SidebarSubItemSelected" : "SidebarSubItem"),
            Content = grid,
            Padding = new Thickness(0, 0, 10, 0),
            Height  = 30,
            Tag     = new Thickness(12, 0, 0, 0),
        };
        return btn;
    }

    /// <summary>
    /// Draws the selected room's files, newest first, in the active tab's layout. With no room
    /// selected or no files, a message appears in the loading panel instead; otherwise the loading
    /// panel is hidden and the scroll area shown.
    /// </summary>
    private void RenderFiles()
    {
        if (_selRoomId is null)
        {
            FilePanel.Children.Clear();
            ShowLoading("채팅방을 선택하세요.");
            return;
        }

        var roomItems = _all.Where(f => f.RoomId == _selRoomId)
                            .OrderByDescending(f => f.CreatedAt)
                            .ToList();

        FilePanel.Children.Clear();

        if (roomItems.Count == 0)
        {
            ShowLoading("파일이 없습니다.");
            return;
        }

        LoadingPanel.Visibility = Visibility.Collapsed;
        FileScroll.Visibility   = Visibility.Visible;
        RenderFilesByTab(roomItems);
    }

    /// <summary>
    /// Splits by IsImage: the file tab lists non-images in a table, the image tab shows images as
    /// cards. An empty result for the active tab shows that tab's own empty message.
    /// </summary>
    private void RenderFilesByTab(List<FileItem> items)
    {
        if (_activeTab == "file")
        {
            // AppendFileList re-sorts these by the current table sort, so the newest-first order
            // from RenderFiles does not carry over.
            var files = items.Where(f => !f.Att.IsImage).ToList();
            if (files.Count > 0) AppendFileList(files);
            else ShowLoading("파일이 없습니다.");
        }
        else // image
        {
            var images = items.Where(f => f.Att.IsImage).ToList();
            if (images.Count > 0) AppendImageGrid(images);
            else ShowLoading("이미지가 없습니다.");
        }
    }

    /// <summary>
    /// Appends a folder heading with its icon, name and count, followed by a divider line, to the
    /// file panel.
    /// </summary>
    private void AppendFolderGroupHeader(FolderNode folder)
    {
        string iconKey = !string.IsNullOrEmpty(folder.Icon) && TryFindResource(folder.Icon) is not null
                             ? folder.Icon : "IconFolder";
        var icon = new Path
        {
            Data                = (System.Windows.Media.Geometry)FindResource(iconKey),
            Width               = 13, Height              = 13,
            Stretch             = Stretch.Uniform,
            StrokeThickness     = 1.5,
            Margin              = new Thickness(0, 0, 6, 0),
            VerticalAlignment   = VerticalAlignment.Center,
        };

        icon.Stroke = NodeColorToBrush(folder.Color, "TextMutedBrush");

        var nameTb = new TextBlock
        {
            Text              = folder.Name,
            FontSize          = 13,
            FontWeight        = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming      = TextTrimming.CharacterEllipsis,
        };
        nameTb.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

        var countTb = new TextBlock
        {
            Text              = $"  {folder.Count}",
            FontSize          = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        countTb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

        var headerStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 12, 0, 6) };
        headerStack.Children.Add(icon);
        headerStack.Children.Add(nameTb);
        headerStack.Children.Add(countTb);

        var divider = new Border { Height = 1, Margin = new Thickness(4, 2, 4, 6), HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
        divider.SetResourceReference(Border.BackgroundProperty, "LineBrush");

        FilePanel.Children.Add(headerStack);
        FilePanel.Children.Add(divider);
    }

    /// <summary>
    /// Appends an indented room sub-heading showing the count passed in, not the node's own Count.
    /// </summary>
    private void AppendRoomSubHeader(RoomNode room, int count)
    {
        var chatIcon = new Path
        {
            Data                = (System.Windows.Media.Geometry)FindResource("IconMessageSquare"),
            Width               = 11, Height  = 11,
            Stretch             = Stretch.Uniform,
            StrokeThickness     = 1.5,
            Margin              = new Thickness(12, 0, 5, 0),
            VerticalAlignment   = VerticalAlignment.Center,
        };
        chatIcon.SetResourceReference(Shape.StrokeProperty, "TextMutedBrush");

        var titleTb = new TextBlock
        {
            Text              = room.Title,
            FontSize          = 12,
            FontWeight        = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming      = TextTrimming.CharacterEllipsis,
        };
        titleTb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

        var countTb = new TextBlock
        {
            Text              = $"  {count}",
            FontSize          = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        countTb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

        var headerStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        headerStack.Children.Add(chatIcon);
        headerStack.Children.Add(titleTb);
        headerStack.Children.Add(countTb);

        FilePanel.Children.Add(headerStack);
    }

    /// <summary>
    /// Appends a plain muted label to the file panel.
    /// </summary>
    private void AppendSectionHeader(string text)
    {
        var lbl = new TextBlock
        {
            Text       = text,
            FontSize   = 13,
            FontWeight = FontWeights.SemiBold,
            Margin     = new Thickness(4, 6, 0, 6),
        };
        lbl.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        FilePanel.Children.Add(lbl);
    }

    /// <summary>
    /// Appends one wrap panel of 160-px image cards. Each card shows the image, its name, the
    /// upload date and the expiry date 30 days later. Expired cards are dimmed and struck through,
    /// offer only delete, and open nothing on a plain click. Ctrl+click toggles selection in place
    /// without a re-render.
    /// </summary>
    private void AppendImageGrid(IEnumerable<FileItem> items)
    {
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };

        foreach (var item in items)
        {
            var imgBorder = new Border
            {
                Height       = 146,
                CornerRadius = new CornerRadius(10),
                Margin       = new Thickness(7, 7, 7, 7),
            };
            CachedImage.SetBorderSource(imgBorder, item.Att.Url);

            // Expired once 30 days have passed since upload: an image uploaded 31 days ago has
            // CreatedAt + 30 days lying one day in the past.
            bool isExpired = item.CreatedAt.AddDays(30) < DateTime.Now;

            bool isSelected = _selectedIds.Contains(item.MessageId);
            var checkboxBorder = MakeCheckboxBorder(isSelected);
            checkboxBorder.CornerRadius = new CornerRadius(6);
            checkboxBorder.Margin = new Thickness(8);
            checkboxBorder.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            checkboxBorder.VerticalAlignment = VerticalAlignment.Top;
            // The checkbox ignores hits so clicks reach the card, and it is visible only while the
            // card is selected.
            checkboxBorder.IsHitTestVisible = false;
            checkboxBorder.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;

            var imgGrid = new Grid();
            imgGrid.Children.Add(imgBorder);

            if (isExpired)
            {
                var expireBadge = new Border
                {
                    CornerRadius        = new CornerRadius(6),
                    Padding             = new Thickness(6, 3, 6, 3),
                    Margin              = new Thickness(10, 10, 0, 0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment   = VerticalAlignment.Top,
                    IsHitTestVisible    = false,
                    Background = new SolidColorBrush(Color.FromArgb(200, 30, 30, 30)),
                    Child = new TextBlock { Text = "만료됨", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White },
                };
                imgGrid.Children.Add(expireBadge);
            }

            // Added last so it draws above the image and the expiry badge.
            imgGrid.Children.Add(checkboxBorder);

            var nameTb = new TextBlock
            {
                Text         = item.Att.Name,
                FontSize     = 13,
                FontWeight   = FontWeights.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin       = new Thickness(10, 7, 10, 2),
            };
            nameTb.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            if (isExpired) nameTb.TextDecorations = TextDecorations.Strikethrough;

            var dateTb = new TextBlock
            {
                Text         = item.CreatedAt.ToString("yyyy-MM-dd"),
                FontSize     = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin       = new Thickness(10, 0, 10, 1),
            };
            dateTb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            var expireTb = new TextBlock
            {
                Text         = $"만료 {item.CreatedAt.AddDays(30):yyyy-MM-dd}",
                FontSize     = 10,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin       = new Thickness(10, 0, 10, 10),
            };
            expireTb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            var stack = new StackPanel();
            stack.Children.Add(imgGrid);
            stack.Children.Add(nameTb);
            stack.Children.Add(dateTb);
            stack.Children.Add(expireTb);

            var capturedItem = item;
            var card = new Border
            {
                CornerRadius = new CornerRadius(20),
                ClipToBounds = true,
                Width        = 160,
                Margin       = new Thickness(4),
                Child        = stack,
                Cursor       = Cursors.Hand,
            };
            card.SetResourceReference(Border.BackgroundProperty, "PanelSoftBrush");

            // A selected card gets a 2-px border and a 2-px margin, the same outer footprint as
            // the 4-px margin of an unselected card, so the wrap layout does not shift.
            if (_selectedIds.Contains(item.MessageId))
            {
                card.SetResourceReference(Border.BorderBrushProperty, "PrimaryBrush");
                card.BorderThickness = new Thickness(2);
                card.Margin = new Thickness(2);
            }

            if (isExpired)
            {
                card.Opacity = 0.55;
                card.ContextMenu = MakeExpiredContextMenu(capturedItem);
                // On expired cards only Ctrl+click does anything: it toggles selection and updates
                // this card's border and checkbox.
                card.MouseLeftButtonUp += (_, e) =>
                {
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                    {
                        ToggleSelection(capturedItem.MessageId);
                        UpdateImageCardSelection(card, checkboxBorder, capturedItem.MessageId);
                        e.Handled = true;
                    }
                };
            }
            else
            {
                card.MouseLeftButtonUp += (_, e) =>
                {
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                    {
                        ToggleSelection(capturedItem.MessageId);
                        UpdateImageCardSelection(card, checkboxBorder, capturedItem.MessageId);
                        e.Handled = true;
                    }
                    else
                    {
                        // A plain click opens the image in the viewer.
                        ImageViewerDialog.Show(capturedItem.Att.Url);
                    }
                };
                card.ToolTip = $"{capturedItem.Att.Name}\n{capturedItem.CreatedAt:yyyy.MM.dd}";
                card.ContextMenu = MakeItemContextMenu(capturedItem);
            }

            // Items being deleted are dimmed, made unclickable and covered by a dark overlay with
            // the card's corner radius. The card's margin moves to the wrapping Grid so the
            // overlay lines up with the card's edges.
            if (_deletingIds.Contains(item.MessageId))
            {
                card.Opacity = 0.45;
                card.IsHitTestVisible = false;
                var deleteOverlay = new TextBlock
                {
                    Text = "삭제 중...", Foreground = Brushes.White,
                    FontWeight = FontWeights.Medium,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false,
                };
                deleteOverlay.SetResourceReference(TextBlock.FontSizeProperty, "Fs13");
                var overlay = new Border
                {
                    Background   = new SolidColorBrush(Color.FromArgb(140, 10, 10, 10)),
                    CornerRadius = new CornerRadius(20),
                    IsHitTestVisible = false,
                    Child = deleteOverlay,
                };

                var cardWithMargin = new Grid { Width = 160, Margin = card.Margin };
                card.Margin = new Thickness(0);
                cardWithMargin.Children.Add(card);
                cardWithMargin.Children.Add(overlay);
                wrap.Children.Add(cardWithMargin);
            }
            else
            {
                wrap.Children.Add(card);
            }
        }

        FilePanel.Children.Add(wrap);
    }

    /// <summary>
    /// Appends one row per image with a 52-px thumbnail, the name and a size-and-date line.
    /// Clicking a row opens the viewer. Expired rows are struck through, dimmed and ignore input.
    /// This list has no selection handling.
    /// </summary>
    private void AppendImageList(IEnumerable<FileItem> items)
    {
        foreach (var item in items)
        {
            var capturedItem = item;
            var thumb = new Image
            {
                Width              = 52,
                Height             = 52,
                Stretch            = Stretch.UniformToFill,
                SnapsToDevicePixels = true,
            };
            CachedImage.SetSource(thumb, item.Att.Url);

            var thumbBorder = new Border
            {
                Width        = 52,
                Height       = 52,
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                Margin       = new Thickness(0, 0, 10, 0),
                Child        = thumb,
            };

            var nameTb = new TextBlock
            {
                Text              = item.Att.Name,
                FontSize          = 13,
                FontWeight        = FontWeights.Medium,
                TextTrimming      = TextTrimming.CharacterEllipsis,
            };
            nameTb.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            var dateTb = new TextBlock
            {
                Text     = string.IsNullOrEmpty(item.Att.SizeDisplay)
                               ? item.CreatedAt.ToString("yyyy.MM.dd")
                               : $"{item.Att.SizeDisplay}  ·  {item.CreatedAt:MM/dd}",
                FontSize = 11,
                Margin   = new Thickness(0, 2, 0, 0),
            };
            dateTb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(nameTb);
            info.Children.Add(dateTb);

            var rowGrid = new Grid();
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(thumbBorder, 0);
            Grid.SetColumn(info, 1);
            rowGrid.Children.Add(thumbBorder);
            rowGrid.Children.Add(info);

            var row = new Border
            {
                Padding      = new Thickness(8, 5, 8, 5),
                CornerRadius = new CornerRadius(8),
                Background   = Brushes.Transparent,
                Child        = rowGrid,
                Cursor       = Cursors.Hand,
            };

            // The hover background is swapped by hand because the row is a plain Border with no
            // hover style.
            row.MouseEnter += (_, _) => row.Background = (Brush)FindResource("PanelSoftBrush");
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
            row.MouseLeftButtonUp += (_, _) => ImageViewerDialog.Show(capturedItem.Att.Url);
            row.ToolTip = $"{capturedItem.Att.Name}\n{capturedItem.RoomTitle}\n{capturedItem.CreatedAt:yyyy.MM.dd}";

            bool isExpired = item.CreatedAt.AddDays(30) < DateTime.Now;
            if (isExpired)
            {
                nameTb.TextDecorations = TextDecorations.Strikethrough;
                row.Opacity       = 0.45;
                row.Cursor        = Cursors.Arrow;
                row.IsHitTestVisible = false;
            }

            FilePanel.Children.Add(row);
        }
    }

    /// <summary>
    /// Builds the file tab's table as one Grid, in the order ApplyFileSort gives: a 38-px header
    /// row, then a 46-px row per item. Columns are checkbox 40, icon 48, name (star, at least 180),
    /// size 104, date 126 and save 64. Each row stacks several layered elements in the same grid
    /// row, added in drawing order.
    /// </summary>
    private void AppendFileList(IEnumerable<FileItem> items)
    {
        var sorted = ApplyFileSort(items).ToList();
        // Empty input adds nothing, not even the header.
        if (sorted.Count == 0) return;

        const double rowH    = 46;
        const double headerH = 38;

        var tg = new Grid();

        tg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40)  });
        tg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48)  });
        tg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 180 });
        tg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
        tg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(126) });
        tg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64)  });

        tg.RowDefinitions.Add(new RowDefinition { Height = new GridLength(headerH) });
        var hdrBg = new Border { IsHitTestVisible = false }; hdrBg.SetResourceReference(Border.BackgroundProperty, "PanelSoftBrush");
        Grid.SetColumnSpan(hdrBg, 6); Grid.SetRow(hdrBg, 0); tg.Children.Add(hdrBg);
        var hdrLine = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom };
        hdrLine.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        Grid.SetColumnSpan(hdrLine, 6); Grid.SetRow(hdrLine, 0); tg.Children.Add(hdrLine);

        // Local helper that adds a clickable header cell. Only the column matching _fileSort is
        // highlighted and shows the chevron, which points down for descending and is rotated 180°
        // for ascending. A click calls ToggleFileSort, which redraws the whole file area.
        void AppendSortHeader(string label, string sortKey, int col, System.Windows.HorizontalAlignment ha)
        {
            bool isActive = _fileSort == sortKey;
            var activeBrush = (Brush)FindResource("PrimaryBrush");
            var textBrush   = (Brush)FindResource("TextBrush");
            var mutedBrush  = (Brush)FindResource("TextMutedBrush");

            var arrow = new Path
            {
                Data                  = (System.Windows.Media.Geometry)FindResource("IconChevronDown"),
                Width                 = 10, Height = 10,
                Stretch               = Stretch.Uniform, StrokeThickness = 1.8,
                Margin                = new Thickness(3, 1, 0, 0),
                Visibility            = isActive ? Visibility.Visible : Visibility.Collapsed,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform       = _fileSortDesc ? System.Windows.Media.Transform.Identity : new RotateTransform(180),
            };
            arrow.Stroke = isActive ? activeBrush : mutedBrush;

            var labelTb = new TextBlock
            {
                Text              = label,
                FontWeight        = isActive ? FontWeights.SemiBold : FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground        = isActive ? activeBrush : mutedBrush,
            };
            labelTb.SetResourceReference(TextBlock.FontSizeProperty, "Fs13");

            var content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = ha, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(labelTb);
            content.Children.Add(arrow);

            string capturedKey = sortKey;
            var headerBtn = new Button
            {
                Content                    = content,
                Background                 = Brushes.Transparent,
                BorderThickness            = new Thickness(0),
                Cursor                     = Cursors.Hand,
                HorizontalAlignment        = ha,
                HorizontalContentAlignment = ha,
                Padding                    = new Thickness(8, 4, 8, 4),
                Margin                     = new Thickness(ha == System.Windows.HorizontalAlignment.Right ? 0 : 4, 0,
                                                           ha == System.Windows.HorizontalAlignment.Right ? 4 : 0, 0),
                IsTabStop                  = false,
                FocusVisualStyle           = null,
                MinHeight                  = 26,
                ToolTip                    = label + " 정렬",
            };
            // The custom template drops the standard button chrome and keeps only background,
            // padding, rounded corners and content alignment, so hover shows only as the text and
            // arrow recoloring below.
            headerBtn.Template = MakeTransparentTemplate();
            // isActive is fixed when the header is built, so the active header keeps the primary
            // brush through hover and leave.
            headerBtn.MouseEnter += (_, _) =>
            {
                labelTb.Foreground = isActive ? activeBrush : textBrush;
                arrow.Stroke = isActive ? activeBrush : textBrush;
            };
            headerBtn.MouseLeave += (_, _) =>
            {
                labelTb.Foreground = isActive ? activeBrush : mutedBrush;
                arrow.Stroke = isActive ? activeBrush : mutedBrush;
            };
            headerBtn.Click += (_, _) => ToggleFileSort(capturedKey);
            Grid.SetColumn(headerBtn, col); Grid.SetRow(headerBtn, 0);
            tg.Children.Add(headerBtn);
        }

        // Only name, size and date are sortable; the checkbox, icon and save columns have no
        // header.
        AppendSortHeader("파일명",   "name", 2, System.Windows.HorizontalAlignment.Left);
        AppendSortHeader("크기", "size", 3, System.Windows.HorizontalAlignment.Left);
        AppendSortHeader("날짜", "date", 4, System.Windows.HorizontalAlignment.Left);

        for (int i = 0; i < sorted.Count; i++)
        {
            var capturedItem = sorted[i];

            // 행 높이
            tg.RowDefinitions.Add(new RowDefinition { Height = new GridLength(rowH) });
            int row = i + 1;

            // Background layers are added first so later children draw over them. rowSelBg carries
            // the selection tint, and UpdateFileRowSelBg changes it in place on toggle.
            var rowSelBg = new Border { CornerRadius = new CornerRadius(0), IsHitTestVisible = false };
            if (_selectedIds.Contains(capturedItem.MessageId))
                rowSelBg.SetResourceReference(Border.BackgroundProperty, "PrimarySoftBrush");
            else
                rowSelBg.Background = Brushes.Transparent;
            Grid.SetColumnSpan(rowSelBg, 6); Grid.SetRow(rowSelBg, row);
            tg.Children.Add(rowSelBg);

            var rowHover = new Border { CornerRadius = new CornerRadius(0), IsHitTestVisible = false };
            Grid.SetColumnSpan(rowHover, 6); Grid.SetRow(rowHover, row);
            tg.Children.Add(rowHover);

            // Dividers go under every row except the last; the table's outer border closes the
            // bottom.
            if (i < sorted.Count - 1)
            {
                var divLine = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0) };
                divLine.Opacity = 0.72;
                divLine.IsHitTestVisible = false;
                divLine.SetResourceReference(Border.BackgroundProperty, "LineBrush");
                Grid.SetColumnSpan(divLine, 6); Grid.SetRow(divLine, row);
                tg.Children.Add(divLine);
            }

            var checkboxBorder = MakeCheckboxBorder(_selectedIds.Contains(capturedItem.MessageId));
            Grid.SetColumn(checkboxBorder, 0); Grid.SetRow(checkboxBorder, row);
            tg.Children.Add(checkboxBorder);

            // The checkbox toggles selection on a plain click. It updates its own look and the row
            // tint in place without rebuilding the table, and marks the event handled.
            checkboxBorder.MouseLeftButtonUp += (s, e) =>
            {
                ToggleSelection(capturedItem.MessageId);
                UpdateFileRowCheckbox(checkboxBorder, capturedItem.MessageId);
                UpdateFileRowSelBg(rowSelBg, capturedItem.MessageId);
                e.Handled = true;
            };
            checkboxBorder.IsHitTestVisible = true;
            checkboxBorder.Cursor = Cursors.Hand;

            var iconPath = new Path
            {
                Data              = (System.Windows.Media.Geometry)FindResource("IconFileText"),
                Width             = 15, Height              = 15,
                Stretch           = Stretch.Uniform, StrokeThickness = 1.5,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible  = false,
            };
            iconPath.SetResourceReference(Shape.StrokeProperty, "TextMutedBrush");
            var iconBorder = new Border
            {
                Child               = iconPath,
                Width               = 32, Height              = 32,
                CornerRadius        = new CornerRadius(7),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
                IsHitTestVisible    = false,
            };
            iconBorder.SetResourceReference(Border.BackgroundProperty, "PanelSoftBrush");
            Grid.SetColumn(iconBorder, 1); Grid.SetRow(iconBorder, row);
            tg.Children.Add(iconBorder);

            // Every text element in the row ignores hits, so clicks fall through to rowClickArea.
            var nameTbXml = new TextBlock
            {
                Text              = capturedItem.Att.Name,
                FontWeight        = FontWeights.Medium,
                TextTrimming      = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                TextAlignment        = TextAlignment.Left,
                Margin            = new Thickness(12, 0, 12, 0),
                IsHitTestVisible  = false,
            };
            nameTbXml.SetResourceReference(TextBlock.FontSizeProperty, "Fs13");
            nameTbXml.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            Grid.SetColumn(nameTbXml, 2); Grid.SetRow(nameTbXml, row);
            tg.Children.Add(nameTbXml);

            var sizeTb = new TextBlock
            {
                Text              = capturedItem.Att.SizeDisplay ?? "",
                TextAlignment        = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin            = new Thickness(12, 0, 12, 0),
                IsHitTestVisible  = false,
            };
            sizeTb.SetResourceReference(TextBlock.FontSizeProperty, "Fs13");
            sizeTb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            Grid.SetColumn(sizeTb, 3); Grid.SetRow(sizeTb, row);
            tg.Children.Add(sizeTb);

            var dateText = new TextBlock
            {
                Text         = capturedItem.CreatedAt.ToString("yyyy-MM-dd"),
                TextAlignment   = TextAlignment.Left,
                IsHitTestVisible = false,
            };
            dateText.SetResourceReference(TextBlock.FontSizeProperty, "Fs11");
            dateText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            var expireText = new TextBlock
            {
                Text         = $"만료 {capturedItem.CreatedAt.AddDays(30):yyyy-MM-dd}",
                TextAlignment   = TextAlignment.Left,
                IsHitTestVisible = false,
            };
            expireText.SetResourceReference(TextBlock.FontSizeProperty, "Fs11");
            expireText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            var dateStack = new StackPanel
            {
                VerticalAlignment   = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin              = new Thickness(12, 0, 10, 0),
                IsHitTestVisible    = false,
            };
            dateStack.Children.Add(dateText);
            dateStack.Children.Add(expireText);
            Grid.SetColumn(dateStack, 4); Grid.SetRow(dateStack, row);
            tg.Children.Add(dateStack);

            var downloadPath = new Path
            {
                Data              = (System.Windows.Media.Geometry)FindResource("IconDownload"),
                Width             = 14, Height              = 14,
                Stretch           = Stretch.Uniform, StrokeThickness = 1.6,
                IsHitTestVisible  = false,
            };
            downloadPath.SetResourceReference(Shape.StrokeProperty, "TextMutedBrush");
            var saveBtn = new Button
            {
                Style               = (Style)FindResource("IconButton"),
                Width               = 32, Height              = 32,
                VerticalAlignment   = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                ToolTip             = "다른 이름으로 저장",
                Content             = downloadPath,
            };
            // Marks the click handled and runs the save dialog for this item alone, whatever the
            // multi-selection holds.
            saveBtn.Click += async (_, e) =>
            {
                e.Handled = true;
                await OpenOrDownloadAsync(capturedItem);
            };
            Grid.SetColumn(saveBtn, 5); Grid.SetRow(saveBtn, row);
            tg.Children.Add(saveBtn);

            var capturedCheckbox = checkboxBorder;
            var capturedSelBg = rowSelBg;
            // A transparent layer over columns 1–4, added after the text so it receives clicks and
            // carries the context menu; the checkbox and save columns lie outside it. Its
            // Transparent background is what makes it hit-testable, because a null background
            // would let clicks through.
            var rowClickArea = new Border
            {
                Background       = Brushes.Transparent,
                IsHitTestVisible = true,
            };
            Grid.SetColumn(rowClickArea, 1);
            Grid.SetColumnSpan(rowClickArea, 4);
            Grid.SetRow(rowClickArea, row);
            tg.Children.Add(rowClickArea);

            // Handled in the preview stage, so Ctrl+click toggles selection before anything else
            // reacts. Plain clicks return unhandled.
            rowClickArea.PreviewMouseLeftButtonDown += (s, e) =>
            {
                if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
                ToggleSelection(capturedItem.MessageId);
                UpdateFileRowCheckbox(capturedCheckbox, capturedItem.MessageId);
                UpdateFileRowSelBg(capturedSelBg, capturedItem.MessageId);
                e.Handled = true;
            };

            rowClickArea.ContextMenu = MakeItemContextMenu(capturedItem);

            // An expired row (30 days after upload) has its name moved into a stack with an expiry
            // tag. Size, date and icon are dimmed and saving is disabled. The row keeps the full
            // context menu, unlike an expired image card.
            if (capturedItem.CreatedAt.AddDays(30) < DateTime.Now)
            {
                // The TextBlock already has the grid as its parent. It must be removed before
                // nameContainer adopts it, or WPF throws because an element cannot have two
                // parents.
                tg.Children.Remove(nameTbXml);
                nameTbXml.TextDecorations = TextDecorations.Strikethrough;
                var expireTag = new TextBlock
                {
                    Text              = "만료됨",
                    FontSize          = 10,
                    FontWeight        = FontWeights.SemiBold,
                    IsHitTestVisible  = false,
                    Margin            = new Thickness(12, 1, 0, 0),
                };
                expireTag.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                var nameContainer = new StackPanel
                {
                    VerticalAlignment   = VerticalAlignment.Center,
                    IsHitTestVisible    = false,
                };
                nameContainer.Children.Add(nameTbXml);
                nameContainer.Children.Add(expireTag);
                Grid.SetColumn(nameContainer, 2); Grid.SetRow(nameContainer, row);
                tg.Children.Add(nameContainer);
                sizeTb.Opacity = 0.45; dateStack.Opacity = 0.45; iconBorder.Opacity = 0.45;
                saveBtn.IsEnabled = false;
            }

            // Rows being deleted lose all input and get a translucent overlay across all six
            // columns.
            if (_deletingIds.Contains(capturedItem.MessageId))
            {
                checkboxBorder.IsHitTestVisible = false;
                rowClickArea.IsHitTestVisible = false;
                saveBtn.IsEnabled = false;
                var deleteOverlay = new TextBlock
                {
                    Text              = "삭제 중...",
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible  = false,
                };
                deleteOverlay.SetResourceReference(TextBlock.FontSizeProperty, "Fs13");
                deleteOverlay.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                var overlay = new Border
                {
                    Background        = new SolidColorBrush(Color.FromArgb(100, 0, 0, 0)),
                    IsHitTestVisible  = false,
                    Child             = deleteOverlay,
                };
                Grid.SetColumnSpan(overlay, 6); Grid.SetRow(overlay, row);
                tg.Children.Add(overlay);
            }
        }

        // Wraps the table in a 1-px outlined panel before adding it to the file area.
        var fileBorder = new Border
        {
            Child        = tg,
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
        };
        fileBorder.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        fileBorder.SetResourceReference(Border.BackgroundProperty, "PanelBrush");

        FilePanel.Children.Add(fileBorder);
    }

    /// <summary>
    /// Returns a lazily ordered sequence. Name and size ties fall back to newest first in both
    /// directions, and date ties fall back to name A to Z. Names compare by current culture,
    /// ignoring case. For example, two files of equal size list the newer one first whether size is
    /// ascending or descending.
    /// </summary>
    private IEnumerable<FileItem> ApplyFileSort(IEnumerable<FileItem> items)
    {
        var cmp = StringComparer.CurrentCultureIgnoreCase;
        var q = _fileSort switch
        {
            "name" => _fileSortDesc ? items.OrderByDescending(f => f.Att.Name, cmp).ThenByDescending(f => f.CreatedAt)
                                    : items.OrderBy(f => f.Att.Name, cmp).ThenByDescending(f => f.CreatedAt),
            "size" => _fileSortDesc ? items.OrderByDescending(f => f.Att.Size).ThenByDescending(f => f.CreatedAt)
                                    : items.OrderBy(f => f.Att.Size).ThenByDescending(f => f.CreatedAt),
            _      => _fileSortDesc ? items.OrderByDescending(f => f.CreatedAt).ThenBy(f => f.Att.Name, cmp)
                                    : items.OrderBy(f => f.CreatedAt).ThenBy(f => f.Att.Name, cmp),
        };
        return q;
    }

    /// <summary>
    /// Clicking the active column flips its direction, and a new column starts descending. From
    /// date descending, clicking date gives date ascending; clicking name then gives name
    /// descending.
    /// </summary>
    private void ToggleFileSort(string col)
    {
        if (_fileSort == col) _fileSortDesc = !_fileSortDesc;
        else { _fileSort = col; _fileSortDesc = true; }
        RenderFiles();
    }

    /// <summary>
    /// Builds a button template in code: a Border bound to the button's Background and Padding with
    /// 6-px corners, holding a ContentPresenter that follows HorizontalContentAlignment and is
    /// centered vertically.
    /// </summary>
    private static ControlTemplate MakeTransparentTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        content.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        border.AppendChild(content);
        t.VisualTree = border;
        return t;
    }

    /// <summary>
    /// Opens an item. Images go to the in-app viewer. Other items are passed to the shell only when
    /// the URL is absolute http or https; any other URL is ignored without a message.
    /// </summary>
    private static void OpenFileItem(FileItem item)
    {
        if (string.IsNullOrWhiteSpace(item.Att.Url)) return;

        if (item.Att.IsImage)
        {
            ImageViewerDialog.Show(item.Att.Url);
            return;
        }

        if (!Uri.TryCreate(item.Att.Url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;

        Process.Start(new ProcessStartInfo(item.Att.Url) { UseShellExecute = true });
    }

    /// <summary>
    /// Only saves: it asks for a destination with a save dialog and downloads there. The suggested
    /// name is sanitized. For "Report.PDF", ext is "pdf", DefaultExt becomes "pdf" and the filter
    /// pairs "*.pdf" with an all-files entry. Cancelling returns without downloading, and download
    /// errors show an alert.
    /// </summary>
    private static async Task OpenOrDownloadAsync(FileItem item)
    {
        if (string.IsNullOrWhiteSpace(item.Att.Url)) return;

        var ext = System.IO.Path.GetExtension(item.Att.Name).TrimStart('.').ToLowerInvariant();
        var dlg = new SaveFileDialog
        {
            FileName = SafeFileName(item.Att.Name),
            Title    = "다른 이름으로 저장",
        };
        if (!string.IsNullOrEmpty(ext))
        {
            dlg.DefaultExt = ext;
            dlg.Filter     = ext.ToUpperInvariant() + " 파일|*." + ext + "|모든 파일|*.*";
        }

        if (dlg.ShowDialog() != true) return;

        try
        {
            await DownloadToFileAsync(item.Att.Url, dlg.FileName);
        }
        catch (Exception ex)
        {
            ConfirmDialog.Alert("오류", "저장 실패: " + ex.Message, "확인", "IconTriangleAlert");
        }
    }

    /// <summary>
    /// Turns an attachment name into a bare file name: directory parts are dropped, invalid
    /// characters removed, and an empty, whitespace, "." or ".." result becomes "download".
    /// Example: "docs/plan?.txt" becomes "plan?.txt", then "plan.txt".
    /// </summary>
    private static string SafeFileName(string name)
    {
        var baseName = System.IO.Path.GetFileName(name ?? "");
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        if (!string.IsNullOrWhiteSpace(baseName) && baseName.IndexOfAny(invalid) >= 0)
        {
            baseName = new string(baseName.Where(c => Array.IndexOf(invalid, c) < 0).ToArray());
        }
        if (string.IsNullOrWhiteSpace(baseName) || baseName is "." or "..")
        {
            baseName = "download";
        }
        return baseName;
    }

    /// <summary>
    /// One static HttpClient is shared by every download rather than created per call.
    /// </summary>
    private static readonly HttpClient _downloadClient = new();
    /// <summary>
    /// Reads the whole response into memory and then writes it out, replacing any existing file at
    /// destPath. A non-success status makes GetByteArrayAsync throw, and both callers catch that.
    /// </summary>
    private static async Task DownloadToFileAsync(string url, string destPath)
    {
        var bytes = await _downloadClient.GetByteArrayAsync(url);
        await File.WriteAllBytesAsync(destPath, bytes);
    }

    /// <summary>
    /// Adds the id if it is absent and removes it if present.
    /// </summary>
    private void ToggleSelection(string messageId)
    {
        if (_selectedIds.Contains(messageId))
            _selectedIds.Remove(messageId);
        else
            _selectedIds.Add(messageId);
    }

    /// <summary>
    /// Creates the 20-px checkbox look: filled with a white check when selected, outlined
    /// otherwise. It ignores hits by default; the file table turns hit testing on for its own
    /// checkboxes.
    /// </summary>
    private Border MakeCheckboxBorder(bool isSelected)
    {
        var border = new Border
        {
            Width = 20, Height = 20,
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        if (isSelected)
        {
            border.SetResourceReference(Border.BackgroundProperty, "PrimaryBrush");
            border.BorderThickness = new Thickness(0);
            var checkIcon = new System.Windows.Shapes.Path
            {
                Data = (System.Windows.Media.Geometry)FindResource("IconCheck"),
                Width = 10, Height = 10, Stretch = Stretch.Uniform,
                StrokeThickness = 2.0, Stroke = Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            border.Child = checkIcon;
        }
        else
        {
            border.Background = Brushes.Transparent;
            border.BorderThickness = new Thickness(1.5);
            border.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        }
        return border;
    }

    /// <summary>파일 목록 행의 선택 상태에 맞춰 체크박스의 배경과 아이콘을 갱신합니다.</summary>
    private void UpdateFileRowCheckbox(Border checkboxBorder, string messageId)
    {
        // Updates the existing checkbox in place instead of redrawing the panel, so other rows
        // keep their current elements.
        bool isSelected = _selectedIds.Contains(messageId);
        checkboxBorder.BorderThickness = isSelected ? new Thickness(0) : new Thickness(1.5);

        if (isSelected)
        {
            checkboxBorder.SetResourceReference(Border.BackgroundProperty, "PrimaryBrush");
            // A selected box has no border, so the border brush reference is dropped.
            checkboxBorder.ClearValue(Border.BorderBrushProperty);
            var checkIcon = new System.Windows.Shapes.Path
            {
                Data = (System.Windows.Media.Geometry)FindResource("IconCheck"),
                Width = 10, Height = 10, Stretch = Stretch.Uniform,
                StrokeThickness = 2.0, Stroke = Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            checkboxBorder.Child = checkIcon;
        }
        else
        {
            checkboxBorder.Background = Brushes.Transparent;
            checkboxBorder.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            checkboxBorder.Child = null;
        }
    }

    /// <summary>파일 행의 선택 배경(PrimarySoft) 표시를 갱신합니다.</summary>
    private void UpdateFileRowSelBg(Border rowSelBg, string messageId)
    {
        if (_selectedIds.Contains(messageId))
            rowSelBg.SetResourceReference(Border.BackgroundProperty, "PrimarySoftBrush");
        else
        {
            rowSelBg.ClearValue(Border.BackgroundProperty);
            rowSelBg.Background = Brushes.Transparent;
        }
    }

    /// <summary>이미지 카드의 선택 상태(테두리, 체크박스)를 갱신합니다.</summary>
    private void UpdateImageCardSelection(Border card, Border checkboxBorder, string messageId)
    {
        // Uses the same trade as AppendImageGrid, a 2-px border plus 2-px margin against a 4-px
        // margin, to keep the card's footprint constant. The check content is rebuilt through
        // UpdateFileRowCheckbox and shown only while selected.
        bool isSelected = _selectedIds.Contains(messageId);
        if (isSelected)
        {
            card.SetResourceReference(Border.BorderBrushProperty, "PrimaryBrush");
            card.BorderThickness = new Thickness(2);
            card.Margin = new Thickness(2);
        }
        else
        {
            card.ClearValue(Border.BorderBrushProperty);
            card.BorderThickness = new Thickness(0);
            card.Margin = new Thickness(4);
        }
        UpdateFileRowCheckbox(checkboxBorder, messageId);
        checkboxBorder.Visibility = isSelected ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Saves the targets. A single item goes through the save-as dialog; several are written one
    /// after another into a chosen folder under sanitized names. Two items with the same name map
    /// to the same path, and the later download replaces the earlier file. An empty list or a
    /// cancelled dialog does nothing.
    /// </summary>
    private async Task ExecuteSaveSelected(IEnumerable<FileItem> targets)
    {
        var list = targets.ToList();
        if (list.Count == 0) return;

        if (list.Count == 1)
        {
            await OpenOrDownloadAsync(list[0]);
            return;
        }

        var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "저장할 폴더를 선택하세요" };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        string folder = dlg.SelectedPath;
        foreach (var item in list)
        {
            try
            {
                // Each item gets its own try, so one failed download does not stop the rest.
                var path = System.IO.Path.Combine(folder, SafeFileName(item.Att.Name));
                await DownloadToFileAsync(item.Att.Url, path);
            }
            catch { /* 개별 실패는 무시하고 계속 */ }
        }
    }

    /// <summary>
    /// Deletes the targets after confirmation. It returns false on empty input or cancel, and true
    /// once the loop has run, even when some items failed; an alert then lists the failures.
    /// </summary>
    private async Task<bool> ExecuteDeleteSelected(IEnumerable<FileItem> targets)
    {
        var list = targets.ToList();
        if (list.Count == 0) return false;

        // A single item is named in the prompt, while several are only counted.
        var msg = list.Count == 1
            ? "\'" + list[0].Att.Name + "\' 을(를) 삭제하시겠습니까?"
            : $"{list.Count}개 파일을 삭제하시겠습니까?";
        if (!ConfirmDialog.Show("파일 삭제", msg, "삭제", "IconTrash2", true))
            return false;

        var app = (App)Application.Current;
        // A set, so an id listed twice is marked and reported once. Failed ids are removed from
        // it, so only deleted ids reach the view model.
        var ids = list.Select(x => x.MessageId).ToHashSet();

        // The items are marked and dropped from the selection, and the panel is re-rendered, so
        // they show the deleting overlay while the calls below run.
        foreach (var id in ids) _deletingIds.Add(id);
        _selectedIds.ExceptWith(ids);
        RenderFiles();

        // Items are deleted one after another. An item whose storage or message call fails stays in
        // the local list and is reported once the loop ends.
        var failedNames = new List<string>();
        foreach (var item in list)
        {
            try
            {
                // Both calls must succeed for the item to leave _all; an exception from either one
                // sends it to the failed list.
                await R2UploadService.DeleteAsync(item.Att.Url);
                await app.Supabase.UpdateMemoContentAsync(item.MessageId, "--", true);
            }
            catch
            {
                _deletingIds.Remove(item.MessageId);
                ids.Remove(item.MessageId);
                failedNames.Add(item.Att.Name);
                continue;
            }
            _deletingIds.Remove(item.MessageId);
            // Only successful deletions leave the flat list; failed items stay visible.
            _all.RemoveAll(f => f.MessageId == item.MessageId);
        }

        // After the loop the files are redrawn without the deleted items and the counts are
        // recalculated. The tree is then redrawn, so a room emptied by the deletion disappears
        // from it.
        RenderFiles();
        foreach (var proj in _tree)
        {
            proj.Count = _all.Count(f => f.ProjectId == proj.Id);
            foreach (var folder in proj.Folders)
            {
                folder.Count = _all.Count(f => f.FolderId == folder.Id);
                foreach (var room in folder.Rooms)
                    room.Count = _all.Count(f => f.RoomId == room.Id);
            }
        }
        RenderTree();
        await UpdateStorageUsageAsync();
        // Only ids that were actually deleted are passed, because failures were removed from ids.
        app.MainVm?.RemoveMessagesById(ids);

        if (failedNames.Count > 0)
            ConfirmDialog.Alert("오류", "삭제 실패: " + string.Join(", ", failedNames), "확인", "IconTriangleAlert");

        return true;
    }

    /// <summary>리소스 키로 아이콘 Path를 생성해 반환합니다.</summary>
    private Path MakeMenuIcon(string resourceKey, Brush? stroke = null)
    {
        // When no stroke is given, the muted theme brush is used.
        return new Path
        {
            Data              = (System.Windows.Media.Geometry)FindResource(resourceKey),
            Width             = 13, Height              = 13,
            Stretch           = Stretch.Uniform,
            Stroke            = stroke ?? (Brush)FindResource("TextMutedBrush"),
            StrokeThickness   = 1.5,
            Fill              = Brushes.Transparent,
            StrokeLineJoin    = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap  = PenLineCap.Round,
        };
    }

    /// <summary>
    /// Builds the full item menu with save and delete. Both act on the whole multi-selection when
    /// the clicked item belongs to it, and on this item alone otherwise. With A and B selected,
    /// right-clicking B targets both, while right-clicking C targets only C.
    /// </summary>
    private ContextMenu MakeItemContextMenu(FileItem item)
    {
        var ctxMenu = new ContextMenu();

        var saveItem = new MenuItem
        {
            Header = "저장",
            Icon   = MakeMenuIcon("IconDownload"),
        };
        saveItem.Click += async (_, _) =>
        {
            // The Where is lazy over _all, but ExecuteSaveSelected calls ToList at once, so the
            // targets are fixed before any await.
            var targets = _selectedIds.Contains(item.MessageId)
                ? _all.Where(f => _selectedIds.Contains(f.MessageId))
                : Enumerable.Repeat(item, 1);
            await ExecuteSaveSelected(targets);
        };

        Brush deleteFg = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // #EF4444
        var deleteItem = new MenuItem
        {
            Header     = "삭제",
            Foreground = deleteFg,
            Icon       = MakeMenuIcon("IconTrash2", deleteFg),
        };
        deleteItem.Click += async (_, _) =>
        {
            var targets = _selectedIds.Contains(item.MessageId)
                ? _all.Where(f => _selectedIds.Contains(f.MessageId))
                : Enumerable.Repeat(item, 1);
            await ExecuteDeleteSelected(targets);
        };

        ctxMenu.Items.Add(saveItem);
        ctxMenu.Items.Add(new Separator());
        ctxMenu.Items.Add(deleteItem);
        return ctxMenu;
    }
    /// 만료된 파일용: 삭제만 허용
    private ContextMenu MakeExpiredContextMenu(FileItem item)
    {
        var ctxMenu = new ContextMenu();

        Brush deleteFg = new SolidColorBrush(Color.FromRgb(239, 68, 68));
        var deleteItem = new MenuItem
        {
            Header     = "삭제",
            Foreground = deleteFg,
            Icon       = MakeMenuIcon("IconTrash2", deleteFg),
        };
        // Same target rule as MakeItemContextMenu, so a selection that also holds unexpired items
        // deletes those too.
        deleteItem.Click += async (_, _) =>
        {
            var targets = _selectedIds.Contains(item.MessageId)
                ? _all.Where(f => _selectedIds.Contains(f.MessageId))
                : Enumerable.Repeat(item, 1);
            await ExecuteDeleteSelected(targets);
        };

        ctxMenu.Items.Add(deleteItem);
        return ctxMenu;
    }

    /// <summary>
    /// Tab buttons carry their tab key in Tag, and a click without a string Tag is ignored.
    /// Switching clears the multi-selection so items on the hidden tab cannot stay selected, then
    /// restyles and redraws.
    /// </summary>
    private void TabBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tab }) return;
        _activeTab = tab;
        _selectedIds.Clear();
        UpdateTabStyle();
        RenderFiles();
    }

    /// <summary>
    /// Highlights the active tab's label and slides the indicator to it.
    /// </summary>
    private void UpdateTabStyle()
    {
        TabImageText.Foreground = _activeTab == "image"
            ? (Brush)FindResource("PrimaryBrush")
            : (Brush)FindResource("TextMutedBrush");
        TabFileText.Foreground = _activeTab == "file"
            ? (Brush)FindResource("PrimaryBrush")
            : (Brush)FindResource("TextMutedBrush");
        TabImageText.FontWeight = _activeTab == "image" ? FontWeights.SemiBold : FontWeights.Normal;
        TabFileText.FontWeight  = _activeTab == "file"  ? FontWeights.SemiBold : FontWeights.Normal;
        UpdateTabIndicator(animate: true);
    }

    /// <summary>
    /// Layout changes move the indicator at once, without animation.
    /// </summary>
    private void TabBarGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        => UpdateTabIndicator(animate: false);

    /// <summary>슬라이딩 인디케이터를 활성 탭 버튼 위치·너비에 맞춥니다.</summary>
    private void UpdateTabIndicator(bool animate)
    {
        var activeBtn = _activeTab == "file" ? TabFileBtn : TabImageBtn;
        // Returns early while the button has no width yet; the Loaded and SizeChanged calls place
        // the indicator later.
        if (activeBtn.ActualWidth <= 0) return;

        // The button's origin relative to TabBarGrid becomes the indicator's X offset.
        var pos  = activeBtn.TransformToAncestor(TabBarGrid).Transform(new Point(0, 0));
        double x = pos.X;
        double w = activeBtn.ActualWidth;
        var dur  = new Duration(TimeSpan.FromMilliseconds(260));
        var ease = new System.Windows.Media.Animation.QuinticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };

        // An animated move glides over 260 ms with a quintic ease-out, from wherever the indicator
        // is to the new width and offset.
        if (animate)
        {
            TabIndicator.BeginAnimation(WidthProperty,
                new System.Windows.Media.Animation.DoubleAnimation(w, dur) { EasingFunction = ease });
            TabIndicatorT.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                new System.Windows.Media.Animation.DoubleAnimation(x, dur) { EasingFunction = ease });
        }
        else
        {
            // Running animations are removed first, because a held animation value outranks the
            // local value, and setting Width or X alone would show no change.
            TabIndicator.BeginAnimation(WidthProperty, null);
            TabIndicator.Width = w;
            TabIndicatorT.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            TabIndicatorT.X = x;
        }
    }

    /// <summary>
    /// Maps a file extension, compared without regard to case, to a MIME type: "PHOTO.JPG" gives
    /// ".jpg" and then "image/jpeg". Unknown or missing extensions give application/octet-stream.
    /// </summary>
    private static string DetectMime(string filePath)
    {
        var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png"            => "image/png",
            ".gif"            => "image/gif",
            ".webp"           => "image/webp",
            ".bmp"            => "image/bmp",
            ".svg"            => "image/svg+xml",
            ".pdf"            => "application/pdf",
            ".txt"            => "text/plain",
            ".zip"            => "application/zip",
            ".json"           => "application/json",
            ".xml"            => "application/xml",
            ".csv"            => "text/csv",
            _                 => "application/octet-stream",
        };
    }

    /// <summary>
    /// Shows a message in place of the file list; RenderFiles reverses the two visibilities when it
    /// has content to show.
    /// </summary>
    private void ShowLoading(string msg)
    {
        LoadingText.Text = msg;
        LoadingPanel.Visibility = Visibility.Visible;
        FileScroll.Visibility   = Visibility.Collapsed;
    }

    /// <summary>
    /// Parses a color string with ColorConverter. Null, empty or unparseable values fall back to
    /// the named theme brush. Gray is used only when that resource exists but is not a Brush,
    /// because FindResource throws for a missing key.
    /// </summary>
    private Brush NodeColorToBrush(string? hex, string fallback)
    {
        if (!string.IsNullOrEmpty(hex))
        {
            try { return new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)); }
            catch { }
        }
        return (FindResource(fallback) as Brush) ?? Brushes.Gray;
    }

    /// <summary>
    /// Builds a 110 × 145 placeholder card of translucent line-colored blocks in the places of the
    /// image, name and date.
    /// </summary>
    private Border MakeSkeletonCard()
    {
        var img     = new Border { Width = 94, Height = 72, CornerRadius = new CornerRadius(7), Margin = new Thickness(8, 8, 8, 0), Opacity = 0.6 };
        img.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        var name    = new Border { Height = 9, Width = 70, CornerRadius = new CornerRadius(5), Margin = new Thickness(10, 8, 10, 3), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Opacity = 0.5 };
        name.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        var date    = new Border { Height = 8, Width = 45, CornerRadius = new CornerRadius(4), Margin = new Thickness(10, 0, 10, 10), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Opacity = 0.35 };
        date.SetResourceReference(Border.BackgroundProperty, "LineBrush");

        var stack = new StackPanel { Width = 110 };
        stack.Children.Add(img);
        stack.Children.Add(name);
        stack.Children.Add(date);

        var card = new Border
        {
            Width   = 110, Height = 145,
            CornerRadius = new CornerRadius(14),
            ClipToBounds  = true,
            Child   = stack,
            Opacity = 0.7,
        };
        card.SetResourceReference(Border.BackgroundProperty, "PanelSoftBrush");
        return card;
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
        => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Reloads the attachments while keeping the tree, its expansion and the room selection. Files,
    /// counts and the multi-selection are reset first.
    /// </summary>
    private async void RefreshBtn_Click(object sender, RoutedEventArgs e)
    {
        _allLoaded = false; _all = new(); _selectedIds.Clear();
        ShowTreeLoading("불러오는 중...");
        ShowLoading("채팅방을 선택하세요.");
        await LoadAllFilesAsync();
        // After a successful load, the selected room's files are drawn.
        if (_allLoaded && _selRoomId is not null) RenderFiles();
    }
}
