using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.Services.Terminal;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views
{
    public partial class MemoThreadView : UserControl
    {
        // ─────────────────────────────────────────
        // Coding Agent (embedded Terminal via WebView2 + xterm.js)
        // ─────────────────────────────────────────

        private void ShowTerminal(string? loadingLabel = null)   // loadingLabel: "전환 중…" → "재시작 중…" 등
        {
            string? roomId = Vm?.SelectedThreadRoom?.Id;
            if (string.IsNullOrEmpty(roomId)) return;

            // Only one special pane is shown at a time. The other panes are hidden first because
            // their Hide methods make the input bar visible, and the collapse below must come
            // after them.
            if (_browserVisible) HideBrowser();
            if (_notepadVisible) HideNotepad();
            if (_aiChatVisible)  HideAiChat();

            _terminalVisible = true;

            // Hard guarantee: when the terminal host is openable, the chat input bar is
            // ALWAYS hidden — even if an env / CLI warning notice is shown — so the warning
            // never coexists with a second box and the message is never scrolled away.
            InputBarRoot.Visibility = Visibility.Collapsed;

            // Unrecoverable only when the room is not usable for OpenCode AND the
            // `claude` CLI is not installed.
            if (!SettingsService.IsOpenCodeRoomUsable(roomId)
                && !ClaudeCliDetector.IsInstalled())
            {
                // _terminalVisible stays true on this path. HideTerminal therefore still runs when
                // another pane is chosen and brings the input bar back.
                TerminalHost.Visibility = Visibility.Collapsed;
                // The notice stops the 20-second timeout, so it stays up until the pane is hidden.
                ShowTerminalNotice(
                    "claude CLI가 설치되어 있지 않습니다.\n\n" +
                    "npm install -g @anthropic-ai/claude-code 로 설치한 뒤\n" +
                    "앱을 다시 실행해 주세요.");
                return;
            }

            // Bring the returning pane onto the compositor and give it real bounds before
            // xterm.js does its first fit — see ShowWebHostSettled. While suspended the
            // snapshot is dropped and the host is made visible directly.
            if (_webHostSuspended)
            {
                // While suspended, the host is made visible directly without the Hidden flip.
                // Focus is left to ResumeWebHost when the last suspension is released.
                WebHostSnapshot.Visibility = Visibility.Collapsed;
                WebHostSnapshot.Source = null;
                TerminalHost.Visibility = Visibility.Visible;
                TerminalHost.UpdateLayout();
            }
            else
            {
                ShowWebHostSettled(TerminalHost);
            }

            // ShowTerminal runs on every switch into the pane. The flag keeps OnTerminalReady
            // subscribed once per view instance, so the handler does not run several times.
            if (!_terminalReadyHooked)
            {
                TerminalHost.TerminalReady += OnTerminalReady;
                _terminalReadyHooked = true;
            }

            // Show the spinner until xterm.js has a live surface; the NOTICE /
            // SHELL MODE warning overlay then lands on a working Terminal, not over
            // a blank one. Skip it entirely when the surface is already live.
            if (TerminalHost.IsReady(roomId)) HideTerminalLoading();
            else ShowTerminalLoading(loadingLabel);

            TerminalHost.ShowTerminal(roomId);
            // Focus is skipped while suspended, because the live host may still be covered by a
            // layout change in progress.
            if (!_webHostSuspended)
                TerminalHost.FocusTerminal();
        }

        private void HideTerminal()
        {
            _terminalVisible = false;
            TerminalHost.Visibility = Visibility.Collapsed;
            if (_webHostSuspended)
            {
                WebHostSnapshot.Visibility = Visibility.Collapsed;
                WebHostSnapshot.Source = null;
            }
            InputBarRoot.Visibility = Visibility.Visible;

            HideTerminalLoading();
        }

        /// <summary>에이전트 재시작 중 새 터미널이 준비되기 전까지 로딩 오버레이를 표시한다.</summary>
        public void ShowRestartLoading(string? label = null)
        {
            // This is ignored unless the terminal pane is showing, so a restart in a hidden pane
            // does not show an overlay.
            if (_terminalVisible)
                ShowTerminalLoading(label);
        }

        /// <summary>
        /// Restart bridge — reveals the terminal pane for <paramref name="roomId"/> through
        /// the full show path, provided that room is still the selected one.
        /// </summary>
        public void ShowTerminalForRestart(string roomId, string? openingLabel = null)
        {
            // A restart for a room that is no longer selected is dropped without showing anything.
            if (Vm?.SelectedThreadRoom?.Id != roomId) return;
            // Reset the flag so this takes the full show path and owns the loading
            // overlay from the start.
            _terminalVisible = false;
            ShowTerminal(openingLabel);
        }

        /// <summary>column split 하위 pane/room 교체 판단용.</summary>
        public bool IsTerminalVisible => _terminalVisible;

        private void OnTerminalReady(string readyRoomId)
        {
            // Ready events for another room, or ones arriving after the pane was hidden, leave the
            // overlay alone.
            if (_terminalVisible && readyRoomId == Vm?.SelectedThreadRoom?.Id)
            {
                HideTerminalLoading();
                // 비활성 상태로 스폰된 경우 재시작 후 포커스 보정
                if (!_webHostSuspended)
                    TerminalHost.FocusTerminal();
            }
        }

        /// <summary>
        /// Force <paramref name="host"/>'s WebView2 through a real Hidden→Visible
        /// visibility change, unless it is already visible.
        ///
        /// WebView2's renderer host observes the visibility *transition*, not just the
        /// presence of a HWND, so the host is flipped to Hidden, laid out, and then
        /// made Visible again.
        /// </summary>
        private static void ShowWebHostSettled(FrameworkElement host)
        {
            // An already-visible host gets no Hidden→Visible transition, so calling this on a
            // visible pane does nothing.
            if (host.Visibility == Visibility.Visible) return;
            // Hidden keeps the element in layout, unlike Collapsed, so UpdateLayout gives the host
            // real bounds before it turns Visible.
            host.Visibility = Visibility.Hidden;
            host.UpdateLayout();
            host.Visibility = Visibility.Visible;
        }

        /// <summary>True between SuspendWebHost and the final ResumeWebHost.</summary>
        private bool _webHostSuspended => _webHostSuspendCount > 0;

        // ─────────────────────────────────────────
        // 웹 호스트 일시 중지/재개 (중첩 호출은 카운트로 관리)
        // ─────────────────────────────────────────

        public void SuspendWebHost()
        {
            // Only the first suspension, taking the count from 0 to 1, touches the panes. Nested
            // calls just count. This counter is shared with SuspendWebHostWithSnapshotAsync, so
            // each call of either kind must be balanced by exactly one ResumeWebHost.
            bool wasZero = _webHostSuspendCount == 0;
            _webHostSuspendCount++;
            if (!wasZero) return;

            // The terminal takes precedence over the browser. Notepad and AI chat panes are not
            // WebView hosts here and are left unchanged.
            if (_terminalVisible)
            {
                TerminalHost.Visibility = Visibility.Collapsed;
            }
            else if (_browserVisible)
            {
                BrowserHost.SuspendContentImmediate();
            }
        }

        /// <summary>
        /// Freezes what the user is seeing before the pane actually leaves:
        /// capture its last frame → cover the host with that frame → collapse the live host.
        /// For the browser pane the host does its own capture-and-suspend.
        /// ResumeWebHost clears the snapshot once the last suspension is released.
        /// </summary>
        public async System.Threading.Tasks.Task SuspendWebHostWithSnapshotAsync()
        {
            // The count is raised before the first await. A nested suspend that arrives while the
            // capture is still running returns at once and does not start a second capture.
            bool wasZero = _webHostSuspendCount == 0;
            _webHostSuspendCount++;
            if (!wasZero) return;

            if (_terminalVisible)
            {
                BitmapSource? snap = await TerminalHost.CaptureSnapshotAsync();
                if (!_webHostSuspended) return;
                if (snap != null)
                {
                    WebHostSnapshot.Source = snap;
                    WebHostSnapshot.Visibility = Visibility.Visible;
                    // The snapshot only covers a column while its UIElement is composed:
                    // dropping the hidden host from the visual tree before that happens
                    // briefly reveals the chat underneath. One Background-priority yield lets
                    // the snapshot be laid out and rendered first, then the host is collapsed.
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                    if (!_webHostSuspended) return;
                }
                // The host is collapsed whether or not a frame was captured. When the capture
                // returns null, nothing covers the column while it is suspended.
                TerminalHost.Visibility = Visibility.Collapsed;
            }
            else if (_browserVisible)
            {
                // The browser host captures, covers, THEN drops its own content.
                await BrowserHost.SuspendContentAsync();
                if (!_webHostSuspended) BrowserHost.ResumeContent();
            }
        }

        public void ResumeWebHost()
        {
            // An unmatched resume at zero is ignored, so the count never goes negative.
            if (_webHostSuspendCount == 0) return;
            _webHostSuspendCount--;
            // Panes are restored only when the last suspension is released. For example, after two
            // suspends the first resume only drops the count to 1.
            if (_webHostSuspendCount > 0) return;

            // This restores whichever pane is flagged visible now, which can differ from the one
            // that was suspended if a Show or Hide method ran in between.
            if (_terminalVisible)
            {
                ShowWebHostSettled(TerminalHost);
                TerminalHost.FocusTerminal();
            }
            else if (_browserVisible)
            {
                BrowserHost.ResumeContent();
            }

            // Drop the snapshot the real host used to cover the drop. Cleared
            // here because host visibility does not change on a fast resume, so
            // ShowTerminal/ShowBrowser cannot be relied on.
            WebHostSnapshot.Visibility = Visibility.Collapsed;
            WebHostSnapshot.Source = null;
        }

        // ─────────────────────────────────────────
        // 로딩
        // ─────────────────────────────────────────

        private void ShowTerminalLoading(string? label = null)
        {
            TerminalHost.SetLoading(true);
            TerminalLoadingOverlay.Visibility = Visibility.Visible;
            TerminalSpinner.Visibility = Visibility.Visible;
            TerminalLoadingText.Text = label ?? "터미널 시작 중...";

            // The spinner makes one full 360° turn every 0.85 seconds and repeats until the
            // animation is cleared with null.
            var animation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(0.85)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            TerminalSpinner.RenderTransform.BeginAnimation(RotateTransform.AngleProperty, animation);

            // Stopping the previous timer keeps a single timeout alive. Otherwise an older tick
            // could hide a newer overlay early. After 20 seconds the overlay is hidden even if
            // TerminalReady never arrives.
            _terminalLoadingTimeout?.Stop();
            _terminalLoadingTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            _terminalLoadingTimeout.Tick += (_, _) => HideTerminalLoading();
            _terminalLoadingTimeout.Start();
        }

        /// <summary>
        /// Show a persistent notice (e.g. "claude CLI가 설치되어 있지 않습니다.") instead
        /// of the spinner when the terminal cannot start.
        /// </summary>
        private void ShowTerminalNotice(string message)
        {
            _terminalLoadingTimeout?.Stop();
            _terminalLoadingTimeout = null;

            // Passing null removes the running rotation, so the hidden spinner stops animating.
            TerminalSpinner.RenderTransform.BeginAnimation(RotateTransform.AngleProperty, null);
            TerminalSpinner.Visibility = Visibility.Collapsed;

            TerminalLoadingText.Text = message;
            TerminalLoadingOverlay.Visibility = Visibility.Visible;
        }

        private void HideTerminalLoading()
        {
            _terminalLoadingTimeout?.Stop();
            _terminalLoadingTimeout = null;

            TerminalHost.SetLoading(false);
            TerminalLoadingOverlay.Visibility = Visibility.Collapsed;
            TerminalSpinner.RenderTransform.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        // ─────────────────────────────────────────
        // 브라우저 표시/숨김 (Browser room type)
        // ─────────────────────────────────────────

        private void ShowBrowser()
        {
            string? roomId = Vm?.SelectedThreadRoom?.Id;
            if (string.IsNullOrEmpty(roomId)) return;

            if (_terminalVisible) HideTerminal();
            if (_notepadVisible)  HideNotepad();
            if (_aiChatVisible)   HideAiChat();

            _browserVisible = true;
            // Unlike the terminal, the browser host is always made visible here. During a
            // suspension only its content is held suspended.
            ShowWebHostSettled(BrowserHost);
            InputBarRoot.Visibility = Visibility.Collapsed;

            if (_webHostSuspended)
            {
                // While suspended, keep the browser content suspended as well so it
                // does not re-render during the pending layout change.
                WebHostSnapshot.Visibility = Visibility.Collapsed;
                WebHostSnapshot.Source = null;
                BrowserHost.SuspendContentImmediate();
            }
            else
            {
                BrowserHost.ResumeContent();
            }
            BrowserHost.ShowBrowser(roomId);
        }

        private void HideBrowser()
        {
            _browserVisible = false;
            // This drops the browser's own cover frame so it does not reappear when the browser is
            // shown again.
            if (_webHostSuspended)
                BrowserHost.ClearSnapshot();
            BrowserHost.Visibility = Visibility.Collapsed;
            InputBarRoot.Visibility = Visibility.Visible;
        }

        // ─────────────────────────────────────────
        // 메모장 방 (Notepad room type)
        // ─────────────────────────────────────────

        private async void ShowNotepad()
        {
            string? roomId = Vm?.SelectedThreadRoom?.Id;
            if (string.IsNullOrEmpty(roomId)) return;

            if (_terminalVisible) HideTerminal();
            if (_browserVisible)  HideBrowser();
            if (_aiChatVisible)   HideAiChat();

            _notepadVisible = true;
            NotepadHost.Visibility = Visibility.Visible;
            InputBarRoot.Visibility = Visibility.Collapsed;

            await NotepadHost.ShowNotepadAsync(roomId);
        }

        private void HideNotepad()
        {
            _notepadVisible = false;
            NotepadHost.Visibility = Visibility.Collapsed;
            InputBarRoot.Visibility = Visibility.Visible;
        }

        // ─────────────────────────────────────────
        // AI 채팅 방 (AiChat room type)
        // ─────────────────────────────────────────

        private void ShowAiChat()
        {
            string? roomId = Vm?.SelectedThreadRoom?.Id;
            if (string.IsNullOrEmpty(roomId)) return;

            if (_terminalVisible) HideTerminal();
            if (_browserVisible)  HideBrowser();
            if (_notepadVisible)  HideNotepad();

            _aiChatVisible = true;
            AiChatHost.Visibility = Visibility.Visible;
            InputBarRoot.Visibility = Visibility.Collapsed;

            AiChatHost.ShowAiChat(roomId);
        }

        private void HideAiChat()
        {
            _aiChatVisible = false;
            AiChatHost.Visibility = Visibility.Collapsed;
            InputBarRoot.Visibility = Visibility.Visible;
        }

        private void AiNewConversation_Click(object sender, RoutedEventArgs e)
            => AiChatHost.NewConversation();

        private void AiLastQuestionToggle_Click(object sender, RoutedEventArgs e)
        {
            bool open = AiChatHost.ToggleLastQuestion();
            // Tag mirrors whether the panel is open. ApplyRoomTypeHeaderUI reads
            // IsLastQuestionOpen again whenever the header is rebuilt.
            AiLastQBtn.Tag = open ? "active" : null;
        }

        // ─────────────────────────────────────────
        // 팝업 모드 핸들러
        // ─────────────────────────────────────────

        // 팝업 창 새창 열기 버튼
        private void OpenInNewWindow_Click(object sender, RoutedEventArgs e)
        {
            // In a popup the DataContext is a PopupRoomVm, so this button does nothing there.
            if (DataContext is MainViewModel mainVm && mainVm.SelectedThreadRoom != null)
            {
                mainVm.OpenAsPopup(mainVm.SelectedThreadRoom);
            }
        }

        // 팝업 창 돌아가기 버튼
        private void BackToMain_Click(object sender, RoutedEventArgs e)
        {
            // This acts only in a popup. In the main window the DataContext is a MainViewModel and
            // nothing happens.
            if (DataContext is PopupRoomVm popupVm && popupVm.SelectedThreadRoom != null)
            {
                popupVm.MainVm.BringPopupToMain(popupVm.SelectedThreadRoom.Id);
            }
        }

        // 팝업 창 항상 위로 버튼
        private void TopmostToggle_Click(object sender, RoutedEventArgs e)
        {
            if (Vm.IsPopup)
            {
                Vm.IsTopMost = !Vm.IsTopMost;
                UpdateTopmostButton(Vm.IsTopMost);
            }
        }

        private void MemoThreadView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old view model is always unsubscribed. Removing a handler that was never added
            // is a no-op for C# events.
            if (e.OldValue is IRoomVm oldVm)
                oldVm.PropertyChanged -= PopupVm_PropertyChanged;

            // Only popup view models subscribe, so the reactions in PopupVm_PropertyChanged never
            // run in the main window.
            if (e.NewValue is IRoomVm newVm && newVm.IsPopup)
            {
                TopmostBtn.Visibility = Visibility.Visible;
                newVm.PropertyChanged += PopupVm_PropertyChanged;
                UpdateTopmostButton(newVm.IsTopMost);
                // 팝업 RoomVm에도 prepend 콜백을 배선한다.
                WirePrependCallbacks(newVm);
                // 팝업 창도 리치 텍스트 복사 핸들러 부착 (TextView 패턴)
                WireSharedListBehaviors(newVm);
                // 팝업 목록에도 완료 숨김·검색 필터를 건다.
                ApplyFilterBinding();
                // 빠른 메모 팝업: 헤더 버튼 숨김 + 입력바 항상 표시
                if ((newVm.SelectedThreadRoom?.IsQuickNotes ?? false) && !IsInputOnlyMode)
                    ApplyQuickNotesMode();
            }
        }

        // 빠른 메모 팝업 전용 UI
        private void ApplyQuickNotesMode()
        {
            InputBarRoot.Visibility  = Visibility.Visible;
            BackToMainBtn.Visibility = Visibility.Collapsed;
            MoreMenuBtn.Visibility   = Visibility.Collapsed;
        }

        private void PopupVm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IRoomVm.IsTopMost))
            {
                UpdateTopmostButton(Vm.IsTopMost);
            }
            else if (e.PropertyName == nameof(IRoomVm.IsSelectionMode))
            {
                SelectionModeMenuItem.IsChecked = Vm.IsSelectionMode;
            }
            else if (e.PropertyName == nameof(IRoomVm.PinnedMessage))
            {
                // 팝업: 고정 메시지가 목록 상단을 덮음 →
                // ListBox Padding으로 목록 항목 영역을 내림
                MemoList.Padding = Vm.PinnedMessage != null
                    ? new Thickness(0, 40, 0, 0)
                    : new Thickness(0);
            }
            else if (e.PropertyName == nameof(IRoomVm.NewMemoText))
            {
                // ViewModel이 직접 변경된 경우(초기화, Command 등)에만 동기화
                if (_suppressSync) return;
                // The flag is set around the push to the UI. Any write-back to NewMemoText during
                // the push returns at the check above and does not loop.
                _suppressSync = true;
                ApplyNewMemoTextToUI(Vm.NewMemoText ?? "");
                _suppressSync = false;
            }
            else if (e.PropertyName == nameof(IRoomVm.NewMemoTagIds))
            {
                // DataContextChanged 구독 타이밍 변화로 NewMemoTagIds 변경을 누락할 경우 대비
                SyncSelectedTagsFromVm(Vm.NewMemoTagIds);
            }
        }

        private void UpdateTopmostButton(bool isTopmost)
        {
            // Returns quietly while the named icon is not yet assigned.
            if (TopmostIcon == null) return;

            TopmostIcon.Stroke = isTopmost
                ? (Brush)FindResource("PrimaryBrush")
                : (Brush)FindResource("TextMutedBrush");

            TopmostBtn.ToolTip = isTopmost ? "항상 위 켜짐" : "항상 위";
        }

        // ─────────────────────────────────────────
        // 헤더 아이콘 스케일 오프셋 (scale == 1 이면 1px 아래로)
        // ─────────────────────────────────────────

        private void ApplyHeaderIconScaleOffset(int scale)
        {
            // At scale 1 both icons move down 1px. For example, if CardStarMargin has Top 2, the
            // star gets Top 3 at scale 1 and keeps 2 at any other scale.
            double downShift = (scale == 1) ? 1 : 0;

            HeaderPinBox.Margin = new Thickness(-3, downShift, 6, 0);

            var starMargin = (Thickness)FindResource("CardStarMargin");
            HeaderStarIcon.Margin = new Thickness(
                starMargin.Left, starMargin.Top + downShift, starMargin.Right, starMargin.Bottom);
        }

        // ─────────────────────────────────────────
        // 코드 블록 편집 모드 핸들러 (Option A — 동일 인스턴스 제자리 전환)
        // ─────────────────────────────────────────
        private void EditCodeModeToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleButton btn && btn.DataContext is MemoMessage m)
                m.EditIsCodeBlock = !m.EditIsCodeBlock;
        }

        private void EditCodeLanguageBtn_Click(object sender, RoutedEventArgs e)
        {
            // 컨텍스트 메뉴를 편집 중인 행의 DataContext로 명시
            var btn = (Button)sender;
            // The menu is given the row's DataContext explicitly so that EditCodeLangItem_Click
            // can read the MemoMessage from cm.DataContext.
            btn.ContextMenu.DataContext = btn.DataContext;
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = PlacementMode.Top;
            btn.ContextMenu.IsOpen = true;
        }

        private void EditCodeLangItem_Click(object sender, RoutedEventArgs e)
        {
            // Only items whose direct parent is the ContextMenu are handled. Items nested in a
            // submenu exit here.
            if (sender is not MenuItem item || item.Parent is not ContextMenu cm) return;
            if (cm.DataContext is MemoMessage m)
            {
                // An item with a null header falls back to "Code".
                m.EditLanguage = item.Header?.ToString() ?? "Code";
                // 언어가 바뀌면 같은 인스턴스에서 하이라이팅을 다시 칠해 프리뷰에 즉시 반영
                if (_editingCodeRich != null && _editingCodeRich.IsVisible)
                {
                    // The flag stops the edit handler from starting its own highlight while the
                    // rich box is repainted. The finally block resets it even if repainting
                    // throws.
                    _suppressEditCodeHighlight = true;
                    try { RehighlightRich(_editingCodeRich, m.EditLanguage.ToLowerInvariant()); }
                    finally { _suppressEditCodeHighlight = false; }
                }
            }
        }

        // ─────────────────────────────────────────
        // 메모장 공유 핸들러 (Notepad room type)
        // ─────────────────────────────────────────
        private async void ShareBtn_Click(object sender, RoutedEventArgs e)
        {
            string rtf = NotepadHost.GetRtfSnapshot();
            // RTF that is blank or whitespace counts as nothing to share.
            if (string.IsNullOrWhiteSpace(rtf))
            {
                ConfirmDialog.Alert("알림", "공유할 메모 내용이 없습니다.");
                return;
            }

            // With no selected room, empty id and title strings are still sent.
            string roomId     = Vm.SelectedThreadRoom?.Id ?? "";
            string roomTitle  = Vm.SelectedThreadRoom?.Title ?? "";
            string code = await ((App)Application.Current).Supabase.UpsertMemoShareCodeAsync(roomId, rtf, roomTitle);
            // A null or empty code is treated as a failed issue.
            if (string.IsNullOrEmpty(code))
            {
                ConfirmDialog.Alert("오류", "공유 코드 발급에 실패했습니다.");
                return;
            }

            // This assumes the view is hosted in a window.
            MemoShareResultDialog.Show(Window.GetWindow(this)!, code);
        }

        // ─────────────────────────────────────────
        // 더보기 버튼 핸들러 (⋯)
        // ─────────────────────────────────────────
        private void MoreMenuBtn_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }

        private void MoreContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            ApplyFavoriteMenuUI();
            ApplyPinMenuUI();
        }

        /// <summary>현재 DataContext에서 MainViewModel을 가져옴 (팝업 모드 지원).</summary>
        private MainViewModel? ResolveMainVm()
        {
            // Returns null when the DataContext is neither the main view model nor a popup view
            // model.
            return DataContext as MainViewModel ?? (DataContext as PopupRoomVm)?.MainVm;
        }

        /// <summary>방을 Markdown/텍스트로 내보냄 (DB 조회 → 파일 저장).</summary>
        private async void ExportRoom_Click(object sender, RoutedEventArgs e)
        {
            var room = Vm?.SelectedThreadRoom;
            if (Vm == null || room == null) return;

            var options = ChatExportDialog.Show(SettingsService.LoadExportOptions());
            if (options == null) return;   // 취소
            // Options are saved as soon as the dialog is confirmed, so they persist even if
            // loading or writing fails later.
            SettingsService.SaveExportOptions(options);

            var mainVm = ResolveMainVm();
            if (mainVm == null) return;

            List<MemoMessage>? messages = await mainVm.LoadAllMessagesForExportAsync(room.Id);
            if (messages == null) { ShowToast("메시지를 불러오지 못했습니다"); return; }
            // Only the count of exportable messages is checked here. The full list is passed on to
            // BuildMarkdown with the options.
            if (ChatExportService.SelectExportable(messages, options).Count == 0)
            { ShowToast("내보낼 메시지가 없습니다"); return; }

            string md = ChatExportService.BuildMarkdown(room, messages, options);
            // Any format other than Text is treated as Markdown and preselects the .md filter,
            // index 1.
            bool isMarkdown = options.Format != ExportFormat.Text;

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName   = SafeFileName($"{room.Title}_{DateTime.Now:yyyy-MM-dd}"),
                DefaultExt = isMarkdown ? ".md" : ".txt",
                Filter     = "Markdown 파일 (*.md)|*.md|텍스트 파일 (*.txt)|*.txt",
                FilterIndex = isMarkdown ? 1 : 2,
                Title      = "채팅방 내보내기"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // UTF8Encoding(false) writes the file without a byte order mark.
                await File.WriteAllTextAsync(dlg.FileName, md, new UTF8Encoding(false));
                ShowToast("내보내기 완료");
            }
            catch (Exception ex)
            {
                ShowToast("내보내기 실패: " + ex.Message);
            }
        }

        // ThreadType별 UI 조건 분기
        // ─────────────────────────────────────────
        private void ApplyRoomTypeHeaderUI()
        {
            string? roomId = Vm?.SelectedThreadRoom?.Id;
            // A room with a null id counts as a plain chat and gets every button.
            bool isCoding = roomId != null && SettingsService.IsCodingAgentRoomUsable(roomId);
            bool isBrowser = roomId != null && SettingsService.IsBrowserRoom(roomId);
            bool isNotepad = roomId != null && SettingsService.IsNotepadRoom(roomId);
            bool isAiChat  = roomId != null && SettingsService.IsAiChatRoomUsable(roomId);
            bool isSpecial = isCoding || isBrowser || isNotepad || isAiChat;

            // 특수 채팅방: 검색은 의미 없음 → 숨김
            SearchBtn.Visibility = isSpecial ? Visibility.Collapsed : Visibility.Visible;
            // 메모장 공유 버튼: Notepad 전용
            ShareBtn.Visibility  = isNotepad ? Visibility.Visible : Visibility.Collapsed;
            // AI 채팅 버튼: AiChat 전용
            AiNewChatBtn.Visibility = isAiChat ? Visibility.Visible : Visibility.Collapsed;
            AiLastQBtn.Visibility   = isAiChat ? Visibility.Visible : Visibility.Collapsed;
            AiLastQBtn.Tag          = AiChatHost.IsLastQuestionOpen ? "active" : null;

            // 더보기 메뉴: 특수 채팅방에서 의미 없는 항목 숨김
            var mVis = isSpecial ? Visibility.Collapsed : Visibility.Visible;
            HideCheckedMenuItem.Visibility    = mVis;
            SelectionModeMenuItem.Visibility  = mVis;
            ClearCheckedMenuItem.Visibility   = mVis;
            MoreMenuSep1.Visibility           = mVis;

            // 보관됨 배지: 소속 프로젝트가 Archived일 때만 표시
            var room = Vm?.SelectedThreadRoom;
            // The badge also stays hidden when no main view model can be resolved.
            bool isInArchived = room != null
                && (ResolveMainVm()?.ArchivedProjects.Any(p => p.Id == room.ProjectId) ?? false);
            ArchivedBadge.Visibility = isInArchived ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ApplyFavoriteMenuUI()
        {
            bool isFav = Vm.SelectedThreadRoom?.Favorite ?? false;
            FavoriteMenuItem.Header = isFav ? "즐겨찾기 해제" : "즐겨찾기";

            // TryFindResource returns null for a missing key, and the icon then gets a null brush.
            var starBrush = Application.Current.TryFindResource("StarBrush") as Brush;
            var textBrush = Application.Current.TryFindResource("TextBrush") as Brush;
            FavoriteMenuIcon.Fill   = isFav ? starBrush : Brushes.Transparent;
            FavoriteMenuIcon.Stroke = isFav ? starBrush : textBrush;
        }

        private void ApplyPinMenuUI()
        {
            bool isPinned = Vm.SelectedThreadRoom?.Pinned ?? false;
            PinMenuItem.Header = isPinned ? "핀 해제" : "핀 설정";

            var textBrush   = Application.Current.TryFindResource("TextBrush") as Brush;
            var primaryBrush = Application.Current.TryFindResource("PrimaryBrush") as Brush;
            PinMenuIcon.Fill   = isPinned ? primaryBrush : Brushes.Transparent;
            PinMenuIcon.Stroke = isPinned ? primaryBrush  : textBrush;
        }

        private async void FavoriteToggle_Click(object sender, RoutedEventArgs e)
        {
            if (Vm.SelectedThreadRoom == null) return;
            await Vm.ToggleFavoriteCommand.ExecuteAsync(Vm.SelectedThreadRoom.Id);
        }

        private async void PinToggle_Click(object sender, RoutedEventArgs e)
        {
            if (Vm.SelectedThreadRoom == null) return;
            await Vm.TogglePinCommand.ExecuteAsync(Vm.SelectedThreadRoom.Id);
        }

        private void SelectionModeToggle_Click(object sender, RoutedEventArgs e)
        {
            if (Vm.IsSelectionMode)   // 해제
            {
                Vm.IsSelectionMode = false;
            }
            else                      // 복사 모드 진입
            {
                Vm.IsSelectionMode = true;
            }
        }

        private void HideCheckedToggle_Click(object sender, RoutedEventArgs e)
        {
            Vm.HideChecked = !Vm.HideChecked;
            ApplyHideCheckedUI();
            // The filter is reapplied and the list laid out before scrolling, so the last item is
            // taken from the filtered view. An empty list is not scrolled.
            RefreshFilter();
            MemoList.UpdateLayout();
            if (MemoList.Items.Count > 0)
                MemoList.ScrollIntoView(MemoList.Items[MemoList.Items.Count - 1]);
        }

        private void ApplyHideCheckedUI()
        {
            string geoKey = Vm.HideChecked ? "IconEyeOff" : "IconEye";
            if (Application.Current.TryFindResource(geoKey) is Geometry geo)
                HideCheckedIcon.Data = geo;
            HideCheckedMenuItem.Header = Vm.HideChecked ? "완료된 채팅 보이기" : "완료된 채팅 숨기기";
        }

        private async void ClearChecked_Click(object sender, RoutedEventArgs e)
        {
            // Messages whose content is exactly "--" are never included in the bulk delete or its
            // count.
            var checkedMsgs = Vm.MemoMessages
                .Where(m => m.Checked && m.Content != "--")
                .ToList();

            if (checkedMsgs.Count == 0)
            {
                ConfirmDialog.Alert("완료 항목 없음", "삭제할 완료 항목이 없습니다.");
                return;
            }

            bool confirmed = ConfirmDialog.Show(
                "완료 항목 일괄 삭제",
                $"완료 처리된 항목 {checkedMsgs.Count}개를 모두 삭제하시겠습니까?",
                confirmText: "삭제", iconKey: "IconEraser", danger: true);
            if (!confirmed) return;

            // The ids come from the list taken before the dialog, so items checked while it was
            // open are not deleted.
            await Vm.BulkDeleteMemosAsync(checkedMsgs.Select(m => m.Id));
        }

        // 검색 바 닫기
        private void SearchClose_Click(object sender, RoutedEventArgs e)
        {
            CloseSearchBar();
        }

        private void CloseChat_Click(object sender, RoutedEventArgs e)
        {
            // This only clears the selection in the main window. In a popup the click does
            // nothing.
            if (DataContext is MainViewModel mainVm)
                mainVm.SelectedThreadRoom = null;
        }
    }
}
