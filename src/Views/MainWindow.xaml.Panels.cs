/*
 * Partial MainWindow logic for the side rail, its overlay panels and its full-page panels. It
 * builds the global-search command list, toggles overlays and pages, and closes them either all at
 * once for navigation or one per Escape press in a fixed priority order. It also keeps shared
 * overlay widths in step and animates the calendar page in and out, saving whether it is open.
 * Many boolean _xxxOpen fields hold the shared state. Page close helpers leave the flag to their
 * callers, so each call site clears it before awaiting the close. RailGuardAsync drops rail clicks
 * that arrive while an earlier rail action is still running.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;
using static TalkRemind_WPF.Services.ToolService;

namespace TalkRemind_WPF.Views
{
    public partial class MainWindow
    {
        // ── Global search commands ────────────────────────
        private void InitGlobalSearchCommands()
        {
            // The list is built from scratch on every call. Each item's Action starts the async
            // toggle and discards its task, so the search list never waits for a panel animation.
            // Invoking a Menu item whose panel is already open therefore closes it.
            var gs = Vm.GlobalSearch;
            // Entries set to null here are dropped by the Where below. The Zentatra IP and Redmine
            // items depend on the rail visibility flags at the moment this runs, so the list must
            // be rebuilt to pick up later changes, as TagMonitorBtn_Click does.
            gs.Commands = new List<SearchResultItem?>
            {
                Menu("즐겨찾기",          "IconStar",           () => _ = ToggleFavoritesOverlayAsync()),
                Menu("Shell",             "IconTerminal",       () => _ = ToggleShellOverlayAsync()),
                Menu("폴더",              "IconFolder",         () => _ = ToggleFolderOverlayAsync()),
                Menu("바로가기",           "IconExternalLink",   () => _ = ToggleShortcutOverlayAsync()),
                Menu("URL",               "IconGlobe",          () => _ = ToggleUrlShortcutOverlayAsync()),
                Menu("스티커메모",         "IconStickyNote",     () => _ = ToggleStickyNoteOverlayAsync()),
                Menu("타이머/스톱워치",     "IconClock",          () => _ = ToggleTimerOverlayAsync()),
                Menu("스니펫",            "IconZap",            () => MemoThread.OpenSnippetPopup()),
                Vm.RailDbIpActualVisible ? Menu("Zentatra IP", "IconServer",    () => _ = ToggleDbIpOverlayAsync())    : null,
                Vm.RailRedmineActualVisible  ? Menu("Redmine",  "IconRedmine",   () => _ = ToggleRedminePageAsync())    : null,
                Menu("일정",              "IconCalendar",       () => _ = ToggleCalendarAsync(true)),
                Menu("첨부파일",           "IconPaperclip",      () => _ = ToggleStoragePageAsync()),
                Menu("개발요청",           "IconMessageSquare",  () => _ = ToggleDevRequestPageAsync()),
                Menu("도구",              "IconBoxes",          () => _ = ToggleToolboxPageAsync(-1)),
                Menu("설정",              "IconSettings",       () => _ = ToggleSettingsPageAsync()),
                Menu("휴지통",            "IconTrash2",         () => _ = ToggleTrashPageAsync()),
                Feature("Dev Tools - JWT",     "IconWrench", () => _ = OpenParserTabAsync(0)),
                Feature("Dev Tools - Base64",  "IconWrench", () => _ = OpenParserTabAsync(1)),
                Feature("Dev Tools - JSON",    "IconWrench", () => _ = OpenParserTabAsync(2)),
                Feature("Dev Tools - XML",     "IconWrench", () => _ = OpenParserTabAsync(3)),
                Feature("Dev Tools - Regex",   "IconWrench", () => _ = OpenParserTabAsync(4)),
                Feature("Dev Tools - Diff",    "IconWrench", () => _ = OpenParserTabAsync(5)),
                Feature("Dev Tools - Rest",    "IconWrench", () => _ = OpenParserTabAsync(6)),
                Feature("도구 - 클립보드",      "IconClipboard", () => _ = OpenToolboxTabAsync(0)),
                Feature("도구 - 컬러 피커",     "IconPipette",   () => _ = OpenToolboxTabAsync(1)),
                Feature("도구 - 이미지 변환",    "IconImage",     () => _ = OpenToolboxTabAsync(2)),
                Feature("도구 - 텍스트 비교",    "IconGitCompare", () => _ = OpenToolboxTabAsync(3)),
            }.Where(x => x is not null).Select(x => x!).ToList();

            // Menu and Feature differ only in the Subtitle text. Both create Command-kind items,
            // so search treats panel toggles and tool-tab shortcuts the same way.
            static SearchResultItem Menu(string title, string icon, Action action) =>
                new() { Kind = SearchResultKind.Command, Title = title, IconKey = icon, Subtitle = "메뉴", Action = action };
            static SearchResultItem Feature(string title, string icon, Action action) =>
                new() { Kind = SearchResultKind.Command, Title = title, IconKey = icon, Subtitle = "기능", Action = action };
        }

        /// <summary>
        /// The flag is set before the await, so a second call during the opening animation goes
        /// straight to OpenTab instead of opening the page again. Indexes 0 to 6 match the parser
        /// Feature entries in InitGlobalSearchCommands.
        /// </summary>
        private async Task OpenParserTabAsync(int tabIndex)
        {
            if (!_parserOpen)
            {
                _parserOpen = true;
                await OpenParserPageAsync();
            }
            ParserPanel.OpenTab(tabIndex);
        }

        /// <summary>
        /// This follows the same pattern as OpenParserTabAsync for the toolbox page. Indexes 0 to 3
        /// match the toolbox Feature entries.
        /// </summary>
        private async Task OpenToolboxTabAsync(int tabIndex)
        {
            if (!_toolboxOpen)
            {
                _toolboxOpen = true;
                await OpenToolboxPageAsync();
            }
            ToolboxPanel.OpenTab(tabIndex);
        }

        /// <summary>
        /// Returns true when any of the eighteen overlay or page flags is set, and false only when
        /// all are clear.
        /// </summary>
        private bool HasOpenOverlayPanel() =>
            _favoritesOpen || _shellOpen || _shortcutOpen || _urlShortcutOpen || _timerPanelOpen || _dbIpOpen || _folderOpen || _stickyNoteOpen || _trashOpen || _settingsOpen || _redmineOpen || _storageOpen || _parserOpen || _toolboxOpen || _markdownOpen || _calendarOpen || _devRequestOpen || _adminPanelOpen;

        /// <summary>
        /// Closes every open panel in turn and awaits each close animation before starting the
        /// next. Overlays close through their Close*OverlayAsync helpers. Page panels have their
        /// flag cleared here first, because their Close*PageAsync helpers leave the flag to the
        /// caller.
        /// </summary>
        private async Task CloseAllOverlaysForNavigationAsync()
        {
            // TryCloseWithConfirm is not awaited and its result is not checked, so the remaining
            // panels are closed whatever happens with settings.
            if (_settingsOpen)
                _settingsView?.TryCloseWithConfirm();

            if (_favoritesOpen)
                await CloseFavoritesOverlayAsync();

            if (_shellOpen)
                await CloseShellOverlayAsync();

            if (_shortcutOpen)
                await CloseShortcutOverlayAsync();

            if (_urlShortcutOpen)
                await CloseUrlShortcutOverlayAsync();

            if (_timerPanelOpen)
                await CloseTimerOverlayAsync();

            if (_dbIpOpen)
                await CloseDbIpOverlayAsync();

            if (_folderOpen)
                await CloseFolderOverlayAsync();

            if (_stickyNoteOpen)
                await CloseStickyNoteOverlayAsync();

            // The trash page is closed through its toggle, which inverts the currently set flag
            // and so closes it.
            if (_trashOpen)
                await ToggleTrashPageAsync();

            // The flag is cleared before the awaited close, the same flip-then-act order that
            // ToggleStoragePageAsync uses.
            if (_storageOpen)
            {
                _storageOpen = false;
                await CloseStoragePageAsync();
            }

            if (_parserOpen)
            {
                _parserOpen = false;
                await CloseParserPageAsync();
            }

            if (_toolboxOpen)
            {
                _toolboxOpen = false;
                await CloseToolboxPageAsync();
            }

            if (_markdownOpen)
            {
                _markdownOpen = false;
                await CloseMarkdownPageAsync();
            }

            // Because the calendar is open, ToggleCalendarAsync flips it closed, stops live
            // updates, slides the page out and saves the closed state.
            if (_calendarOpen)
                await ToggleCalendarAsync(persist: true);

            if (_devRequestOpen)
            {
                _devRequestOpen = false;
                await CloseDevRequestPageAsync();
            }

            if (_adminPanelOpen)
            {
                _adminPanelOpen = false;
                await CloseAdminPageAsync();
            }

            if (_redmineOpen)
            {
                _redmineOpen = false;
                await CloseRedminePageAsync();
            }
        }

        /// <summary>
        /// Closes at most one panel per Escape press. It checks the flags in priority order and
        /// returns true once something has handled the key. It returns false only when no flag is
        /// set, which leaves Escape to the caller's other handling.
        /// </summary>
        private async Task<bool> TryCloseOverlayPanelsOnEscapeAsync()
        {
            // The log line lists only some of the flags. The URL shortcut, timer, IP, sticky note,
            // dev request, admin, toolbox and markdown states are not in it.
            EscLog($"flags: fav={_favoritesOpen} shell={_shellOpen} shortcut={_shortcutOpen} folder={_folderOpen} trash={_trashOpen} settings={_settingsOpen} redmine={_redmineOpen} storage={_storageOpen} parser={_parserOpen} cal={_calendarOpen}");

            if (_favoritesOpen)
            {
                await CloseFavoritesOverlayAsync();
                return true;
            }

            if (_shellOpen)
            {
                await CloseShellOverlayAsync();
                return true;
            }

            if (_shortcutOpen)
            {
                await CloseShortcutOverlayAsync();
                return true;
            }

            if (_urlShortcutOpen)
            {
                await CloseUrlShortcutOverlayAsync();
                return true;
            }

            if (_timerPanelOpen)
            {
                await CloseTimerOverlayAsync();
                return true;
            }

            if (_dbIpOpen)
            {
                await CloseDbIpOverlayAsync();
                return true;
            }

            if (_folderOpen)
            {
                await CloseFolderOverlayAsync();
                return true;
            }

            if (_stickyNoteOpen)
            {
                await CloseStickyNoteOverlayAsync();
                return true;
            }

            if (_trashOpen)
            {
                await ToggleTrashPageAsync();
                return true;
            }

            // This returns true even if the confirmation keeps the settings view open, so the key
            // counts as handled.
            if (_settingsOpen)
            {
                _settingsView?.TryCloseWithConfirm();
                return true;
            }

            if (_redmineOpen)
            {
                // While a text box has keyboard focus, the first Escape only clears focus and a
                // second Escape closes the page. The dev request and calendar branches below
                // follow the same two-step rule.
                var focusedElement = Keyboard.FocusedElement;
                if (focusedElement is TextBox or RichTextBox)
                {
                    Keyboard.ClearFocus();
                    return true;
                }

                _redmineOpen = false;
                await CloseRedminePageAsync();
                return true;
            }

            if (_storageOpen)
            {
                _storageOpen = false;
                await CloseStoragePageAsync();
                return true;
            }

            if (_devRequestOpen)
            {
                var focusedElement = Keyboard.FocusedElement;
                if (focusedElement is TextBox or RichTextBox)
                {
                    Keyboard.ClearFocus();
                    return true;
                }

                _devRequestOpen = false;
                await CloseDevRequestPageAsync();
                return true;
            }

            if (_adminPanelOpen)
            {
                _adminPanelOpen = false;
                await CloseAdminPageAsync();
                return true;
            }

            if (_parserOpen)
            {
                // The panel is asked first and can consume Escape for its own inner state. The
                // page is closed only when TryHandleEscape returns false. Toolbox and markdown use
                // the same order.
                if (ParserPanel.TryHandleEscape())
                    return true;

                _parserOpen = false;
                await CloseParserPageAsync();
                return true;
            }

            if (_toolboxOpen)
            {
                if (ToolboxPanel.TryHandleEscape())
                    return true;

                _toolboxOpen = false;
                await CloseToolboxPageAsync();
                return true;
            }

            if (_markdownOpen)
            {
                if (MarkdownPanel.TryHandleEscape())
                    return true;

                _markdownOpen = false;
                await CloseMarkdownPageAsync();
                return true;
            }

            if (_calendarOpen)
            {
                var focusedElement = Keyboard.FocusedElement;
                if (focusedElement is TextBox or RichTextBox)
                {
                    Keyboard.ClearFocus();
                    return true;
                }

                // Closes the calendar directly rather than through ToggleCalendarAsync. It clears
                // the flag and saves the closed state both locally and in the remote user settings
                // row, whose theme value comes from LoadThemeName, before the slide-out.
                _calendarOpen = false;
                SettingsService.SaveCalendarOpen(false);
                try { ((App)Application.Current).Supabase.SaveUserSettingsAsync(SettingsService.ToDbRow(LoadThemeName())); } catch { }
                await CloseCalendarPageAsync();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clicking the dimmed backdrop closes the overlay without awaiting the animation.
        /// </summary>
        private void FavoritesDim_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => _ = CloseFavoritesOverlayAsync();

        private void ShellDim_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => _ = CloseShellOverlayAsync();

        /// <summary>
        /// The folder, shortcut, URL and timer overlays share this dim layer, so one click closes
        /// whichever of them are open. Their close tasks are started without awaiting, so they may
        /// run at the same time.
        /// </summary>
        private void FolderDim_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_folderOpen)  _ = CloseFolderOverlayAsync();
            if (_shortcutOpen) _ = CloseShortcutOverlayAsync();
            if (_urlShortcutOpen) _ = CloseUrlShortcutOverlayAsync();
            if (_timerPanelOpen) _ = CloseTimerOverlayAsync();
        }

        private void FavoritesResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // 즐겨찾기·Shell 패널은 같은 폭을 공유합니다.
            double width = GetOverlayWidth(FavoritesPanelBorder, OverlayPanelFixedWidth) + e.HorizontalChange;
            // The new width is the current width plus the drag delta, limited to the border's
            // MinWidth and MaxWidth. For example, 360 plus a 40 drag gives 400 if that is within
            // the limits. Once ApplyFixedOverlayPanelWidths has set both limits to the fixed
            // width, every drag clamps back to that width.
            width = ClampOverlayWidth(FavoritesPanelBorder, width);
            FavoritesPanelBorder.Width = width;
            ShellPanelBorder.Width = width;
        }

        private void FolderResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // The folder panel is resized on its own and is not mirrored to any other border.
            double width = GetOverlayWidth(FolderPanelBorder, OverlayPanelFixedWidth) + e.HorizontalChange;
            width = ClampOverlayWidth(FolderPanelBorder, width);
            FolderPanelBorder.Width = width;
        }

        private void ShellResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Mirror of FavoritesResizeThumb_DragDelta. The shell drag writes the same clamped
            // value to both borders, which keeps the shared width in step.
            double width = GetOverlayWidth(ShellPanelBorder, OverlayPanelFixedWidth) + e.HorizontalChange;
            width = ClampOverlayWidth(ShellPanelBorder, width);
            ShellPanelBorder.Width = width;
            FavoritesPanelBorder.Width = width;
        }

        private static double GetOverlayWidth(Border panelBorder, double fallbackWidth)
        {
            // Width is NaN when no explicit width is set, so the laid-out ActualWidth is used
            // instead. If that is still 0 before the first layout, the fallback is returned. For
            // example, NaN and 0 give fallbackWidth.
            double width = double.IsNaN(panelBorder.Width) ? panelBorder.ActualWidth : panelBorder.Width;
            return width > 0 ? width : fallbackWidth;
        }

        /// <summary>
        /// Pins seven overlay borders by setting Width, MinWidth and MaxWidth to the same value.
        /// After this, ClampOverlayWidth returns that value for any drag.
        /// </summary>
        private void ApplyFixedOverlayPanelWidths()
        {
            FavoritesPanelBorder.Width = OverlayPanelFixedWidth;
            FavoritesPanelBorder.MinWidth = OverlayPanelFixedWidth;
            FavoritesPanelBorder.MaxWidth = OverlayPanelFixedWidth;

            FolderPanelBorder.Width = OverlayPanelFixedWidth;
            FolderPanelBorder.MinWidth = OverlayPanelFixedWidth;
            FolderPanelBorder.MaxWidth = OverlayPanelFixedWidth;

            ShortcutPanelBorder.Width = OverlayPanelFixedWidth;
            ShortcutPanelBorder.MinWidth = OverlayPanelFixedWidth;
            ShortcutPanelBorder.MaxWidth = OverlayPanelFixedWidth;

            UrlShortcutPanelBorder.Width = OverlayPanelFixedWidth;
            UrlShortcutPanelBorder.MinWidth = OverlayPanelFixedWidth;
            UrlShortcutPanelBorder.MaxWidth = OverlayPanelFixedWidth;

            TimerPanelBorder.Width = OverlayPanelFixedWidth;
            TimerPanelBorder.MinWidth = OverlayPanelFixedWidth;
            TimerPanelBorder.MaxWidth = OverlayPanelFixedWidth;

            ShellPanelBorder.Width = OverlayPanelFixedWidth;
            ShellPanelBorder.MinWidth = OverlayPanelFixedWidth;
            ShellPanelBorder.MaxWidth = OverlayPanelFixedWidth;

            StickyNotePanelBorder.Width = OverlayPanelFixedWidth;
            StickyNotePanelBorder.MinWidth = OverlayPanelFixedWidth;
            StickyNotePanelBorder.MaxWidth = OverlayPanelFixedWidth;
        }

        /// <summary>
        /// Math.Clamp throws ArgumentException when MinWidth is greater than MaxWidth, so the two
        /// limits must stay in that order.
        /// </summary>
        private static double ClampOverlayWidth(Border panelBorder, double width)
            => Math.Clamp(width, panelBorder.MinWidth, panelBorder.MaxWidth);

        // ════════════════════════════════════════════════════════
        // 달력 전체 페이지 (오른쪽에서 슬라이드)
        // ════════════════════════════════════════════════════════
        private async Task ToggleCalendarAsync(bool persist = true)
        {
            // The flag is flipped first, so from here on it holds the target state, and the rail
            // button's Tag follows it.
            _calendarOpen = !_calendarOpen;
            CalendarBtn.Tag = _calendarOpen ? "active" : null;
            if (_calendarOpen)
            {
                // 패널 진입 시 항상 이번 달 그리드로 시작 (마지막 뷰로 돌아가지 않음)
                CalendarPanel.Vm.PeriodPreset = 0;
                // 페이지를 여는 동안 events를 백그라운드에서 병렬 패치 (페이지 애니메이션과 겹침)
                var fetchTask = CalendarPanel.FetchEventsAsync();
                await OpenCalendarPageAsync();
                // Events are applied only after the slide-in has finished. Awaiting the fetch task
                // here is where any fetch exception surfaces. Live updates start afterwards
                // without being awaited.
                CalendarPanel.ApplyEvents(await fetchTask);
                _ = CalendarPanel.StartLiveUpdatesAsync();
            }
            else
            {
                // Stopping live updates is not awaited, so the slide-out starts at once.
                _ = CalendarPanel.StopLiveUpdatesAsync();
                await CloseCalendarPageAsync();
            }
            // RestoreCalendarStateAsync passes false, so restoring the saved open state at startup
            // does not write that state again.
            if (persist)
            {
                SettingsService.SaveCalendarOpen(_calendarOpen);
                try { ((App)Application.Current).Supabase.SaveUserSettingsAsync(SettingsService.ToDbRow(LoadThemeName())); } catch { }
            }
        }

        /// <summary>
        /// The steps run in order. Other rail panels are closed and the memo web host is suspended.
        /// The page is parked at X 9999, made visible and laid out so ActualWidth is real. It then
        /// moves to exactly one page-width off screen and slides to 0 over 200 ms after one
        /// rendered frame. If ActualWidth is still 0, 800 is used as the offset.
        /// </summary>
        private async Task OpenCalendarPageAsync()
        {
            await CloseOtherRailPanelsAsync("calendar");
            // The suspension is undone by ResumeWebHost in CloseCalendarPageAsync or
            // HideCalendarInstant.
            MemoThread.SuspendWebHost();

            CalendarPage.RenderTransform  = _calendarPageT;
            _calendarPageT.X              = 9999;
            CalendarPageViewport.Visibility = Visibility.Visible;
            CalendarPageViewport.UpdateLayout();
            ApplyPageCornerClip(CalendarPage);

            double offset = CalendarPage.ActualWidth > 0 ? CalendarPage.ActualWidth : 800;
            _calendarPageT.X = offset;

            // 첫 프레임(9999)이 실제로 그려진 다음 프레임에 슬라이드 시작 (레이아웃 끊김/베이크 방지)
            await WaitOneRenderFrameAsync();

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            await SlideXSnappedAsync(_calendarPageT, offset, 0, 200, ease, CalendarPage);
        }

        /// <summary>
        /// Completes on the next CompositionTarget.Rendering callback. The handler removes itself
        /// when it first runs, so each call waits for exactly one frame.
        /// </summary>
        private static Task WaitOneRenderFrameAsync()
        {
            var tcs = new TaskCompletionSource<bool>();
            EventHandler? h = null;
            h = (_, _) =>
            {
                CompositionTarget.Rendering -= h!;
                tcs.TrySetResult(true);
            };
            CompositionTarget.Rendering += h;
            return tcs.Task;
        }

        /// <summary>
        /// Reverses the open animation: the page slides from 0 to its width over 170 ms with
        /// ease-in, then the viewport is hidden. X is reset to 0 after hiding so the next open
        /// starts from a known position. _calendarOpen is not touched here, so callers own the
        /// flag.
        /// </summary>
        private async Task CloseCalendarPageAsync()
        {
            CalendarBtn.Tag = null;
            double offset = CalendarPage.ActualWidth > 0 ? CalendarPage.ActualWidth : 800;

            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
            var closeDuration = new Duration(TimeSpan.FromMilliseconds(170));
            await SlideXSnappedAsync(_calendarPageT, 0, offset, closeDuration.TimeSpan.TotalMilliseconds, ease, CalendarPage);

            CalendarPageViewport.Visibility = Visibility.Hidden;
            _calendarPageT.X                = 0;
            MemoThread.ResumeWebHost();
        }

        // 애니메이션 없이 달력 페이지를 즉시 숨깁니다. persist가 true면 닫힘 상태를 저장합니다.
        private void HideCalendarInstant(bool persist = false)
        {
            // Reaches the same end state as CloseCalendarPageAsync, including resuming the web
            // host, and also clears the flag, all in one synchronous step.
            _calendarOpen = false;
            CalendarBtn.Tag = null;
            CalendarPageViewport.Visibility = Visibility.Hidden;
            _calendarPageT.X                = 0;
            MemoThread.ResumeWebHost();
            if (persist)
            {
                SettingsService.SaveCalendarOpen(false);
                try { ((App)Application.Current).Supabase.SaveUserSettingsAsync(SettingsService.ToDbRow(LoadThemeName())); } catch { }
            }
        }

        // 저장된 달력 상태가 열림이면 앱 시작 후 안전하게 복원합니다.
        public async Task RestoreCalendarStateAsync()
        {
            // Nothing happens when the saved state is closed. Nothing happens when the calendar is
            // already open either, since toggling then would close it.
            if (!SettingsService.LoadCalendarOpen())
                return;

            if (_calendarOpen)
                return;

            await ToggleCalendarAsync(persist: false);
        }

        // theme.txt 직접 읽기
        private static string LoadThemeName()
        {
            // Reads the theme name from a text file in the roaming application data folder. Only
            // the exact values minimal, soft and dark are accepted. A missing file, a read error
            // or any other text yields minimal. For example, " Dark" trims to "Dark", which fails
            // the case-sensitive match and returns minimal.
            try
            {
                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "theme.txt");
                if (File.Exists(path))
                {
                    var t = File.ReadAllText(path).Trim();
                    if (t is "minimal" or "soft" or "dark") return t;
                }
            }
            catch { }
            return "minimal";
        }

        /// <summary>
        /// Clicks that arrive while another guarded action runs are dropped, not queued. The check
        /// and set happen before the first await on the UI thread, so two clicks cannot both pass.
        /// The finally block clears the flag even when the action throws, and the exception then
        /// reaches the async void handler.
        /// </summary>
        private async Task RailGuardAsync(Func<Task> action)
        {
            if (_railBusy)
            {
                return;
            }

            _railBusy = true;
            try
            {
                await action();
            }
            finally
            {
                _railBusy = false;
            }
        }

        // ── Rail chip click handlers ──────────────────────
        private async void Rail_FolderBtn_Click(object sender, RoutedEventArgs e)
            => await RailGuardAsync(ToggleFolderOverlayAsync);

        private async void Rail_ShortcutBtn_Click(object sender, RoutedEventArgs e)
            => await RailGuardAsync(ToggleShortcutOverlayAsync);

        private async void Rail_UrlShortcutBtn_Click(object sender, RoutedEventArgs e)
            => await RailGuardAsync(ToggleUrlShortcutOverlayAsync);

        private async void Rail_TimerPanelBtn_Click(object sender, RoutedEventArgs e)
            => await RailGuardAsync(ToggleTimerOverlayAsync);

        private async void Rail_ShellBtn_Click(object sender, RoutedEventArgs e)
            => await RailGuardAsync(ToggleShellOverlayAsync);

        private async void Rail_FavoritesBtn_Click(object sender, RoutedEventArgs e)
            => await RailGuardAsync(ToggleFavoritesOverlayAsync);

        private async void Rail_CalendarBtn_Click(object sender, RoutedEventArgs e)
            => await RailGuardAsync(() => ToggleCalendarAsync());

        private async void TodayScheduleBtn_Click(object sender, RoutedEventArgs e)
            => await RailGuardAsync(() => ToggleCalendarAsync(true));

        /// <summary>
        /// This handler calls the IP overlay toggle directly, outside RailGuardAsync, so the busy
        /// flag does not block it.
        /// </summary>
        private async void ZentatraIpBtn_Click(object sender, RoutedEventArgs e)
            => await ToggleDbIpOverlayAsync();

        private void PerfMonitorChipBtn_Click(object sender, RoutedEventArgs e)
        {
            // If a Task Manager process is already running, the first match is brought to the
            // foreground. Otherwise a new one is started through the shell.
            var taskmgr = System.Diagnostics.Process.GetProcessesByName("Taskmgr").FirstOrDefault();
            if (taskmgr != null) SetForegroundWindow(taskmgr.MainWindowHandle);
            else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("taskmgr") { UseShellExecute = true });
        }

        // 태그 모니터: 클릭 = GlobalSearch 최다 사용 태그 열기, 우클릭 = 드롭다운
        private void TagMonitorBtn_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dropdown and picks the tag with the highest Count; the first item in the
            // list wins a tie. It rebuilds the commands so the rail-dependent entries match the
            // current visibility flags, then opens search on that tag. With no items, topTag is
            // null and a null Id is passed.
            Vm.TagMonitorDropdownOpen = false;
            var topTag = Vm.TagMonitorBarItems.OrderByDescending(x => x.Count).FirstOrDefault();
            InitGlobalSearchCommands();
            GlobalSearch.OpenForTag(topTag?.Id);
        }

        private void TagMonitorBtn_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Counts are refreshed only when the dropdown is about to open. The refresh task is
            // not awaited, so the dropdown opens at once. Handled stops the right-click from going
            // further up the tree.
            if (!Vm.TagMonitorDropdownOpen) Vm.RefreshTagMonitorCountsAsync();
            Vm.TagMonitorDropdownOpen = !Vm.TagMonitorDropdownOpen;
            e.Handled = true;
        }

        private void MonitorTagCheck_Click(object sender, RoutedEventArgs e)
        {
            // Toggles only when the sender is a CheckBox bound to a TagMonitorEntry. Any other
            // sender is ignored.
            if (sender is CheckBox checkBox && checkBox.DataContext is TagMonitorEntry entry)
                Vm.ToggleMonitorTag(entry.Id);
        }

        private void RailMidScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The 0.5 margin absorbs fractional offsets at the ends. For example, with extent 500,
            // viewport 300 and offset 199.7, 499.7 is not below 499.5, so the down button is
            // hidden.
            bool canScrollUp   = e.VerticalOffset > 0.5;
            bool canScrollDown = e.VerticalOffset + e.ViewportHeight < e.ExtentHeight - 0.5;
            RailScrollUpBtn.Visibility   = canScrollUp   ? Visibility.Visible : Visibility.Collapsed;
            RailScrollDownBtn.Visibility = canScrollDown ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Moves by RailScrollStep. ScrollToVerticalOffset limits offsets that fall outside the
        /// scrollable range.
        /// </summary>
        private void RailScrollUp_Click(object sender, RoutedEventArgs e)
            => RailMidScroll.ScrollToVerticalOffset(RailMidScroll.VerticalOffset - RailScrollStep);

        private void RailScrollDown_Click(object sender, RoutedEventArgs e)
            => RailMidScroll.ScrollToVerticalOffset(RailMidScroll.VerticalOffset + RailScrollStep);

        private void Rail_ToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only the view model flag changes here. The width change itself comes from
            // AnimateRail.
            if (DataContext is MainViewModel vm)
                vm.IsRailExpanded = !vm.IsRailExpanded;
        }

        private void AnimateRail(bool expanded, bool animate)
        {
            // Collapsed width comes from the RailWidth resource when it is a double, otherwise
            // from RailScrollStep.
            var collapsedWidth = TryFindResource("RailWidth") is double rw ? rw : RailScrollStep;
            double targetWidth = expanded ? ExpandedRailWidth : collapsedWidth;

            if (animate)
            {
                // Animation is skipped before the window is loaded, or when the rail is already
                // within 0.5 of the target width.
                if (!IsLoaded || Math.Abs(IconRail.ActualWidth - targetWidth) < 0.5) return;
                var dur = new Duration(TimeSpan.FromMilliseconds(220));
                var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
                IconRail.BeginAnimation(WidthProperty,
                    new DoubleAnimation(targetWidth, dur) { EasingFunction = ease });
            }
            else
            {
                // Removing the animation first matters because a finished DoubleAnimation holds
                // its end value, which would otherwise override the local Width set on the next
                // line.
                IconRail.BeginAnimation(WidthProperty, null);
                IconRail.Width = targetWidth;
            }
        }

        // ── Rail 신규 버튼 핸들러 ────────────────────────
        private async void Rail_HomeBtn_Click(object sender, RoutedEventArgs e)
            => await RailGuardAsync(() => CloseOtherRailPanelsAsync("home"));

        private async void Rail_RedmineBtn_Click(object sender, RoutedEventArgs e)
            => await RailGuardAsync(() =>
            {
                // Detail prefetch starts only when the page is about to open, not when the toggle
                // is closing it.
                if (!_redmineOpen)
                    RedmineView.StartDetailPrefetch();
                return ToggleRedminePageAsync();
            });

        private async void Rail_StorageBtn_Click(object sender, RoutedEventArgs e)
        {
            await RailGuardAsync(() => ToggleStoragePageAsync());
        }

        private async Task ToggleStoragePageAsync()
        {
            // The flag is flipped before the await, so HasOpenOverlayPanel and the Escape handler
            // already see the target state during the animation.
            _storageOpen = !_storageOpen;
            if (_storageOpen)
            {
                await OpenStoragePageAsync();
            }
            else
            {
                await CloseStoragePageAsync();
            }
        }

        private async void Rail_StickyNoteBtn_Click(object sender, RoutedEventArgs e)
            => await RailGuardAsync(ToggleStickyNoteOverlayAsync);

    }
}
