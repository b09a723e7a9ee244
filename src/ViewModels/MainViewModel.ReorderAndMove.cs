/*
 * Handles drag-drop reordering and cross-container moves for favorites, projects, folders and
 * thread rooms, plus URL shortcut edits and memo sending. Favorites are re-ranked only in an
 * in-memory rank map. Projects and folders keep their order in created_at timestamps:
 * PlanCreatedAtWrites produces either one new timestamp for the moved item or a renormalized run
 * for the whole group. Items and collections are updated locally first, then the backend writes
 * run, and the old timestamps and positions are restored if any write throws. Memo sending rejects
 * re-entry with an interlocked counter and clears the draft before handing off to SendMemoAsync.
 */
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.ViewModels;

public partial class MainViewModel : ObservableObject, IRoomVm
{
    // Drag-drop thread reorder in the sidebar. Favorites are ordered client-side by
    // a rank map, so a favorites move just re-ranks. Returns a completed task: the
    // operation performs no I/O.
    public Task ReorderFavoritesAsync(string sourceId, string anchorId, bool insertBefore)
    {
        // The ordered list is rearranged in place. Example: A,B,C,D with A dropped before D:
        // removing A gives B,C,D, anchorIdx is 2, and inserting at 2 gives B,C,A,D.
        var ordered = GetFavoritesOrdered();
        var src = ordered.FirstOrDefault(t => t.Id == sourceId);
        var anchor = ordered.FirstOrDefault(t => t.Id == anchorId);
        // Unknown ids or a drop onto itself leave the rank map untouched.
        if (src == null || anchor == null || src.Id == anchor.Id) return Task.CompletedTask;

        ordered.Remove(src);
        // The anchor index is read after removing src, because the removal shifts every later
        // index down by one.
        var anchorIdx = ordered.IndexOf(anchor);
        ordered.Insert(insertBefore ? anchorIdx : anchorIdx + 1, src);

        // Every favorite is re-ranked 0..n-1, so ranks stay dense whatever values they held
        // before.
        for (int i = 0; i < ordered.Count; i++) _favoriteOrder[ordered[i].Id] = i;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Null, empty or unparseable input returns the fallback. Strings without an offset are assumed
    /// UTC and the result is adjusted to UTC, so timestamps from different items compare on one
    /// clock.
    /// </summary>
    private static DateTime ParseUpdatedAtOrDefault(string? s, DateTime fallback)
    {
        if (string.IsNullOrEmpty(s)) return fallback;
        return DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var dt) ? dt : fallback;
    }

    // Drag-drop reorder of project rows, persisted via created_at.
    // Active and archived lists are reordered independently.
    public Task ReorderProjectAsync(string sourceId, string targetId, bool insertBefore)
        => ReorderProjectListAsync(Projects, sourceId, targetId, insertBefore);

    /// <summary>
    /// This uses the same logic as the active list but its own collection, so both ids must be
    /// found in ArchivedProjects or nothing happens.
    /// </summary>
    public Task ReorderArchivedProjectAsync(string sourceId, string targetId, bool insertBefore)
        => ReorderProjectListAsync(ArchivedProjects, sourceId, targetId, insertBefore);

    private Task ReorderProjectListAsync(ObservableCollection<Project> list, string sourceId, string targetId, bool insertBefore)
    {
        var src = list.FirstOrDefault(p => p.Id == sourceId);
        var target = list.FirstOrDefault(p => p.Id == targetId);
        if (src == null || target == null || src.Id == target.Id) return Task.CompletedTask;

        // inGroup always returns true, so the whole list forms one ordering group.
        return ReorderByCreatedAtAsync(list, src, target, insertBefore,
            inGroup: _ => true,
            getCreatedAt: p => p.CreatedAt,
            setCreatedAt: (p, ts) => p.CreatedAt = ts,
            persist: (p, ts) => _supabase.SetProjectCreatedAtAsync(p.Id, ts));
    }

    // Drag-drop reorder of folder tiles (within the same project), persisted via created_at.
    public Task ReorderFolderAsync(string sourceId, string targetId, bool insertBefore)
    {
        var src = Folders.FirstOrDefault(f => f.Id == sourceId);
        var target = Folders.FirstOrDefault(f => f.Id == targetId);
        if (src == null || target == null || src.Id == target.Id) return Task.CompletedTask;
        if (src.ProjectId != target.ProjectId) return Task.CompletedTask; // defensive

        // The project id is captured in a local, so the group filter compares against the source's
        // project as it was at call time.
        var projectId = src.ProjectId;
        return ReorderByCreatedAtAsync(Folders, src, target, insertBefore,
            getCreatedAt: f => f.CreatedAt,
            setCreatedAt: (f, ts) => f.CreatedAt = ts,
            inGroup: f => f.ProjectId == projectId,
            persist: (f, ts) => _supabase.SetFolderCreatedAtAsync(f.Id, ts));
    }

    /// <summary>
    /// Shared engine: it builds the group without src, finds the anchor in it, plans the writes,
    /// applies them optimistically to the items and the collection position, persists them, and
    /// restores local state on any exception.
    /// </summary>
    private async Task ReorderByCreatedAtAsync<T>(
        ObservableCollection<T> col,
        T src, T anchor, bool insertBefore,
        Func<T, bool> inGroup,
        Func<T, string?> getCreatedAt,
        Action<T, string> setCreatedAt,
        Func<T, DateTime, Task> persist) where T : class
    {
        var group = col.Where(x => !ReferenceEquals(x, src) && inGroup(x)).ToList();
        var anchorIdx = group.FindIndex(x => ReferenceEquals(x, anchor));
        // An anchor that is not in the group, such as a folder of another project, aborts the move
        // without any change.
        if (anchorIdx < 0) return;

        var finalIndex = insertBefore ? anchorIdx : anchorIdx + 1;
        var writes = PlanCreatedAtWrites(group, src, finalIndex, getCreatedAt, out var finalOrder);
        if (writes.Count == 0) return;

        // Old created_at values are snapshotted for every member of the final order before
        // mutation, so the catch block can restore them index by index.
        var oldCreatedAts = finalOrder.Select(getCreatedAt).ToList();
        var oldIdx = col.IndexOf(src);

        // The "o" round-trip format keeps full tick precision, so gaps of only a few ticks survive
        // the trip to string and back.
        foreach (var (item, ts) in writes) setCreatedAt(item, ts.ToString("o"));
        MoveInto(col, src, group, finalIndex, oldIdx);

        try
        {
            // Writes run in batches of up to 8 concurrent calls, and each batch completes before
            // the next starts. The catch block restores only local state.
            foreach (var chunk in writes.Chunk(8))
                await Task.WhenAll(chunk.Select(w => persist(w.Item, w.Ts)));
        }
        catch
        {
            // A null old value is restored as an empty string because the setter takes a non-null
            // string.
            for (int i = 0; i < finalOrder.Count; i++) setCreatedAt(finalOrder[i], oldCreatedAts[i] ?? "");
            var curIdx = col.IndexOf(src);
            // src is moved back only if it is still in the collection and its position changed.
            // The clamp keeps the index valid if the collection shrank during the await.
            if (curIdx >= 0 && oldIdx >= 0 && curIdx != oldIdx)
                col.Move(curIdx, Math.Clamp(oldIdx, 0, col.Count - 1));
        }
    }

    // Plans the created_at writes for inserting `src` at `finalIndex` (0..group.Count) within
    // `group` (`src` must be excluded). Fast path = one write for `src` between its final
    // neighbours. When the group is crowded or no gap is available, the whole group is
    // renormalized from its earliest timestamp and only changed entries (plus `src`) are
    // written. `finalOrder` is the complete group order (including src) for rollback. No I/O.
    internal static List<(T Item, DateTime Ts)> PlanCreatedAtWrites<T>(
        List<T> group,
        T src,
        int finalIndex,
        Func<T, string?> getCreatedAt,
        out List<T> finalOrder)
    {
        // finalIndex is clamped for the insert, but the neighbour lookups below use it unclamped,
        // so callers must pass a value in 0..group.Count.
        finalOrder = new List<T>(group);
        finalOrder.Insert(Math.Clamp(finalIndex, 0, group.Count), src);

        // lo is the neighbour that ends up just above src (null at the top) and hi the one just
        // below (null at the bottom). An unparseable neighbour counts as the current time.
        DateTime? lo = finalIndex - 1 < 0 ? null : ParseUpdatedAtOrDefault(getCreatedAt(group[finalIndex - 1]), DateTime.UtcNow);
        DateTime? hi = finalIndex >= group.Count ? null : ParseUpdatedAtOrDefault(getCreatedAt(group[finalIndex]), DateTime.UtcNow);

        var ts = ReorderTimestamp.Between(lo, hi);
        // The fast path needs both a gap and a group that is not crowded anywhere, not just at the
        // drop point, so a crowded group is respread on any move.
        if (ts.HasValue && !IsCrowded(group, getCreatedAt))
            return new List<(T Item, DateTime Ts)> { (src, ts.Value) };

        // Renormalized gets the earliest timestamp of the final order and its count, and its
        // result is indexed by final position.
        var fallback = ReorderTimestamp.Renormalized(
            finalOrder.Min(x => ParseUpdatedAtOrDefault(getCreatedAt(x), DateTime.UtcNow)),
            finalOrder.Count);
        var writes = new List<(T Item, DateTime Ts)>();
        for (int i = 0; i < finalOrder.Count; i++)
        {
            // The comparison uses MinValue as the fallback, so entries with unparseable timestamps
            // differ and get written. src is always written. Example: in five items where only src
            // and one other differ from their renormalized values, two writes are returned.
            if (ReferenceEquals(finalOrder[i], src)
                || ParseUpdatedAtOrDefault(getCreatedAt(finalOrder[i]), DateTime.MinValue) != fallback[i])
                writes.Add((finalOrder[i], fallback[i]));
        }
        return writes;
    }

    // A group is crowded when any two neighbours are less than 20 ticks apart.
    // Unparseable timestamps are treated as the current time.
    private static bool IsCrowded<T>(List<T> group, Func<T, string?> getCreatedAt)
    {
        // Adjacent pairs are compared in list order. A negative delta is also below 20, so an
        // out-of-order list counts as crowded. Example: ticks 100 then 115 gives 15, which is
        // crowded.
        for (int i = 1; i < group.Count; i++)
        {
            var prev = ParseUpdatedAtOrDefault(getCreatedAt(group[i - 1]), DateTime.UtcNow);
            var cur = ParseUpdatedAtOrDefault(getCreatedAt(group[i]), DateTime.UtcNow);
            if (cur.Ticks - prev.Ticks < 20) return true;
        }
        return false;
    }

    // Moves `src` (currently at `oldIdx`) to the collection position matching `finalIndex` in `group`.
    private static void MoveInto<T>(ObservableCollection<T> col, T src, List<T> group, int finalIndex, int oldIdx)
    {
        // The target is the collection index of src's future neighbour in the group. Example: col
        // A,B,C,D with src=A at 0, group B,C,D and finalIndex 2: D is at 3, which is above 0, so
        // it becomes 2, and Move(0,2) gives B,C,A,D.
        if (oldIdx < 0 || col.Count == 0) return;
        var targetIdx = finalIndex < group.Count ? col.IndexOf(group[finalIndex])
                      : (group.Count > 0 ? col.IndexOf(group[^1]) + 1 : oldIdx);
        if (targetIdx < 0) return;
        // Decremented because Move removes src first, which shifts later positions down by one.
        if (targetIdx > oldIdx) targetIdx--;
        targetIdx = Math.Clamp(targetIdx, 0, col.Count - 1);
        if (targetIdx != oldIdx) col.Move(oldIdx, targetIdx);
    }

    // Single-write end-of-group timestamp: 1 ms above the latest of now and every
    // other group member's timestamp (unparseable = lowest).
    private static DateTime BottomTimestamp(IEnumerable<string?> createdAts)
    {
        // Starting from UtcNow keeps the result from ever being earlier than now, even when the
        // folder is empty or every member is older.
        var highest = DateTime.UtcNow;
        foreach (var s in createdAts)
        {
            var dt = ParseUpdatedAtOrDefault(s, DateTime.MinValue);
            if (dt > highest) highest = dt;
        }
        return highest.AddMilliseconds(1);
    }

    // Timestamp between two neighbours; falls back to 10 ticks after `lo` when no gap is available.
    private static DateTime Midpoint(DateTime lo, DateTime hi)
    {
        var mid = ReorderTimestamp.Between(lo, hi);
        return mid ?? lo.AddTicks(10);
    }

    // Move the folder into another project, placed relative to an anchor folder (or at the end).
    public async Task MoveFolderToProjectAsync(string folderId, string targetProjectId, string? anchorFolderId = null, bool insertBefore = true)
    {
        // Only active projects can be targets. An unknown folder or project, or the folder's own
        // project, is a no-op.
        var folder = Folders.FirstOrDefault(f => f.Id == folderId);
        var target = Projects.FirstOrDefault(p => p.Id == targetProjectId);
        if (folder == null || target == null) return;
        if (folder.ProjectId == targetProjectId) return;

        var oldProjectId = folder.ProjectId;
        var oldCreatedAt = folder.CreatedAt;
        var oldIdx = Folders.IndexOf(folder);
        // The rooms are collected before mutation, so the same set is reassigned and, on failure,
        // reverted.
        var rooms = ThreadRooms.Where(t => t.FolderId == folderId).ToList();

        var group = Folders.Where(f => f.ProjectId == targetProjectId && f.Id != folderId).ToList();
        var anchorIdx = anchorFolderId == null ? -1 : group.FindIndex(f => f.Id == anchorFolderId);
        // A missing or unknown anchor places the folder at the end of the target project's
        // folders.
        var finalIndex = anchorIdx < 0 ? group.Count : (insertBefore ? anchorIdx : anchorIdx + 1);

        var writes = PlanCreatedAtWrites(group, folder, finalIndex, f => f.CreatedAt, out var finalOrder);
        // Both planning paths include src in their writes, so First finds the folder. Its
        // timestamp goes with the move call and the rest are written separately.
        var ts = writes.First(w => ReferenceEquals(w.Item, folder)).Ts;
        var extraWrites = writes.Where(w => !ReferenceEquals(w.Item, folder)).ToList();

        // This snapshot is taken after planning but before any field changes, so it holds the
        // pre-move values.
        var oldGroupCreatedAts = finalOrder.Select(f => f.CreatedAt).ToList();

        folder.ProjectId = targetProjectId;
        foreach (var (item, tsCandidate) in writes) item.CreatedAt = tsCandidate.ToString("o");
        foreach (var t in rooms) t.ProjectId = targetProjectId;
        Folders.Remove(folder);
        // The target is computed after Remove, so the folder's old slot no longer shifts indices
        // and no decrement is needed.
        var targetIdx = finalIndex < group.Count ? Folders.IndexOf(group[finalIndex])
                      : (group.Count > 0 ? Folders.IndexOf(group[^1]) + 1 : Folders.Count);
        Folders.Insert(Math.Clamp(targetIdx, 0, Folders.Count), folder);

        // If the moved folder is selected, the selected project follows it to its new parent.
        if (SelectedFolder?.Id == folderId)
            SelectedProject = target;

        // Raised explicitly so bindings re-read both collections after the in-place property
        // changes.
        OnPropertyChanged(nameof(Folders));
        OnPropertyChanged(nameof(ThreadRooms));

        try
        {
            // The move call runs first. The extra renormalization writes are sent only after it
            // succeeds, in batches of 8.
            await _supabase.MoveFolderToProjectAsync(folderId, targetProjectId, ts);
            foreach (var chunk in extraWrites.Chunk(8))
                await Task.WhenAll(chunk.Select(w => _supabase.SetFolderCreatedAtAsync(w.Item.Id, w.Ts)));
        }
        catch
        {
            // The rollback restores the folder's project and timestamp, the other members'
            // timestamps, the rooms' project, and the folder's original index, clamped to the
            // current count.
            folder.ProjectId = oldProjectId;
            folder.CreatedAt = oldCreatedAt;
            for (int i = 0; i < finalOrder.Count; i++)
                if (!ReferenceEquals(finalOrder[i], folder)) finalOrder[i].CreatedAt = oldGroupCreatedAts[i];
            foreach (var t in rooms) t.ProjectId = oldProjectId;
            Folders.Remove(folder);
            Folders.Insert(Math.Clamp(oldIdx, 0, Folders.Count), folder);
            OnPropertyChanged(nameof(Folders));
            OnPropertyChanged(nameof(ThreadRooms));
        }
    }

    // Move the thread to the BOTTOM of the destination folder.
    public async Task MoveThreadRoomToFolderAsync(string roomId, string targetFolderId)
    {
        var room = ThreadRooms.FirstOrDefault(t => t.Id == roomId);
        var targetFolder = Folders.FirstOrDefault(f => f.Id == targetFolderId);
        if (room == null || targetFolder == null) return;
        if (room.FolderId == targetFolderId) return;

        var oldFolderId = room.FolderId;
        var oldProjectId = room.ProjectId;
        var oldCreatedAt = room.CreatedAt;

        // This lazy query is enumerated inside BottomTimestamp, before the room is changed, and
        // the room itself is excluded by id.
        var otherInTarget = ThreadRooms.Where(t => t.FolderId == targetFolderId && t.Id != roomId).Select(t => t.CreatedAt);
        // Example: if the latest other room is at 10:00:00 and now is 09:00, the result is
        // 10:00:00.001. If all of them are older than now, the result is now plus 1 ms.
        var ts = BottomTimestamp(otherInTarget);

        room.FolderId = targetFolderId;
        room.ProjectId = targetFolder.ProjectId;
        room.CreatedAt = ts.ToString("o");
        // FolderThreadRoomCount is notified because the room leaves one folder's count and joins
        // another's.
        OnPropertyChanged(nameof(ThreadRooms));
        OnPropertyChanged(nameof(FolderThreadRoomCount));

        try
        {
            // A failure restores the room's folder, project and timestamp, and raises the same
            // notifications again.
            await _supabase.MoveThreadRoomToFolderAsync(roomId, targetFolder.ProjectId, targetFolderId, ts);
        }
        catch
        {
            room.FolderId = oldFolderId;
            room.ProjectId = oldProjectId;
            room.CreatedAt = oldCreatedAt;
            OnPropertyChanged(nameof(ThreadRooms));
            OnPropertyChanged(nameof(FolderThreadRoomCount));
        }
    }

    #region Thread room management
    [RelayCommand]
    private async Task ToggleFavorite(string id)
    {
        // The backend is updated before the local flag, so if the call throws, the local state is
        // unchanged and the exception propagates.
        var t = ThreadRooms.FirstOrDefault(x => x.Id == id);
        if (t == null) return;
        var newVal = !t.Favorite;
        await _supabase.SetThreadRoomFavoriteAsync(id, newVal);
        t.Favorite = newVal;
        OnPropertyChanged(nameof(ThreadRooms));
        OnPropertyChanged(nameof(FolderThreadRoomCount));
        OnPropertyChanged(nameof(IsAnyViewActive));
    }

    // ---- URL shortcut mutations ----
    // Local collection sync is marshaled to the UI thread: the continuation after the
    // awaited backend call may run off the dispatcher, and the ObservableCollection
    // must only be changed on its own thread.
    public async Task AddUrlShortcutAsync(UrlShortcut created)
    {
        // The object returned by the backend is added, not the caller's instance.
        var saved = await _supabase.AddUrlShortcutAsync(created.Name, created.Url);
        Application.Current.Dispatcher.Invoke(() => UrlShortcuts.Add(saved));
    }

    public async Task UpdateUrlShortcutAsync(UrlShortcut existing, UrlShortcut updated)
    {
        await _supabase.UpdateUrlShortcutAsync(existing.Id, updated.Name, updated.Url);
        // The index is looked up after the await, and the slot is replaced with a new instance
        // carrying the existing id.
        var idx = UrlShortcuts.IndexOf(existing);
        if (idx >= 0)
            Application.Current.Dispatcher.Invoke(
                () => UrlShortcuts[idx] = new UrlShortcut { Id = existing.Id, Name = updated.Name, Url = updated.Url });
    }

    public async Task DeleteUrlShortcutAsync(UrlShortcut shortcut)
    {
        await _supabase.DeleteUrlShortcutAsync(shortcut.Id);
        Application.Current.Dispatcher.Invoke(() => UrlShortcuts.Remove(shortcut));
    }


    [RelayCommand]
    private async Task SendMemo()
    {
        // A second call arriving while the first is still awaiting sees depth 2, undoes its own
        // increment and returns. The finally block keeps the counter balanced even if sending
        // throws.
        var depth = Interlocked.Increment(ref _sendingMemoDepth);
        SendDiag($"SendMemo entered (depth={depth})");
        if (depth > 1)
        {
            SendDiag("  RE-ENTRY rejected");
            Interlocked.Decrement(ref _sendingMemoDepth);
            return;
        }
        try { await SendMemoCore(); }
        finally
        {
            Interlocked.Decrement(ref _sendingMemoDepth);
            SendDiag("SendMemo exited");
        }
    }

    private async Task SendMemoCore()
    {
        var content = NewMemoText.Trim();
        var files = PendingFiles.ToList();
        var hasFiles = files.Count > 0;
        // When full uploads are not allowed, non-image files are dropped. If none remain and the
        // text is empty, nothing is sent.
        if (hasFiles && !CanUploadFiles)
        {
            files = files.Where(f => f.IsImage).ToList();
            hasFiles = files.Count > 0;
        }
        SendDiag($"  text='{content}' files={files.Count} SelectedThreadRoom={SelectedThreadRoom?.Title}");
        if (string.IsNullOrEmpty(content) && !hasFiles) return;
        if (SelectedThreadRoom == null) return;
        var key = _keyStore.GetKey();
        // A missing key aborts before the draft is cleared, so the typed text and the attachments
        // remain.
        if (key == null) return;

        // The tags are captured, then the draft is cleared before any await, so the input empties
        // at once and the same draft cannot be sent twice.
        var tagsForSend = NewMemoTagIds;
        NewMemoText = "";
        PendingFiles.Clear();
        NewMemoTagIds = null;

        if (!hasFiles)
        {
            await SendMemoAsync(SelectedThreadRoom!, content, null, null, null, tagsForSend, null, key);
            return;
        }
        // A single file goes out in one memo. Two or more are passed to SendMultipleFilesAsync.
        if (files.Count == 1)
        {
            await SendMemoAsync(SelectedThreadRoom!, content, files[0].FilePath, files[0].FileName, files[0].Mime, tagsForSend, null, key);
            return;
        }
        await SendMultipleFilesAsync(content, key, SelectedThreadRoom!, files, tagsForSend);
    }

    // Send plain text immediately. Uses NewMemoTagIds (and clears them) if
    // `useDraftTags`, else sends without tags and leaves them as-is.
    public async Task SendPlainMessageAsync(string text, bool useDraftTags = false)
    {
        // Null text becomes empty and is rejected by the length check.
        text = (text ?? "").Trim();
        if (text.Length == 0) return;
        if (SelectedThreadRoom == null) return;
        var key = _keyStore.GetKey();
        if (key == null) return;

        string? tags = null;
        if (useDraftTags)
        {
            // The draft tags are consumed and cleared only when useDraftTags is true.
            tags = NewMemoTagIds;
            NewMemoTagIds = null;
        }
        await SendMemoAsync(SelectedThreadRoom!, text, null, null, null, tags, null, key);
    }

    // Reply to a specific message: content + parent_id, no tags, no file.
    public async Task AddReplyAsync(string parentId, string text)
    {
        text = (text ?? "").Trim();
        // An empty parent id is rejected along with empty text.
        if (text.Length == 0 || string.IsNullOrEmpty(parentId)) return;
        if (SelectedThreadRoom == null) return;
        var key = _keyStore.GetKey();
        if (key == null) return;

        await SendMemoAsync(SelectedThreadRoom!, text, null, null, null, null, parentId, key);
    }
    #endregion
}
