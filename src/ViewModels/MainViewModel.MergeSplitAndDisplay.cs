/*
 * Merges memos and splits them by line against the remote store, changing the local MemoMessages
 * list first and then keeping or undoing that change depending on which remote calls fail. Both
 * operations encrypt content with the key store's key before sending it, mirror the results into
 * the search cache, and hold the affected ids in _recentlyMovedAwayIds until the remote work
 * settles. After any change to MemoMessages, RebuildDisplayList regenerates the display rows and
 * patches MemoDisplayList in place by diffing. The rest refreshes room previews, filters
 * navigation lists, and saves or restores session state and open thread tabs.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.ViewModels;

public partial class MainViewModel : ObservableObject, IRoomVm
{
    /// <summary>
    /// 発言を結合する。dest の content に sources の content を繋げて dest を保存し、
    /// sources を削除する。dest の保存に失敗したときは UI を元に戻し、
    /// 削除に失敗した source だけをローカル一覧へ戻す。
    /// </summary>
    public async Task MergeMemosAsync(string destId, IReadOnlyList<string> sourceIds)
    {
        // Without a key nothing can be encrypted, so the merge does nothing.
        var key = _keyStore.GetKey();
        if (key == null) return;

        var dest = MemoMessages.FirstOrDefault(m => m.Id == destId);
        if (dest == null) return;

        // 選択済み sources（dest を除く・読み込まれていないものは捨てる）
        var sources = sourceIds.Select(id => MemoMessages.FirstOrDefault(m => m.Id == id))
            .Where(m => m != null && m.Id != destId)
            .Cast<MemoMessage>()
            .ToList();
        // Ids that are not loaded, or that equal destId, are dropped, so an empty result means
        // there is nothing to merge.
        if (sources.Count == 0) return;

        var originalContent = dest.Content;
        // Source contents are joined in the order of sourceIds, not in their on-screen order.
        var merged = BuildMergedContent(originalContent, sources.Select(s => s.Content));

        // タグの和集合（csv 文字列）。和集合が元 dest と変わるときだけ後で dest のタグを書き直す。
        var originalTagIds = dest.TagIds;
        var mergedTagIds = BuildMergedTagIds(originalTagIds, sources.Select(s => s.TagIds));
        // Compared as csv strings, so a union that yields the same text counts as unchanged.
        var tagsChanged = mergedTagIds != originalTagIds;

        // 何も変わらなければ no-op（content もタグも同じ）
        if (merged == originalContent && !tagsChanged) return;

        // ロールバック用に元の並び位置と内容を記録しておく
        var positions = sources
            .Select(s => (index: MemoMessages.IndexOf(s), msg: s))
            .Where(p => p.index >= 0)
            .OrderBy(p => p.index)
            .ToList();

        // 削除した source の Realtime イベントを無視するため、ここで抑制セットに積む。
        var localSrcIds = new HashSet<string>(sources.Select(s => s.Id));
        foreach (var lid in localSrcIds)
            _recentlyMovedAwayIds[lid] = 1;

        // UI を先に更新（先取りしないと一瞬 source だけ消えた状態が見える）
        dest.Content = merged;
        if (tagsChanged) dest.TagIds = mergedTagIds;
        MarkLocalContentWrite(destId, merged);
        // Walking backwards keeps the indexes still to be visited valid while items are removed.
        for (var i = MemoMessages.Count - 1; i >= 0; i--)
        {
            if (localSrcIds.Contains(MemoMessages[i].Id))
                MemoMessages.RemoveAt(i);
        }
        RebuildDisplayList();
        if (SelectedThreadRoom != null)
            RefreshRoomPreviewFromMemos(SelectedThreadRoom);

        // Only the dest content and tag updates are inside this try. If either throws, the local
        // change is undone and no source delete is attempted.
        try
        {
            await _supabase.UpdateMemoContentAsync(destId, CryptoService.Encrypt(key, merged), false);
            if (tagsChanged)
                await _supabase.UpdateMemoTagsAsync(destId, mergedTagIds);
            MirrorSearchCacheUpsert(dest.Id, dest.ThreadRoomId, CryptoService.Encrypt(key, merged),
                dest.CreatedAt, dest.IsAttachment, mergedTagIds, dest.Checked);
        }
        catch
        {
            // 失敗時は先に反映した UI を取り消して dest / sources を元の表示に戻す。
            foreach (var s in sources) _recentlyMovedAwayIds.TryRemove(s.Id, out _);
            dest.Content = originalContent;
            if (tagsChanged) dest.TagIds = originalTagIds;
            // positions is sorted by ascending index, so reinserting in that order restores each
            // memo to its old slot. Example: sources at 2 and 5 in a list of 7 leave 5 items;
            // inserting at 2 gives 6, then inserting at 5 gives 7 in the original order. Math.Min
            // clamps an index when the list has shrunk meanwhile.
            foreach (var (index, msg) in positions)
                MemoMessages.Insert(Math.Min(index, MemoMessages.Count), msg);
            RebuildDisplayList();
            if (SelectedThreadRoom != null)
                RefreshRoomPreviewFromMemos(SelectedThreadRoom);
            return;
        }
        // Deletes run one at a time, and a failing delete does not stop the others.
        var deleteFailed = new List<(int index, MemoMessage msg)>();
        foreach (var (index, m) in positions)
        {
            try { await _supabase.DeleteMemoAsync(m.Id); }
            catch { deleteFailed.Add((index, m)); }
        }
        if (deleteFailed.Count > 0)
        {
            // A source whose delete failed is put back locally and leaves the suppression set, so
            // its later Realtime events apply again.
            foreach (var (index, m) in deleteFailed.OrderBy(p => p.index))
            {
                _recentlyMovedAwayIds.TryRemove(m.Id, out _);
                MemoMessages.Insert(Math.Min(index, MemoMessages.Count), m);
            }
            RebuildDisplayList();
            if (SelectedThreadRoom != null)
                RefreshRoomPreviewFromMemos(SelectedThreadRoom);
        }

        // Only sources that were actually deleted are removed from the search cache.
        var deletedIds = positions.Select(p => p.msg.Id).Where(id => !deleteFailed.Any(d => d.msg.Id == id)).ToList();
        if (deletedIds.Count > 0)
            MirrorSearchCacheDelete(deletedIds);

        if (deletedIds.Count > 0)
        {
            // The suppression entries for deleted ids are kept for 30 seconds, then cleared on a
            // continuation that is not awaited, so the method returns without waiting.
            _ = Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ =>
            {
                try { foreach (var id in deletedIds) _recentlyMovedAwayIds.TryRemove(id, out byte _); }
                catch { }
            });
        }
    }

    // 発言分割（行分割）: 発言を改行で分割し、先頭行を元の発言に、残りを新規発言
    // （元の直後の created_at・各 +1 マイクロ秒ずつ）として作る。
    /// <summary>
    /// 発言を行ごとに分割して返す。
    /// </summary>
    public static List<string> SplitIntoLines(string content) => RoomVmHelpers.SplitIntoLines(content);
    /// <summary>
    /// 発言を分割できるかどうか。
    /// </summary>
    public static bool CanSplitMemo(MemoMessage? m) => RoomVmHelpers.CanSplitMemo(m);

    /// <summary>
    /// The first line stays in the original memo and each further line becomes a new memo. A line
    /// whose creation fails is appended back to the original. The original is rewritten only if at
    /// least one new memo was created.
    /// </summary>
    public async Task SplitMemoByLinesAsync(string messageId)
    {
        var m = MemoMessages.FirstOrDefault(x => x.Id == messageId);
        if (m == null) return;
        if (!CanSplitMemo(m)) return;
        var key = _keyStore.GetKey();
        if (key == null) return;
        // When no room is selected, the memo's own room is used.
        var roomId = SelectedThreadRoom?.Id ?? m.ThreadRoomId;
        if (string.IsNullOrEmpty(roomId)) return;
        var lines = SplitIntoLines(m.Content);
        if (lines.Count < 2) return;

        // IsSplitting stays true for the whole operation and is reset in the finally block,
        // including after an early return.
        m.IsSplitting = true;
        try
        {
            // If CreatedAt cannot be parsed, the current UTC time becomes the base, so the new
            // memos sort after now rather than right after the original.
            var baseUtc = DateTimeOffset.TryParse(m.CreatedAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var ts)
                ? ts : DateTimeOffset.UtcNow;

            var created = new List<MemoMessage>();
            var kept = new List<string> { lines[0] };
            for (var i = 1; i < lines.Count; i++)
            {
                try
                {
                    var row = await _supabase.AddMemoAsync(roomId, CryptoService.Encrypt(key, lines[i]), m.Checked,
                        false, 0L);
                    // The new id is suppressed as soon as it exists and is released at the end of
                    // the split.
                    _recentlyMovedAwayIds[row.Id] = 1;
                    // 元の発言の直後に行順で並ぶよう created_at をこちらで決めて書き戻す
                    // (更新できなければサーバ返り値のまま運用=フォールバック)。
                    var tsStr = ToDbTimestamp(baseUtc.AddTicks(i * 10));
                    // A tick is 100 ns, so line i is stamped i microseconds after the original;
                    // for example, i = 2 gives base + 2 µs. If the timestamp update fails, the
                    // server's created_at is used when present, otherwise the computed value.
                    try { await _supabase.UpdateMemoCreatedAtAsync(row.Id, tsStr); }
                    catch { tsStr = row.CreatedAt ?? ToDbTimestamp(baseUtc.AddTicks(i * 10)); }
                    MirrorSearchCacheUpsert(row.Id, roomId, CryptoService.Encrypt(key, lines[i]),
                        tsStr, false, null, m.Checked);
                    created.Add(new MemoMessage { Id = row.Id, ThreadRoomId = roomId, Content = lines[i], Checked = m.Checked, CreatedAt = tsStr });
                }
                catch { kept.Add(lines[i]); /* 1行の作成失敗は元の発言に残して次の行へ */ }
            }
            // When no line could be created, the original memo is left untouched.
            if (created.Count == 0) return;

            var head = string.Join("\n", kept);
            try { await _supabase.UpdateMemoContentAsync(m.Id, CryptoService.Encrypt(key, head), false); }
            catch
            {
                // If rewriting the original fails, the created memos are not added to
                // MemoMessages; only their suppression is lifted.
                foreach (var nm in created) _recentlyMovedAwayIds.TryRemove(nm.Id, out _);
                return;
            }
            m.Content = head;
            MirrorSearchCacheUpsert(m.Id, m.ThreadRoomId, CryptoService.Encrypt(key, head),
                m.CreatedAt, m.IsAttachment, m.TagIds, m.Checked);

            foreach (var nm in created)
            {
                // A memo with the same id may already be present, so it is not added twice.
                if (!MemoMessages.Any(x => x.Id == nm.Id)) MemoMessages.Add(nm);
            }
            foreach (var nm in created) _recentlyMovedAwayIds.TryRemove(nm.Id, out _);
            RebuildDisplayList();
            if (SelectedThreadRoom != null) RefreshRoomPreviewFromMemos(SelectedThreadRoom);
        }
        finally { m.IsSplitting = false; }
    }

    /// <summary>
    /// 指定ルームのプレビューと未チェック数をサーバから取り直す。
    /// </summary>
    internal async Task RefreshExternalRoomPreviewAsync(ThreadRoom room)
    {
        var key = _keyStore.GetKey();
        if (key == null) return;
        // Any exception from the server calls is swallowed, and fields already set before the
        // failure keep their new values.
        try
        {
            // The newest unchecked memo drives the preview. If decryption or ApplyPreview throws,
            // the preview fields are cleared instead.
            var memo = await _supabase.LoadLatestUncheckedMemoAsync(room.Id);
            if (memo != null)
            {
                try { ApplyPreview(room, CryptoService.Decrypt(key, memo.Content)); }
                catch { room.Preview = ""; room.PreviewIsCode = false; room.PreviewIsTable = false; room.PreviewLang = ""; }
                room.LastMemoChecked = false;
            }
            else
            {
                room.Preview = ""; room.PreviewIsCode = false; room.PreviewIsTable = false; room.PreviewLang = "";
                room.LastMemoChecked = true;
            }
            // A room missing from the counts gets the default of 0 from TryGetValue.
            var counts = await _supabase.LoadUncheckedCountsAsync();
            counts.TryGetValue(room.Id, out var uc);
            room.LastMemoChecked = memo == null;
            room.UncheckedCount = uc;
        }
        catch { }
    }

    /// <summary>
    /// Appends a timestamped line to send.log in a TalkRemind folder under application data. It
    /// creates the folder if needed and ignores every error.
    /// </summary>
    private static void SendDiag(string msg)
    {
        try { var lp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalkRemind", "send.log"); Directory.CreateDirectory(Path.GetDirectoryName(lp)!); File.AppendAllText(lp, $"{DateTime.Now:HH:mm:ss.fff} {msg}\n"); } catch { }
    }

    private void RebuildDisplayList()
    {
        // Invoke runs synchronously on the application dispatcher, so a caller on a background
        // thread waits until the list is patched.
        Application.Current.Dispatcher.Invoke(() =>
        {
            var target = this.BuildDisplayItems();
            ApplyDisplayListDiff(target);
            // Stores a snapshot copy of MemoMessages for the loaded room, except when that room is
            // also the paged room.
            if (_loadedRoomId != null && _pagedRoomId != _loadedRoomId)
                _memoCache[_loadedRoomId] = MemoMessages.ToList();

            SendDiag($"  RebuildDisplayList: msgs={MemoMessages.Count} display=[{string.Join(", ", MemoDisplayList.Select(SummarizeDisplayItem))}]");
        });
    }

    private List<object> BuildDisplayItems() => BuildDisplayItems(MemoMessages);

    /// <summary>メモ列から日付区切り付きの表示行列を作る。</summary>
    internal static List<object> BuildDisplayItems(IEnumerable<MemoMessage> messages)
    {
        var items = new List<object>();
        var seenIds = new HashSet<string>();
        var seenObjects = new HashSet<MemoMessage>(ReferenceEqualityComparer.Instance);
        string? lastDateKey = null;
        var all = messages.ToList();
        var replyCounts = new Dictionary<string, int>();
        // Counts replies per ParentId over all memos, including the replies themselves.
        foreach (var m in all)
        {
            var pid = m.ParentId;
            if (string.IsNullOrEmpty(pid)) continue;
            replyCounts[pid] = replyCounts.TryGetValue(pid, out var c) ? c + 1 : 1;
        }
        // Only top-level memos are shown. Those with a null SortOrder come last, and ties are
        // ordered by the CreatedAt string.
        foreach (var m in all.Where(m => string.IsNullOrEmpty(m.ParentId))
                     .OrderBy(m => m.SortOrder ?? long.MaxValue)
                     .ThenBy(m => m.CreatedAt))
        {
            // Duplicates are skipped both by reference and by id.
            if (!seenObjects.Add(m)) continue;
            if (!string.IsNullOrEmpty(m.Id) && !seenIds.Add(m.Id)) continue;

            m.ReplyCount = !string.IsNullOrEmpty(m.Id) && replyCounts.TryGetValue(m.Id, out var rc) ? rc : 0;

            var dateKey = m.DateKey;
            // A divider is emitted whenever DateKey differs from the previous memo's. Keys A, A, B
            // yield div A, memo, memo, div B, memo.
            if (dateKey != lastDateKey)
            {
                items.Add(new DateDividerItem(dateKey));
                lastDateKey = dateKey;
            }
            // A memo whose content is exactly "--" is shown as a separator row.
            if (m.Content == "--")
                items.Add(new SeparatorItem(m));
            else
                items.Add(m);
        }
        return items;
    }

    private void ApplyDisplayListDiff(List<object> target)
    {
        // Dividers and separators are created anew on every rebuild, so they are matched by label
        // or message id. Memos are matched by reference.
        static object Key(object o) => o switch
        {
            DateDividerItem d => $"div:{d.Label}",
            SeparatorItem s => $"sep:{s.MessageId}",
            _ => o
        };

        var targetKeys = new HashSet<object>(target.Select(Key));

        // First pass: remove every item that has no counterpart in the target.
        for (var i = MemoDisplayList.Count - 1; i >= 0; i--)
        {
            if (!targetKeys.Contains(Key(MemoDisplayList[i])))
                MemoDisplayList.RemoveAt(i);
        }

        // Second pass: for each target position, keep a matching item, move a later match into
        // place, or insert the target item.
        for (var i = 0; i < target.Count; i++)
        {
            if (i < MemoDisplayList.Count && DisplayItemsEqual(MemoDisplayList[i], target[i]))
                continue;

            var found = -1;
            for (var j = i + 1; j < MemoDisplayList.Count; j++)
            {
                if (DisplayItemsEqual(MemoDisplayList[j], target[i])) { found = j; break; }
            }
            if (found >= 0)
                MemoDisplayList.Move(found, i);
            else
                MemoDisplayList.Insert(i, target[i]);
        }

        // Final pass: trim leftovers. For example, current [div A, m1, m2] with target [div A, m2]
        // loses m1 in the first pass and then already matches.
        while (MemoDisplayList.Count > target.Count)
            MemoDisplayList.RemoveAt(MemoDisplayList.Count - 1);
    }

    private static bool DisplayItemsEqual(object a, object b)
    {
        // Memos are equal only when they are the same instance.
        if (a == b) return true;
        if (a is DateDividerItem da && b is DateDividerItem db) return da.Label == db.Label;
        if (a is SeparatorItem sa && b is SeparatorItem sb) return sa.MessageId == sb.MessageId;
        return false;
    }

    /// <summary>
    /// Ids are cut to at most four characters for the log line.
    /// </summary>
    private static string SummarizeDisplayItem(object item) => item switch
    {
        DateDividerItem d => $"div:{d.Label}",
        SeparatorItem s => $"sep:{s.MessageId[..Math.Min(4, s.MessageId.Length)]}",
        MemoMessage m => $"msg:{(m.Id.Length >= 4 ? m.Id[..4] : m.Id)}",
        _ => "?"
    };

    #region ナビゲーション

    public IEnumerable<Folder> FoldersForProject(string projectId)
        => Folders.Where(f => f.ProjectId == projectId);

    /// <summary>
    /// Pinned rooms come first. An unparseable CreatedAt sorts as DateTime.MinValue, which is
    /// earliest within its pin group.
    /// </summary>
    public IEnumerable<ThreadRoom> ThreadRoomsForFolder(string folderId)
        => ThreadRooms.Where(t => t.FolderId == folderId)
            .OrderByDescending(t => t.Pinned)
            .ThenBy(t => ParseUpdatedAtOrDefault(t.CreatedAt, DateTime.MinValue));

    #endregion

    /// <summary>
    /// FavoriteOrder is copied into a new dictionary, so later changes to _favoriteOrder do not
    /// alter the snapshot.
    /// </summary>
    public SessionState GetSession() => new()
    {
        ProjectId = SelectedProject?.Id,
        FolderId = SelectedFolder?.Id,
        ThreadRoomId = SelectedThreadRoom?.Id,
        BubbleFontSize = BubbleFontSize,
        HideChecked = HideChecked,
        RailExpanded = IsRailExpanded,
        FavoriteOrder = new Dictionary<string, int>(_favoriteOrder)
    };

    public async Task RestoreSessionAsync(SessionState s)
    {
        // A non-positive saved font size falls back to 14.
        BubbleFontSize = s.BubbleFontSize > 0 ? s.BubbleFontSize : 14;
        HideChecked = s.HideChecked;
        IsRailExpanded = s.RailExpanded;
        // An empty saved order is replaced with a new dictionary; otherwise the session's own
        // instance is used.
        _favoriteOrder = s.FavoriteOrder.Count > 0 ? s.FavoriteOrder : new Dictionary<string, int>();

        if (s.ProjectId != null)
            SelectedProject = Projects.FirstOrDefault(p => p.Id == s.ProjectId);

        if (s.FolderId != null)
            SelectedFolder = Folders.FirstOrDefault(f => f.Id == s.FolderId);

        // The session's room is restored only when no thread tabs are saved; otherwise
        // RestoreThreadTabLayoutAsync chooses the room.
        if (SettingsService.LoadOpenThreadTabIds().Count <= 0 && s.ThreadRoomId != null)
        {
            var room = ThreadRooms.FirstOrDefault(r => r.Id == s.ThreadRoomId);
            if (room != null)
            {
                SelectedThreadRoom = room;
                await SelectThreadRoomAsync(room);
            }
        }
    }

    public async Task RestoreThreadTabLayoutAsync()
    {
        var ids = SettingsService.LoadOpenThreadTabIds();
        if (ids.Count == 0) return;

        var selectedId = SettingsService.LoadSelectedThreadTabId();
        // Saved tabs reopen in saved order, and ids with no matching room are skipped.
        foreach (var roomId in ids)
        {
            var room = ThreadRooms.FirstOrDefault(r => r.Id == roomId);
            if (room != null) EnsureOpenThreadTab(room);
        }

        if (OpenThreadTabs.Count == 0) return;
        var restore = !string.IsNullOrWhiteSpace(selectedId)
            ? OpenThreadTabs.FirstOrDefault(t => t.Id == selectedId)
            : null;
        // When the saved selection is blank or no longer open, the last opened tab is selected.
        restore ??= OpenThreadTabs.LastOrDefault();
        if (restore != null) await SelectThreadRoomAsync(restore);
    }
}
