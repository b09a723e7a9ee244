using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Http;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.Behaviors;

namespace TalkRemind_WPF.ViewModels
{
    public partial class MainViewModel : ObservableObject, IRoomVm
    {
        /// UI state is updated optimistically; memos whose DB delete fails are restored.
        public async System.Threading.Tasks.Task BulkDeleteMemosAsync(IEnumerable<string> ids)
        {
            // Duplicate ids collapse to one.
            var idSet = ids.ToHashSet();

            // Snapshot positions so we can restore on DB failure
            var positions = MemoMessages
                .Select((m, i) => (idx: i, msg: m))
                .Where(p => idSet.Contains(p.msg.Id))
                .ToList();
            // When no id matches, return before any UI or DB change.
            if (positions.Count == 0) return;

            // Optimistic UI
            foreach (var p in positions.OrderByDescending(p => p.idx))
            {
                var m = p.msg;
                // Tag counts only include unchecked memos, so only those are decremented.
                if (!m.Checked) ApplyTagCountDelta(m, -1);
                MemoMessages.Remove(m);
            }
            RebuildDisplayList();
            if (SelectedThreadRoom != null) RefreshRoomPreviewFromMemos(SelectedThreadRoom);

            // Bulk DB delete, tolerating individual failures
            var failed = new System.Collections.Generic.List<(int, MemoMessage)>();
            foreach (var (idx, m) in positions)
            {
                try
                {
                    await _supabase.DeleteMemoAsync(m.Id);
                    // The attachment is cleaned up only after the DB delete succeeded. A failed
                    // delete keeps both the row and the attachment.
                    DeleteR2IfAttachment(m.Content);
                }
                catch
                {
                    failed.Add((idx, m));
                }
            }

            // Restore any that failed (best effort)
            if (failed.Count > 0)
            {
                // Restoring in ascending original index order lets each earlier memo land first,
                // so later indices refer to a list that already holds them.
                foreach (var (idx, m) in failed.OrderBy(p => p.Item1))
                {
                    // Insert throws when the index exceeds Count. Other memos may have been
                    // deleted for good, so the index is clamped. Example: 5 memos, indices 2 and 4
                    // fail, 3 remain; insert at 2 gives 4 items, then insert at min(4, 4).
                    int insertAt = Math.Min(idx, MemoMessages.Count);
                    MemoMessages.Insert(insertAt, m);
                }
                RebuildDisplayList();
                if (SelectedThreadRoom != null) RefreshRoomPreviewFromMemos(SelectedThreadRoom);
            }
        }

        private static void ApplyPreview(ThreadRoom room, string? content)
        {
            // "--" is treated like empty content, matching the filters in
            // RefreshRoomPreviewFromMemos.
            if (string.IsNullOrEmpty(content) || content == "--")
            {
                room.Preview = ""; room.PreviewIsCode = false; room.PreviewIsTable = false;
                room.PreviewIsImage = false; room.PreviewLang = ""; return;
            }
            // The order of checks sets precedence: attachment, then table, then code block, then
            // plain text.
            var att = AttachmentInfo.TryParse(content);
            if (att != null)
            {
                room.Preview = att.IsImage ? att.Name : att.Name;
                room.PreviewIsCode = false; room.PreviewIsTable = false;
                room.PreviewIsImage = att.IsImage; room.PreviewLang = "";
                return;
            }
            var tableResult = TableBlockParser.TryParse(content);
            if (tableResult.IsTable)
            {
                // Newlines and tabs become spaces so the table preview fits on one line.
                room.Preview = TableBlockParser.ToTsv(tableResult.Rows!).Replace('\n', ' ').Replace('\t', ' ');
                room.PreviewIsCode = false; room.PreviewIsTable = true;
                room.PreviewIsImage = false; room.PreviewLang = "sheet";
                return;
            }
            var result = CodeBlockParser.TryParse(content);
            if (result.IsCode)
            {
                room.Preview = result.Body.ReplaceLineEndings(" ");
                room.PreviewIsCode = true; room.PreviewIsTable = false;
                room.PreviewIsImage = false;
                room.PreviewLang = CodeBlockParser.DisplayLabel(result.Language);
                return;
            }
            room.Preview = content.ReplaceLineEndings(" ");
            room.PreviewIsCode = false; room.PreviewIsTable = false;
            room.PreviewIsImage = false; room.PreviewLang = "";
        }

        private void RefreshRoomPreviewFromMemos(ThreadRoom room)
        {
            // Memos without SortOrder sort as long.MaxValue, so they come after every ordered
            // memo. CreatedAt breaks ties, and LastOrDefault takes the final one. Checked memos
            // and "--" entries never become the preview.
            var last = MemoMessages.Where(x => !x.Checked && x.Content != "--")
                                   .OrderBy(x => x.SortOrder ?? long.MaxValue)
                                   .ThenBy(x => x.CreatedAt)
                                   .LastOrDefault();
            ApplyPreview(room, last?.Content);

            // Recalculate unchecked count from current memos
            room.UncheckedCount = MemoMessages.Count(x => !x.Checked && x.Content != "--");
            // True when no unchecked, non-"--" memo is left.
            room.LastMemoChecked = last == null;
            InvalidateGlobalSearch(true);
        }

        public Task MoveSelectedMemosAsync(string targetRoomId)
        {
            // Ids are passed in collection order.
            return MoveMemosAsync(targetRoomId, MemoMessages.Where(m => m.IsSelected).Select(m => m.Id).ToList());
        }

        /// Move the given memo IDs from the current room to targetRoomId.
        /// Targets only the supplied ids — `MemoMessages` is consulted just
        /// to copy the corresponding memo contents and capture the source
        /// room id. Used both for explicit move-to ops and for drag-drop
        /// onto a sidebar conversation, where the dragged memo may not
        /// even be selected.
        public async Task MoveMemosAsync(string targetRoomId, IReadOnlyList<string> memoIds)
        {
            var key = _keyStore.GetKey();
            if (key == null) return;
            var movingIds = new System.Collections.Generic.HashSet<string>(memoIds);
            if (movingIds.Count == 0) return;

            // Memos are captured before removal because the DB loop below needs their content. Ids
            // not present in MemoMessages are skipped without notice. A diagnostic is logged only
            // when none match.
            var selected = MemoMessages.Where(m => movingIds.Contains(m.Id)).ToList();
            if (selected.Count == 0)
            {
                SendDiag($"MoveMemosAsync: selected empty for ids=[{string.Join(",", movingIds)}] in MemoMessages(count={MemoMessages.Count})");
                return;
            }

            // The room is captured before any await, because the user can switch rooms while the
            // DB calls run. MemoMessages then holds a different room.
            var sourceRoom = SelectedThreadRoom;
            var sourceRoomId = sourceRoom?.Id;

            // Optimistic UI: hide IMMEDIATELY (before any await). This makes
            // the source bubble vanish the moment the send button is clicked,
            // so the user sees instant feedback regardless of network speed.
            foreach (var id in movingIds) _recentlyMovedAwayIds[id] = 1;
            int removed = 0;
            // Walking backwards keeps RemoveAt from shifting the indices still to be visited.
            for (int i = MemoMessages.Count - 1; i >= 0; i--)
            {
                if (movingIds.Contains(MemoMessages[i].Id))
                {
                    MemoMessages.RemoveAt(i);
                    removed++;
                }
            }
            SendDiag($"MoveMemosAsync: removed {removed} (ids={string.Join(",", movingIds)}) from sourceRoom={sourceRoomId}, now count={MemoMessages.Count}");
            if (PinnedMessage != null && movingIds.Contains(PinnedMessage.Id)) UnpinMemo();
            RebuildDisplayList();
            if (sourceRoom != null) RefreshRoomPreviewFromMemos(sourceRoom);
            if (sourceRoomId != null) _memoCache[sourceRoomId] = MemoMessages.ToList();

            var failed = new List<MemoMessage>();
            var successIds = new List<string>();

            foreach (var m in selected)
            {
                // A memo with empty content is only deleted from the source. Nothing is created in
                // the target room.
                if (string.IsNullOrEmpty(m.Content))
                {
                    // Attachment marker (no text). Sync delete first so async
                    // R2 cleanup never races with a slow Supabase call.
                    try
                    {
                        await _supabase.DeleteMemoAsync(m.Id);
                        successIds.Add(m.Id);
                    }
                    catch
                    {
                        failed.Add(m);
                    }
                    continue;
                }
                try
                {
                    // Content is stored encrypted, so the move re-encrypts it with the current
                    // key. Without a key, the early return leaves everything unchanged.
                    var enc = CryptoService.Encrypt(key, m.Content)!;
                    // The copy is added to the target before the source is deleted. If the add
                    // throws, the source row is untouched. If the source delete throws, the new
                    // copy is deleted, best effort, and the memo counts as failed.
                    var newId = await _supabase.AddMemoAsync(
                        targetRoomId, enc, m.Checked, false, 0, m.TagIds);

                    // Delete from source
                    try
                    {
                        await _supabase.DeleteMemoAsync(m.Id);
                        successIds.Add(m.Id);
                    }
                    catch
                    {
                        // Source delete failed - clean up target and revert
                        try { await _supabase.DeleteMemoAsync(newId.Id); } catch { }
                        failed.Add(m);
                    }
                }
                catch { failed.Add(m); }
            }

            // UI already updated at the top of MoveMemosAsync (optimistic).
            // On failure, restore the affected memos so the user can retry.
            if (failed.Count > 0)
            {
                foreach (var m in failed) { _recentlyMovedAwayIds.TryRemove(m.Id, out _); }
                var activeRoomId = SelectedThreadRoom?.Id;
                // MemoMessages holds only the active room, so failed memos go back there only if
                // the source room is still shown.
                if (activeRoomId == sourceRoomId)
                {
                    // User is still in source room — re-add
                    foreach (var m in failed) MemoMessages.Add(m);
                    RebuildDisplayList();
                    if (sourceRoom != null) RefreshRoomPreviewFromMemos(sourceRoom);
                    if (sourceRoomId != null) _memoCache[sourceRoomId] = MemoMessages.ToList();
                }
                else if (sourceRoomId != null && _memoCache.TryGetValue(sourceRoomId, out var prev))
                {
                    // Source room not active — restore to cache
                    var restored = prev.ToList();
                    // Ids already in the cached list are not added twice.
                    foreach (var m in failed)
                        if (!restored.Any(x => x.Id == m.Id)) restored.Add(m);
                    _memoCache[sourceRoomId] = restored;
                    if (sourceRoom != null)
                    {
                        // Recalculate preview to include restored items
                        var lastUnchecked = restored.LastOrDefault(x => !x.Checked && x.Content != "--");
                        ApplyPreview(sourceRoom, lastUnchecked?.Content);
                        sourceRoom.LastMemoChecked = lastUnchecked == null;
                        sourceRoom.UncheckedCount = restored.Count(m => !m.Checked && m.Content != "--");
                    }
                }
            }
            // Best-effort: bump target room's last_updated_at so it jumps to
            // the top of the sidebar.
            try { await _supabase.TouchThreadRoomAsync(targetRoomId); } catch { }

            // Explicit cleanup: remove any successfully-moved items that may
            // have been re-added to MemoMessages or cache by reload races
            if (successIds.Count > 0 && sourceRoomId != null)
            {
                var successSet = new System.Collections.Generic.HashSet<string>(successIds);
                // Only the active room's collection is touched. The cache is cleaned separately
                // below.
                if (SelectedThreadRoom?.Id == sourceRoomId)
                {
                    int stillRemoved = 0;
                    for (int i = MemoMessages.Count - 1; i >= 0; i--)
                    {
                        if (successSet.Contains(MemoMessages[i].Id))
                        {
                            MemoMessages.RemoveAt(i);
                            stillRemoved++;
                        }
                    }
                    RebuildDisplayList();
                    if (sourceRoom != null) RefreshRoomPreviewFromMemos(sourceRoom);
                    SendDiag($"MoveMemosAsync: final cleanup removed {stillRemoved}, MemoMessages now={MemoMessages.Count}");
                }
                if (_memoCache.TryGetValue(sourceRoomId, out var sourceCache))
                {
                    var cleaned = sourceCache.Where(m => !successSet.Contains(m.Id)).ToList();
                    // The cache entry is replaced only when something was actually removed.
                    if (cleaned.Count != sourceCache.Count) _memoCache[sourceRoomId] = cleaned;
                }
            }

            var targetRoom = ThreadRooms.FirstOrDefault(t => t.Id == targetRoomId);
            var tasks = new System.Collections.Generic.List<System.Threading.Tasks.Task>();
            if (targetRoom != null) tasks.Add(RefreshExternalRoomPreviewAsync(targetRoom));
            if (sourceRoom != null && successIds.Count > 0) tasks.Add(RefreshExternalRoomPreviewAsync(sourceRoom));
            // Both previews refresh concurrently. The source refreshes only if at least one memo
            // left it.
            if (tasks.Count > 0) await System.Threading.Tasks.Task.WhenAll(tasks);

            // Safety net: a background realtime refresh or hover-preview preload
            // may have repopulated MemoMessages with stale source-room memos after
            // the optimistic removal above, when the user remains in the source room.
            if (successIds.Count > 0 && SelectedThreadRoom?.Id == sourceRoomId)
            {
                // Invoke runs this removal on the UI thread and blocks until it is done.
                // MemoMessages is bound to the view and must be changed there.
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    var successSet = new System.Collections.Generic.HashSet<string>(successIds);
                    int stillRemoved = 0;
                    for (int i = MemoMessages.Count - 1; i >= 0; i--)
                    {
                        if (successSet.Contains(MemoMessages[i].Id))
                        {
                            MemoMessages.RemoveAt(i);
                            stillRemoved++;
                        }
                    }
                    if (stillRemoved > 0)
                    {
                        RebuildDisplayList();
                        if (sourceRoom != null) RefreshRoomPreviewFromMemos(sourceRoom);
                        SendDiag($"MoveMemosAsync: safety net removed {stillRemoved} stale msg from active room");
                    }
                }));
            }

            // Release the moved-out guard after 30s — by then any in-flight
            // background refresh that could have repopulated the cache has
            // long since landed. This keeps the guard set from growing
            // without bound as the user moves memos.
            if (successIds.Count > 0)
            {
                // The continuation is not awaited and runs on the thread pool after 30 s. Only ids
                // that moved are released here; failed ids were already released when they were
                // restored.
                System.Threading.Tasks.Task.Delay(30000).ContinueWith(_ =>
                {
                    try
                    {
                        foreach (var id in successIds) _recentlyMovedAwayIds.TryRemove(id, out byte _);
                    }
                    catch { }
                });
            }
        }

        /// Eligibility rule — see <see cref="TalkRemind_WPF.ViewModels.RoomVmHelpers.IsMergeableBubble"/>.
        public static bool IsMergeableBubble(MemoMessage? m) => RoomVmHelpers.IsMergeableBubble(m);

        /// Combine the source text into the destination text, separating each
        /// source with a newline: destination body first, then each source's
        /// trimmed body in the order supplied. Sources whose body is empty
        /// (image bubbles) are skipped silently.
        public static string BuildMergedContent(string? destContent, IEnumerable<string?> sourceContents)
        {
            // The destination is kept untrimmed and only sources are trimmed. Example: "a" with ["
            // b ", "", null, "c"] gives "a\nb\nc". An empty destination gets no leading newline.
            var sb = new System.Text.StringBuilder(destContent ?? "");
            foreach (var s in sourceContents)
            {
                var trimmed = (s ?? "").Trim();
                if (trimmed.Length == 0) continue;
                if (sb.Length == 0) sb.Append(trimmed);
                else { sb.Append('\n'); sb.Append(trimmed); }
            }
            return sb.ToString();
        }

        /// Merge any number of tag id lists, preserving the order in which
        /// they were introduced and de-duplicating across the whole set.
        /// Returns null when the union is empty so the caller can write
        /// "no tags" cleanly.
        public static string? BuildMergedTagIds(string? destTagIds, IEnumerable<string?> sourceTagIds)
        {
            // Comparison is ordinal and case-sensitive. Example: "1, 2" with ["2,3", null, " , 1"]
            // gives "1,2,3".
            var ordered = new List<string>();
            var seen = new System.Collections.Generic.HashSet<string>();
            void AddAll(string? csv)
            {
                if (string.IsNullOrWhiteSpace(csv)) return;
                foreach (var raw in csv.Split(','))
                {
                    var t = raw.Trim();
                    if (t.Length == 0) continue;
                    if (seen.Add(t)) ordered.Add(t);
                }
            }
            AddAll(destTagIds);
            foreach (var s in sourceTagIds) AddAll(s);
            return ordered.Count > 0 ? string.Join(",", ordered) : null;
        }

        /// Source-id resolution for a drag-end — see
        /// <see cref="TalkRemind_WPF.ViewModels.RoomVmHelpers.SelectMergeSourceIds"/>.
        public static List<string> SelectMergeSourceIds(string destId, string draggedId, bool selectionMode, IReadOnlyList<MemoMessage> messages)
            => RoomVmHelpers.SelectMergeSourceIds(destId, draggedId, selectionMode, messages);
    }
}
