/*
 * Change hooks for MainViewModel's observable properties, called after each property takes a new
 * value. They raise change notifications for properties computed from the changed one, and request
 * session saves. They also keep per-room draft text and tags, and cancel and restart background
 * memo prefetches. IsSelected and IsPinned flags are kept on only the currently chosen room, trash
 * item or pinned memo. The folder and favorites handlers share one prefetch cancellation source,
 * so starting either prefetch cancels the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.Views;
using TalkRemind_WPF.Helpers;

namespace TalkRemind_WPF.ViewModels
{
    public partial class MainViewModel : ObservableObject, IRoomVm
    {
        partial void OnSelectedProjectChanged(Project? value)
        {
            RequestSessionSave?.Invoke();
        }

        partial void OnSelectedFolderChanged(Folder? value)
        {
            // Moves the PropertyChanged subscription from the previous folder to the new one, so
            // only the selected folder's edits reach SelectedFolder_PropertyChanged and a
            // deselected folder no longer calls back into this view model.
            if (_selectedFolderObserved != null)
                _selectedFolderObserved.PropertyChanged -= SelectedFolder_PropertyChanged;
            _selectedFolderObserved = value;
            if (_selectedFolderObserved != null)
                _selectedFolderObserved.PropertyChanged += SelectedFolder_PropertyChanged;

            OnPropertyChanged(nameof(FolderHeaderText));
            OnPropertyChanged(nameof(SelectedFolderIconKey));
            OnPropertyChanged(nameof(SelectedFolderIconColor));
            OnPropertyChanged(nameof(FolderThreadRoomCount));
            OnPropertyChanged(nameof(IsAnyViewActive));

            if (value != null)
            {
                // Keeps SelectedProject matching the folder's owner; if no project has that id,
                // FirstOrDefault sets it to null.
                if (SelectedProject?.Id != value.ProjectId)
                {
                    SelectedProject = Projects.FirstOrDefault(p => p.Id == value.ProjectId);
                }

                FireAndForget(LoadPreviewsAsync(value.Id), nameof(OnSelectedFolderChanged));
                // Cancels any prefetch still running for the previous folder or favorites before
                // starting one for this folder, so rapid switching leaves at most the newest
                // prefetch uncancelled.
                _prefetchCts?.Cancel();
                _prefetchCts = new System.Threading.CancellationTokenSource();
                FireAndForget(PrefetchFolderMemosAsync(value.Id, _prefetchCts.Token), nameof(OnSelectedFolderChanged));
            }
            RequestSessionSave?.Invoke();
        }

        partial void OnSelectedThreadRoomChanged(TalkRemind_WPF.Models.ThreadRoom? value)
        {
            ScheduleThreadTabLayoutSync();
            RequestSessionSave?.Invoke();
        }

        /// <summary>
        /// The old-and-new overload is used because drafts are stashed under the room being left.
        /// Example: typing "abc" in room A and opening room B stores _roomDrafts[A] = "abc" and
        /// clears the box; returning to A restores "abc".
        /// </summary>
        partial void OnSelectedThreadRoomChanged(ThreadRoom? oldValue, ThreadRoom? newValue)
        {
            // 旧ルーム: 現在の入力値を下書きに保存し、選択状態を解除する
            if (oldValue != null)
            {
                oldValue.IsSelected = false;
                // Text is stored even when empty, so an emptied box stays empty when the room is
                // reopened.
                _roomDrafts[oldValue.Id] = NewMemoText;
                // タグは入力済みのときだけ下書き化する（空/null は下書きに残さない）
                if (string.IsNullOrEmpty(NewMemoTagIds))
                {
                    _roomTagDrafts.Remove(oldValue.Id);
                }
                else
                {
                    _roomTagDrafts[oldValue.Id] = NewMemoTagIds;
                }
            }

            // 新ルーム: 下書きを復元し、選択状態を設定する
            if (newValue != null)
            {
                newValue.IsSelected = true;
                // 本文・タグ下書きを復元（未保存時は明示的にクリア）
                NewMemoText = _roomDrafts.TryGetValue(newValue.Id, out var text) ? text : "";
                if (_roomTagDrafts.TryGetValue(newValue.Id, out var tags))
                {
                    // Setting this also runs OnNewMemoTagIdsChanged, which stores or removes the
                    // value under the selected room's id.
                    NewMemoTagIds = tags;
                }
                else
                {
                    NewMemoTagIds = null; // 「Tag ▾」表示に戻す
                }

                // 「元に戻る」ボタンのために保持
                PreviousThreadRoom = oldValue;
            }
            else
            {
                // With no room selected, the tag picker resets and there is no room to go back to.
                NewMemoTagIds = null;
                PreviousThreadRoom = null;
            }

            if (newValue == null)
            {
                // Setting PinnedMessage to null runs OnPinnedMessageChanged, which clears IsPinned
                // on the previous pinned memo.
                _loadedRoomId     = null;
                PinnedMessage     = null;
            }
            // Any room change leaves multi-select mode; if it was on, OnIsSelectionModeChanged
            // clears every memo's IsSelected.
            IsSelectionMode = false;

            OnPropertyChanged(nameof(IsSelectedRoomOpenAsPopup));
            OnPropertyChanged(nameof(ShowMemoThreadInMain));
        }

        partial void OnPreviousThreadRoomChanged(TalkRemind_WPF.Models.ThreadRoom? value)
        {
            OnPropertyChanged(nameof(PreviousRoomTooltip));
            OnPropertyChanged(nameof(ShowGoBackButton));
        }

        partial void OnNewMemoTagIdsChanged(string? value)
        {
            // アクティブなスレッドルームごとのドラフトとして保存する
            // （値が入力中の間だけ保持し、空なら既定表示に戻るようドラフトから削除する）
            var roomId = SelectedThreadRoom?.Id;
            // Without a selected room there is no key to store the draft under, so the tags are
            // not kept.
            if (string.IsNullOrEmpty(roomId))
            {
                return;
            }
            if (string.IsNullOrEmpty(value))
            {
                _roomTagDrafts.Remove(roomId);
            }
            else
            {
                _roomTagDrafts[roomId] = value;
            }
        }

        /// <summary>
        /// Debounces the session save: each change restarts a 3-second timer, so steady slider
        /// changes every 100 ms produce one save 3 seconds after the last change. The timer is
        /// created once and reused.
        /// </summary>
        partial void OnBubbleFontSizeChanged(double value)
        {
            if (_fontSizeSaveDebounce == null)
            {
                _fontSizeSaveDebounce = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = System.TimeSpan.FromSeconds(3)
                };
                _fontSizeSaveDebounce.Tick += (_, _) =>
                {
                    // Stopping in Tick makes each burst of changes save once instead of every 3
                    // seconds.
                    _fontSizeSaveDebounce!.Stop();
                    RequestSessionSave?.Invoke();
                };
            }
            _fontSizeSaveDebounce.Stop();
            _fontSizeSaveDebounce.Start();
        }

        /// <summary>
        /// Each rail flag feeds a matching ActualVisible property, which is re-notified here.
        /// </summary>
        partial void OnRailDbIpVisibleChanged(bool value) => OnPropertyChanged(nameof(RailDbIpActualVisible));
        partial void OnRailParserVisibleChanged(bool value) => OnPropertyChanged(nameof(RailParserActualVisible));
        partial void OnRailRedmineVisibleChanged(bool value) => OnPropertyChanged(nameof(RailRedmineActualVisible));
        partial void OnRailStorageVisibleChanged(bool value) => OnPropertyChanged(nameof(RailStorageActualVisible));
        partial void OnRailStickyNoteVisibleChanged(bool value) => OnPropertyChanged(nameof(RailStickyNoteActualVisible));
        partial void OnRailToolboxVisibleChanged(bool value) => OnPropertyChanged(nameof(RailToolboxActualVisible));
        partial void OnRailMarkdownVisibleChanged(bool value) => OnPropertyChanged(nameof(RailMarkdownActualVisible));

        partial void OnIsFavoritesModeChanged(bool value)
        {
            OnPropertyChanged(nameof(FolderHeaderText));
            OnPropertyChanged(nameof(FolderThreadRoomCount));
            OnPropertyChanged(nameof(IsAnyViewActive));

            // Entering favorites cancels any folder prefetch and prefetches favorite memos.
            // Leaving favorites cancels nothing.
            if (value)
            {
                _prefetchCts?.Cancel();
                _prefetchCts = new System.Threading.CancellationTokenSource();
                FireAndForget(PrefetchFavoritesMemosAsync(_prefetchCts.Token), nameof(OnIsFavoritesModeChanged));
            }
        }

        partial void OnUseRoomTabChanged(bool value) => OnPropertyChanged(nameof(ShowGoBackButton));

        partial void OnIsTrashModeChanged(bool value)
        {
            if (value)
            {
                // Entering trash mode loads the trash items. Leaving it clears the selection,
                // which also clears that item's IsSelected through OnSelectedTrashItemChanged.
                FireAndForget(LoadTrashAsync(), nameof(OnIsTrashModeChanged));
            }
            else
            {
                SelectedTrashItem = null;
            }
        }

        partial void OnIsSelectionModeChanged(bool value)
        {
            if (!value)
            {
                // The flag is true only while the loop clears each memo's IsSelected, so this bulk
                // reset can be told apart from single selection changes.
                _updatingSelectionMode = true;
                foreach (var m in MemoMessages)
                    m.IsSelected = false;
                _updatingSelectionMode = false;
            }
        }

        /// <summary>
        /// Clearing the old item and setting the new one keeps at most one trash item marked as
        /// selected.
        /// </summary>
        partial void OnSelectedTrashItemChanged(TrashItem? oldValue, TrashItem? newValue)
        {
            if (oldValue != null) oldValue.IsSelected = false;
            if (newValue != null) newValue.IsSelected = true;
        }

        /// <summary>
        /// Both the keyword and the type filter re-run the same filter, so changing either applies
        /// both.
        /// </summary>
        partial void OnTrashSearchKeywordChanged(string? value) => ApplyTrashFilter();
        partial void OnTrashFilterTypeChanged(string? value) => ApplyTrashFilter();

        /// <summary>
        /// The banner depends on two flags, so a change to either one re-notifies it.
        /// </summary>
        partial void OnIsUpdatingChanged(bool value) => OnPropertyChanged(nameof(ShowUrgentBanner));
        partial void OnIsUrgentUpdateChanged(bool value) => OnPropertyChanged(nameof(ShowUrgentBanner));
        partial void OnDownloadProgressChanged(double value) => OnPropertyChanged(nameof(DownloadProgressPercent));

        /// <summary>
        /// Keeps IsPinned true on at most one memo: the previous pinned memo is cleared before the
        /// new one is set.
        /// </summary>
        partial void OnPinnedMessageChanged(MemoMessage? oldValue, MemoMessage? newValue)
        {
            if (oldValue != null) oldValue.IsPinned = false;
            if (newValue != null) newValue.IsPinned = true;
        }
    }
}
