/*
 * Keeps the project, folder and thread room collections in step with database changes pushed over
 * Supabase Realtime, and drives the in-app update flow. StartRealtimeAsync opens one channel per
 * table, attaches insert, update and delete handlers that apply each change on the WPF dispatcher,
 * and keeps each channel that subscribed in _realtimeChannels so StopRealtime or a restart can
 * unsubscribe it. Rows whose deleted_at is set are treated as removals, and while IsTrashMode is
 * on the trash view is reloaded after every table change. An update to app_version calls
 * CheckForUpdateAsync, which stores the pending UpdateInfo and fills the bound update properties.
 * ApplyUpdate then downloads it, or runs a fake progress loop when TriggerTestUpdate armed test
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.Views;
using Supabase.Realtime.Interfaces;

namespace TalkRemind_WPF.ViewModels
{
    public partial class MainViewModel : ObservableObject, IRoomVm
    {
        // ── 리얼타임 구독 ──────────────────────────────────────────────────

        public async Task StartRealtimeAsync()
        {
            // Channels from a previous call are torn down first, so calling this again does not
            // stack a second set of handlers on the same tables. Unsubscribe errors are ignored so
            // one broken channel cannot block the restart.
            foreach (var ch in _realtimeChannels)
                try { ch.Unsubscribe(); } catch { }
            _realtimeChannels.Clear();

            // Every channel below is opened on this one Realtime socket of the client.
            var socket = _supabase.GetClient().Realtime;

            // ── projects ──────────────────────────────────────────────────
            var projectsChannel = socket.Channel("realtime:public:projects");

            // Insert adds the row only if neither project list already holds its id. An existing
            // copy is touched only when it has no CreatedAt yet; it then takes the server value
            // and is re-sorted.
            projectsChannel.AddPostgresChangeHandler(Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Inserts,
            (_, e) =>
            {
                // Model<T> deserialises the new record, and a payload that yields null is dropped.
                var row = e.Model<ProjectRow>();
                if (row is null) return;
                // Invoke runs synchronously on the UI thread, so the bound collections change only
                // there and the trash reload below starts after they are updated.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Both lists are searched so that an archived project is not added a second
                    // time.
                    var proj = Projects.FirstOrDefault(p => p.Id == row.Id)
                               ?? ArchivedProjects.FirstOrDefault(p => p.Id == row.Id);
                    if (proj == null)
                    {
                        // 활성 프로젝트에 추가 (아카이브 여부에 따라 분기)
                        var newProj = MapProject(row);
                        // A project with this exact name is never placed in either list.
                        if (newProj.Name == "__tellator_storage__") return;
                        // ArchivedAt picks the list; for example, a row with archived_at set lands
                        // in ArchivedProjects.
                        var target = newProj.ArchivedAt != null ? ArchivedProjects : Projects;
                        target.Add(newProj);
                        SortCollectionInPlace(target, p => p.CreatedAt);
                    }
                    else if (string.IsNullOrEmpty(proj.CreatedAt) && !string.IsNullOrEmpty(row.CreatedAt))
                    {
                        proj.CreatedAt = row.CreatedAt;
                        SortCollectionInPlace(Projects, p => p.CreatedAt);
                    }
                });
                // Project changes can move items in or out of the trash, so the trash list is
                // reloaded while that view is open, without awaiting it.
                if (IsTrashMode) FireAndForget(LoadTrashAsync(), "StartRealtimeAsync");
            });

            // Update copies server fields onto the local copy, moves it between the active and
            // archived lists when archived_at changes, or adds it when no local copy exists.
            projectsChannel.AddPostgresChangeHandler(Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Updates,
            (_, e) =>
            {
                var row = e.Model<ProjectRow>();
                if (row is null) return;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var proj = Projects.FirstOrDefault(p => p.Id == row.Id);
                    var arch = ArchivedProjects.FirstOrDefault(p => p.Id == row.Id);
                    // proj and arch are kept apart to decide which move is needed, while obs is
                    // whichever list holds the project.
                    var obs = proj ?? arch;

                    // 삭제됨 처리
                    if (row.DeletedAt != null)
                    {
                        // A set deleted_at means the project leaves both lists, and no fields are
                        // copied.
                        if (proj != null) Projects.Remove(proj);
                        if (arch != null) ArchivedProjects.Remove(arch);
                        return;
                    }

                    if (obs != null)
                    {
                        obs.Name = row.Name;
                        obs.Icon = row.Icon;
                        obs.Color = row.Color;
                        // A null CreatedAt from the server is stored as an empty string, so the
                        // field never holds null.
                        obs.CreatedAt = row.CreatedAt ?? "";
                        obs.ArchivedAt = row.ArchivedAt;

                        // archived_at 전환 시 앙쪽 컬렉션 이동
                        if (row.ArchivedAt != null && proj != null)
                        {
                            // archived_at became set while the project sat in Projects, so it
                            // moves to ArchivedProjects.
                            Projects.Remove(proj);
                            ArchivedProjects.Add(proj);
                            SortCollectionInPlace(ArchivedProjects, p => p.CreatedAt);
                        }
                        else if (row.ArchivedAt == null && arch != null)
                        {
                            // archived_at was cleared while the project was archived, so it
                            // returns to Projects.
                            ArchivedProjects.Remove(arch);
                            Projects.Add(arch);
                            SortCollectionInPlace(Projects, p => p.CreatedAt);
                        }
                        else
                        {
                            // No move is needed, but Projects is re-sorted because CreatedAt may
                            // have changed.
                            SortCollectionInPlace(Projects, p => p.CreatedAt);
                        }

                        OnPropertyChanged(nameof(Projects));
                        // Listeners are told that name, icon or colour may have changed, even when
                        // no item was added or removed.
                        ProjectVisualChanged?.Invoke();
                    }
                    else
                    {
                        // 로컬에 없는 프로젝트 = 새로 추가 (또는 아카이브)
                        var newProj = MapProject(row);
                        // Handles an update for a project not held locally, such as one whose
                        // deleted_at was just cleared. It is added like an insert, with the same
                        // name filter.
                        if (newProj.Name != "__tellator_storage__")
                        {
                            var target = newProj.ArchivedAt != null ? ArchivedProjects : Projects;
                            target.Add(newProj);
                            SortCollectionInPlace(target, p => p.CreatedAt);
                        }
                        OnPropertyChanged(nameof(Projects));
                    }
                });
                if (IsTrashMode) FireAndForget(LoadTrashAsync(), "StartRealtimeAsync");
            });

            projectsChannel.AddPostgresChangeHandler(Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Deletes,
            (_, e) =>
            {
                // Deletes carry the removed record, read with OldModel<T>. The project is removed
                // from whichever list holds it.
                var row = e.OldModel<ProjectRow>();
                if (row is null) return;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var proj = Projects.FirstOrDefault(p => p.Id == row.Id);
                    if (proj != null) Projects.Remove(proj);

                    var arch = ArchivedProjects.FirstOrDefault(p => p.Id == row.Id);
                    if (arch != null) ArchivedProjects.Remove(arch);
                });
                if (IsTrashMode) FireAndForget(LoadTrashAsync(), "StartRealtimeAsync");
            });

            // The server is asked for all change types on public.projects, and each handler above
            // reacts only to its own type.
            projectsChannel.Register(new Supabase.Realtime.PostgresChanges.PostgresChangesOptions(
                "public", "projects", Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.All));
            // Subscribe waits up to 10000 ms. The channel is kept in _realtimeChannels only on
            // success, and a failure is swallowed so the other tables still subscribe.
            try { await projectsChannel.Subscribe(10000); _realtimeChannels.Add(projectsChannel); } catch { }

            // ── 폴더 변경 ──────────────────────────────────────────────
            // ── folders ───────────────────────────────────────────────────
            var foldersChannel = socket.Channel("realtime:public:folders");

            // Folders follow the same pattern as projects, with a single Folders list and no
            // archive split.
            foldersChannel.AddPostgresChangeHandler(Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Inserts,
            (_, e) =>
            {
                var row = e.Model<FolderRow>();
                if (row is null) return;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var fold = Folders.FirstOrDefault(f => f.Id == row.Id);
                    if (fold == null)
                    {
                        Folders.Add(MapFolder(row));
                        SortCollectionInPlace(Folders, f => f.CreatedAt);
                    }
                    else if (string.IsNullOrEmpty(fold.CreatedAt) && !string.IsNullOrEmpty(row.CreatedAt))
                    {
                        fold.CreatedAt = row.CreatedAt;
                        SortCollectionInPlace(Folders, f => f.CreatedAt);
                    }
                });
                if (IsTrashMode) FireAndForget(LoadTrashAsync(), "StartRealtimeAsync");
            });

            foldersChannel.AddPostgresChangeHandler(Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Updates,
            (_, e) =>
            {
                var row = e.Model<FolderRow>();
                if (row is null) return;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var fold = Folders.FirstOrDefault(f => f.Id == row.Id);

                    // A set deleted_at removes the folder locally.
                    if (row.DeletedAt != null)
                    {
                        if (fold != null) Folders.Remove(fold);
                        return;
                    }

                    if (fold != null)
                    {
                        // ProjectId is copied too, so a folder moved to another project follows
                        // it.
                        fold.ProjectId  = row.ProjectId;
                        fold.Name       = row.Name;
                        fold.Icon       = row.Icon;
                        fold.Color      = row.Color;
                        fold.CreatedAt  = row.CreatedAt ?? "";
                        SortCollectionInPlace(Folders, f => f.CreatedAt);
                        OnPropertyChanged(nameof(Folders));
                    }
                    else
                    {
                        // 로컬에 없는 폴더 = 새로 추가
                        Folders.Add(MapFolder(row));
                        SortCollectionInPlace(Folders, f => f.CreatedAt);
                    }
                });
                if (IsTrashMode) FireAndForget(LoadTrashAsync(), "StartRealtimeAsync");
            });

            foldersChannel.AddPostgresChangeHandler(Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Deletes,
            (_, e) =>
            {
                var row = e.OldModel<FolderRow>();
                if (row is null) return;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var fold = Folders.FirstOrDefault(f => f.Id == row.Id);
                    if (fold != null) Folders.Remove(fold);
                });
                if (IsTrashMode) FireAndForget(LoadTrashAsync(), "StartRealtimeAsync");
            });

            foldersChannel.Register(new Supabase.Realtime.PostgresChanges.PostgresChangesOptions(
                "public", "folders", Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.All));
            try { await foldersChannel.Subscribe(10000); _realtimeChannels.Add(foldersChannel); } catch { }

            // ── thread_rooms ──────────────────────────────────────────────
            var threadRoomsChannel = socket.Channel("realtime:public:thread_rooms");

            // Room changes follow the project pattern. Each room change also raises
            // FolderThreadRoomCount so its bound value is read again.
            threadRoomsChannel.AddPostgresChangeHandler(Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Inserts,
            (_, e) =>
            {
                var row = e.Model<ThreadRoomRow>();
                if (row is null) return;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var room = ThreadRooms.FirstOrDefault(r => r.Id == row.Id);
                    if (room == null)
                    {
                        ThreadRooms.Add(MapThreadRoom(row));
                        SortCollectionInPlace(ThreadRooms, r => r.CreatedAt);
                    }
                    else if (string.IsNullOrEmpty(room.CreatedAt) && !string.IsNullOrEmpty(row.CreatedAt))
                    {
                        room.CreatedAt = row.CreatedAt;
                        SortCollectionInPlace(ThreadRooms, r => r.CreatedAt);
                    }
                    OnPropertyChanged(nameof(FolderThreadRoomCount));
                });
                if (IsTrashMode) FireAndForget(LoadTrashAsync(), "StartRealtimeAsync");
            });

            threadRoomsChannel.AddPostgresChangeHandler(Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Updates,
            (_, e) =>
            {
                var row = e.Model<ThreadRoomRow>();
                if (row is null) return;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var room = ThreadRooms.FirstOrDefault(r => r.Id == row.Id);

                    if (row.DeletedAt != null)
                    {
                        if (room != null) ThreadRooms.Remove(room);
                        // Tabs open on a soft-deleted room are closed by id, even when the room
                        // was not in ThreadRooms.
                        CloseThreadTabs([row.Id]);
                        OnPropertyChanged(nameof(FolderThreadRoomCount));
                        return;
                    }

                    if (room != null)
                    {
                        room.ProjectId  = row.ProjectId;
                        room.FolderId   = row.FolderId;
                        room.Title      = row.Title;
                        // Pinned and Favorite are copied along with both timestamps, and a null
                        // timestamp becomes an empty string.
                        room.Pinned     = row.Pinned;
                        room.Favorite   = row.Favorite;
                        room.UpdatedAt  = row.UpdatedAt ?? "";
                        room.CreatedAt  = row.CreatedAt ?? "";
                        SortCollectionInPlace(ThreadRooms, r => r.CreatedAt);
                        OnPropertyChanged(nameof(ThreadRooms));
                        OnPropertyChanged(nameof(FolderThreadRoomCount));
                    }
                    else
                    {
                        // 로컬에 없는 룸 = 새로 추가
                        ThreadRooms.Add(MapThreadRoom(row));
                        SortCollectionInPlace(ThreadRooms, r => r.CreatedAt);
                        OnPropertyChanged(nameof(FolderThreadRoomCount));
                    }
                });
                if (IsTrashMode) FireAndForget(LoadTrashAsync(), "StartRealtimeAsync");
            });

            threadRoomsChannel.AddPostgresChangeHandler(Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Deletes,
            (_, e) =>
            {
                var row = e.OldModel<ThreadRoomRow>();
                if (row is null) return;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var room = ThreadRooms.FirstOrDefault(r => r.Id == row.Id);
                    if (room != null) ThreadRooms.Remove(room);
                    // Tabs for a hard-deleted room are closed by id so no tab stays open on it.
                    CloseThreadTabs([row.Id]);
                    OnPropertyChanged(nameof(FolderThreadRoomCount));
                });
                if (IsTrashMode) FireAndForget(LoadTrashAsync(), "StartRealtimeAsync");
            });

            threadRoomsChannel.Register(new Supabase.Realtime.PostgresChanges.PostgresChangesOptions(
                "public", "thread_rooms", Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.All));
            try { await threadRoomsChannel.Subscribe(10000); _realtimeChannels.Add(threadRoomsChannel); } catch { }

            // ── app_version UPDATE 구독 (강제 업데이트 즉시 반영) ──────────
            var versionChannel = socket.Channel("realtime:public:app_version");
            // Any update to app_version triggers a fresh check. The payload is ignored, and this
            // handler does not go through the dispatcher.
            versionChannel.AddPostgresChangeHandler(
                Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.Updates,
                (_, _) =>
                {
                    FireAndForget(CheckForUpdateAsync(), "StartRealtimeAsync");
                });
            versionChannel.Register(new Supabase.Realtime.PostgresChanges.PostgresChangesOptions(
                "public", "app_version",
                Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.All));
            try { await versionChannel.Subscribe(10000); _realtimeChannels.Add(versionChannel); } catch { }
        }

        /// <summary>
        /// Unsubscribes and forgets every kept channel; channels whose subscription failed were
        /// never kept.
        /// </summary>
        public void StopRealtime()
        {
            foreach (var ch in _realtimeChannels)
                try { ch.Unsubscribe(); } catch { }
            _realtimeChannels.Clear();
        }

        // ── 업데이트 체크 ──────────────────────────────────────────────────

        private async Task CheckForUpdateAsync()
        {
            var info = await UpdateService.CheckAsync();
            // A null result leaves any earlier pending update and the update properties as they
            // were.
            if (info == null) return;

            _pendingUpdate = info;
            // A real update clears test mode so that ApplyUpdate does the real download.
            _testUpdateMode = false;
            NewVersion = info.Version;
            UpdateNotes = info.Notes;
            IsUrgentUpdate = info.IsUrgent;
            // Empty notes fall back to GetUpdateNoteLines. Otherwise the notes are split on
            // newlines and commas, and leading bullets, spaces and tabs are stripped. For example,
            // "• Fix A\n• Fix B, Fix C" gives three lines: Fix A, Fix B, Fix C. Blank pieces are
            // dropped.
            UpdateNoteLines = string.IsNullOrWhiteSpace(info.Notes)
                ? GetUpdateNoteLines(info.Version)
                : info.Notes
                    .Split(new[] { '\n', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Trim().TrimStart('•', ' ', '\t').Trim())
                    .Where(l => l.Length > 0)
                    .ToList();
            // HasUpdate is set last, after all display fields are filled.
            HasUpdate = true;
        }

        [RelayCommand]
        private void OpenUpdatePopup() => ShowUpdatePopup = true;

        [RelayCommand]
        private void CloseUpdatePopup() => ShowUpdatePopup = false;

        [RelayCommand]
        private void DismissUpdate()
        {
            // _pendingUpdate is kept, and the next successful check sets HasUpdate again.
            HasUpdate = false;
            ShowUpdatePopup = false;
        }

        [RelayCommand]
        private async Task ApplyUpdate()
        {
            // Returns when nothing is pending or a download is already running, so a second click
            // cannot start another.
            if (_pendingUpdate == null || IsUpdating) return;
            IsUpdating = true;
            DownloadProgress = 0;
            // Progress<T> posts each report to the context it was created on, so DownloadProgress
            // is set on the command caller's thread.
            var progress = new Progress<double>(v => DownloadProgress = v);
            // Test mode is read and cleared before awaiting, so it applies to this run only.
            bool isTest = _testUpdateMode;
            _testUpdateMode = false;
            try
            {
                if (isTest)
                    await FakeUpdateDownloadAsync(progress);
                else
                    await UpdateService.DownloadAndRelaunchAsync(_pendingUpdate, progress);
                // The pending state is cleared only when the download call returns normally.
                IsUpdating = false;
                ShowUpdatePopup = false;
                HasUpdate = false;
                _pendingUpdate = null;
            }
            catch
            {
                // HasUpdate stays true on failure, so the user can try the update again.
                IsUpdating = false;
                ShowUpdatePopup = false;
                var dlUrl = _pendingUpdate.Url;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // As a fallback, once the user confirms, the update URL is opened through the
                    // shell in the default browser.
                    if (ConfirmDialog.Show("업데이트 오류",
                        "자동 업데이트에 실패했습니다.\n브라우저에서 직접 다운로드하시겠습니까?",
                        "다운로드", "IconDownload"))
                        Process.Start(new ProcessStartInfo(dlUrl) { UseShellExecute = true });
                });
            }
        }

        /// <summary>
        /// Arms a fake update for previewing the popup, so that ApplyUpdate runs
        /// FakeUpdateDownloadAsync instead of downloading.
        /// </summary>
        public void TriggerTestUpdate()
        {
            // Ignored during a download so that the running update is not replaced.
            if (IsUpdating) return;
            _testUpdateMode = true;
            _pendingUpdate = new Services.UpdateInfo(
                "9.9.9-test", "https://example.com/test",
                "진행률 표시 테스트,여러 줄 노트 미리보기,실제 다운로드는 하지 않습니다",
                false, "", "", "");
            NewVersion = _pendingUpdate.Version;
            IsUrgentUpdate = _pendingUpdate.IsUrgent;
            // The comma-separated notes give three lines. Unlike CheckForUpdateAsync, no bullet
            // characters are stripped, and UpdateNotes is left unchanged.
            UpdateNoteLines = _pendingUpdate.Notes
                .Split(new[] { '\n', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            HasUpdate = true;
        }

        private static async Task FakeUpdateDownloadAsync(IProgress<double> progress)
        {
            // 실제 다운로드와 같은 체감(약 3초)으로 진행
            for (int i = 0; i <= 25; i++)
            {
                // Reports 26 steps of i / 25.0 from 0 to 1.0; for example, i = 5 gives 0.2. With
                // 120 ms between steps the run takes about 26 × 120 = 3120 ms.
                progress.Report(i / 25.0);
                await Task.Delay(120);
            }
        }

    }
}
