/*
 * Manages the lifecycle of projects, folders and chat rooms: archiving, deleting, adding,
 * renaming, styling, pinning and reordering them. Each command first awaits the matching
 * `_supabase` call and then updates the local collections on the WPF dispatcher, so a failed
 * remote call leaves local state unchanged. After that it closes affected tabs and clears the
 * selection. Room order is stored in `CreatedAt` timestamps, so reordering rewrites those
 * timestamps. Favorite order is kept only in the local `_favoriteOrder` map. Room deletions go
 * through `CleanupDeletedRoom`, which disposes sessions and stored per-room settings and raises
 * `RoomHostCleanupRequested`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Supabase.Gotrue.Exceptions;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.Services.Claude;
using TalkRemind_WPF.Services.Terminal;

namespace TalkRemind_WPF.ViewModels;

public partial class MainViewModel : ObservableObject, IRoomVm
{
    [RelayCommand]
    private async Task ArchiveProject(string id)
    {
        // Only active projects can be archived; an unknown id returns with no server call. Room
        // ids are captured before the awaits so their tabs can still be closed afterwards.
        var p = Projects.FirstOrDefault(x => x.Id == id); if (p is null) return;
        var projectRoomIds = ThreadRooms.Where(t => t.ProjectId == id).Select(t => t.Id).ToList();

        // createdAt は並び順のキーでもあるため、現在時刻へ詰め替えて先頭（最新）に来るようにする
        var moved = DateTime.UtcNow;
        // Both remote updates finish before any local change, so if either one throws, the local
        // lists stay as they were.
        await _supabase.SetProjectArchivedAsync(id, true);
        await _supabase.SetProjectCreatedAtAsync(id, moved);
        // The "o" format gives fixed-width ISO 8601 text for UTC times, so comparing these strings
        // as text follows time order.
        p.ArchivedAt = moved.ToString("o"); p.CreatedAt = moved.ToString("o");
        // The collection edits run on the dispatcher thread because the awaits above may have
        // resumed on another thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            Projects.Remove(p);
            // The `Any` check prevents a second copy if the project is already in the archive
            // list.
            if (!ArchivedProjects.Any(x => x.Id == id)) { ArchivedProjects.Add(p); SortCollectionInPlace(ArchivedProjects, x => x.CreatedAt); }
        });
        // 所属チャットルームのタブも直接閉じる
        CloseThreadTabs(projectRoomIds);
        // A deselected project cannot keep a selected folder, so both are cleared together.
        if (SelectedProject?.Id == id) { SelectedProject = null; SelectedFolder = null; }
    }
    [RelayCommand]
    private async Task UnarchiveProject(string id)
    {
        var p = ArchivedProjects.FirstOrDefault(x => x.Id == id); if (p is null) return;
        var moved = DateTime.UtcNow;
        await _supabase.SetProjectArchivedAsync(id, false);
        await _supabase.SetProjectCreatedAtAsync(id, moved);
        // A null `ArchivedAt` marks the project as active again. The new `CreatedAt` places it as
        // the newest entry.
        p.ArchivedAt = null; p.CreatedAt = moved.ToString("o");
        Application.Current.Dispatcher.Invoke(() =>
        {
            ArchivedProjects.Remove(p);
            if (!Projects.Any(x => x.Id == id)) { Projects.Add(p); SortCollectionInPlace(Projects, x => x.CreatedAt); }
        });
    }
    [RelayCommand]
    private async Task DeleteProject(string id)
    {
        // Both lists are searched so archived projects can also be deleted. If the id is in
        // neither list, the remote deletes still run.
        var p = Projects.FirstOrDefault(x => x.Id == id) ?? ArchivedProjects.FirstOrDefault(x => x.Id == id);
        var projectFolders = Folders.Where(f => f.ProjectId == id).ToList();
        var projectThreads = ThreadRooms.Where(t => t.ProjectId == id).ToList();
        var projectRoomIds = projectThreads.Select(t => t.Id).ToList();
        // The project is deleted first, then each folder, then each room, one at a time. Each
        // room's local cleanup runs right after its own remote delete succeeds.
        await _supabase.DeleteProjectAsync(id);
        foreach (var f in projectFolders) await _supabase.DeleteFolderAsync(f.Id);
        foreach (var t in projectThreads)
        {
            await _supabase.DeleteThreadRoomAsync(t.Id);
            CleanupDeletedRoom(t.Id);
        }
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (p is not null) { Projects.Remove(p); ArchivedProjects.Remove(p); }
            foreach (var f in projectFolders) Folders.Remove(f);
            foreach (var t in projectThreads) ThreadRooms.Remove(t);
        });
        // この Project に属していたチャットルームのタブを閉じる
        CloseThreadTabs(projectRoomIds);
        if (SelectedProject?.Id == id) { SelectedProject = null; SelectedFolder = null; }
        // The trash view is reloaded without awaiting; the label identifies the caller to
        // `FireAndForget`.
        if (IsTrashMode) FireAndForget(LoadTrashAsync(), "DeleteProject");
    }
    [RelayCommand]
    private async Task AddFolder((string projectId, string name) args)
    {
        // Names that are blank after `NormalizeName` are dropped with no server call.
        var name = NormalizeName(args.name); if (string.IsNullOrWhiteSpace(name)) return;
        var folder = await _supabase.AddFolderAsync(args.projectId, name);
        // If the server returns no `CreatedAt`, the current time is used, so the folder still has
        // a sort key and appears as the newest.
        if (string.IsNullOrEmpty(folder.CreatedAt)) folder.CreatedAt = DateTime.UtcNow.ToString("o");
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (!Folders.Any(f => f.Id == folder.Id))
            {
                Folders.Add(folder);
                SortCollectionInPlace(Folders, f => f.CreatedAt);
            }
            // This is raised even when the folder was already present, so bindings on `Folders`
            // re-read the collection in both cases.
            OnPropertyChanged(nameof(Folders));
        });
    }
    [RelayCommand]
    private async Task RenameFolder((string id, string name) args)
    {
        var name = NormalizeName(args.name); if (string.IsNullOrWhiteSpace(name)) return;
        await _supabase.RenameFolderAsync(args.id, name);
        // The local name changes only after the server call returns. An id that is not found
        // locally is updated only on the server.
        var f = Folders.FirstOrDefault(x => x.Id == args.id); if (f is not null) f.Name = name;
        OnPropertyChanged(nameof(Folders));
    }
    [RelayCommand]
    private async Task ChangeFolderIcon((string id, string icon) args)
    {
        // The icon follows the same pattern: server first, then the local item, then a refresh
        // notification.
        await _supabase.ChangeFolderIconAsync(args.id, args.icon);
        var f = Folders.FirstOrDefault(x => x.Id == args.id); if (f is not null) f.Icon = args.icon;
        OnPropertyChanged(nameof(Folders));
    }
    [RelayCommand]
    private async Task ChangeFolderColor((string id, string color) args)
    {
        // The color is stored remotely first and mirrored locally only if that succeeds.
        await _supabase.ChangeFolderColorAsync(args.id, args.color);
        var f = Folders.FirstOrDefault(x => x.Id == args.id); if (f is not null) f.Color = args.color;
        OnPropertyChanged(nameof(Folders));
    }
    [RelayCommand]
    private async Task DeleteFolder(string id)
    {
        var f = Folders.FirstOrDefault(x => x.Id == id);
        // Rooms are matched by `FolderId` alone, so every room in the folder is deleted along with
        // it.
        var folderThreads = ThreadRooms.Where(t => t.FolderId == id).ToList();
        await _supabase.DeleteFolderAsync(id);
        foreach (var t in folderThreads)
        {
            await _supabase.DeleteThreadRoomAsync(t.Id);
            CleanupDeletedRoom(t.Id);
        }
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (f is not null) Folders.Remove(f);
            foreach (var t in folderThreads) ThreadRooms.Remove(t);
        });
        // このフォルダに属していたチャットルームのタブは事後クローズ
        CloseThreadTabs(folderThreads.Select(t => t.Id));
        if (SelectedFolder?.Id == id) SelectedFolder = null;
        if (IsTrashMode) FireAndForget(LoadTrashAsync(), "DeleteFolder");
    }
    [RelayCommand]
    private async Task AddThreadRoom((string projectId, string folderId, string title) args)
    {
        var title = NormalizeName(args.title); if (string.IsNullOrWhiteSpace(title)) return;
        var room = await _supabase.AddThreadRoomAsync(args.projectId, args.folderId, title);
        // If the server returns no `CreatedAt`, the current time is used, so the new room sorts
        // last as the newest.
        if (string.IsNullOrEmpty(room.CreatedAt)) room.CreatedAt = DateTime.UtcNow.ToString("o");
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (!ThreadRooms.Any(t => t.Id == room.Id))
            {
                ThreadRooms.Add(room);
                SortCollectionInPlace(ThreadRooms, t => t.CreatedAt);
            }
            OnPropertyChanged(nameof(ThreadRooms));
            // `FolderThreadRoomCount` is notified along with `ThreadRooms` because adding a room
            // changes the count.
            OnPropertyChanged(nameof(FolderThreadRoomCount));
        });
        // The global search results are invalidated so the new room can be found.
        InvalidateGlobalSearch(false);
    }
    [RelayCommand]
    private async Task RenameThreadRoom((string id, string title) args)
    {
        var title = NormalizeName(args.title); if (string.IsNullOrWhiteSpace(title)) return;
        await _supabase.RenameThreadRoomAsync(args.id, title);
        var t = ThreadRooms.FirstOrDefault(x => x.Id == args.id); if (t is not null) t.Title = title;
        OnPropertyChanged(nameof(ThreadRooms));
        OnPropertyChanged(nameof(FolderThreadRoomCount));
    }
    [RelayCommand]
    private async Task DeleteThreadRoom(string id)
    {
        var t = ThreadRooms.FirstOrDefault(x => x.Id == id);
        await _supabase.DeleteThreadRoomAsync(id);
        // Local sessions and settings are disposed before the room leaves the list and its tab
        // closes.
        CleanupDeletedRoom(id);
        Application.Current.Dispatcher.Invoke(() => { if (t is not null) ThreadRooms.Remove(t); });
        CloseThreadTabs([id]);
        OnPropertyChanged(nameof(ThreadRooms));
        OnPropertyChanged(nameof(FolderThreadRoomCount));
        if (IsTrashMode) FireAndForget(LoadTrashAsync(), "DeleteThreadRoom");
    }

    /// <summary>
    /// ルーム削除時にローカルのセッションと設定をまとめて破棄する。
    /// </summary>
    public event Action<string>? RoomHostCleanupRequested;

    /// <summary>
    /// Runs only after the room's remote delete has returned. It disposes terminal and agent
    /// sessions, removes stored per-room directories and the browser URL, then notifies subscribers
    /// with the room id.
    /// </summary>
    private void CleanupDeletedRoom(string roomId)
    {
        TerminalSessionManager.Instance.DisposeRoom(roomId, true);
        ClaudeAgentSessionManager.Instance.DisposeRoom(roomId);
        SettingsService.RemoveClaudeCodeRoomDir(roomId);
        SettingsService.RemoveOpenCodeRoomDir(roomId);
        SettingsService.RemoveAiChatRoomDir(roomId);
        SettingsService.RemoveBrowserRoomUrl(roomId);
        RoomHostCleanupRequested?.Invoke(roomId);
    }

    [RelayCommand]
    private async Task TogglePin(string id)
    {
        var t = ThreadRooms.FirstOrDefault(x => x.Id == id);
        if (t is null) return;
        // The new value is computed from the local flag and applied locally only after the server
        // accepts it.
        var newVal = !t.Pinned;
        await _supabase.SetThreadRoomPinnedAsync(id, newVal);
        t.Pinned = newVal;
        OnPropertyChanged(nameof(ThreadRooms));
        OnPropertyChanged(nameof(FolderThreadRoomCount));
    }

    /// <summary>
    /// 通常のチャットルームを source から target の片側へ並び替える。created_at の値を
    /// target の隣接要素との中間値へ UPDATE し、ローカルの ThreadRooms も即時に追従させる。
    /// 保存に失敗した場合はローカルの値を元に戻す。
    /// </summary>
    public async Task ReorderThreadRoomAsync(string sourceId, string targetId, bool insertBefore)
    {
        var src = ThreadRooms.FirstOrDefault(x => x.Id == sourceId);
        var tgt = ThreadRooms.FirstOrDefault(x => x.Id == targetId);
        if (src is null || tgt is null || src.Id == tgt.Id) return;
        // Moves are allowed only within the same pinned group and the same folder; a move across
        // groups returns without doing anything.
        if (src.Pinned != tgt.Pinned || src.FolderId != tgt.FolderId) return;

        // The source is excluded so that the target's neighbours are computed as if the source had
        // already been removed. An unparseable `CreatedAt` sorts as the current time.
        var ordered = ThreadRooms
            .Where(t => t.Pinned == src.Pinned && t.FolderId == src.FolderId && t.Id != src.Id)
            .OrderBy(t => ParseUpdatedAtOrDefault(t.CreatedAt, DateTime.UtcNow))
            .ToList();
        var idx = ordered.FindIndex(t => t.Id == tgt.Id);
        if (idx < 0) return;

        var tgtTime = ParseUpdatedAtOrDefault(tgt.CreatedAt, DateTime.UtcNow);
        DateTime newTime;
        if (insertBefore)
        {
            // With no earlier neighbour, the room goes 1 ms before the target; for example, a
            // target at 12:00:00.000 gives 11:59:59.999. An unparseable neighbour time counts as
            // `DateTime.MinValue`.
            DateTime? prevTime = idx - 1 < 0 ? null : ParseUpdatedAtOrDefault(ordered[idx - 1].CreatedAt, DateTime.MinValue);
            newTime = prevTime.HasValue ? Midpoint(prevTime.Value, tgtTime) : tgtTime.AddMilliseconds(-1);
        }
        else
        {
            // With no later neighbour, the room goes 1 ms after the target. An unparseable
            // neighbour time counts as `DateTime.MaxValue`.
            DateTime? nextTime = idx + 1 >= ordered.Count ? null : ParseUpdatedAtOrDefault(ordered[idx + 1].CreatedAt, DateTime.MaxValue);
            newTime = nextTime.HasValue ? Midpoint(tgtTime, nextTime.Value) : tgtTime.AddMilliseconds(1);
        }

        // The change is applied locally before saving, so the list moves at once; the old string
        // is kept so it can be restored.
        var oldCreatedAt = src.CreatedAt;
        src.CreatedAt = newTime.ToString("o");
        OnPropertyChanged(nameof(ThreadRooms));
        OnPropertyChanged(nameof(FolderThreadRoomCount));
        try
        {
            await _supabase.SetThreadRoomCreatedAtAsync(sourceId, newTime);
        }
        catch
        {
            // If the save fails, the old timestamp is restored and the exception is swallowed, so
            // callers never see the failure.
            src.CreatedAt = oldCreatedAt;
            OnPropertyChanged(nameof(ThreadRooms));
        }
    }

    /// <summary>
    /// 複数ルームを anchorId の片側へ、元の並び順を維持したまま連続で並び替える。
    /// お気に入りの並びには触れない。
    /// </summary>
    public async Task ReorderThreadRoomsAsync(IList<string> sourceIds, string anchorId, bool insertBefore)
    {
        var anchor = ThreadRooms.FirstOrDefault(x => x.Id == anchorId);
        if (anchor is null || sourceIds.Count == 0) return;

        // Only sources in the anchor's pinned group and folder are kept, sorted by time, so the
        // moved rooms keep their original relative order.
        var srcs = ThreadRooms
            .Where(t => sourceIds.Contains(t.Id) && t.Id != anchorId && t.Pinned == anchor.Pinned && t.FolderId == anchor.FolderId)
            .OrderBy(t => ParseUpdatedAtOrDefault(t.CreatedAt, DateTime.UtcNow))
            .ToList();
        if (srcs.Count == 0) return;

        var baseT = ParseUpdatedAtOrDefault(anchor.CreatedAt, DateTime.UtcNow);
        for (int i = 0; i < srcs.Count; i++)
        {
            // Offsets are in milliseconds from the anchor. For three sources placed before it,
            // they are -3, -2 and -1; placed after it, they are +1, +2 and +3.
            var offsetMs = insertBefore ? -(srcs.Count - i) : i + 1;
            var newTime = baseT.AddMilliseconds(offsetMs);
            var oldCreatedAt = srcs[i].CreatedAt;
            srcs[i].CreatedAt = newTime.ToString("o");
            try
            {
                // Each room is saved separately. A failure reverts only that room, and the rooms
                // already saved keep their new times.
                await _supabase.SetThreadRoomCreatedAtAsync(srcs[i].Id, newTime);
            }
            catch
            {
                srcs[i].CreatedAt = oldCreatedAt;
            }
        }
        // Notifications are raised once, after the whole batch.
        OnPropertyChanged(nameof(ThreadRooms));
        OnPropertyChanged(nameof(FolderThreadRoomCount));
    }

    /// <summary>
    /// お気に入りルームの表示順を返す。順序はローカルの _favoriteOrder で保持し、
    /// 順序未登録のものは末尾に updated_at の降順で並べる。
    /// </summary>
    public List<ThreadRoom> GetFavoritesOrdered() =>
        ThreadRooms.Where(t => t.Favorite)
            .OrderBy(t => _favoriteOrder.TryGetValue(t.Id, out var order) ? order : int.MaxValue)
            .ThenByDescending(t => t.UpdatedAt)
            .ToList();

    /// <summary>
    /// お気に入りセクションで指定順に並び替える。順序情報はローカルのみで保持する。
    /// 指定に含まれないお気に入りは末尾に追加する。
    /// </summary>
    public void ApplyFavoriteOrder(IEnumerable<string> orderedIds)
    {
        // Blank ids and duplicates are dropped, as are ids that are not currently favorites.
        // Favorites missing from the input are appended in `HashSet` enumeration order.
        var ordered = orderedIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
        var favoriteIds = ThreadRooms.Where(t => t.Favorite).Select(t => t.Id).ToHashSet();
        ordered = ordered.Where(favoriteIds.Contains).ToList();
        foreach (var missingId in favoriteIds.Where(id => !ordered.Contains(id))) ordered.Add(missingId);

        // The map is cleared before it is rebuilt so ids that are no longer favorites lose their
        // positions. For example, favorites {a, b, c} with input [b, x, b] give b=0 followed by a
        // and c.
        _favoriteOrder.Clear();
        for (int i = 0; i < ordered.Count; i++) _favoriteOrder[ordered[i]] = i;
    }

    /// <summary>
    /// 選択中のメモを取り出し、選択モードを解除する。返すだけにして削除は行わない。
    /// </summary>
    public System.Collections.Generic.List<string> TakeSelectedMemoIdsAndExitSelectionMode()
    {
        // Memos with blank ids are skipped. Their `IsSelected` flags are not reset here; only the
        // selection mode is turned off.
        var ids = MemoMessages.Where(m => m.IsSelected)
            .Select(m => m.Id).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
        IsSelectionMode = false;
        return ids;
    }
}
