/*
 * Drives the memo actions of the main view model: sending dropped or multiple files, editing memo
 * text, retagging, toggling the checked mark, and deleting memos and their attachments. A
 * multi-file send first checks the 50 MB per-file and 200 MB total storage caps. It then shows one
 * placeholder message per file and uploads each file to R2 in turn, saves the encrypted memo row,
 * and swaps the placeholder for the saved record. Placeholders are also kept per room in
 * _pendingUploads until their upload finishes or fails. Local state changes first and is rolled
 * back on some server failures. Check toggles are debounced per message id through _checkDebounce.
 * Tag counts move with unchecked messages only: checking a message subtracts one, unchecking adds
 * one.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.Views;
using CommunityToolkit.Mvvm.Input;

namespace TalkRemind_WPF.ViewModels;

public partial class MainViewModel
{
    /// <summary>드래그앤드롭된 파일을 스레드룸에 전송합니다.</summary>
    /// <remarks>
    /// 업로더 권한이 없는 사용자는 이미지 파일만 전송되며, 남은 항목이 없으면 무시한다.
    /// </remarks>
    public async Task SendDroppedFilesAsync(IList<PendingFileEntry> files)
    {
        // A null or empty list returns without any feedback.
        if (files == null || files.Count == 0) return;
        // Without upload permission only entries flagged IsImage remain; for example, three
        // dropped files with one image send just that image.
        var sendable = CanUploadFiles ? files.ToList() : files.Where(f => f.IsImage).ToList();
        if (sendable.Count == 0) return;
        var room = SelectedThreadRoom; if (room == null) return;
        // Without a key nothing can be encrypted, so the drop is ignored.
        var key = _keyStore.GetKey(); if (key == null) return;

        // One file goes through SendMemoAsync with empty text; two or more go through the
        // placeholder-and-sequential-upload path.
        if (sendable.Count == 1)
            await SendMemoAsync(room, "", sendable[0].FilePath, sendable[0].FileName, sendable[0].Mime, null, null, key);
        else
            await SendMultipleFilesAsync("", key, room, sendable);
    }

    private void RemovePendingUpload(string roomId, MemoMessage msg)
    {
        // An unknown room id is a no-op.
        if (_pendingUploads.TryGetValue(roomId, out var list))
            list.Remove(msg);
    }

    private void RestorePendingUploads(string roomId)
    {
        // Re-adds the room's still-pending placeholders that MemoMessages lacks by Id, so
        // in-progress uploads reappear without being duplicated.
        if (!_pendingUploads.TryGetValue(roomId, out var list) || list.Count == 0) return;
        foreach (var p in list)
            if (!MemoMessages.Any(m => m.Id == p.Id))
                MemoMessages.Add(p);
    }

    /// <summary>복수 파일 업로드 — 임시 메시지 일괄 추가 후 순차 R2 업로드</summary>
    private async Task SendMultipleFilesAsync(string text, byte[] key, ThreadRoom room, List<PendingFileEntry> files, string? tagIds = null, string? parentId = null)
    {
        // Pre-check file sizes against 50 MB cap
        var fileSizes = new long[files.Count];
        // Every file is measured before any placeholder exists, and the first file over the cap
        // aborts the whole batch.
        for (int i = 0; i < files.Count; i++)
        {
            // 52,428,800 is 50 × 1024 × 1024 bytes, the 50 MB shown in the alert; exempt accounts
            // skip this check and the total check below.
            fileSizes[i] = new FileInfo(files[i].FilePath).Length;
            if (!_supabase.IsUploadLimitExempt && fileSizes[i] > 52_428_800L)
            {
                Application.Current.Dispatcher.Invoke(() =>
                    ConfirmDialog.Alert("업로드 불가", $"'{files[i].FileName}' 파일이 최대 업로드 용량(50 MB)을 초과합니다.", iconKey: "IconPaperclip"));
                return;
            }
        }

        // If the usage lookup throws, usedBytes stays 0, so the total check only counts this
        // batch.
        long usedBytes = 0L;
        try
        {
            usedBytes = await _supabase.GetMyStorageBytesAsync();
        }
        catch { /* proceed — usage lookup unavailable */ }

        // 209,715,200 is 200 MB. Example: 180 MB already used plus two 15 MB files gives 210 MB,
        // which is over the limit, so nothing is sent.
        if (!_supabase.IsUploadLimitExempt && usedBytes + fileSizes.Sum() > 209_715_200L)
        {
            Application.Current.Dispatcher.Invoke(() =>
                ConfirmDialog.Alert("스토리지 한도 초과", $"스토리지 한도(200 MB)를 초과합니다.\n현재 사용량: {usedBytes / 1024.0 / 1024.0:F1} MB / 200 MB\n\n스토리지 패널에서 파일을 삭제 후 다시 시도하세요.", iconKey: "IconDatabase"));
            return;
        }

        // Create all temp messages first so the user sees all files in the UI immediately
        var now = System.DateTime.UtcNow;
        // Each placeholder carries an empty URL and the known size; only the first file gets the
        // caption.
        var tempMsgs = new List<MemoMessage>(files.Count);
        for (int f = 0; f < files.Count; f++)
        {
            var pf = files[f];
            var caption = f == 0 ? text : "";
            var isImage = pf.Mime.StartsWith("image/", System.StringComparison.OrdinalIgnoreCase);
            // CreatedAt is offset by the file index in milliseconds, so placeholders made from the
            // same timestamp still sort in drop order. UploadLocalPath is set only for image MIME
            // types.
            var tempMsg = new MemoMessage
            {
                Id = System.Guid.NewGuid().ToString(),
                ThreadRoomId = room.Id,
                Content = AttachmentInfo.Format("", pf.FileName, pf.Mime, fileSizes[f], caption),
                TagIds = tagIds,
                ParentId = parentId,
                IsUploadPending = true,
                IsUploading = false,
                UploadLocalPath = isImage ? pf.FilePath : "",
                Checked = false,
                CreatedAt = now.AddMilliseconds(f).ToString("o"),
            };
            // Placeholders are visible before any byte is uploaded.
            MemoMessages.Add(tempMsg);
            tempMsgs.Add(tempMsg);
        }

        // The per-room list keeps placeholders until UploadFileMessageAsync removes each one,
        // whether it succeeds or fails.
        if (!_pendingUploads.ContainsKey(room.Id)) _pendingUploads[room.Id] = new List<MemoMessage>();
        _pendingUploads[room.Id].AddRange(tempMsgs);
        // The display list and room preview are refreshed once for the whole batch rather than
        // once per file.
        RebuildDisplayList();
        RefreshRoomPreviewFromMemos(room);

        // Upload files sequentially, each as a separate AddMemoAsync
        for (int i = 0; i < files.Count; i++)
        {
            // Files move from pending to uploading one at a time. UploadFileMessageAsync catches
            // its own upload and save failures and removes only that placeholder, so the loop
            // continues with the next file.
            tempMsgs[i].IsUploadPending = false;
            tempMsgs[i].IsUploading = true;
            var pf = files[i];
            var caption = i == 0 ? text : "";
            await UploadFileMessageAsync(caption, key, room, pf.FilePath, pf.FileName, pf.Mime, fileSizes[i], tempMsgs[i], tagIds, parentId);
        }
    }

    /// <summary>파일 업로드 완료 후 메시지 저장 — 업로드 경로 공통 로직</summary>
    private async Task UploadFileMessageAsync(string text, byte[] key, ThreadRoom room,
        string filePath, string fileName, string fileMime, long fileSize, MemoMessage tempMsg,
        string? tagIds = null, string? parentId = null)
    {
        // Works in two stages: upload the file to R2 and get its URL, then save the encrypted memo
        // row. Each failure alerts the user and removes the placeholder from both the pending list
        // and MemoMessages.
        string r2Url;
        try
        {
            r2Url = await R2UploadService.UploadAsync(filePath, room.Id, fileMime);
        }
        catch (StorageQuotaExceededException)
        {
            // The quota exception must be caught before the general handler; it shows the
            // storage-limit alert instead of a generic error.
            SendDiag($"  R2 upload failed: quota exceeded");
            Application.Current.Dispatcher.Invoke(() =>
                ConfirmDialog.Alert("스토리지 한도 초과", "스토리지 한도(200 MB)를 초과했습니다.\n스토리지 패널에서 파일을 삭제 후 다시 시도하세요.", iconKey: "IconDatabase"));
            // The same cleanup is used on every failure: drop from pending, drop from the
            // collection, then rebuild the display and room preview.
            RemovePendingUpload(room.Id, tempMsg);
            MemoMessages.Remove(tempMsg);
            RebuildDisplayList();
            RefreshRoomPreviewFromMemos(room);
            return;
        }
        catch (System.Exception ex)
        {
            SendDiag($"  R2 upload failed: {ex.Message}");
            Application.Current.Dispatcher.Invoke(() =>
                ConfirmDialog.Alert("업로드 오류", $"'{fileName}' 파일 업로드에 실패했습니다.\n{ex.Message}", iconKey: "IconPaperclip"));
            RemovePendingUpload(room.Id, tempMsg);
            MemoMessages.Remove(tempMsg);
            RebuildDisplayList();
            RefreshRoomPreviewFromMemos(room);
            return;
        }

        // The content is rebuilt with the real URL, and this plaintext becomes both the
        // placeholder's and the final message's content.
        var content = AttachmentInfo.Format(r2Url, fileName, fileMime, fileSize, text);
        tempMsg.Content = content;
        tempMsg.IsUploading = false;

        // Only the encrypted form is sent to the database.
        var enc = CryptoService.Encrypt(key, content);
        MemoMessageRow row;
        try
        {
            row = await _supabase.AddMemoAsync(room.Id, enc, false, true, fileSize, tagIds, parentId);
            SendDiag($"  AddMemoAsync returned row.id={row.Id}");
            // A failed room touch is ignored; the memo is already saved.
            try { await _supabase.TouchThreadRoomAsync(room.Id); } catch { }
            // New messages are unchecked, so they add one to their tags' counts, and only after
            // the save succeeds.
            ApplyTagCountDelta(tempMsg, +1);
        }
        catch (System.Exception ex)
        {
            SendDiag($"  AddMemoAsync FAILED: {ex.Message}");
            // The row save failed after the upload succeeded, so the uploaded R2 object is deleted
            // rather than left unreferenced.
            DeleteR2IfAttachment(content);
            Application.Current.Dispatcher.Invoke(() =>
                ConfirmDialog.Alert("업로드 오류", $"'{fileName}' 메시지 저장에 실패했습니다.\n{ex.Message}", iconKey: "IconPaperclip"));
            RemovePendingUpload(room.Id, tempMsg);
            MemoMessages.Remove(tempMsg);
            RebuildDisplayList();
            RefreshRoomPreviewFromMemos(room);
            return;
        }

        // The placeholder leaves the pending list before the room check, so RestorePendingUploads
        // will not bring it back even after the user switched rooms.
        RemovePendingUpload(room.Id, tempMsg);

        // Guard against room switch during upload.
        if (SelectedThreadRoom?.Id != room.Id)
        {
            // MemoMessages now holds another room's messages, so it is left untouched.
            SendDiag($"  room changed — skipping MemoMessages update");
            return;
        }

        // Replace temp message with real DB-assigned record
        var idx = MemoMessages.IndexOf(tempMsg);
        SendDiag($"  IndexOf(tempMsg)={idx} count={MemoMessages.Count}");
        // If a different object with the saved row's Id is already present, the placeholder is
        // simply removed; otherwise the placeholder is replaced in place, keeping its position.
        if (idx >= 0)
        {
            // A message with this row.Id may already have been added — keep that one
            // and drop the temp message to avoid duplicates.
            var existingWithRowId = MemoMessages.FirstOrDefault(m => m.Id == row.Id);
            if (existingWithRowId != null && !ReferenceEquals(existingWithRowId, tempMsg))
            {
                MemoMessages.RemoveAt(idx);
                SendDiag($"  realtime already added row.Id — removed temp only");
            }
            else
            {
                // CreatedAt falls back to the placeholder's timestamp when the row has none, and
                // TagIds prefers row.TagIds over row.TagId.
                MemoMessages[idx] = new MemoMessage
                {
                    Id = row.Id,
                    ThreadRoomId = row.ThreadRoomId,
                    Content = content,
                    Checked = false,
                    SortOrder = row.SortOrder,
                    CreatedAt = string.IsNullOrEmpty(row.CreatedAt) ? tempMsg.CreatedAt : row.CreatedAt,
                    TagIds = row.TagIds ?? row.TagId,
                    ParentId = row.ParentId,
                };
                SendDiag($"  replaced at idx={idx}; final count={MemoMessages.Count}");
            }
            RebuildDisplayList();
        }
        else
        {
            // Recovery: tempMsg is gone; the fresh DB row must still appear so the user
            // sees what they uploaded.
            if (!MemoMessages.Any(m => m.Id == row.Id))
            {
                // Added only when no message with the row's Id exists, to avoid duplicates.
                MemoMessages.Add(new MemoMessage
                {
                    Id = row.Id,
                    ThreadRoomId = row.ThreadRoomId,
                    Content = content,
                    Checked = false,
                    SortOrder = row.SortOrder,
                    CreatedAt = string.IsNullOrEmpty(row.CreatedAt) ? tempMsg.CreatedAt : row.CreatedAt,
                    TagIds = row.TagIds ?? row.TagId,
                    ParentId = row.ParentId,
                });
                RebuildDisplayList();
            }
            SendDiag($"  tempMsg NOT FOUND — recovery path");
        }
    }

    [RelayCommand]
    private async Task EditMemo((string Id, string Content) args)
    {
        var key = _keyStore.GetKey(); if (key == null) return;
        // Trailing CR, LF, space and tab are trimmed before saving.
        var content = args.Content.TrimEnd('\r', '\n', ' ', '\t');
        MarkLocalContentWrite(args.Id, content);
        var existing  = MemoMessages.FirstOrDefault(x => x.Id == args.Id);
        var oldContent = existing?.Content;
        var oldAtt = AttachmentInfo.TryParse(oldContent);
        var newAtt = AttachmentInfo.TryParse(content);
        // The attachment counts as removed when the old content parsed as an attachment and the
        // new one does not, or points to a different URL.
        bool attachmentRemoved = oldAtt != null && (newAtt == null || newAtt.Url != oldAtt.Url);
        var enc = CryptoService.Encrypt(key, content);
        // If this update throws, the exception propagates and neither the R2 file nor the local
        // content is touched.
        await _supabase.UpdateMemoContentAsync(args.Id, enc, attachmentRemoved);
        // The old R2 object is deleted only after the database accepted the new content.
        if (attachmentRemoved) DeleteR2IfAttachment(oldContent);
        if (existing != null) existing.Content = content;
        OnPropertyChanged(nameof(MemoMessages));
    }

    /// <summary>메모 태그 저장.</summary>
    public async Task UpdateMemoTagsAsync(string id, string? tagIds)
    {
        var localMessage = MemoMessages.FirstOrDefault(x => x.Id == id);
        await UpdateMemoTagsForMessageAsync(id, tagIds, localMessage);
    }

    /// <summary>Chat panel can operate on a compact attachment embedded inside a grouped reply.</summary>
    internal async Task UpdateMemoTagsForMessageAsync(string id, string? tagIds, MemoMessage? localMessage)
    {
        var normalizedTagIds = NormalizeMemoTagIds(tagIds);

        var previousTagIds = localMessage?.TagIds;
        // The unchanged-tags shortcut applies only when a local message exists; without one the
        // update is always sent.
        if (localMessage != null && previousTagIds == normalizedTagIds) return;

        // The tags are set locally before the server call; the catch restores the previous value
        // and rethrows.
        if (localMessage != null) localMessage.TagIds = normalizedTagIds;
        try
        {
            await _supabase.UpdateMemoTagsAsync(id, normalizedTagIds);
            ApplyTagCountRetag(localMessage, previousTagIds, normalizedTagIds);
            // Re-encrypt + mirror only when we have the key; search cache stays consistent.
            var key = _keyStore.GetKey();
            // The search cache entry is rewritten with freshly encrypted content only when both
            // the key and the local message are available.
            if (key != null && localMessage != null)
                MirrorSearchCacheUpsert(localMessage.Id, localMessage.ThreadRoomId,
                    CryptoService.Encrypt(key, localMessage.Content),
                    localMessage.CreatedAt, localMessage.IsAttachment, normalizedTagIds,
                    localMessage.Checked);
        }
        catch
        {
            if (localMessage != null) localMessage.TagIds = previousTagIds;
            throw;
        }
    }

    private static string? NormalizeMemoTagIds(string? tagIds)
    {
        // Example: the input ["a","b","a"] splits into ["a", "b", "a"], the brackets and quotes
        // are trimmed, duplicates are dropped, and the result is "a,b". Blank input, or input left
        // with no ids, yields null.
        if (string.IsNullOrWhiteSpace(tagIds)) return null;

        var ids = tagIds
            .Split(',', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries)
            .Select(id => id.Trim().Trim('[', ']', '"'))
            .Where(id => id.Length > 0)
            .Distinct(System.StringComparer.Ordinal)
            .ToList();

        return ids.Count == 0 ? null : string.Join(",", ids);
    }

    [RelayCommand]
    private async Task ToggleCheck(string id)
    { // 0.5 s 디바운스 — 빠른 연속 클릭 시 마지막 상태만 전송
        // When a debounce is already pending for this id, it is cancelled and the 500 ms wait
        // restarts without changing Checked. Only a click with no pending entry flips the value
        // and updates the latch, tag counts, search cache and preview.
        var msg = MemoMessages.FirstOrDefault(x => x.Id == id); if (msg == null) return;
        if (_checkDebounce.TryGetValue(id, out var existing))
        { existing.Cancel(); existing.Dispose(); }
        else
        {
            msg.Checked = !msg.Checked;
            MarkLocalCheckedWrite(id, msg.Checked);
            ApplyTagCountDelta(msg, msg.Checked ? -1 : 1);
            MirrorSearchCacheChecked(id, msg.Checked);
            if (SelectedThreadRoom != null)
                RefreshRoomPreviewFromMemos(SelectedThreadRoom);
        }
        var cts = new CancellationTokenSource();
        _checkDebounce[id] = cts;
        // The entry is removed before writing, so a click during the write starts a new cycle. A
        // cancelled delay ends in the empty catch without writing.
        try { await Task.Delay(500, cts.Token); _checkDebounce.Remove(id); await WriteCheckedAsync(id, msg); }
        catch (System.OperationCanceledException) { }
        finally { cts.Dispose(); }
    }

    private async Task WriteCheckedAsync(string id, MemoMessage m)
    {
        // A message deleted during the debounce is not written.
        if (!MemoMessages.Any(x => x.Id == id)) return;
        // The value is read at write time, so it reflects the latest local state.
        var finalValue = m.Checked;
        MarkLocalCheckedWrite(id, finalValue);
        try
        {
            await _supabase.SetMemoCheckedAsync(id, finalValue);
            ConnectivityService.Instance.ReportSuccess();
        }
        catch (System.Exception ex)
        { // 실패 시 롤백 — UI와 DB 불일치(깜빡임) 방지
            ConnectivityService.Instance.ReportFailure(ex);
            // Only clear latch when it holds OUR value — a concurrent caller may have overwritten it.
            if (_pendingCheckedWrites.TryGetValue(id, out var latched) && latched == finalValue)
                _pendingCheckedWrites.TryRemove(id, out _);
            if (!MemoMessages.Any(x => x.Id == id)) return;
            // Only roll back if the value hasn't been changed by a newer toggle.
            if (m.Checked != finalValue) return;
            m.Checked = !finalValue;
            // Reverting also reverses the tag-count delta with the same rule: checked subtracts
            // one, unchecked adds one.
            ApplyTagCountDelta(m, m.Checked ? -1 : 1);
            MirrorSearchCacheChecked(id, m.Checked);
            if (SelectedThreadRoom != null)
                RefreshRoomPreviewFromMemos(SelectedThreadRoom);
        }
    }

    /// <summary>콘텐츠 패널에서 선택한 메시지들의 checked 알을 일괄 변경.</summary>
    public async Task BulkSetCheckedAsync(List<MemoMessage> msgs, bool value)
    {
        foreach (var m in msgs)
        {
            // Any pending debounce is cancelled so a delayed single toggle cannot overwrite the
            // bulk value.
            if (_checkDebounce.TryGetValue(m.Id, out var existing))
            { existing.Cancel(); existing.Dispose(); }
            _checkDebounce.Remove(m.Id);
            // Local side effects apply only to messages whose value actually changes.
            if (m.Checked != value)
            {
                m.Checked = value;
                MarkLocalCheckedWrite(m.Id, value);
                ApplyTagCountDelta(m, value ? -1 : 1);
                MirrorSearchCacheChecked(m.Id, value);
            }
        }
        if (SelectedThreadRoom != null)
            RefreshRoomPreviewFromMemos(SelectedThreadRoom);
        // Every message is written, including unchanged ones, and the writes run concurrently;
        // each write rolls back on its own.
        await Task.WhenAll(msgs.Select(m => WriteCheckedAsync(m.Id, m)));
    }

    /// <summary>메인창 close 시 디바운스 대기 중인 알 변경을 즉시 flush.</summary>
    public async Task FlushPendingChecksAsync()
    {
        // The keys are copied before cancelling because the dictionary is cleared afterwards.
        var ids = _checkDebounce.Keys.ToList();
        foreach (var id in ids)
        {
            if (_checkDebounce.TryGetValue(id, out var cts))
            { try { cts.Cancel(); } catch { } try { cts.Dispose(); } catch { } }
        }
        // Cancelled ToggleCheck calls end in their cancellation catch, so only the writes below
        // reach the server.
        _checkDebounce.Clear();
        foreach (var id in ids)
        {
            var m = MemoMessages.FirstOrDefault(x => x.Id == id);
            // The current local value is written for each id still present, one at a time;
            // failures are ignored.
            if (m != null) { try { await _supabase.SetMemoCheckedAsync(id, m.Checked); } catch { } }
        }
    }

    private static void DeleteR2IfAttachment(string? content)
    {
        var att = AttachmentInfo.TryParse(content);
        if (att == null) return;
        // The delete runs without being awaited. Reading IsFaulted in the continuation observes
        // any exception from the task.
        _ = R2UploadService.DeleteAsync(att.Url).ContinueWith(t => { _ = t.IsFaulted; },
            TaskScheduler.Default);
    }

    /// <summary>스레드룸 삭제 전 R2 첨부 파일 일괄 삭제</summary>
    private async Task DeleteRoomAttachmentsFromR2Async(List<string> roomIds)
    {
        if (roomIds.Count == 0) return;
        // If decryption fails, the raw stored content is parsed instead; a failure for one room is
        // ignored and the next room proceeds.
        var key = ((App)Application.Current).KeyStore.GetKey();
        foreach (var roomId in roomIds)
        {
            try
            {
                var msgs = await _supabase.LoadMemoRowsAsync(roomId);
                foreach (var m in msgs)
                {
                    string content = m.Content;
                    if (key != null)
                        try { content = CryptoService.Decrypt(key, m.Content); } catch { }
                    DeleteR2IfAttachment(content);
                }
            }
            catch { }
        }
    }

    /// <summary>ID 목록에 해당하는 메시지를 MemoMessages/DisplayItems에서 즉시 제거 (Realtime 지연 보완용)</summary>
    public void RemoveMessagesById(IEnumerable<string> ids)
    {
        // The display list is rebuilt only when something was actually removed.
        var idSet = ids.ToHashSet();
        var toRemove = MemoMessages.Where(m => idSet.Contains(m.Id)).ToList();
        foreach (var m in toRemove) MemoMessages.Remove(m);
        if (toRemove.Count > 0) RebuildDisplayList();
    }

    [RelayCommand]
    private async Task DeleteMemo(string id)
    { // DB 삭제 선행 — 실패 시 로컬 유지. 성공하면 자손 메모도 함께 삭제
        var removed = MemoMessages.FirstOrDefault(x => x.Id == id);
        // Descendants are gathered from the local collection before any deletion. If the root
        // delete fails, the method returns with nothing changed locally.
        var descendants = CollectDescendants(id);
        try { await _supabase.DeleteMemoAsync(id); }
        catch { return; }
        DeleteR2IfAttachment(removed?.Content);
        if (removed != null && !removed.Checked) ApplyTagCountDelta(removed, -1);
        if (removed != null) MemoMessages.Remove(removed);
        // Descendant delete failures are ignored; these messages are still removed locally and
        // their attachments deleted.
        foreach (var d in descendants) { try { await _supabase.DeleteMemoAsync(d.Id); } catch { }
            DeleteR2IfAttachment(d.Content);
            if (!d.Checked) ApplyTagCountDelta(d, -1);
            MemoMessages.Remove(d); }
        RebuildDisplayList();
        if (SelectedThreadRoom != null)
            RefreshRoomPreviewFromMemos(SelectedThreadRoom);
    }
    // 삭제 대상 메모의 모든 자손(ParentId 사슬)을 로컬 캐시에서 수집.
    private List<MemoMessage> CollectDescendants(string rootId)
    {
        // Breadth-first walk over ParentId links. Example: B's parent is A and C's parent is B, so
        // the root A yields [B, C].
        var result = new List<MemoMessage>();
        var queue = new Queue<string>();
        queue.Enqueue(rootId);
        while (queue.Count > 0)
        {
            var pid = queue.Dequeue();
            var children = MemoMessages.Where(x => x.ParentId == pid).ToList();
            foreach (var c in children) { result.Add(c); queue.Enqueue(c.Id); }
        }
        return result;
    }
}
