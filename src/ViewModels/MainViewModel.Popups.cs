/*
 * Handles logout teardown and the popup windows that show thread rooms outside the main window. A
 * dictionary of open windows keyed by room Id is the shared state: OpenAsPopup adds to it, each
 * window's Closed handler removes from it, and the popup queries and ApplyInsertToOpenPopups read
 * it. Unsent draft text moves between main and popup by capturing and applying a carry-over. The
 * _bringingToMain flag stops the Closed handler from applying the draft when BringPopupToMain
 * closes the window, because BringRoomToMainAsync applies it later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.ViewModels;

public partial class MainViewModel : ObservableObject, IRoomVm
{
    public async Task LogoutAsync()
    {
        StopRealtime();
        RedmineTracker.Stop();                         // Redmine 폴링과 날씨 타이머도 멈춘다
        Weather.Stop();
        Views.TimerPopup.ResetDbSync();
        await _supabase.LogoutAsync();
        _keyStore.ClearKey();
        SettingsService.SaveAutoLogin(false);
        SettingsService.ClearAutoLoginCredentials();   // 自動ログイン用の認証情報を削除
        SettingsService.SwitchUser(null);              // ユーザーのスコープを解除
    }

    // ─── ポップアップ機能 ───

    public bool IsRoomOpenAsPopup(string roomId) => _popupWindows.ContainsKey(roomId);

    // クイックメモのポップアップ open / close 時に Dashboard 等が再 bind できるよう発火する。
    public event Action? QuickNotesMaybeChanged;
    public void RaiseQuickNotesMaybeChanged() => QuickNotesMaybeChanged?.Invoke();

    public void ApplyInsertToOpenPopups(MemoMessageRow row)
    {
        // Only popups whose view model shows the row's thread room get the insert; a DataContext
        // that is not a PopupRoomVm becomes null and fails the comparison.
        foreach (var vm in _popupWindows.Values
            .Select(w => w.DataContext as PopupRoomVm)
            .Where(vm => vm?.SelectedThreadRoom?.Id == row.ThreadRoomId))
            vm.ApplyRemoteInsert(row);
    }

    public bool IsSelectedRoomOpenAsPopup => SelectedThreadRoom != null && IsRoomOpenAsPopup(SelectedThreadRoom.Id);
    /// <summary>
    /// The main view shows the memo thread only when a room is selected and that room is not popped
    /// out.
    /// </summary>
    public bool ShowMemoThreadInMain => SelectedThreadRoom != null && !IsSelectedRoomOpenAsPopup;

    /// <summary>
    /// 現在開いているポップアップ部屋の Id 一覧を返す。
    /// </summary>
    public IReadOnlyList<string> GetOpenPopupRoomIds() => _popupWindows.Keys.ToList();

    /// <summary>アプリ終了中は true。</summary>
    internal bool IsShuttingDown { get; set; }

    /// <summary>
    /// 前回起動時に開いていたポップアップを順次復元する。
    /// SettingsService の一時キーは先に ClearWasOpen しておく。
    /// </summary>
    public async Task RestorePopupWindowsAsync()
    {
        var ids = SettingsService.LoadWasOpenPopupRoomIds();
        // まず全一時キーをクリアしてから復元する
        foreach (var id in ids)
        {
            // Every key is cleared in a first pass, before any window opens, and a failed clear is
            // ignored.
            try { SettingsService.ClearWasOpen(id); } catch { /* 無視 */ }
        }

        foreach (var id in ids)
        {
            try
            {
                var room = ThreadRooms.FirstOrDefault(r => r.Id == id);
                // Ids with no matching room in ThreadRooms are skipped.
                if (room != null) OpenAsPopup(room);
            }
            catch { /* 無視 */ }

            // Yielding after each room lets the windows open one at a time across continuations.
            await Task.Yield();
        }
    }

    public void OpenAsPopup(ThreadRoom room)
    {
        // At most one window per room Id: an open popup is brought forward instead.
        if (_popupWindows.TryGetValue(room.Id, out var existing))
        {
            existing.Activate();
            existing.Focus();
            return;
        }

        var app = (App)Application.Current;
        var vm = new PopupRoomVm(room, app.Supabase, app.KeyStore, this);
        // メインで開いていた部屋をポップアップに出すとき下書き入力欄もポップアップ側へ持ち越す。
        if (SelectedThreadRoom?.Id == room.Id)
        {
            vm.PendingCarryOver = RoomVmHelpers.CaptureCarryOver(this);
            // メイン側の下書きは空にする。
            NewMemoText = "";
            IsSelectionMode = false;
            // The room's stored main-side draft is dropped as well, since the text now lives in
            // the popup.
            _roomDrafts.Remove(room.Id);
        }
        var win = new Views.RoomPopupWindow(vm);
        _popupWindows[room.Id] = win;
        room.IsOpenAsPopup = true;

        win.Closed += (_, _) =>
        {
            _popupWindows.Remove(room.Id);
            room.IsOpenAsPopup = false;
            // 「メインに戻す」経由でなければ、ポップアップ側の未送信下書きをメインへ戻す。
            if (!_bringingToMain && SelectedThreadRoom?.Id == room.Id && win.DataContext is PopupRoomVm popupVm)
                RoomVmHelpers.ApplyCarryOver(this, RoomVmHelpers.CaptureCarryOver(popupVm));
            OnPropertyChanged(nameof(IsSelectedRoomOpenAsPopup));
            OnPropertyChanged(nameof(ShowMemoThreadInMain));
            if (room.IsQuickNotes) RaiseQuickNotesMaybeChanged();
        };
        win.Show();

        // タブがあれば閉じる
        if (OpenThreadTabs.Any(t => t.Id == room.Id))
            CloseRoomTab(room.Id);

        OnPropertyChanged(nameof(IsSelectedRoomOpenAsPopup));
        OnPropertyChanged(nameof(ShowMemoThreadInMain));
    }

    public void BringPopupToMain(string roomId)
    {
        if (!_popupWindows.TryGetValue(roomId, out var win)) return;

        // ポップアップで打っていた下書きをメインへ持ち越すため、閉じる前に捕捉しておく。
        var carry = win.DataContext is PopupRoomVm popupVm
            ? RoomVmHelpers.CaptureCarryOver(popupVm) : null;

        // Closed is raised inside Close, so the flag only needs to be true around that call.
        _bringingToMain = true;
        win.Close();
        _bringingToMain = false;
        var room = ThreadRooms.FirstOrDefault(r => r.Id == roomId);
        if (room != null)
            _ = BringRoomToMainAsync(room, carry);
    }

    // ポップアップから戻した部屋をメインで選択し、持ち越した下書きを載せる。
    private async Task BringRoomToMainAsync(ThreadRoom room, RoomVmHelpers.RoomCarryOver? carry)
    {
        await SelectThreadRoomAsync(room);
        // The draft is applied after the awaited selection completes; carry is null when the
        // window's DataContext was not a PopupRoomVm.
        RoomVmHelpers.ApplyCarryOver(this, carry);
    }
}
