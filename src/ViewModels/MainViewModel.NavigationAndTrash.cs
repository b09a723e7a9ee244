/*
 * Backs the main window's navigation, message pinning and trash panel, and maps database rows into
 * models; GetUpdateNoteLines strips a leading 'v', so "v1.5.0" finds the "1.5.0" notes and an
 * unknown version yields an empty list. Trash data moves from the Supabase loader into TrashItems,
 * then through ApplyTrashFilter into FilteredTrashItems, which feeds the per-type lists and
 * counts. Those lists reflect only the last filter run, so the filter must be reapplied after
 * TrashItems changes. Pin changes go to SettingsService first and are then pushed to the server by
 * SyncSettingsToDb. Restoring a trash item updates the UI before the database calls and rolls the
 * UI back if a call fails.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Wpf;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.Views;

namespace TalkRemind_WPF.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>What's New 내용 (버전별).</summary>
    private static List<string> GetUpdateNoteLines(string version) => version.TrimStart('v') switch
    {
        "1.11.0" => ["날씨 표시 — 상단에서 현재 날씨·기온 확인",
                      "미니 모드 & 항상 위 — 웹·터미널 채팅방 작은 창+상단 고정",
                      "드래그로 메시지 선택",
                      "그 외 사소한 오류 수정"],
        "1.6.0" => ["캘린더 패널 추가 (프로젝트별 일정 관리)",
                      "타이틀바 분리 — 로고/타이틀이 상단으로 이동",
                      "메시지 크게보기 (우클릭, 텍스트 복사)",
                      "폴더 카운트 알약 테마 연동 디자인",
                      "설정창 테마 라이브 미리보기",
                      "그 외 사소한 오류 수정"],
        "1.5.1" => ["업데이트 팝업 내용 줄바꿈 표시",
                      "보조 텍스트 가독성 개선",
                      "그 외 사소한 오류 수정"],
        "1.5.0" => ["메시지 영역 상단 잘림 수정",
                      "사이드바 프로젝트 섹션 디자인 개편",
                      "빠른 체크 클릭 처리 개선",
                      "그 외 사소한 오류 수정"],
        "1.4.6" => ["채팅방 카드 좌측 하이라이트 개선",
                      "PIN 잠금 안정성 개선",
                      "그 외 사소한 오류 수정"],
        "1.4.5" => ["즉시 잠금 버튼 복원 (휴지통 옆)",
                      "업데이트 후 재시작 시 로그인·PIN 창 생략",
                      "업데이트 팝업 표시 개선",
                      "그 외 사소한 오류 수정"],
        "1.4.4" => ["폴더 아이콘·색상 로드 복원",
                      "그 외 사소한 오류 수정"],
        "1.4.3" => ["업데이트 실패 시 오류 메시지 표시",
                      "그 외 사소한 오류 수정"],
        "1.4.2" => ["X 버튼 종료/트레이 토글",
                      "잠금 해제 창 종료 버튼 추가",
                      "그 외 사소한 오류 수정"],
        "1.4.1" => ["채팅방 카드 컴팩트 디자인",
                      "폴더 헤더에 아이콘·색상 표시",
                      "선택 하이라이트 모서리 개선",
                      "그 외 사소한 오류 수정"],
        "1.4.0" => [
            "선택된 채팅방 좌측 하이라이트 라운드 개선",
            "폴더 아이콘·색상이 기기 간 동기화",
            "아이콘 선택 시 타입별 기본값 자동 지정",
        ],
        "1.3.4" => [
            "선택한 채팅방 카드 좌측 포인트 컬러 라인 추가",
            "폴더 트리 펼치기/닫기 애니메이션 개선",
            "한글 입력 중 커서 위치 개선",
            "창 위치·크기 기억",
        ],
        _ => [],
    };

    // ── DB row → Model mapping ──

    private static Project MapProject(ProjectRow r) => new()
    {
        Id = r.Id, Name = r.Name, Icon = r.Icon, Color = r.Color,
        CreatedAt = r.CreatedAt ?? "", DeletedAt = r.DeletedAt, ArchivedAt = r.ArchivedAt
    };

    /// <summary>
    /// A null CreatedAt becomes an empty string, while DeletedAt stays null, so a live folder keeps
    /// no deletion stamp.
    /// </summary>
    private static Folder MapFolder(FolderRow r) => new()
    {
        Id = r.Id, ProjectId = r.ProjectId, Name = r.Name, Icon = r.Icon, Color = r.Color,
        CreatedAt = r.CreatedAt ?? "", DeletedAt = r.DeletedAt
    };

    /// <summary>
    /// CreatedAt and UpdatedAt fall back to an empty string; Pinned and Favorite are copied as they
    /// are.
    /// </summary>
    private static ThreadRoom MapThreadRoom(ThreadRoomRow r) => new()
    {
        Id = r.Id, ProjectId = r.ProjectId, FolderId = r.FolderId, Title = r.Title,
        Pinned = r.Pinned, Favorite = r.Favorite,
        CreatedAt = r.CreatedAt ?? "", UpdatedAt = r.UpdatedAt ?? "", DeletedAt = r.DeletedAt
    };

    // ── 임시 태그 상태 (로드 중 SelectedThreadRoom 교체 시 유실 방지) ──
    internal void SetRoomTagDraft(string roomId, string tagIds)
    {
        // An empty tag string clears the draft instead of storing it, so the dictionary holds only
        // rooms with pending tags.
        if (string.IsNullOrEmpty(tagIds)) _roomTagDrafts.Remove(roomId);
        else _roomTagDrafts[roomId] = tagIds;
        // Only the room being shown pushes the draft into NewMemoTagIds, and the inequality check
        // skips a change notification when the value is already equal.
        if (SelectedThreadRoom?.Id == roomId && NewMemoTagIds != tagIds)
            NewMemoTagIds = tagIds;
    }

    /// <summary>
    /// Room tabs make the back button redundant, so it is hidden in tab mode even when a previous
    /// room exists.
    /// </summary>
    public bool ShowGoBackButton => !UseRoomTab && PreviousThreadRoom is not null;
    /// <summary>
    /// Builds a breadcrumb of project, folder and room title joined by " › ", such as "Alpha ›
    /// Design › Notes", and leaves out any part that cannot be found.
    /// </summary>
    public string PreviousRoomTooltip
    {
        get
        {
            if (PreviousThreadRoom is null) return "";
            var proj = Projects.FirstOrDefault(p => p.Id == PreviousThreadRoom.ProjectId);
            // An empty FolderId means the room sits directly under its project, so no folder
            // lookup is made.
            var folder = string.IsNullOrEmpty(PreviousThreadRoom.FolderId) ? null
                : Folders.FirstOrDefault(f => f.Id == PreviousThreadRoom.FolderId);
            var parts = new List<string>();
            if (proj != null) parts.Add(proj.Name);
            if (folder != null) parts.Add(folder.Name);
            parts.Add(PreviousThreadRoom.Title);
            return string.Join(" › ", parts);
        }
    }

    [RelayCommand]
    private void GoBack()
    {
        // Without a previous room the command does nothing, which matches the hidden button.
        if (PreviousThreadRoom is null) return;
        // The selection runs as a background task so the command returns at once; the label is
        // passed along with it.
        FireAndForget(SelectThreadRoomAsync(PreviousThreadRoom), "GoBack");
    }


    /// <summary>
    /// Refreshes PinnedMessage from the id stored for the current room, using only messages already
    /// loaded in MemoMessages.
    /// </summary>
    private void UpdatePinnedMessage()
    {
        if (SelectedThreadRoom is null) { PinnedMessage = null; return; }
        // Each room keeps at most one pinned message id in the settings store.
        var msgId = SettingsService.LoadPinnedMessageId(SelectedThreadRoom.Id);
        if (msgId is not null)
        {
            var msg = MemoMessages.FirstOrDefault(m => m.Id == msgId);
            // A stored id whose message is no longer in the loaded list is erased, so a deleted
            // message does not stay pinned; PinnedMessage then becomes null.
            if (msg is null) SettingsService.SavePinnedMessageId(SelectedThreadRoom.Id, null);
            PinnedMessage = msg;
        }
        else PinnedMessage = null;
    }

    /// <summary>
    /// Acts as a toggle: pinning the message that is already pinned unpins it, and pinning another
    /// one replaces the old pin, since only one is kept per room.
    /// </summary>
    [RelayCommand]
    private void PinMemo(string messageId)
    {
        if (SelectedThreadRoom is null) return;
        var message = MemoMessages.FirstOrDefault(m => m.Id == messageId);
        // An id that is not among the loaded messages is ignored and nothing is saved.
        if (message is null) return;
        if (PinnedMessage?.Id == messageId)
        {
            SettingsService.SavePinnedMessageId(SelectedThreadRoom.Id, null);
            PinnedMessage = null;
        }
        else
        {
            SettingsService.SavePinnedMessageId(SelectedThreadRoom.Id, messageId);
            PinnedMessage = message;
        }
        // Runs after the local save so the uploaded settings already include the new pin state.
        SyncSettingsToDb();
    }

    [RelayCommand]
    private void UnpinMemo()
    {
        // PinnedMessage is cleared even when no room is selected, but the store is written only
        // when a room id is known.
        if (SelectedThreadRoom is not null)
            SettingsService.SavePinnedMessageId(SelectedThreadRoom.Id, null);
        PinnedMessage = null;
        SyncSettingsToDb();
    }

    /// <summary>
    /// Uploads the current settings, built from the current theme, to the server without awaiting
    /// the result.
    /// </summary>
    internal void SyncSettingsToDb()
    {
        try
        {
            // The try only catches exceptions raised while the call starts; the returned task is
            // not observed here.
            _supabase.SaveUserSettingsAsync(
                SettingsService.ToDbRow(SettingsService.Current.Theme));
        }
        catch { }
    }

    /// <summary>
    /// Keeps the folder header text, icon key and icon color in step with edits to the selected
    /// folder.
    /// </summary>
    private void SelectedFolder_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not Folder) return;
        // A null property name means that all properties changed, so it refreshes the header as
        // well.
        if (e.PropertyName is nameof(Folder.Name) or nameof(Folder.Icon) or nameof(Folder.Color) or null)
        {
            OnPropertyChanged(nameof(FolderHeaderText));
            OnPropertyChanged(nameof(SelectedFolderIconKey));
            OnPropertyChanged(nameof(SelectedFolderIconColor));
        }
    }

    [RelayCommand]
    private void ClearFolder() => SelectedFolder = null;

    [RelayCommand]
    private void CloseThreadRoom()
    {
        if (SelectedThreadRoom is null) return;
        // Closing the current room goes through the tab-closing logic, so tab mode and single-room
        // mode share one path.
        CloseRoomTab(SelectedThreadRoom.Id);
    }

    [RelayCommand]
    private void ShowFavorites()
    {
        // Favorites and trash are exclusive: entering favorites leaves trash mode, while leaving
        // favorites does not change trash mode.
        if (!IsFavoritesMode)
        {
            IsTrashMode = false;
            IsFavoritesMode = true;
        }
        else
        {
            IsFavoritesMode = false;
        }
    }

    // ── Trash ──

    /// <summary>필터 적용 항목의 타입별 분리.</summary>
    public IEnumerable<TrashItem> TrashProjects =>
        FilteredTrashItems.Where(x => x.Type == "project");
    /// <summary>
    /// Each list is a lazy query over FilteredTrashItems, so it reflects the current filter each
    /// time the binding reads it.
    /// </summary>
    public IEnumerable<TrashItem> TrashFolders =>
        FilteredTrashItems.Where(x => x.Type == "folder");
    public IEnumerable<TrashItem> TrashThreads =>
        FilteredTrashItems.Where(x => x.Type == "thread");

    /// <summary>타입별 항목 수 (UI 바인딩용).</summary>
    public int TrashProjectCount => FilteredTrashItems.Count(x => x.Type == "project");
    /// <summary>
    /// The counts run over the filtered list, so a keyword or type filter lowers them too.
    /// </summary>
    public int TrashFolderCount => FilteredTrashItems.Count(x => x.Type == "folder");
    public int TrashThreadCount => FilteredTrashItems.Count(x => x.Type == "thread");

    /// <summary>
    /// Rebuilds FilteredTrashItems from TrashItems by a case-insensitive name keyword and the type
    /// chosen in the UI.
    /// </summary>
    private void ApplyTrashFilter()
    {
        // Runs on the UI thread because the collections are bound to the view; it is also called
        // from within the dispatcher blocks below.
        Application.Current.Dispatcher.Invoke(() =>
        {
            FilteredTrashItems.Clear();

            // The type filter maps the Korean UI labels to stored type codes; any other value,
            // such as an "all" option, keeps every type.
            var source = TrashItems.AsEnumerable();

            // 검색어 필터
            if (!string.IsNullOrWhiteSpace(TrashSearchKeyword))
                source = source.Where(i => i.Name.Contains(TrashSearchKeyword, StringComparison.OrdinalIgnoreCase));

            // 타입 필터
            source = TrashFilterType switch
            {
                "프로젝트" => source.Where(i => i.Type == "project"),
                "폴더" => source.Where(i => i.Type == "folder"),
                "채팅방" => source.Where(i => i.Type == "thread"),
                _ => source
            };

            foreach (var item in source)
                FilteredTrashItems.Add(item);

            // The per-type lists and counts are computed properties, so each one needs its own
            // change notification after the rebuild.
            OnPropertyChanged(nameof(TrashProjects));
            OnPropertyChanged(nameof(TrashFolders));
            OnPropertyChanged(nameof(TrashThreads));
            OnPropertyChanged(nameof(TrashProjectCount));
            OnPropertyChanged(nameof(TrashFolderCount));
            OnPropertyChanged(nameof(TrashThreadCount));
        });
    }

    /// <summary>
    /// Loads deleted items from the server, works out whether each can go back to its old place and
    /// a path text for it, then replaces TrashItems.
    /// </summary>
    public async Task LoadTrashAsync()
    {
        try
        {
            var items = await _supabase.LoadTrashAsync();

            // Build lookup dictionaries for original location resolution
            var projectNames = Projects.ToDictionary(p => p.Id, p => p.Name);
            // ToDictionary throws on a duplicate id, and the empty catch below would then leave
            // the trash list unchanged.
            var folderNames = Folders.ToDictionary(f => f.Id, f => f.Name);

            // For trash folders, their ProjectId may point to a deleted project — include deleted projects too
            foreach (var tp in items.Where(i => i.Type == "project"))
                projectNames.TryAdd(tp.Id, tp.Name);

            // Resolve original location text
            foreach (var item in items)
            {
                // Projects are always restorable with no path; folders need their project alive;
                // threads need their folder alive.
                switch (item.Type)
                {
                    case "project":
                        item.CanRestoreToOriginal = true;
                        item.OriginalPathText = "";
                        break;

                    case "folder":
                        // Restorable only if the parent project is among the live Projects, but
                        // the path text may still name a deleted project taken from the trash.
                        item.CanRestoreToOriginal = item.ProjectId is not null
                            && Projects.Any(p => p.Id == item.ProjectId);
                        item.OriginalPathText = item.ProjectId is not null
                            && projectNames.TryGetValue(item.ProjectId, out var projName)
                            ? projName : "";
                        break;

                    case "thread":
                        item.CanRestoreToOriginal = item.FolderId is not null
                            && Folders.Any(f => f.Id == item.FolderId);
                        // When FolderId is null or not a live folder, OriginalPathText is not
                        // assigned and keeps whatever the loader set.
                        if (item.FolderId is not null && folderNames.TryGetValue(item.FolderId, out var folderName))
                        {
                            var folder = Folders.FirstOrDefault(f => f.Id == item.FolderId);
                            // For folder "Design" in project "Alpha" this yields "Alpha / Design";
                            // with no known project it yields just "Design".
                            var folderProject = folder is not null && projectNames.TryGetValue(folder.ProjectId, out var fp) ? fp : "";
                            item.OriginalPathText = string.IsNullOrEmpty(folderProject)
                                ? folderName
                                : $"{folderProject} / {folderName}";
                        }
                        break;
                }
            }

            // All the path work above runs off the UI thread; only the collection swap and filter
            // are marshalled.
            Application.Current.Dispatcher.Invoke(() =>
            {
                TrashItems.Clear();
                foreach (var item in items)
                    TrashItems.Add(item);
                ApplyTrashFilter();
            });
        }
        catch { }
    }

    [RelayCommand]
    private void ShowTrash()
    {
        IsTrashMode = !IsTrashMode;
    }

    /// <summary>
    /// Restores an item together with the children that were deleted in the same batch, updating
    /// the UI before the server calls.
    /// </summary>
    [RelayCommand]
    private async Task RestoreTrashItem(TalkRemind_WPF.Models.TrashItem item)
    {
        // Collect all items to restore (cascade for project)
        var toRestore = new List<TrashItem> { item };
        // A project takes its folders and threads along, and a folder takes its threads, but only
        // when AreSameDeleteBatch matches their deletion times.
        if (item.Type == "project")
        {
            toRestore.AddRange(TrashItems.Where(x =>
                (x.Type == "folder" || x.Type == "thread") && x.ProjectId == item.Id
                && AreSameDeleteBatch(x.DeletedAt, item.DeletedAt)));
        }
        else if (item.Type == "folder")
        {
            toRestore.AddRange(TrashItems.Where(x =>
                x.Type == "thread" && x.FolderId == item.Id
                && AreSameDeleteBatch(x.DeletedAt, item.DeletedAt)));
        }

        // Remove from trash — UI only (DB updated at the end)
        Application.Current.Dispatcher.Invoke(() =>
        {
            foreach (var t in toRestore)
            {
                TrashItems.Remove(t);
                // The selection is compared by reference, so it is cleared only when it is that
                // exact object.
                if (ReferenceEquals(SelectedTrashItem, t)) SelectedTrashItem = null;
            }
            ApplyTrashFilter();
            // Restored threads are added as placeholder rooms at once; CreatedAt gets the largest
            // possible date in round-trip format, and rooms already present are skipped.
            foreach (var t in toRestore.Where(x => x.Type == "thread"))
                if (!ThreadRooms.Any(x => x.Id == t.Id))
                    ThreadRooms.Add(new ThreadRoom
                    {
                        Id = t.Id,
                        Title = t.Name,
                        FolderId = t.FolderId ?? "",
                        ProjectId = t.ProjectId ?? "",
                        CreatedAt = DateTime.MaxValue.ToString("o")
                    });
            // Raised by hand because the room count and bindings depend on ThreadRooms having
            // changed.
            OnPropertyChanged(nameof(ThreadRooms));
            OnPropertyChanged(nameof(FolderThreadRoomCount));
        });

        // Restore in DB
        try
        {
            // All restore calls run in parallel, and any item whose type is not project or folder
            // is treated as a thread.
            await Task.WhenAll(toRestore.Select(i => i.Type switch
            {
                "project" => _supabase.RestoreProjectAsync(i.Id),
                "folder" => _supabase.RestoreFolderAsync(i.Id),
                _ => _supabase.RestoreThreadRoomAsync(i.Id)
            }));
        }
        catch (Exception ex)
        {
            // On failure the UI is rolled back: items go back into the trash by id, and rooms with
            // the thread ids are removed from ThreadRooms.
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var t in toRestore)
                {
                    if (!TrashItems.Any(x => x.Id == t.Id)) TrashItems.Add(t);
                    if (t.Type == "thread")
                    {
                        var room = ThreadRooms.FirstOrDefault(x => x.Id == t.Id);
                        if (room is not null) ThreadRooms.Remove(room);
                    }
                }
                ApplyTrashFilter();
                OnPropertyChanged(nameof(FolderThreadRoomCount));
                // The alert is raised inside the dispatcher block, so it shows after the rollback
                // has been applied.
                ConfirmDialog.Alert("오류", $"복구 실패: {ex.Message}", "확인", "IconTriangleAlert");
            });
        }
    }
}
