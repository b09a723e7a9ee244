/*
 * Keeps the selected room's memo list in step with the server and manages projects. It pages older
 * memos in, loads the full list for search, prefetches other rooms into `_memoCache`, and applies
 * realtime insert, update and delete events to `MemoMessages` and to any open popups. The shared
 * state is `MemoMessages`, `_recentlyMovedAwayIds`, `_pagedRoomId`, `_hasMoreOlder`,
 * `_isLoadingOlder` and `_memoCache`. Changes to `MemoMessages` happen inside
 * `Application.Current.Dispatcher.Invoke`, and code that awaits first checks again that the same
 * room is still selected. Project commands call the server first and update the local collections
 * only after that call returns.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalkRemind_WPF.Models;
using Dispatcher = System.Windows.Threading.Dispatcher;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.Views;

namespace TalkRemind_WPF.ViewModels;


public partial class MainViewModel : ObservableObject, IRoomVm
{
    /// <summary>
    /// 서버 리스트를 MemoMessages에 병합.
    /// List 전체 교체 없이 기존 항목은 필드만 갱신하고, 서버에 없는 항목은 Remove, 새 항목은 Add.
    /// view/scroll 보존 + remote UPDATE로 생긴 새 instance 덮어쓰기 문제 해결.
    /// </summary>
    private void ReconcileMemos(List<MemoMessage> fresh)
    {
            // 이동 직후 탈피한 방은 서버 fresh에 원소가 늦게 들어와 있어도 캐시로 유입되지 않도록 제외.
        if (!_recentlyMovedAwayIds.IsEmpty)
            fresh = fresh.Where(m => !_recentlyMovedAwayIds.ContainsKey(m.Id)).ToList();
        // Set of the server's ids, so each local item can be checked in constant time in the
        // removal pass.
        var freshIds = new HashSet<string>(fresh.Select(m => m.Id));
        // Walks backwards so that RemoveAt never shifts an index the loop has not visited yet.
        for (int i = MemoMessages.Count - 1; i >= 0; i--)
        {
            var id = MemoMessages[i].Id;
            if (!freshIds.Contains(id) || _recentlyMovedAwayIds.ContainsKey(id))
                MemoMessages.RemoveAt(i);
        }

        // GroupBy plus First keeps one instance per id, so duplicate ids in MemoMessages do not
        // make ToDictionary throw.
        var byId = MemoMessages
            .GroupBy(m => m.Id)
            .ToDictionary(g => g.Key, g => g.First());

        foreach (var f in fresh)
        {
            // Existing instances are kept and only fields that differ are assigned, so items
            // already shown stay the same objects.
            if (byId.TryGetValue(f.Id, out var existing))
            {
                if (existing.Content != f.Content) existing.Content = f.Content;
                if (existing.Checked != f.Checked) existing.Checked = f.Checked;
                if (existing.SortOrder != f.SortOrder) existing.SortOrder = f.SortOrder;
                if (existing.TagIds != f.TagIds) existing.TagIds = f.TagIds;
                if (existing.ParentId != f.ParentId) existing.ParentId = f.ParentId;
            }
            else
            {
                // New memos go on the end, and surviving items keep their positions.
                MemoMessages.Add(f);
            }
        }
    }

    public async Task LoadOlderMessagesAsync()
    {
        // Paging stops when there are no more pages or a load is running, and it applies only
        // while the paged room is still the selected one.
        if (!_hasMoreOlder || _isLoadingOlder) return;
        if (_pagedRoomId == null || SelectedThreadRoom?.Id != _pagedRoomId) return;

        var key = _keyStore.GetKey();
        if (key == null) return;

        // The cursor is the smallest CreatedAt string. Because it is a string comparison, this is
        // the earliest time only when all timestamps share one sortable format.
        var oldestAt = MemoMessages
            .Where(m => !string.IsNullOrEmpty(m.CreatedAt))
            .Select(m => m.CreatedAt)
            .OrderBy(t => t)
            .FirstOrDefault();
        // With no timestamp there is no cursor, so paging is switched off for good.
        if (oldestAt == null) { _hasMoreOlder = false; OnPropertyChanged(nameof(HasMoreOlder)); return; }

        // The flag is set before the await, so repeated scroll triggers cannot start a second
        // request.
        _isLoadingOlder = true;
        OnPropertyChanged(nameof(HasMoreOlder));

        List<MemoMessageRow>? page = null;
        // On failure only the loading flag is cleared and `_hasMoreOlder` stays true, so a later
        // scroll can retry.
        try { page = await _supabase.LoadMemoRowsPagedAsync(_pagedRoomId, oldestAt, MemoPageSize); }
        catch { _isLoadingOlder = false; OnPropertyChanged(nameof(HasMoreOlder)); return; }

        // UI 스레드에서 Insert + scroll anchor 상태 설정
        Application.Current.Dispatcher.Invoke(() =>
        {
            // If the room changed during the await, the page is dropped and the flag is cleared so
            // the new room can page.
            if (SelectedThreadRoom?.Id != _pagedRoomId) { _isLoadingOlder = false; return; }

            // Ids already loaded are filtered out, since rows tied to the cursor can come back
            // again.
            var existing = new HashSet<string>(MemoMessages.Select(m => m.Id));
            var older = BuildMemosFromRows(page!, key).Where(m => !existing.Contains(m.Id)).ToList();

            // A full page means more may exist. With MemoPageSize 50, a page of 50 or more (rows
            // tied to the cursor come on top) keeps paging on and a page of 49 ends it.
            _hasMoreOlder = page!.Count >= MemoPageSize;
            // A page that adds nothing new ends paging, even if the page was full.
            if (older.Count == 0) { _hasMoreOlder = false; _isLoadingOlder = false; OnPropertyChanged(nameof(HasMoreOlder)); return; }

            // OnBeforePrependOlder is raised before any insert, so a listener sees the list as it
            // was. Inserting the older items from last to first at index 0 keeps their own order.
            // For example, [a,b,c] is inserted as c, then b, then a, which gives a,b,c,… at the
            // top.
            OnBeforePrependOlder?.Invoke();
            for (int i = older.Count - 1; i >= 0; i--) MemoMessages.Insert(0, older[i]);
            
            RebuildDisplayList();

            // 레이아웃/실제 스냅샷 완료 훅에서 _isLoadingOlder = false.
            OnAfterPrependOlderCompleted = () => { _isLoadingOlder = false; OnPropertyChanged(nameof(HasMoreOlder)); };
            // `_isLoadingOlder` stays true until someone invokes OnAfterPrependOlderCompleted,
            // which is assigned just before OnAfterPrependOlder is raised. Until then, every
            // further LoadOlderMessagesAsync call returns early.
            OnAfterPrependOlder?.Invoke();
        });
    }

    public async Task EnsureFullyLoadedForSearchAsync()
    {
        if (SelectedThreadRoom == null) return;
        // Works only while the room is in paging mode. When `_pagedRoomId` is null, the method
        // returns without loading.
        if (_pagedRoomId == null) return;

        var key = _keyStore.GetKey();
        if (key == null) return;

        // The room id is captured before the await so the result can be checked against the room
        // selected afterwards.
        var roomId = SelectedThreadRoom.Id;
        List<MemoMessageRow>? rows = null;
        try { rows = await _supabase.LoadMemoRowsAsync(roomId); }
        catch { return; }
        if (rows == null) return;

        var fresh = BuildMemosFromRows(rows, key);
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (SelectedThreadRoom?.Id != roomId) return;
            ReconcileMemos(fresh);
            // Clearing `_pagedRoomId` and `_hasMoreOlder` makes LoadOlderMessagesAsync return at
            // once from now on.
            _pagedRoomId = null;
            _hasMoreOlder = false;
            _loadedRoomId = roomId;
            OnPropertyChanged(nameof(HasMoreOlder));
            RebuildDisplayList();
        });
    }
    /// <summary>폴더 입장 후 배경 프리페치 — 서브 병렬 1개 쿼리로 모든 방 일괄 로드</summary>
    private async Task PrefetchFolderMemosAsync(string folderId, CancellationToken ct)
    {
        var key = _keyStore.GetKey();
        if (key == null) return;

        // Only rooms in this folder that have no cache entry yet are fetched.
        var roomIds = ThreadRooms
            .Where(t => t.FolderId == folderId)
            .Select(t => t.Id)
            .Where(id => !_memoCache.ContainsKey(id))
            .ToList();
        if (roomIds.Count == 0) return;

        List<MemoMessageRow>? allRows;
        try { allRows = await _supabase.LoadMemoRowsForRoomsAsync(roomIds); }
        catch { return; }
        if (ct.IsCancellationRequested) return;

        // Rows without a room id are dropped. Indexing a lookup by a missing key yields an empty
        // sequence, so a room with no rows is cached as an empty list.
        var lookup = allRows.Where(r => !string.IsNullOrEmpty(r.ThreadRoomId)).ToLookup(r => r.ThreadRoomId!);
        foreach (var roomId in roomIds)
        {
            if (ct.IsCancellationRequested) return;
            // The currently selected room is never written to the cache here.
            if (roomId == SelectedThreadRoom?.Id) continue;
            _memoCache[roomId] = FilterTombstoned(BuildMemosFromRows(lookup[roomId], key));
        }
    }

    private List<MemoMessage> FilterTombstoned(List<MemoMessage> list)
    {
        // When no ids are tombstoned, the same list instance is returned unchanged.
        if (_recentlyMovedAwayIds.IsEmpty) return list;
        return list.Where(m => !_recentlyMovedAwayIds.ContainsKey(m.Id)).ToList();
    }

    /// <summary>즐겨찾기 → 입장 후 배경 프리페치 (서브 병렬 1개 쿼리)</summary>
    private async Task PrefetchFavoritesMemosAsync(CancellationToken ct)
    {
        var key = _keyStore.GetKey();
        if (key == null) return;

        // GetFavoritesOrdered() 재사용 — 루트/서브 필터 조건 변경에 자동 대응.
        var roomIds = GetFavoritesOrdered()
            .Select(t => t.Id)
            .Where(id => !_memoCache.ContainsKey(id))
            .ToList();
        if (roomIds.Count == 0) return;

        List<MemoMessageRow>? allRows;
        try { allRows = await _supabase.LoadMemoRowsForRoomsAsync(roomIds); }
        catch { return; }
        if (ct.IsCancellationRequested) return;

        var lookup = allRows.Where(r => !string.IsNullOrEmpty(r.ThreadRoomId)).ToLookup(r => r.ThreadRoomId!);
        foreach (var roomId in roomIds)
        {
            if (ct.IsCancellationRequested) return;
            if (roomId == SelectedThreadRoom?.Id) continue;
            _memoCache[roomId] = FilterTombstoned(BuildMemosFromRows(lookup[roomId], key));
        }
    }

    // ── 실시간 이벤트 핸들러 ──
    // INSERT: 선택된 스레드에 새 메모가 추가됨
    internal void HandleRemoteInsert(MemoMessageRow row)
    {
        // Decryption runs before the Dispatcher call. A failure stores placeholder text instead of
        // dropping the memo. TagIds falls back to TagId when TagIds is null.
        var key = _keyStore.GetKey(); if (key == null) return;
        if (row.ThreadRoomId != SelectedThreadRoom?.Id) return; // 현재 선택 방만.
        if (_recentlyMovedAwayIds.ContainsKey(row.Id)) return;
        string content;
        try { content = TalkRemind_WPF.Services.CryptoService.Decrypt(key, row.Content); }
        catch { content = "[복호화 오류]"; }

        var msg = new MemoMessage {
            Id = row.Id, ThreadRoomId = row.ThreadRoomId, Content = content,
            Checked = row.Checked, SortOrder = row.SortOrder, CreatedAt = row.CreatedAt ?? "",
            TagIds = row.TagIds ?? row.TagId, ParentId = row.ParentId
        };

        Application.Current.Dispatcher.Invoke(() =>
        {
            // 이중 가드: Dispatcher.Invoke 내부에서도 다시 확인.
            // RebuildDisplayList 전에 선택 방이 바뀌었으면 ObsMemoMessages 오염 방지.
            if (row.ThreadRoomId != SelectedThreadRoom?.Id) return;
            if (_recentlyMovedAwayIds.ContainsKey(row.Id)) return;
            // The id check stops a repeated event, or an echo of a local insert, from adding the
            // memo twice.
            if (MemoMessages.Any(m => m.Id == row.Id)) return;
            MemoMessages.Add(msg);
            RebuildDisplayList();
            if (SelectedThreadRoom != null) RefreshRoomPreviewFromMemos(SelectedThreadRoom);
            RefreshTagMonitorIfShown();
        });

        // 팝업도 같은 방을 보고 있으면 갱신
        Application.Current.Dispatcher.Invoke(() =>
        {
            foreach (var popupVm in _popupWindows.Values.Select(w => w.DataContext as PopupRoomVm)
                                                        .Where(vm => vm?.SelectedThreadRoom?.Id == row.ThreadRoomId))
                popupVm.ApplyRemoteInsert(row);
        });
    }

    // UPDATE: 다른 기기에서 메모 내용/체크 변경
    private void HandleRemoteUpdate(MemoMessageRow row)
    {
        // Only memos present in MemoMessages are updated. Returning here also skips the popup
        // forwarding below.
        var existing = MemoMessages.FirstOrDefault(m => m.Id == row.Id);
        if (existing == null) return; // 현재 선택 방에 없으면 무시.

        var key = _keyStore.GetKey(); if (key == null) return;
        string content;
        // If decryption fails, the current content is kept instead of placeholder text.
        try { content = TalkRemind_WPF.Services.CryptoService.Decrypt(key, row.Content); }
        catch { content = existing.Content; }

        Application.Current.Dispatcher.Invoke(() =>
        {
            // 이 클라이언트가 최근에 쓴 값과 원격 값이 다르면 에코백 → 무시.
            if (_pendingContentWrites.TryGetValue(row.Id, out var pendingText) && content != pendingText) return;
            // While a local write for this id is pending, a remote value that differs from it is
            // treated as a stale echo and ignored.
            if (_pendingCheckedWrites.TryGetValue(row.Id, out bool pendingChecked) && row.Checked != pendingChecked) return;
            if (existing.Content == content && existing.Checked == row.Checked && (row.SortOrder is null || existing.SortOrder == row.SortOrder)) return;
            // Cancelling, disposing and removing the check debounce for this memo means a queued
            // local check change no longer runs after the remote value is applied.
            if (_checkDebounce.TryGetValue(row.Id, out var dcts)) { try { dcts.Cancel(); } catch { } try { dcts.Dispose(); } catch { } _checkDebounce.Remove(row.Id); }
            existing.Content = content; existing.Checked = row.Checked;
            if (row.SortOrder is not null) existing.SortOrder = row.SortOrder;
            RebuildDisplayList();
            if (SelectedThreadRoom != null) {
                // Memos whose content is "--" are left out of both counts. LastMemoChecked is
                // false when no other memo exists.
                SelectedThreadRoom.UncheckedCount = MemoMessages.Count(x => !x.Checked && x.Content != "--");
                SelectedThreadRoom.LastMemoChecked = MemoMessages.LastOrDefault(x => x.Content != "--")?.Checked ?? false;
            }
            RefreshTagMonitorIfShown();
        });

        Application.Current.Dispatcher.Invoke(() =>
        {
            foreach (var popupVm in _popupWindows.Values.Select(w => w.DataContext as PopupRoomVm)
                                                        .Where(vm => vm?.SelectedThreadRoom?.Id == row.ThreadRoomId))
                popupVm.ApplyRemoteUpdate(row);
        });
    }

    // DELETE: 다른 기기에서 메모 삭제
    private void HandleRemoteDelete(string id)
    {
        // The delete handler runs its lookup and removal on the Dispatcher, and returns if the id
        // is not loaded.
        Application.Current.Dispatcher.Invoke(() =>
        {
            var m = MemoMessages.FirstOrDefault(m => m.Id == id); if (m == null) return;
            MemoMessages.Remove(m); RebuildDisplayList();
            if (SelectedThreadRoom != null) RefreshRoomPreviewFromMemos(SelectedThreadRoom);
            RefreshTagMonitorIfShown();
        });
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Only the id is known, so every popup view model is told about the delete whatever
            // room it shows.
            foreach (var popupVm in _popupWindows.Values.Select(w => w.DataContext as PopupRoomVm).Where(v => v != null))
                popupVm!.ApplyRemoteDelete(id);
        });
    }

    private static void SortCollectionInPlace<T>(ObservableCollection<T> col, Func<T, string> key)
    {
        // Unparseable dates become DateTime.MinValue and sort first. Move keeps instances in
        // place. For example, times [t3,t1,t2]: Move(1,0) gives t1,t3,t2, then Move(2,1) gives
        // t1,t2,t3.
        var items = col.OrderBy(x => ParseUpdatedAtOrDefault(key(x), DateTime.MinValue)).ToList();
        for (int i = 0; i < items.Count; i++)
        {
            int cur = col.IndexOf(items[i]);
            if (cur != i) col.Move(cur, i);
        }
    }

    internal static string NormalizeName(string? name)
    {
        // Null becomes empty, then the name is trimmed and cut to NameMaxLength characters.
        var trimmed = (name ?? string.Empty).Trim();
        return trimmed.Length > NameMaxLength ? trimmed.Substring(0, NameMaxLength) : trimmed;
    }

    [RelayCommand]
    private async Task AddProject(string name)
    {
        // Names that are empty or whitespace after normalising are rejected before any server
        // call.
        name = NormalizeName(name); if (string.IsNullOrWhiteSpace(name)) return;
        var p = await _supabase.AddProjectAsync(name);
        // When the server returns no CreatedAt, the current UTC time in round-trip format is used,
        // so the sort has a value.
        if (string.IsNullOrEmpty(p.CreatedAt)) p.CreatedAt = DateTime.UtcNow.ToString("o");
        // A project whose id is already in Projects is not added again.
        Application.Current.Dispatcher.Invoke(() => { if (!Projects.Any(x => x.Id == p.Id)) { Projects.Add(p); SortCollectionInPlace(Projects, x => x.CreatedAt); } });
    }

    [RelayCommand]
    private async Task RenameProject((string id, string name) args)
    {
        var name = NormalizeName(args.name); if (string.IsNullOrWhiteSpace(name)) return;
        // The server call comes first. If it throws, the local name is left unchanged.
        await _supabase.RenameProjectAsync(args.id, name);
        var p = Projects.FirstOrDefault(x => x.Id == args.id); if (p != null) p.Name = name;
        OnPropertyChanged(nameof(Projects));
    }
    /// <summary>아이콘/색상 변경 공용 이벤트</summary>
    public event Action? ProjectVisualChanged;

    [RelayCommand]
    private async Task ChangeProjectIcon((string id, string icon) args)
    {
        await _supabase.ChangeProjectIconAsync(args.id, args.icon);
        var p = Projects.FirstOrDefault(x => x.Id == args.id); if (p != null) p.Icon = args.icon;
        OnPropertyChanged(nameof(Projects));
        // ProjectVisualChanged is shared by the icon and color commands.
        ProjectVisualChanged?.Invoke();
    }

    /// <summary>Supabase 미마이그레이션 시 로컬에 저장된 색상을 서버로 1회 이전</summary>
    private async Task MigrateLocalColorsAsync(List<Project> projects)
    {
        // Local colors fill only projects whose server color is empty, and they are pushed in
        // parallel. If any push throws, WhenAll throws before Clear, so the local store is kept
        // for another run.
        var local = LocalColorStore.Load();
        if (local.Count == 0) return;
        await Task.WhenAll(projects
            .Where(p => string.IsNullOrEmpty(p.Color) && local.TryGetValue(p.Id, out _))
            .Select(p => { p.Color = local[p.Id]; return _supabase.ChangeProjectColorAsync(p.Id, p.Color); }));
        LocalColorStore.Clear();
    }

    [RelayCommand]
    private async Task ChangeProjectColor((string id, string color) args)
    {
        await _supabase.ChangeProjectColorAsync(args.id, args.color);
        var p = Projects.FirstOrDefault(x => x.Id == args.id); if (p != null) p.Color = args.color;
        OnPropertyChanged(nameof(Projects));
        ProjectVisualChanged?.Invoke();
    }

    [RelayCommand]
    private async Task SetProjectLocked((string id, bool locked) args)
    {
        // Locking looks up the id in active projects first, then archived ones.
        var p = Projects.FirstOrDefault(x => x.Id == args.id)
             ?? ArchivedProjects.FirstOrDefault(x => x.Id == args.id);
        if (p == null) return;
        await _supabase.SetProjectLockedAsync(args.id, args.locked);
        // LockedAt becomes the current UTC time when locking and null when unlocking, and it is
        // set only after the server call returns.
        p.LockedAt = args.locked ? DateTime.UtcNow.ToString("o") : null;
    }

}
