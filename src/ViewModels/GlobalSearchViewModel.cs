/*
 * Backs a global search launcher: it builds a flat, observable list of result rows from the
 * projects, folders, rooms, shortcuts, commands, tags and message hits held by the main view
 * model, filtered by the active category. With empty text ShowDefault lists a short default set;
 * otherwise RunSearch lists keyword matches, and both clear any expanded groups and select the
 * first row that is not a section header. Project, folder and tag rows expand in place by
 * inserting child rows tagged with a GroupId, and collapse by removing rows with that GroupId.
 * Changes to the main collections, to room properties, to the text, to the filter or to the
 * completed-chat toggle all rebuild the list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.ViewModels;

public partial class GlobalSearchViewModel : ObservableObject
{
    /// <summary>
    /// Source of the collections, the search caches and the navigation calls that every result row
    /// and search goes through.
    /// </summary>
    private readonly MainViewModel _main;
    /// <summary>
    /// Ids of the one project, folder and tag whose children are currently inserted into Results.
    /// Both rebuild paths reset them to null, because clearing Results removes those children.
    /// </summary>
    private string _expandedProjectId;
    private string _expandedFolderId;
    private string _expandedTagId;

    [ObservableProperty] private string _searchText = "";
    /// <summary>
    /// -1 means no row is selected. Every change updates SelectedItem through
    /// OnSelectedIndexChanged.
    /// </summary>
    [ObservableProperty] private int _selectedIndex = -1;
    [ObservableProperty] private SearchResultItem _selectedItem;
    [ObservableProperty] private SearchFilter _activeFilter;
    /// <summary>
    /// Read by IsVisibleRoom and passed to the message and tag searches, so checked rooms and their
    /// messages appear only when this is true.
    /// </summary>
    [ObservableProperty] private bool _includeCompletedChats;
    [ObservableProperty] private bool _showEmptyState;

    public ObservableCollection<SearchResultItem> Results { get; } = new();
    /// <summary>
    /// Assigned from outside. Menu and feature entries are told apart only by their Subtitle value,
    /// which ShowDefault and RunSearch compare against fixed labels.
    /// </summary>
    public System.Collections.Generic.List<SearchResultItem> Commands { get; set; } = new();

    public GlobalSearchViewModel(MainViewModel main, SupabaseService supabase)
    {
        _main = main;
        // Moves the room PropertyChanged handler along with the collection, so that removed rooms
        // stop triggering refreshes and added rooms start.
        _main.ThreadRooms.CollectionChanged += (_, e) =>
        {
            if (e.OldItems != null)
            {
                foreach (var room in e.OldItems.OfType<Models.ThreadRoom>())
                {
                    room.PropertyChanged -= ThreadRoom_PropertyChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (var room in e.NewItems.OfType<Models.ThreadRoom>())
                {
                    room.PropertyChanged += ThreadRoom_PropertyChanged;
                }
            }

            RefreshCurrentResults();
        };
        // Rooms already present before construction raise no CollectionChanged, so they are
        // subscribed here.
        foreach (var room in _main.ThreadRooms)
        {
            room.PropertyChanged += ThreadRoom_PropertyChanged;
        }
        _main.Projects.CollectionChanged += (_, _) => RefreshCurrentResults();
        _main.Folders.CollectionChanged += (_, _) => RefreshCurrentResults();
    }

    private void ThreadRoom_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only these properties change a room row's title, path or visibility (LastMemoChecked
        // feeds IsVisibleRoom), so other property changes do not rebuild the list.
        if (e.PropertyName is "Title" or "LastMemoChecked" or "UncheckedCount" or "Preview" or "UpdatedAt")
            RefreshCurrentResults();
    }

    public void RefreshCurrentResults()
    {
        // While the launcher is closed nothing is rebuilt. The next text or filter change rebuilds
        // the list anyway.
        if (!_main.IsGlobalSearchOpen) return;
        if (string.IsNullOrWhiteSpace(SearchText)) { ShowDefault(); return; }
        RunSearch(SearchText);
    }

    public void CycleFilter(bool reverse = false)
    {
        var order = new[]
        {
            SearchFilter.All, SearchFilter.Project, SearchFilter.Shortcut, SearchFilter.Menu,
            SearchFilter.Feature, SearchFilter.Tag, SearchFilter.Chat
        };
        // Adding order.Length before the modulo keeps the step backwards from index 0
        // non-negative. For example, reverse from All gives (0 - 1 + 7) % 7 = 6, which is Chat,
        // and forward from Chat gives (6 + 1 + 7) % 7 = 0, which is All.
        int idx = System.Array.IndexOf(order, ActiveFilter);
        idx = (idx + (reverse ? -1 : 1) + order.Length) % order.Length;
        ActiveFilter = order[idx];
    }

    partial void OnSearchTextChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) { ShowDefault(); return; }
        RunSearch(value);
    }

    partial void OnSelectedIndexChanged(int value)
    {
        // An index outside Results, including -1, clears SelectedItem instead of throwing.
        SelectedItem = value >= 0 && value < Results.Count ? Results[value] : null;
    }

    partial void OnActiveFilterChanged(SearchFilter value)
    {
        // Only All, Tag and Chat use the message search, so the cache is built for those filters
        // and dropped for the others.
        if (value is SearchFilter.All or SearchFilter.Tag or SearchFilter.Chat)
            _main.BuildSearchCache();
        else
            _main.ClearSearchCache();

        if (string.IsNullOrWhiteSpace(SearchText)) { ShowDefault(); return; }
        RunSearch(SearchText);
    }

    partial void OnIncludeCompletedChatsChanged(bool value)
    {
        if (string.IsNullOrWhiteSpace(SearchText)) { ShowDefault(); return; }
        RunSearch(SearchText);
    }

    /// <summary>
    /// The generated command takes the filter name from the view. Any other string, including null,
    /// selects All.
    /// </summary>
    [RelayCommand]
    private void SetFilter(string filter) => ActiveFilter = filter switch
    {
        "Project" => SearchFilter.Project,
        "Shortcut" => SearchFilter.Shortcut,
        "Menu" => SearchFilter.Menu,
        "Feature" => SearchFilter.Feature,
        "Tag" => SearchFilter.Tag,
        "Chat" => SearchFilter.Chat,
        _ => SearchFilter.All
    };

    public void ShowDefault()
    {
        Results.Clear();
        _expandedProjectId = null;
        _expandedFolderId = null;
        _expandedTagId = null;
        SelectedIndex = -1;
        ShowEmptyState = false;

        // Under All every source is shown. Under a specific filter only that one is shown.
        bool prjOn = ActiveFilter is SearchFilter.All or SearchFilter.Project;
        bool scOn = ActiveFilter is SearchFilter.All or SearchFilter.Shortcut;
        bool menuOn = ActiveFilter is SearchFilter.All or SearchFilter.Menu;
        bool featOn = ActiveFilter is SearchFilter.All or SearchFilter.Feature;

        if (prjOn)
        {
            // Archived projects are left out, and at most 5 are listed.
            var prjs = _main.Projects
                .Where(p => string.IsNullOrEmpty(p.ArchivedAt))
                .Take(5).ToList();
            if (prjs.Any())
            {
                Results.Add(MakeSectionHeader("프로젝트"));
                foreach (var p in prjs) Results.Add(MakeProjectItem(p));
            }
        }

        if (scOn)
        {
            var favs = new System.Collections.Generic.List<SearchResultItem>();
            // Up to 5 from each of the four shortcut sources, in shell, folder, file, URL order,
            // so the section has at most 20 rows.
            favs.AddRange(SettingsService.LoadShellShortcuts().Take(5).Select(MakeShellShortcutItem));
            favs.AddRange(SettingsService.LoadFolderShortcuts().Take(5).Select(MakeFolderShortcutItem));
            favs.AddRange(SettingsService.LoadFileShortcuts().Take(5).Select(MakeFileShortcutItem));
            favs.AddRange(_main.UrlShortcuts.Take(5).Select(MakeUrlShortcutItem));
            if (favs.Any())
            {
                Results.Add(MakeSectionHeader("실행"));
                foreach (var f in favs) Results.Add(f);
            }
        }

        if (menuOn)
        {
            // Menu and feature commands are listed in full, with no cap.
            var menuCmds = Commands.Where(c => c.Subtitle == "메뉴").ToList();
            if (menuCmds.Any())
            {
                Results.Add(MakeSectionHeader("메뉴"));
                foreach (var c in menuCmds) Results.Add(c);
            }
        }

        if (featOn)
        {
            var featCmds = Commands.Where(c => c.Subtitle == "기능").ToList();
            if (featCmds.Any())
            {
                Results.Add(MakeSectionHeader("기능"));
                foreach (var c in featCmds) Results.Add(c);
            }
        }

        // Tags appear in the default list only under the Tag filter itself, never under All.
        if (ActiveFilter == SearchFilter.Tag)
        {
            TagService.EnsureLoaded();
            var allTags = TagService.Items.ToList();
            if (allTags.Count > 0)
            {
                Results.Add(MakeSectionHeader("태그"));
                foreach (var t in allTags) Results.Add(MakeTagItem(t));
            }
        }

        // Starting from -1 and moving forward picks the first row that is not a header. If every
        // row is a header, or the list is empty, the result is -1.
        SelectedIndex = NextSelectable(-1, 1);
    }

    private void RunSearch(string keyword)
    {
        Results.Clear();
        _expandedProjectId = null;
        _expandedFolderId = null;
        _expandedTagId = null;
        SelectedIndex = -1;
        // Matches use the trimmed keyword and ignore case. Unlike ShowDefault, no section headers
        // are added here.
        string kw = keyword.Trim();

        bool prjOn = ActiveFilter is SearchFilter.All or SearchFilter.Project;
        bool scOn = ActiveFilter is SearchFilter.All or SearchFilter.Shortcut;
        bool menuOn = ActiveFilter is SearchFilter.All or SearchFilter.Menu;
        bool featOn = ActiveFilter is SearchFilter.All or SearchFilter.Feature;

        if (prjOn)
        {
            // The project filter also covers folders and rooms: up to 3 active projects, 3 visible
            // folders and 5 visible rooms whose names contain the keyword.
            foreach (var p in _main.Projects
                .Where(p => string.IsNullOrEmpty(p.ArchivedAt) && p.Name.Contains(kw, System.StringComparison.OrdinalIgnoreCase))
                .Take(3))
            {
                Results.Add(MakeProjectItem(p));
            }

            foreach (var f in _main.Folders
                .Where(f => !IsHidden(f.Name) && f.Name.Contains(kw, System.StringComparison.OrdinalIgnoreCase))
                .Take(3))
            {
                Results.Add(MakeFolderItem(f));
            }

            foreach (var r in _main.ThreadRooms
                .Where(r => IsVisibleRoom(r) && r.Title.Contains(kw, System.StringComparison.OrdinalIgnoreCase))
                .Take(5))
            {
                Results.Add(MakeRoomItem(r));
            }

        }

        // Shortcut priority: Shell, loose Folder, File, URL.
        if (scOn)
        {
            // Each shortcut source contributes at most 3 matches, in the order given by the
            // comment above.
            foreach (var s in SettingsService.LoadShellShortcuts().Where(s => s.Name.Contains(kw, System.StringComparison.OrdinalIgnoreCase)).Take(3))
                Results.Add(MakeShellShortcutItem(s));

            foreach (var f in SettingsService.LoadFolderShortcuts().Where(f => f.DisplayName.Contains(kw, System.StringComparison.OrdinalIgnoreCase)).Take(3))
                Results.Add(MakeFolderShortcutItem(f));

            foreach (var f in SettingsService.LoadFileShortcuts().Where(f => f.DisplayName.Contains(kw, System.StringComparison.OrdinalIgnoreCase)).Take(3))
                Results.Add(MakeFileShortcutItem(f));

            foreach (var u in _main.UrlShortcuts.Where(u => u.DisplayName.Contains(kw, System.StringComparison.OrdinalIgnoreCase)).Take(3))
                Results.Add(MakeUrlShortcutItem(u));
        }

        if (menuOn)
        {
            foreach (var c in Commands.Where(c => c.Subtitle == "메뉴" && c.Title.Contains(kw, System.StringComparison.OrdinalIgnoreCase)).Take(5))
                Results.Add(c);
        }

        if (featOn)
        {
            foreach (var c in Commands.Where(c => c.Subtitle == "기능" && c.Title.Contains(kw, System.StringComparison.OrdinalIgnoreCase)).Take(5))
                Results.Add(c);
        }

        if (ActiveFilter is SearchFilter.All or SearchFilter.Chat)
        {
            // The Chat filter alone allows 50 hits, while under All the chats get 8. Hits in
            // missing or hidden rooms are skipped after the limit is applied, so fewer rows than
            // the limit may appear.
            int chatLimit = ActiveFilter == SearchFilter.Chat ? 50 : 8;
            foreach (var (roomId, memoId, text, _) in _main.SearchMessages(kw, chatLimit, IncludeCompletedChats))
            {
                var room = _main.ThreadRooms.FirstOrDefault(r => r.Id == roomId);
                if (room == null || IsHidden(room.Title)) continue;
                Results.Add(MakeMessageItem(roomId, memoId, BuildMessagePreviewForSearch(text, kw)));
            }
        }

        if (ActiveFilter is SearchFilter.All or SearchFilter.Tag)
        {
            TagService.EnsureLoaded();
            // A leading '#' is dropped so that "#work" matches a tag named "work". A keyword of
            // just "#" leaves tagKw empty, which matches every tag.
            string tagKw = kw.TrimStart('#').Trim();
            var tagQuery = TagService.Items.Where(t => tagKw.Length == 0 || t.Name.Contains(tagKw, System.StringComparison.OrdinalIgnoreCase));
            // Only All caps the tag matches at 8. The Tag filter lists every match.
            if (ActiveFilter == SearchFilter.All)
                tagQuery = tagQuery.Take(8);
            foreach (var t in tagQuery)
                Results.Add(MakeTagItem(t));
        }

        // The empty state shows only after a search with no rows. ShowDefault always clears it.
        ShowEmptyState = Results.Count == 0;
        SelectedIndex = NextSelectable(-1, 1);
    }

    /// <summary>
    /// Walks the list as a ring in direction dir for at most Count steps, skipping headers. For
    /// example, with [header, A, B] and from = -1, dir = 1, the walk visits index 0, a header, and
    /// then returns 1. With only headers it returns -1.
    /// </summary>
    private int NextSelectable(int from, int dir)
    {
        if (Results.Count == 0) return -1;
        int i = from;
        for (int guard = 0; guard < Results.Count; guard++)
        {
            i = (i + dir + Results.Count) % Results.Count;
            if (Results[i].Kind != SearchResultKind.SectionHeader) return i;
        }
        return -1;
    }

    public void MoveUp()
    {
        if (Results.Count == 0) return;
        // With no selection the walk starts at Count, so the first step backwards lands on the
        // last row.
        SelectedIndex = NextSelectable(SelectedIndex >= 0 ? SelectedIndex : Results.Count, -1);
    }

    public void MoveDown()
    {
        if (Results.Count == 0) return;
        SelectedIndex = NextSelectable(SelectedIndex >= 0 ? SelectedIndex : -1, 1);
    }

    /// Run the selected action; returns true if the launcher should close.
    public bool ExecuteSelected()
    {
        // Having nothing to run counts as done, so the launcher closes.
        if (SelectedIndex < 0 || SelectedIndex >= Results.Count) return true;
        var item = Results[SelectedIndex];
        // The action may insert or remove rows, as the toggles do, but ShouldClose is read from
        // the item taken before the call.
        item.Action?.Invoke();
        return item.ShouldClose;
    }

    private void ToggleProject(Models.Project p)
    {
        // Collapsing before the lookup matters because removing another group's rows shifts the
        // project row's index. A project that is not in Results gives IndexOf(null), which is -1,
        // so nothing is inserted.
        if (_expandedProjectId == p.Id) { CollapseProject(); return; }
        CollapseProject();
        var idx = Results.IndexOf(Results.FirstOrDefault(r => r.ItemId == p.Id && r.Kind == SearchResultKind.Project));
        if (idx < 0) return;
        int insertAt = idx + 1;
        var folders = _main.Folders.Where(f => f.ProjectId == p.Id && !IsHidden(f.Name)).ToList();
        // These folder rows have depth 1, so MakeFolderItem makes them expandable and keeps the
        // launcher open when they are run.
        foreach (var f in folders) Results.Insert(insertAt++, MakeFolderItem(f, depth: 1, groupId: p.Id));
        Results[idx].IsExpanded = true;
        _expandedProjectId = p.Id;
    }

    private void CollapseProject()
    {
        if (_expandedProjectId == null) return;
        // Expanded rooms carry the folder's id as their GroupId, not the project's, so the folder
        // must be collapsed first or its rooms would stay behind.
        CollapseFolder();
        var header = Results.FirstOrDefault(r => r.ItemId == _expandedProjectId && r.Kind == SearchResultKind.Project);
        if (header != null) header.IsExpanded = false;
        // The list is copied with ToList before removing, because removing items while enumerating
        // Results would invalidate the enumeration.
        foreach (var item in Results.Where(r => r.GroupId == _expandedProjectId).ToList())
            Results.Remove(item);
        _expandedProjectId = null;
    }

    private void ToggleFolder(Models.Folder f)
    {
        if (_expandedFolderId == f.Id) { CollapseFolder(); return; }
        CollapseFolder();
        var idx = Results.IndexOf(Results.FirstOrDefault(r => r.ItemId == f.Id && r.Kind == SearchResultKind.Folder));
        if (idx < 0) return;
        int insertAt = idx + 1;
        var rooms = _main.ThreadRooms
            .Where(r => r.FolderId == f.Id && IsVisibleRoom(r))
            .ToList();
        // The last inserted room gets IsLastChild set and the others do not.
        for (int ri = 0; ri < rooms.Count; ri++)
            Results.Insert(insertAt++, MakeRoomItem(rooms[ri], depth: 2, groupId: f.Id, isLastChild: ri == rooms.Count - 1));
        Results[idx].IsExpanded = true;
        _expandedFolderId = f.Id;
    }

    private void CollapseFolder()
    {
        if (_expandedFolderId == null) return;
        var header = Results.FirstOrDefault(r => r.ItemId == _expandedFolderId && r.Kind == SearchResultKind.Folder);
        if (header != null) header.IsExpanded = false;
        foreach (var item in Results.Where(r => r.GroupId == _expandedFolderId).ToList())
            Results.Remove(item);
        _expandedFolderId = null;
    }

    private void ToggleTag(Models.TagItem t)
    {
        if (_expandedTagId == t.Id) { CollapseTag(); return; }
        CollapseTag();
        var idx = Results.IndexOf(Results.FirstOrDefault(r => r.ItemId == t.Id && r.Kind == SearchResultKind.Tag));
        if (idx < 0) return;
        int insertAt = idx + 1;
        // Up to 100 tagged messages are inserted. Passing an empty keyword to the preview builder
        // keeps each flattened text whole. Tag groups are tracked apart from project groups, so
        // both can be open at once.
        foreach (var (roomId, memoId, text, _) in _main.SearchByTags(new System.Collections.Generic.List<string> { t.Id }, 100, IncludeCompletedChats))
        {
            var room = _main.ThreadRooms.FirstOrDefault(r => r.Id == roomId);
            if (room == null || IsHidden(room.Title)) continue;
            Results.Insert(insertAt++, MakeMessageItem(roomId, memoId, BuildMessagePreviewForSearch(text, ""), depth: 1, groupId: t.Id));
        }
        Results[idx].IsExpanded = true;
        _expandedTagId = t.Id;
    }

    private void CollapseTag()
    {
        if (_expandedTagId == null) return;
        var header = Results.FirstOrDefault(r => r.ItemId == _expandedTagId && r.Kind == SearchResultKind.Tag);
        if (header != null) header.IsExpanded = false;
        foreach (var item in Results.Where(r => r.GroupId == _expandedTagId).ToList())
            Results.Remove(item);
        _expandedTagId = null;
    }

    private static SearchResultItem MakeSectionHeader(string title)
        => new() { Kind = SearchResultKind.SectionHeader, Title = title, ShouldClose = false };

    /// <summary>
    /// Empty icon or color values fall back to fixed defaults. Running the row expands or collapses
    /// its folders and keeps the launcher open.
    /// </summary>
    private SearchResultItem MakeProjectItem(Models.Project p) => new()
    {
        Kind = SearchResultKind.Project,
        Title = p.Name,
        Subtitle = "프로젝트",
        IconKey = string.IsNullOrEmpty(p.Icon) ? "IconBox" : p.Icon,
        IconColorHex = string.IsNullOrEmpty(p.Color) ? "#3B82F6" : p.Color,
        ItemId = p.Id,
        PreviewLabel = "프로젝트",
        ShouldClose = false,
        CanExpand = true,
        Action = () => ToggleProject(p)
    };

    /// <summary>
    /// Depth decides the behaviour. A depth-1 row (under an expanded project) has an empty
    /// subtitle, stays open and toggles its rooms. Any other depth shows the project name, or a
    /// fallback label, and navigates to the folder and closes.
    /// </summary>
    private SearchResultItem MakeFolderItem(Models.Folder f, int depth = 0, string groupId = null)
    {
        var project = _main.Projects.FirstOrDefault(p => p.Id == f.ProjectId);
        return new SearchResultItem
        {
            Kind = SearchResultKind.Folder,
            Title = f.Name,
            Subtitle = depth == 0 ? project?.Name ?? "폴더" : "",
            IconKey = string.IsNullOrEmpty(f.Icon) ? "IconFolder" : f.Icon,
            IconColorHex = string.IsNullOrEmpty(f.Color) ? "#F59E0B" : f.Color,
            ItemId = f.Id,
            Depth = depth,
            GroupId = groupId,
            PreviewLabel = "폴더",
            PreviewDetail = project?.Name,
            ShouldClose = depth != 1,
            CanExpand = depth == 1,
            Action = depth == 1 ? () => ToggleFolder(f) : () => _main.NavigateToFolder(project, f)
        };
    }

    /// <summary>
    /// The action closes the launcher itself before navigating. The project and folder path is
    /// shown as the subtitle only for top-level rows, and is always given as the preview detail.
    /// </summary>
    private SearchResultItem MakeRoomItem(Models.ThreadRoom r, int depth = 0, string groupId = null, bool isLastChild = false)
    {
        var folder = _main.Folders.FirstOrDefault(f => f.Id == r.FolderId);
        var project = _main.Projects.FirstOrDefault(p => p.Id == r.ProjectId);
        return new SearchResultItem
        {
            Kind = SearchResultKind.Room,
            Title = r.Title,
            Subtitle = depth == 0 ? BuildPath(project?.Name, folder?.Name) : "",
            IconKey = "IconMessageSquare",
            Depth = depth,
            GroupId = groupId,
            IsLastChild = isLastChild,
            PreviewLabel = "채팅방",
            PreviewDetail = BuildPath(project?.Name, folder?.Name),
            Action = () => { _main.IsGlobalSearchOpen = false; _main.NavigateToRoom(r); }
        };
    }

    private SearchResultItem MakeTagItem(Models.TagItem t) => new()
    {
        Kind = SearchResultKind.Tag,
        Title = "#" + t.Name,
        Subtitle = "태그",
        IconKey = "IconHash",
        IconColorHex = string.IsNullOrEmpty(t.Color) ? "#888888" : t.Color,
        ItemId = t.Id,
        PreviewLabel = "태그",
        ShouldClose = false,
        CanExpand = true,
        Action = () => ToggleTag(t)
    };

    private SearchResultItem MakeFavoriteRoomItem(Models.ThreadRoom r) => new()
    {
        Kind = SearchResultKind.Room,
        Title = r.Title,
        Subtitle = "즐겨찾기",
        IconKey = "IconStar",
        Action = () => _main.NavigateToRoom(r)
    };

    /// <summary>
    /// The URL is opened through the shell's default handler. Any exception from the launch is
    /// caught inside the action.
    /// </summary>
    private static SearchResultItem MakeUrlShortcutItem(Models.UrlShortcut u) => new()
    {
        Kind = SearchResultKind.Command,
        Title = u.DisplayName,
        Subtitle = "URL",
        IconKey = "IconGlobe",
        PreviewLabel = "URL",
        PreviewDetail = u.Url,
        Action = () =>
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = u.Url, UseShellExecute = true }); }
            catch { }
        }
    };

    private static SearchResultItem MakeFileShortcutItem(Models.FileShortcut f) => new()
    {
        Kind = SearchResultKind.Command,
        Title = f.DisplayName,
        Subtitle = "파일",
        IconKey = "IconExternalLink",
        PreviewLabel = "파일 바로가기",
        PreviewDetail = f.Path,
        Action = () => FileShortcutRunner.Run(f, null)
    };

    private static SearchResultItem MakeFolderShortcutItem(Models.FolderShortcut f) => new()
    {
        Kind = SearchResultKind.Command,
        Title = f.DisplayName,
        Subtitle = "폴더",
        IconKey = "IconFolder",
        IconColorHex = "#F59E0B",
        PreviewLabel = "폴더 바로가기",
        PreviewDetail = f.Path,
        Action = () => FolderShortcutRunner.Run(f, null)
    };

    /// <summary>
    /// A shell shortcut with an empty name is titled by its command preview. The search, however,
    /// still matches on Name.
    /// </summary>
    private static SearchResultItem MakeShellShortcutItem(Models.ShellShortcut s) => new()
    {
        Kind = SearchResultKind.Command,
        Title = string.IsNullOrEmpty(s.Name) ? s.CommandPreview : s.Name,
        Subtitle = "Shell",
        IconKey = "IconTerminal",
        PreviewLabel = "Shell 명령어",
        PreviewDetail = s.CommandPreview,
        Action = () => ShellShortcutRunner.Run(s, null, false)
    };

    /// <summary>
    /// A name counts as hidden when it both starts and ends with "__" and is longer than 4
    /// characters. For example, "__x__" is hidden, while "____" is not.
    /// </summary>
    private static bool IsHidden(string name)
        => name != null && name.Length > 4 && name.StartsWith("__") && name.EndsWith("__");

    /// <summary>
    /// A room is hidden when its title is hidden, or when LastMemoChecked is true and completed
    /// chats are excluded.
    /// </summary>
    private bool IsVisibleRoom(Models.ThreadRoom room)
        => !IsHidden(room.Title) && (IncludeCompletedChats || !room.LastMemoChecked);

    /// Switch to the tag filter and expand the given tag's messages.
    public void OpenTagAndExpand(string tagId)
    {
        // The generated property handlers run only when a value actually changes. If the filter
        // was already Tag, setting it does nothing, so the cache build and ShowDefault are called
        // explicitly as well.
        SearchText = "";
        ActiveFilter = SearchFilter.Tag;
        _main.BuildSearchCache();
        ShowDefault();
        if (string.IsNullOrWhiteSpace(tagId)) return;
        TagService.EnsureLoaded();
        var tag = TagService.Items.FirstOrDefault(x => x.Id == tagId);
        if (tag == null) return;
        // The tag row itself is selected afterwards, not its first message.
        ToggleTag(tag);
        var hit = Results.FirstOrDefault(r => r.ItemId == tag.Id && r.Kind == SearchResultKind.Tag);
        if (hit != null) SelectedIndex = Results.IndexOf(hit);
    }

    /// <summary>
    /// Joins only the non-empty parts. For example, project "A" with no folder gives "A", and both
    /// empty give "".
    /// </summary>
    private static string BuildPath(string project, string folder)
        => string.Join(" › ", new[] { project, folder }.Where(s => !string.IsNullOrEmpty(s)));

    private static string BuildPath(string project, string folder, string room)
        => string.Join(" › ", new[] { project, folder, room }.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>
    /// Flattens the text, and if the keyword first appears after index 24, cuts the front so the
    /// preview opens one word before the word holding the match, marked with "...". If there is no
    /// match, or the keyword is empty, the whole flattened text is returned.
    /// </summary>
    public static string BuildMessagePreviewForSearch(string text, string keyword)
    {
        string flat = CollapseWhitespace(text);
        string kw = keyword.Trim();
        if (flat.Length == 0 || kw.Length == 0) return flat;
        int pos = flat.IndexOf(kw, System.StringComparison.OrdinalIgnoreCase);
        if (pos < 0 || pos <= 24) return flat;

        // Trace for "one two three four five six seven keyword rest" with keyword "keyword": pos =
        // 34, wordStart = 34, gapStart = 33, prevWordStart = 28, so the result is "...seven
        // keyword rest".
        int wordStart = pos;
        while (wordStart > 0 && !char.IsWhiteSpace(flat[wordStart - 1])) wordStart--;
        int gapStart = wordStart;
        while (gapStart > 0 && char.IsWhiteSpace(flat[gapStart - 1])) gapStart--;
        int start = wordStart;
        // Because the text is trimmed, gapStart is 0 only when the match lies in the first word.
        // Then start stays 0 and the whole text follows the "...".
        if (gapStart > 0)
        {
            int prevWordStart = gapStart;
            while (prevWordStart > 0 && !char.IsWhiteSpace(flat[prevWordStart - 1])) prevWordStart--;
            start = prevWordStart;
        }
        return "..." + flat.Substring(start);
    }

    private static string CollapseWhitespace(string value)
    {
        // Only spaces, CR and LF are treated as separators. Runs of them become single spaces, and
        // tabs are kept.
        var parts = value.Replace('\r', ' ').Replace('\n', ' ').Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", parts).Trim();
    }

    private SearchResultItem MakeMessageItem(string roomId, string memoId, string preview, int depth = 0, string groupId = null)
    {
        var room = _main.ThreadRooms.FirstOrDefault(r => r.Id == roomId);
        var folder = room != null ? _main.Folders.FirstOrDefault(f => f.Id == room.FolderId) : null;
        // Archived projects are looked up as well, so hits in archived rooms still show a project,
        // with a prefix marking the project as archived.
        var project = room == null
            ? null
            : _main.Projects.FirstOrDefault(p => p.Id == room.ProjectId)
                ?? _main.ArchivedProjects.FirstOrDefault(p => p.Id == room.ProjectId);
        string projectDisplay = project?.Name;
        if (project != null && !string.IsNullOrEmpty(project.ArchivedAt))
            projectDisplay = "(보관됨) " + projectDisplay;
        return new SearchResultItem
        {
            Kind = SearchResultKind.Message,
            Title = preview,
            Subtitle = BuildPath(projectDisplay, folder?.Name, room?.Title),
            IconKey = "IconMessageSquare",
            ItemId = memoId,
            GroupId = groupId ?? roomId,
            Depth = depth,
            Action = () => _main.JumpToMessageAsync(roomId, memoId)
        };
    }
}
