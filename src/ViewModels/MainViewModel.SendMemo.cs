/*
 * Sends a memo to a room, optionally with a file attachment. Unless the account is exempt, it
 * first checks a 50 MB per-file limit and a 200 MB total-storage limit. It then shows a
 * placeholder message, uploads any file, encrypts the content with the given key and saves it
 * through `_supabase`. Finally it swaps the placeholder for a message built from the saved row.
 * The shared `MemoMessages` list is changed at each stage, and each change is followed by
 * `RebuildDisplayList` so the shown list matches it.
 */
using System.Linq;

namespace TalkRemind_WPF.ViewModels
{
    public partial class MainViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, TalkRemind_WPF.ViewModels.IRoomVm, System.ComponentModel.INotifyPropertyChanged
    {
        private async System.Threading.Tasks.Task SendMemoAsync(TalkRemind_WPF.Models.ThreadRoom room, string text, string filePath, string fileName, string fileMime, string tagIds, string parentId, byte[] key)
        {
            bool hasFile = !string.IsNullOrEmpty(filePath);
            // A null `fileMime` counts as not an image; the "image/" prefix match ignores case, so
            // "IMAGE/PNG" qualifies.
            bool isImage = hasFile && (fileMime?.StartsWith("image/", System.StringComparison.OrdinalIgnoreCase) ?? false);
            // `FileInfo.Length` is read only when a path was given, so a text-only memo has size
            // 0.
            long fileSize = hasFile ? new System.IO.FileInfo(filePath).Length : 0L;

            // The limit is 52,428,800 bytes and the comparison is strict, so a file of exactly 50
            // MB passes. Exempt accounts skip this check and the storage check below.
            if (hasFile && !this._supabase.IsUploadLimitExempt && fileSize > 50L * 1024 * 1024)
            {
                // Alerts go through the dispatcher so the dialog runs on the UI thread, whichever
                // thread this code is on.
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() => this.ShowFileTooLargeAlert(fileSize)));
                return;
            }

            if (hasFile)
            {
                long usedBytes = 0L;
                try
                {
                    // If the usage query throws, `usedBytes` stays 0, so the quota check below
                    // then weighs only the new file.
                    usedBytes = await this._supabase.GetMyStorageBytesAsync();
                }
                catch
                {
                }

                // Example: 180 MB already used plus a 25 MB file gives 205 MB, which is over 200
                // MB, so the alert is shown and nothing is added.
                if (!this._supabase.IsUploadLimitExempt && usedBytes + fileSize > 200L * 1024 * 1024)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() => this.ShowStorageLimitAlert(usedBytes)));
                    return;
                }
            }

            TalkRemind_WPF.Models.MemoMessage tempMsg = null;
            // Image and other-file placeholders differ only in `UploadLocalPath`. Both carry
            // content formatted with an empty URL and `IsUploading` set until the upload returns.
            if (isImage)
            {
                tempMsg = new TalkRemind_WPF.Models.MemoMessage
                {
                    Id = System.Guid.NewGuid().ToString(),
                    ThreadRoomId = room.Id,
                    Content = TalkRemind_WPF.Models.AttachmentInfo.Format("", fileName, fileMime, fileSize, text),
                    TagIds = tagIds,
                    ParentId = parentId,
                    IsUploading = true,
                    UploadLocalPath = filePath,
                    Checked = false,
                    CreatedAt = System.DateTime.UtcNow.ToString("o")
                };
                // The placeholder is added before the upload starts, so the message appears at
                // once.
                this.MemoMessages.Add(tempMsg);
                this.RebuildDisplayList();
                this.RefreshRoomPreviewFromMemos(room);
            }
            else if (hasFile)
            {
                tempMsg = new TalkRemind_WPF.Models.MemoMessage
                {
                    Id = System.Guid.NewGuid().ToString(),
                    ThreadRoomId = room.Id,
                    Content = TalkRemind_WPF.Models.AttachmentInfo.Format("", fileName, fileMime, fileSize, text),
                    TagIds = tagIds,
                    ParentId = parentId,
                    IsUploading = true,
                    Checked = false,
                    CreatedAt = System.DateTime.UtcNow.ToString("o")
                };
                this.MemoMessages.Add(tempMsg);
                this.RebuildDisplayList();
                this.RefreshRoomPreviewFromMemos(room);
            }

            string content;
            if (hasFile)
            {
                string url;
                try
                {
                    // The quota-exceeded catch comes before the general catch so that case gets
                    // its own storage-limit dialog.
                    url = await TalkRemind_WPF.Services.R2UploadService.UploadAsync(filePath, room.Id, fileMime, default);
                }
                catch (TalkRemind_WPF.Services.StorageQuotaExceededException)
                {
                    TalkRemind_WPF.ViewModels.MainViewModel.SendDiag("  R2 upload failed: quota exceeded");
                    System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                        {
                            TalkRemind_WPF.Views.ConfirmDialog.Alert("스토리지 한도 초과", "스토리지 한도(200 MB)를 초과했습니다.\n스토리지 패널에서 파일을 삭제 후 다시 시도하세요.", "확인", "IconDatabase");
                        }
                    ));
                    // When the upload fails, the placeholder is removed entirely. A failed save
                    // further down instead keeps it and marks it failed.
                    if (tempMsg != null)
                    {
                        this.MemoMessages.Remove(tempMsg);
                        this.RebuildDisplayList();
                        this.RefreshRoomPreviewFromMemos(room);
                    }

                    return;
                }
                catch (System.Exception ex)
                {
                    TalkRemind_WPF.ViewModels.MainViewModel.SendDiag("  R2 upload failed: " + ex.Message);
                    System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                        {
                            TalkRemind_WPF.Views.ConfirmDialog.Alert("업로드 오류", "파일 업로드에 실패했습니다.\n" + ex.Message, "확인", "IconPaperclip");
                        }
                    ));
                    if (tempMsg != null)
                    {
                        this.MemoMessages.Remove(tempMsg);
                        this.RebuildDisplayList();
                        this.RefreshRoomPreviewFromMemos(room);
                    }

                    return;
                }

                // The attachment content is rebuilt with the uploaded URL and written into the
                // placeholder in place, which ends its uploading state.
                content = TalkRemind_WPF.Models.AttachmentInfo.Format(url, fileName, fileMime, fileSize, text);
                if (tempMsg != null)
                {
                    tempMsg.Content = content;
                    tempMsg.IsUploading = false;
                }
            }
            else
            {
                content = text;
            }

            // Only the encrypted text is passed to `AddMemoAsync`; local messages keep the plain
            // content.
            string encrypted = TalkRemind_WPF.Services.CryptoService.Encrypt(key, content);
            // Text-only memos get their placeholder only here, after encryption, without the
            // uploading flag.
            if (tempMsg == null)
            {
                tempMsg = new TalkRemind_WPF.Models.MemoMessage
                {
                    Id = System.Guid.NewGuid().ToString(),
                    ThreadRoomId = room.Id,
                    Content = content,
                    TagIds = tagIds,
                    ParentId = parentId,
                    Checked = false,
                    CreatedAt = System.DateTime.UtcNow.ToString("o")
                };
                this.MemoMessages.Add(tempMsg);
                TalkRemind_WPF.ViewModels.MainViewModel.SendDiag($"  added temp id={tempMsg.Id} length={content?.Length ?? 0} count={this.MemoMessages.Count}");
                this.RebuildDisplayList();
                this.RefreshRoomPreviewFromMemos(room);
            }
            else
            {
                TalkRemind_WPF.ViewModels.MainViewModel.SendDiag($"  optimistic id={tempMsg.Id} length={content?.Length ?? 0}");
            }

            TalkRemind_WPF.Services.MemoMessageRow row;
            try
            {
                // `hasFile` and `fileSize` are sent with the row alongside the encrypted content.
                row = await this._supabase.AddMemoAsync(room.Id, encrypted, false, hasFile, fileSize, tagIds, parentId);
                TalkRemind_WPF.ViewModels.MainViewModel.SendDiag("  AddMemoAsync returned row.id=" + row.Id);
                TalkRemind_WPF.Services.ConnectivityService.Instance.ReportSuccess();
                // A failure to touch the room is ignored so it cannot undo a memo that was already
                // saved. Tag counts are raised by one only after the save succeeds.
                try { await this._supabase.TouchThreadRoomAsync(room.Id); } catch { }
                this.ApplyTagCountDelta(tempMsg, 1);
            }
            catch (System.Exception ex)
            {
                TalkRemind_WPF.ViewModels.MainViewModel.SendDiag("  AddMemoAsync FAILED: " + ex.Message);
                TalkRemind_WPF.Services.ConnectivityService.Instance.ReportFailure(ex);
                // On a failed save the placeholder stays in the list, marked as failed rather than
                // uploading.
                tempMsg.IsUploading = false;
                tempMsg.IsSendFailed = true;
                this.RebuildDisplayList();
                this.RefreshRoomPreviewFromMemos(room);
                return;
            }

            // The room may have changed during the awaits above; if so, the list is not touched
            // further.
            if (this.SelectedThreadRoom?.Id != room.Id)
            {
                TalkRemind_WPF.ViewModels.MainViewModel.SendDiag("  room changed — skipping MemoMessages update");
                return;
            }

            // This finds the placeholder; a negative index means it is no longer in the list.
            int index = this.MemoMessages.IndexOf(tempMsg);
            TalkRemind_WPF.ViewModels.MainViewModel.SendDiag($"  IndexOf(tempMsg)={index} count={this.MemoMessages.Count}");
            if (index >= 0)
            {
                TalkRemind_WPF.Models.MemoMessage existing = this.MemoMessages.FirstOrDefault(m => m.Id == row.Id);
                // If another entry already carries the server id, only the placeholder is dropped,
                // so the memo is not shown twice.
                if (existing != null && !object.ReferenceEquals(existing, tempMsg))
                {
                    this.MemoMessages.RemoveAt(index);
                    TalkRemind_WPF.ViewModels.MainViewModel.SendDiag("  realtime already added row.Id — removed temp only");
                }
                else
                {
                    // The placeholder is replaced at the same position, keeping its order.
                    // `CreatedAt` falls back to the placeholder's timestamp when the row has none,
                    // and `TagIds` falls back to `row.TagId`.
                    this.MemoMessages[index] = new TalkRemind_WPF.Models.MemoMessage() { Id = row.Id, ThreadRoomId = row.ThreadRoomId, Content = content, Checked = false, SortOrder = row.SortOrder, CreatedAt = string.IsNullOrEmpty(row.CreatedAt) ? tempMsg.CreatedAt : row.CreatedAt, TagIds = row.TagIds ?? row.TagId, ParentId = row.ParentId };
                    TalkRemind_WPF.ViewModels.MainViewModel.SendDiag($"  replaced at idx={index}; final count={this.MemoMessages.Count}");
                }

                this.RebuildDisplayList();
            }
            else
            {
                // Without a placeholder to replace, the saved message is appended unless one with
                // that id is already present.
                if (!this.MemoMessages.Any(m => m.Id == row.Id))
                {
                    this.MemoMessages.Add(new TalkRemind_WPF.Models.MemoMessage() { Id = row.Id, ThreadRoomId = row.ThreadRoomId, Content = content, Checked = false, SortOrder = row.SortOrder, CreatedAt = string.IsNullOrEmpty(row.CreatedAt) ? tempMsg.CreatedAt : row.CreatedAt, TagIds = row.TagIds ?? row.TagId, ParentId = row.ParentId });
                    this.RebuildDisplayList();
                }

                TalkRemind_WPF.ViewModels.MainViewModel.SendDiag("  tempMsg NOT FOUND — recovery path");
            }
        }

        /// <summary>
        /// The size is shown through `AttachmentInfo.FormatSize` against the 50 MB cap.
        /// </summary>
        private void ShowFileTooLargeAlert(long fileSize) =>
            TalkRemind_WPF.Views.ConfirmDialog.Alert("파일 크기 초과", $"파일 크기({TalkRemind_WPF.Models.AttachmentInfo.FormatSize(fileSize)})가 최대 업로드 용량(50 MB)을 초과합니다.", "확인", "IconPaperclip");

        /// <summary>
        /// Usage is shown in megabytes to one decimal. For example, 188,743,680 bytes shows as
        /// "180.0 MB / 200 MB".
        /// </summary>
        private void ShowStorageLimitAlert(long usedBytes) =>
            TalkRemind_WPF.Views.ConfirmDialog.Alert("스토리지 한도 초과", $"스토리지 한도(200 MB)를 초과합니다.\n현재 사용량: {usedBytes / 1024.0 / 1024.0:F1} MB / 200 MB\n\n스토리지 패널에서 파일을 삭제 후 다시 시도하세요.", "확인", "IconDatabase");
    }
}
