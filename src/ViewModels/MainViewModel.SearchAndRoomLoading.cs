/*
 * Handles the main view model's trash purge, data refresh, memo previews, navigation, global
 * search and room loading. Permanent deletion removes items from the trash list on the UI thread
 * first, then deletes attachments and server rows, and puts the items back if any step throws.
 * Search runs over a list of decrypted, flattened memo texts built from the local SQLite cache;
 * the Mirror helpers write local edits into that cache, and ClearSearchCache forces a rebuild on
 * the next search. Selecting a room either shows cached memos at once and reconciles them with a
 * full reload, or on a cache miss shows one page and turns on paging; both paths then start the
 * realtime subscription.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalkRemind_WPF.Behaviors;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.ViewModels;

public partial class MainViewModel : ObservableObject, IRoomVm
{
    /// <summary>
    /// Deleting a project also takes that project's trashed folders and threads, and deleting a
    /// folder takes its trashed threads, but only those whose DeletedAt is within 10 seconds of the
    /// parent's. For example, a folder deleted at 12:00:00 and a thread at 12:00:07 purge together,
    /// while a thread trashed at 11:50:00 stays in the trash.
    /// </summary>
    [RelayCommand]
    private async Task PermanentDeleteTrashItem(TrashItem item)
    {
        var toDelete = new List<TrashItem> { item };

        // The cascade only finds children that are already present in TrashItems.
        if (item.Type == "project")
        {
            toDelete.AddRange(
                TrashItems.Where(x =>
                    (x.Type == "folder" || x.Type == "thread")
                    && x.ProjectId == item.Id
                    && AreSameDeleteBatch(x.DeletedAt, item.DeletedAt)));
        }
        else if (item.Type == "folder")
        {
            toDelete.AddRange(
                TrashItems.Where(x =>
                    x.Type == "thread"
                    && x.FolderId == item.Id
                    && AreSameDeleteBatch(x.DeletedAt, item.DeletedAt)));
        }

        // The items leave the visible list before any network call, and a removed item that was
        // selected is deselected so nothing keeps pointing at it.
        Application.Current.Dispatcher.Invoke(() =>
        {
            foreach (var d in toDelete)
            {
                TrashItems.Remove(d);
                if (SelectedTrashItem == d)
                    SelectedTrashItem = null;
            }

            ApplyTrashFilter();
        });

        try
        {
            var threadIds = toDelete
                .Where(i => i.Type == "thread")
                .Select(i => i.Id)
                .ToList();
            // Only thread ids are passed for attachment removal; threads under a project or folder
            // are covered because the cascade above already added them to toDelete.
            await DeleteRoomAttachmentsFromR2Async(threadIds);

            // All deletes run concurrently, each item going to the call for its type, and anything
            // that is neither project nor folder is treated as a thread room.
            await Task.WhenAll(toDelete.Select(i => i.Type switch
            {
                "project" => _supabase.PermanentDeleteProjectAsync(i.Id),
                "folder" => _supabase.PermanentDeleteFolderAsync(i.Id),
                _ => _supabase.PermanentDeleteThreadRoomAsync(i.Id)
            }));
        }
        catch
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Items are re-added only when no entry with the same Id is in the trash list, so
                // the list gets no duplicates.
                foreach (var i in toDelete.Where(i => TrashItems.All(t => t.Id != i.Id)))
                    TrashItems.Add(i);

                ApplyTrashFilter();
            });
        }
    }

    /// <summary>
    /// Both timestamps are parsed with RoundtripKind; a null or unparseable value on either side
    /// returns false, so such items are never grouped into a batch. The tolerance is inclusive: a
    /// 10.0 second gap counts as the same batch, 10.5 seconds does not.
    /// </summary>
    private static bool AreSameDeleteBatch(string? a, string? b, int toleranceSecs = 10)
    {
        if (!DateTime.TryParse(a, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dtA))
            return false;
        if (!DateTime.TryParse(b, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dtB))
            return false;

        return Math.Abs((dtA - dtB).TotalSeconds) <= toleranceSecs;
    }

    // ─────────────────────────────────────────────────────────────────────────

    private async Task RefreshMainDataAsync()
    {
        try
        {
            // The three loads run one after another; if any throws, the empty catch skips the UI
            // update, so the current collections stay as they were.
            var projects = await _supabase.LoadProjectsAsync();
            var folders = await _supabase.LoadFoldersAsync();
            var threads = await _supabase.LoadThreadRoomsAsync();

            Application.Current.Dispatcher.Invoke(() =>
            {
                Projects.Clear();
                ArchivedProjects.Clear();
                foreach (var p in projects)
                {
                    // The project with the reserved storage name never appears in either project
                    // list.
                    if (p.Name == "__tellator_storage__") continue;
                    if (p.ArchivedAt != null)
                        ArchivedProjects.Add(p);
                    else
                        Projects.Add(p);
                }

                Folders.Clear();
                foreach (var f in folders) Folders.Add(f);

                ThreadRooms.Clear();
                foreach (var r in threads) ThreadRooms.Add(r);
            });
        }
        catch { }
    }

    /// <summary>
    /// Uses the folders already in memory, so a project's previews load only for folders present in
    /// Folders; every folder loads concurrently.
    /// </summary>
    public Task PreloadProjectPreviewsAsync(string projectId)
    {
        var folderIds = Folders.Where(f => f.ProjectId == projectId).Select(f => f.Id).ToList();
        return Task.WhenAll(folderIds.Select(LoadPreviewsAsync));
    }

    private async Task LoadPreviewsAsync(string folderId)
    {
        var rooms = ThreadRooms.Where(t => t.FolderId == folderId).ToList();
        // A folder with no rooms, or a missing key, leaves the existing previews untouched.
        if (rooms.Count == 0) return;
        var key = _keyStore.GetKey();
        if (key == null) return;

        await Task.WhenAll(rooms.Select(async room =>
        {
            try
            {
                // The preview comes from the room's latest unchecked memo, and each room's failure
                // is swallowed so it does not stop the other rooms.
                var latest = await _supabase.LoadLatestUncheckedMemoAsync(room.Id);
                if (latest != null)
                {
                    try
                    {
                        var content = CryptoService.Decrypt(key, latest.Content);
                        ApplyPreview(room, content);
                    }
                    catch
                    {
                        // A memo that fails to decrypt or render clears the preview fields, but
                        // the room is still marked as having an unchecked memo.
                        room.Preview = "";
                        room.PreviewIsCode = false;
                        room.PreviewIsTable = false;
                        room.PreviewLang = "";
                    }
                    room.LastMemoChecked = false;
                }
                else
                {
                    // No unchecked memo means an empty preview and LastMemoChecked set to true.
                    room.Preview = "";
                    room.PreviewIsCode = false;
                    room.PreviewIsTable = false;
                    room.PreviewLang = "";
                    room.LastMemoChecked = true;
                }
            }
            catch { }
        }));

        // One ThreadRooms change notification is raised on the UI thread after every room in the
        // folder has finished.
        Application.Current.Dispatcher.Invoke(() => OnPropertyChanged("ThreadRooms"));
    }

    // ── 네비게이션 (홈 카드 → 프로젝트/폴더 이동) ─────────────────────────────

    public Action? CloseAllPanelsCallback { get; set; }

    /// <summary>
    /// The room load is started but not awaited; the folder is selected only if the room's folder
    /// is in Folders.
    /// </summary>
    public void NavigateToRoom(ThreadRoom room)
    {
        CloseAllPanelsCallback?.Invoke();
        var folder = Folders.FirstOrDefault(f => f.Id == room.FolderId);
        if (folder != null) SelectedFolder = folder;
        FireAndForget(SelectThreadRoomAsync(room));
    }

    /// <summary>검색 결과 클릭 → 메모 위치까지 점프</summary>
    public event Action<string>? JumpToMemoRequested;

    /// <summary>
    /// An unknown room id returns without closing search or panels. The jump event is raised even
    /// when the memo was never found, so handlers must cope with an id that is not in MemoMessages.
    /// </summary>
    public async Task JumpToMessageAsync(string roomId, string memoId)
    {
        var room = ThreadRooms.FirstOrDefault(r => r.Id == roomId);
        if (room == null) return;
        IsGlobalSearchOpen = false;
        CloseAllPanelsCallback?.Invoke();
        var folder = Folders.FirstOrDefault(f => f.Id == room.FolderId);
        if (folder != null) SelectedFolder = folder;
        await SelectThreadRoomAsync(room);

        // 해당 메모가 로드될 때까지 이전 메모를 더 불러온다 (최대 200페이지).
        int guard = 0;
        // Because of short-circuit evaluation the guard only counts iterations that actually load
        // a page, so at most 200 extra pages are requested.
        while (HasMoreOlder && !MemoMessages.Any(m => m.Id == memoId) && guard++ < 200)
        {
            await LoadOlderMessagesAsync();
        }

        JumpToMemoRequested?.Invoke(memoId);
    }

    public void NavigateToFolder(Project project, Folder folder)
    {
        CloseAllPanelsCallback?.Invoke();
        SelectedProject = project;
        SelectedFolder = folder;
    }

    private static string BuildSearchableContent(string content)
    {
        if (string.IsNullOrEmpty(content) || content == "--") return "";
        var info = AttachmentInfo.TryParse(content);
        if (info != null)
            return (info.Name + " " + info.Caption).Trim();
        if (TimerBlockParser.TryParse(content).IsTimer)
            return "";
        var parsed = TodoBlockParser.TryParse(content);
        if (parsed.IsTodo)
            return string.Join(" ",
                new[] { parsed.Title }.Concat(parsed.Items.Select(i => i.Text)).Where(s => !string.IsNullOrWhiteSpace(s)));
        return CodeBlockParser.ToClipboardText(content);
    }

    /// <summary>
    /// 로컬 SQLite 캐시로 메모 복호화용 캐시 구성 — 네트워크 요청 없음.
    /// </summary>
    public void BuildSearchCache()
    {
        // When the key, user or local cache is missing, the plaintext list is set to empty rather
        // than null, so later searches do not try to rebuild it on every call.
        var key = _keyStore.GetKey();
        var userId = _supabase.UserId;
        if (key == null || userId == null || _searchCache == null)
        {
            _searchPlainCache = new List<(string, string, string, string, string, bool)>();
            return;
        }

        var cached = _searchCache.All(userId);
        // Memos whose room is not in ThreadRooms are left out, and a set makes each membership
        // check cheap.
        var roomIds = new HashSet<string>(ThreadRooms.Select(r => r.Id));
        var plain = new List<(string roomId, string memoId, string content, string createdAt, string tagIds, bool isChecked)>(cached.Count);
        foreach (var m in cached)
        {
            if (m.Content == "--") continue;
            if (!roomIds.Contains(m.ThreadRoomId)) continue; // 삭제된 방의 고아 행은 검색 결과에서 제외
            string content;
            // A memo that fails to decrypt is skipped rather than failing the whole build.
            try { content = CryptoService.Decrypt(key, m.Content); }
            catch { continue; }
            content = BuildSearchableContent(content);
            plain.Add((m.ThreadRoomId, m.Id, content, m.CreatedAt, m.TagIds, m.Checked));
        }
        _searchPlainCache = plain;
    }

    /// <summary>캐시된 전체 메모를 부분 일치(대소문자 무시)로 검색한다. 최신순, 최대 limit건.</summary>
    public List<(string roomId, string memoId, string content, string createdAt)> SearchMessages(
        string keyword, int limit = 50, bool includeCompleted = false)
    {
        // The plaintext list is built lazily on first use, and again after ClearSearchCache.
        if (_searchPlainCache == null)
            BuildSearchCache();

        keyword = keyword.Trim();
        var results = new List<(string roomId, string memoId, string content, string createdAt)>();
        // An empty or whitespace-only keyword returns no results.
        if (keyword.Length == 0) return results;

        foreach (var (roomId, memoId, content, createdAt, _, isChecked) in _searchPlainCache!)
        {
            if (isChecked && !includeCompleted) continue;
            if (content.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                results.Add((roomId, memoId,
                    content.Replace("\n", " ").Trim(), createdAt));
                // Collection stops after twice the limit, so the newest-first sort only covers the
                // matches gathered so far in cache order; with limit 50, matching stops at 100 and
                // the 50 with the greatest createdAt text are returned.
                if (results.Count >= limit * 2) break;
            }
        }
        return results
            .OrderByDescending(r => r.createdAt ?? "")
            .Take(limit)
            .ToList();
    }

    /// <summary>주어진 태그 중 하나라도 달린 메모를 찾는다. 최신순, 최대 limit건.</summary>
    public List<(string roomId, string memoId, string content, string createdAt)> SearchByTags(
        System.Collections.Generic.ICollection<string> tagIds, int limit = 50, bool includeCompleted = false)
    {
        if (_searchPlainCache == null)
            BuildSearchCache();

        var results = new List<(string roomId, string memoId, string content, string createdAt)>();
        // An empty tag set returns no results rather than matching everything.
        if (tagIds.Count == 0) return results;
        foreach (var (roomId, memoId, content, createdAt, tagIds2, isChecked) in _searchPlainCache!)
        {
            if (isChecked && !includeCompleted) continue;
            if (string.IsNullOrEmpty(tagIds2)) continue;
            // The stored tag text is parsed loosely: split on commas, then brackets, quotes and
            // spaces are stripped from each part, so both a,b and ["a","b"] yield the ids a and b,
            // and a memo matches when any of them is in tagIds.
            if (tagIds2.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(s => s.Trim('[', ']', '"', ' ')).Where(s => s.Length > 0).Any(tagIds.Contains))
            {
                results.Add((roomId, memoId, content.Replace("\n", " ").Trim(), createdAt));
                if (results.Count >= limit * 2) break;
            }
        }
        return results
            .OrderByDescending(r => r.createdAt ?? "")
            .Take(limit)
            .ToList();
    }

    /// <summary>검색용 평문 캐시 폐기.</summary>
    public void ClearSearchCache()
    {
        _searchPlainCache = null;
    }

    /// <summary>필요하면 평문 캐시를 폐기하고 전역 검색 결과를 갱신한다.</summary>
    public void InvalidateGlobalSearch(bool invalidateChatCache = false)
    {
        // Dropping the plaintext list makes the refreshed search rebuild it from the local cache;
        // the refresh only runs if GlobalSearch is set.
        if (invalidateChatCache) ClearSearchCache();
        GlobalSearch?.RefreshCurrentResults();
    }

    /// <summary>
    /// Writes only the encrypted row to SQLite with the current UTC time in round-trip format; the
    /// plaintext list is not touched, so the text appears in search once that list is rebuilt.
    /// Missing cache or user skips the write, and errors are swallowed.
    /// </summary>
    private void MirrorSearchCacheUpsert(string id, string threadRoomId, string encryptedContent, string createdAt, bool hasAttachment, string tagIds, bool isChecked = false)
    {
        var userId = _supabase.UserId;
        if (_searchCache == null || string.IsNullOrEmpty(userId)) return;
        try { _searchCache.Upsert(new[] { new CachedMemo(id, userId, threadRoomId, encryptedContent, createdAt, DateTime.UtcNow.ToString("o"), hasAttachment, tagIds, isChecked) }); }
        catch { }
    }

    /// <summary>
    /// Updates both the SQLite row and the in-memory plaintext entry, so completed filtering
    /// reflects the change without a rebuild.
    /// </summary>
    private void MirrorSearchCacheChecked(string id, bool isChecked)
    {
        if (_searchCache != null)
        {
            try { _searchCache.SetChecked(new[] { id }, isChecked); }
            catch { }
        }
        if (_searchPlainCache != null)
        {
            for (int i = 0; i < _searchPlainCache.Count; i++)
                if (_searchPlainCache[i].memoId == id)
                {
                    var t = _searchPlainCache[i];
                    // The list holds value tuples, so the entry is replaced with a new tuple; only
                    // the first entry with this id is updated.
                    _searchPlainCache[i] = (t.roomId, t.memoId, t.content, t.createdAt, t.tagIds, isChecked);
                    break;
                }
        }
    }

    /// <summary>
    /// Removes rows from SQLite only; the plaintext list keeps them until it is cleared and
    /// rebuilt.
    /// </summary>
    private void MirrorSearchCacheDelete(System.Collections.Generic.IEnumerable<string> ids)
    {
        if (_searchCache == null) return;
        try
        {
            _searchCache.Delete(ids);
        }
        catch { }
    }

    /// <summary>
    /// _loadedRoomId stays null until memos for this room have been put on screen by one of the
    /// paths below.
    /// </summary>
    public async Task SelectThreadRoomAsync(ThreadRoom room)
    {
        EnsureOpenThreadTab(room);
        SelectedThreadRoom = room;
        _loadedRoomId = null;
        RefreshTagMonitorIfShown();

        var key = _keyStore.GetKey();
        // Without a key nothing can be decrypted, so the room shows empty and no subscription
        // starts.
        if (key == null)
        {
            MemoMessages.Clear();
            RebuildDisplayList();
            return;
        }

        // 캐시 히트: 로컬 상태를 먼저 보여 주고, 최신분은 아래에서 다시 조회해 맞춘다.
        if (_memoCache.TryGetValue(room.Id, out var cached))
        {
            MemoMessages.Clear();
            foreach (var m in cached)
            {
                // 다른 방으로 이동한 메모는 건너뛴다.
                if (_recentlyMovedAwayIds.ContainsKey(m.Id)) continue;
                // 이전 선택/편집 상태는 초기화한다.
                m.IsSelected = false;
                m.IsEditing = false;
                MemoMessages.Add(m);
            }
            // Both counts ignore "--" rows; LastMemoChecked is true only if the last such memo is
            // checked.
            room.UncheckedCount = MemoMessages.Count(m => !m.Checked && m.Content != "--");
            room.LastMemoChecked = MemoMessages.LastOrDefault(m => m.Content != "--")?.Checked == true;
            _loadedRoomId = room.Id;
            RestorePendingUploads(room.Id);
            RebuildDisplayList();
            UpdatePinnedMessage();
        }
        else
        {
            // 캐시 미스: 최근 MemoPageSize개만 먼저 받아서 보여 주고 나머지는 위로 스크롤하면 더 받는다.
            List<MemoMessage>? fresh = null;
            // Paging state is reset before the await so a previous room's paging does not carry
            // over to this one.
            MemoMessages.Clear();
            _pagedRoomId = null;
            _hasMoreOlder = false;
            RebuildDisplayList();
            List<MemoMessageRow>? page = null;
            try { page = await _supabase.LoadMemoRowsPagedAsync(room.Id, null, MemoPageSize); }
            catch { }
            // If the page load failed the list stays empty, but the realtime subscription below
            // still starts.
            if (page != null)
            {
                fresh = BuildMemosFromRows(page, key);
                // The result is dropped if the user picked another room while the page was
                // loading.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // 페이지네이션 모드 진입 — _pagedRoomId도 여기서 설정
                    if (SelectedThreadRoom?.Id != room.Id) return;
                    foreach (var m in fresh) MemoMessages.Add(m);
                    _pagedRoomId = room.Id;
                    // A full page, exactly MemoPageSize rows, means older memos may exist; a
                    // shorter page means the start of the room was reached.
                    _hasMoreOlder = page.Count == MemoPageSize;
                    _loadedRoomId = room.Id;
                    OnPropertyChanged(nameof(HasMoreOlder));
                    RestorePendingUploads(room.Id);
                    RebuildDisplayList();
                    UpdatePinnedMessage();
                });
            }
            // 실시간 구독은 fire-and-forget으로 시작해 첫 페이지 표시를 막지 않는다.
            FireAndForget(_supabase.SubscribeMemoChangesAsync(room.Id, HandleRemoteInsert, HandleRemoteUpdate, HandleRemoteDelete));
            return;
        }

        // 캐시 히트 경로: 전체 로드 후 조용히 교체(구조 변경 + UI 재구성은 UI 스레드에서 한 번에)
        List<MemoMessageRow>? rows = null;
        // A failed full reload keeps the cached memos on screen and only the subscription starts.
        try { rows = await _supabase.LoadMemoRowsAsync(room.Id); }
        catch { }
        if (rows != null)
        {
            var fresh = BuildMemosFromRows(rows, key);
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (SelectedThreadRoom?.Id != room.Id) return;
                // 전체 로드 경로는 이 방의 페이지네이션 모드를 해제한다.
                ReconcileMemos(fresh);
                UpdatePinnedMessage();
                // Counts are recomputed after reconciling because the reload may have added,
                // removed or checked memos.
                room.UncheckedCount = MemoMessages.Count(m => !m.Checked && m.Content != "--");
                room.LastMemoChecked = MemoMessages.LastOrDefault(m => m.Content != "--")?.Checked == true;
                _loadedRoomId = room.Id;
                _pagedRoomId = null;
                _hasMoreOlder = false;
                OnPropertyChanged(nameof(HasMoreOlder));
                RebuildDisplayList();
            });
        }
        FireAndForget(_supabase.SubscribeMemoChangesAsync(room.Id, HandleRemoteInsert, HandleRemoteUpdate, HandleRemoteDelete));
    }

    /// <summary>화면의 페이지네이션 상태와 무관하게 방의 메모 전체를 받는다 (내보내기 경로 전용).</summary>
    public async Task<List<MemoMessage>?> LoadAllMessagesForExportAsync(string roomId)
    {
        // Returns null for a missing key or a failed load, which callers can tell apart from an
        // empty room.
        var key = _keyStore.GetKey();
        if (key == null) return null;
        List<MemoMessageRow> rows;
        try { rows = await _supabase.LoadMemoRowsAsync(roomId); }
        catch { return null; }
        return FilterTombstoned(BuildMemosFromRows(rows, key));
    }

    /// <summary>
    /// 행 목록을 정렬·복호화해 메모 목록으로 만든다. 페이지네이션 상태를 건드리지 않는 순수 변환.
    /// </summary>
    internal static List<MemoMessage> BuildMemosFromRows(IEnumerable<MemoMessageRow> rows, byte[] key)
    {
        // Rows without SortOrder sort after all ordered rows, ties fall back to CreatedAt, and
        // "--" rows are dropped. A row that fails to decrypt keeps its place with fixed
        // placeholder text instead of being dropped, and TagIds falls back to TagId when empty.
        return rows
            .OrderBy(r => r.SortOrder ?? long.MaxValue)
            .ThenBy(r => r.CreatedAt)
            .Where(r => r.Content != "--")
            .Select(r =>
            {
                string decrypted;
                try { decrypted = CryptoService.Decrypt(key, r.Content); }
                catch { decrypted = "[복호화 오류]"; }
                return new MemoMessage
                {
                    Id = r.Id,
                    ThreadRoomId = r.ThreadRoomId,
                    Content = decrypted,
                    Checked = r.Checked,
                    SortOrder = r.SortOrder,
                    CreatedAt = r.CreatedAt ?? "",
                    TagIds = r.TagIds ?? r.TagId,
                    ParentId = r.ParentId,
                };
            })
            .ToList();
    }
}
