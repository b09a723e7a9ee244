/*
 * Builds the main window's behaviour around a MainViewModel, wiring it to panels, services and
 * app-wide events. The constructor subscribes to view-model property changes, theme and font-scale
 * events, panel close requests and size changes that reapply rounded corner clips. Work that needs
 * a loaded window is queued on Loaded: the rail position, markdown preload, the admin request
 * count, sticky-note restore, a first calendar load, the close-all-panels callback and
 * tab-collection tracking. One PreviewKeyDown handler routes shortcuts in a fixed priority order
 * where the first matching branch acts and returns. The window starts with the sidebar and memo
 * panels transparent and the thread column collapsed, until PlayEntranceAnimation and folder
 * selection reveal them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace TalkRemind_WPF.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Time of the first Ctrl+Shift+U press still waiting for a second one. MinValue means no press
    /// is pending, because the gap from MinValue to now is always far beyond 700 ms.
    /// </summary>
    private DateTime _lastTestUpdateKeyUtc = DateTime.MinValue;
    /// <summary>
    /// One transform per sliding panel. The constructor attaches the sidebar, memo and seven
    /// overlay-border instances as RenderTransform. Keeping a single readonly instance per panel
    /// means anything that animates a field moves the element it is attached to.
    /// </summary>
    private readonly TranslateTransform _sidebarT    = new TranslateTransform();
    private readonly TranslateTransform _memoT       = new TranslateTransform();
    private readonly TranslateTransform _folderT    = new TranslateTransform();
    private readonly TranslateTransform _shortcutT  = new TranslateTransform();
    private readonly TranslateTransform _shellT     = new TranslateTransform();
    private readonly TranslateTransform _favoritesT  = new TranslateTransform();
    private readonly TranslateTransform _urlShortcutT = new TranslateTransform();
    private readonly TranslateTransform _timerPanelT = new TranslateTransform();
    private readonly TranslateTransform _dbIpT        = new TranslateTransform();
    private readonly TranslateTransform _redminePageT  = new TranslateTransform();
    private readonly TranslateTransform _storagePageT    = new TranslateTransform();
    private readonly TranslateTransform _stickyNoteT     = new TranslateTransform();
    private readonly TranslateTransform _parserPageT  = new TranslateTransform();
    private readonly TranslateTransform _toolboxPageT   = new TranslateTransform();
    private readonly TranslateTransform _markdownPageT   = new TranslateTransform();
    private readonly TranslateTransform _devRequestPageT  = new TranslateTransform();
    private readonly TranslateTransform _adminPageT       = new TranslateTransform();
    private readonly TranslateTransform _calendarPageT    = new TranslateTransform();
    private readonly List<PopupWindowBase> _activePopups = [];
    /// <summary>
    /// Time of the last plain Esc in a terminal, browser or notepad room, used to detect two
    /// presses within 500 ms.
    /// </summary>
    private DateTime _lastEscTime = DateTime.MinValue;
    private double _fadeWidthState = -1;
    private readonly List<FrameworkElement> _hiddenTabFeet = [];
    private nint _keyboardHook = IntPtr.Zero;

    public MainWindow(ViewModels.MainViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        // Reacts to rail expansion by animating the rail, and to a new selected room by scrolling
        // its tab into view and recomputing the tab seam.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ViewModels.MainViewModel.IsRailExpanded))
                AnimateRail(vm.IsRailExpanded, animate: true);
            else if (e.PropertyName == nameof(ViewModels.MainViewModel.SelectedThreadRoom))
            {
                if (vm.SelectedThreadRoom is { } selectedRoom)
                    EnsureSelectedTabVisible(selectedRoom);
                // Queued at Loaded priority so the seam is computed after layout has placed the
                // newly selected tab, not against the previous layout.
                Dispatcher.InvokeAsync(UpdateSelectedTabSeam,
                    System.Windows.Threading.DispatcherPriority.Loaded);
            }
        };

        // A theme change also recomputes the seam, deferred the same way until layout has run.
        App.ThemeChanged += _ => Dispatcher.InvokeAsync(UpdateSelectedTabSeam,
            System.Windows.Threading.DispatcherPriority.Loaded);

        // Dispatcher.Invoke runs synchronously on the UI thread, so the room's browser and
        // terminal are closed before the view model's raise call returns.
        vm.RoomHostCleanupRequested += roomId => Dispatcher.Invoke(() =>
        {
            MemoThread.BrowserHost.CloseBrowser(roomId);
            MemoThread.TerminalHost.CloseTerminal(roomId);
        });

        // animate: false puts the rail straight into its current state on first show instead of
        // sliding there.
        Loaded += (_, _) => AnimateRail(vm.IsRailExpanded, animate: false);
        Loaded += (_, _) => MarkdownPanel.PreloadAsync();
        // Only admins load development requests to count the unchecked ones. Any failure is
        // swallowed, because this async handler has no caller to receive it, and the count keeps
        // its previous value.
        Loaded += async (_, _) =>
        {
            var supabase = ((App)Application.Current).Supabase;
            if (!supabase.IsAdmin) return;
            try
            {
                var requests = await supabase.LoadDevRequestsAsync();
                vm.DevRequestUncheckedCount = requests.Count(r => !r.Checked);
            }
            catch { }
        };

        StoragePanel.CloseRequested += async (_, _) =>
        {
            // Guarded by the open flag because the Toggle method would open the page if it were
            // closed.
            if (_storageOpen) await ToggleStoragePageAsync();
        };

        // 스티커메모 서비스 초기화 + StickyNotePanel 인라인 뷰 초기화
        var stickySupabase = ((App)Application.Current).Supabase;
        // The WindowFactory lambda reads _stickyNoteService only when a window is created, which
        // is after this assignment has finished, so the field is set by then.
        _stickyNoteService = new Services.StickyNoteService(stickySupabase)
        {
            WindowFactory = note => new StickyNoteWindow(note, _stickyNoteService)
        };

        // 모든 Window(PinInputWindow, TrayWindow 등) 로드 시 Topmost 보장
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) =>
            {
                // Registered as a class handler, so it runs for every Window in the application
                // when it loads. The four excluded window types keep whatever Topmost value they
                // set themselves.
                if (s is Window w && !(w is StickyNoteWindow)
                    && !(w is FloatingBadgeWindow)
                    && !(w is PopupWindowBase)
                    && !(w is MainWindow))
                    w.Topmost = true;
            }));

        // 모달 창이 열리면 스티커메모 Topmost 제거, 닫히면 복구
        ComponentDispatcher.EnterThreadModal += (_, _) =>
            _stickyNoteService?.BeginModalTopmostSuppression();
        // Pairs with EnterThreadModal: suppression begins when a modal loop starts and ends when
        // it leaves. The null-conditional calls tolerate an unset service.
        ComponentDispatcher.LeaveThreadModal += (_, _) =>
            _stickyNoteService?.EndModalTopmostSuppression();
        var stickyNotePanelVm = new ViewModels.StickyNotePanelViewModel(_stickyNoteService);
        StickyNotePanel.Initialize(stickyNotePanelVm);
        // 지난 종료 때 떠 있던 스티커메모 창을 다시 띄운다(목록을 먼저 불러와야 어느 메모가 떠 있었는지 안다).
        Loaded += async (_, _) =>
        {
            // If loading or restoring throws, the error is swallowed and floating notes simply
            // stay closed for this session.
            try { await StickyNotePanel.LoadAsync(); _stickyNoteService.RestoreFloatingWindows(); } catch { }
        };
        StickyNotePanel.CloseRequested += async (_, _) =>
        {
            if (_stickyNoteOpen) await ToggleStickyNoteOverlayAsync();
        };
        // The clip is rebuilt on every size change because it is a fixed geometry. The arguments
        // give radius 7 and round only the two right-hand corners.
        StickyNotePanel.SizeChanged += (_, _) =>
            ApplyCornerClip(StickyNotePanel, 7, topLeft: false, topRight: true, bottomRight: true, bottomLeft: false);

        ParserPanel.CloseRequested += async (_, _) =>
        {
            if (_parserOpen) await ToggleParserPageAsync(-1);
        };

        ToolboxPanel.CloseRequested += async (_, _) =>
        {
            if (_toolboxOpen) await ToggleToolboxPageAsync(-1);
        };

        MarkdownPanel.CloseRequested += async (_, _) =>
        {
            if (_markdownOpen) await ToggleMarkdownPageAsync();
        };

        DevRequestPanel.CloseRequested += async (_, _) =>
        {
            if (_devRequestOpen) await ToggleDevRequestPageAsync();
        };

        AdminPanel.CloseRequested += async (_, _) =>
        {
            if (_adminPanelOpen) await ToggleAdminPageAsync();
        };

        {
            // Admins get the admin panel button instead of the dev-request button. The binding is
            // cleared first so a later binding update cannot bring the collapsed dev-request
            // button back.
            var supabase = ((App)Application.Current).Supabase;
            if (supabase.IsAdmin)
            {
                BindingOperations.ClearBinding(DevRequestBtnGrid, VisibilityProperty);
                DevRequestBtnGrid.Visibility    = Visibility.Collapsed;
                AdminPanelBtnGrid.Visibility    = Visibility.Visible;
            }
        }

        // 각 신규 페이지 SizeChanged → 상단 코너 클립 적용
        RedminePage.SizeChanged    += (_, _) => ApplyPageCornerClip(RedminePage);
        ParserPage.SizeChanged     += (_, _) => ApplyPageCornerClip(ParserPage);
        ToolboxPage.SizeChanged    += (_, _) => ApplyPageCornerClip(ToolboxPage);
        CalendarPage.SizeChanged   += (_, _) => ApplyPageCornerClip(CalendarPage);
        StoragePage.SizeChanged    += (_, _) => ApplyPageCornerClip(StoragePage);
        DevRequestPage.SizeChanged += (_, _) => ApplyPageCornerClip(DevRequestPage);
        AdminPage.SizeChanged      += (_, _) => ApplyPageCornerClip(AdminPage);

        // 오버레이 패널 SizeChanged → 우측 코너 클립 적용
        FolderPanel.SizeChanged      += (_, _) => ApplyCornerClip(FolderPanel,      7, false, true, true, false);
        ShortcutPanel.SizeChanged    += (_, _) => ApplyCornerClip(ShortcutPanel,    7, false, true, true, false);
        ShellPanel.SizeChanged       += (_, _) => ApplyCornerClip(ShellPanel,       7, false, true, true, false);
        FavoritesPanel.SizeChanged   += (_, _) => ApplyCornerClip(FavoritesPanel,   7, false, true, true, false);

        // 글자크기 변경 → 타이틀바 높이 + 로고 마진/오프셋 갱신
        App.FontScaleChanged += (scale) =>
        {
            // Logo left margin is 6 at scale 1 and 4 at any other scale.
            LogoStack.Margin = new Thickness(scale == 1 ? 6 : 4, 0, 0, 0);
            ApplyTitleBarHeight(scale);
            ApplyLogoOffset(scale);
        };

        // 초기 타이틀바 높이 + 로고 오프셋 적용
        var initScale = Services.SettingsService.LoadFontScale();
        ApplyTitleBarHeight(initScale);
        ApplyLogoOffset(initScale);

        // The close-all callback is installed on Loaded, so the view model cannot close panels
        // through it before the window has loaded.
        Loaded += (_, _) =>
        {
            // MainViewModel에서 패널 닫기 콜백 호출 가능하도록 설정
            Vm.CloseAllPanelsCallback = () =>
                CloseAllOverlaysForNavigationAsync();
            InitGlobalSearchCommands();

            // OpenThreadTabs 변경 시 Seam 갱신 + 선택 탭 표시
            Vm.OpenThreadTabs.CollectionChanged += (_, _) =>
                Dispatcher.InvokeAsync(() =>
                {
                    UpdateSelectedTabSeam();
                    if (Vm.SelectedThreadRoom is { } r)
                        EnsureSelectedTabVisible(r);
                },
                System.Windows.Threading.DispatcherPriority.Loaded);
        };
        // Any mouse movement or key press over the window restarts the app's auto-lock countdown.
        MouseMove += (_, _) => ((App)Application.Current).ResetAutoLockTimer();
        KeyDown   += (_, _) => ((App)Application.Current).ResetAutoLockTimer();

        // Global Search (⌘+T) — 오버레이 열림/닫힘에 따라 WebHost 숨김/복원
        GlobalSearch.IsVisibleChanged += (_, e) =>
        {
            // The web host is suspended for as long as the search overlay is visible and resumed
            // when it hides. The update popup uses the same pairing. IsGlobalSearchOpen lets open
            // results refresh when rooms change.
            Vm.IsGlobalSearchOpen = (bool)e.NewValue;
            if ((bool)e.NewValue)
                MemoThread.SuspendWebHost();
            else
                MemoThread.ResumeWebHost();
        };
        // Tunnelling PreviewKeyDown sees keys before the focused control does. Each branch below
        // either marks the key handled and returns, or falls through to the next rule, so the
        // order of the branches is the priority.
        PreviewKeyDown += async (_, e) =>
        {
            // ⌘+T : Global Search 토글
            if (e.Key == Key.T && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // While settings are open, Ctrl+T is swallowed and search never opens.
                if (_settingsOpen) { e.Handled = true; return; }
                if (GlobalSearch.Visibility == Visibility.Visible)
                    GlobalSearch.Close();
                else
                {
                    // Commands are rebuilt on every open so the search list reflects the current
                    // state.
                    InitGlobalSearchCommands();
                    GlobalSearch.Open();
                }
                e.Handled = true;
                return;
            }
            // ⌘+⇧+U 두 번 (700ms 이내) — 테스트 업데이트
            if (e.Key == Key.U &&
                (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) == (ModifierKeys.Shift | ModifierKeys.Control))
            {
                var now = DateTime.UtcNow;
                // Example: a press at t=0 stores the time. A second press at 500 ms is within 700
                // ms, so the update triggers and the timer resets. A second press at 800 ms
                // instead becomes a new first press.
                if ((now - _lastTestUpdateKeyUtc).TotalMilliseconds <= 700)
                {
                    _lastTestUpdateKeyUtc = DateTime.MinValue;
                    Vm.TriggerTestUpdate();
                }
                else
                {
                    _lastTestUpdateKeyUtc = now;
                }
                e.Handled = true;
                return;
            }
            // Markdown 뷰어 ⌘+F (WPF Ctrl=Command) — 가드를 거치지 않고 즉시 가로챔
            if (_markdownOpen && (Keyboard.Modifiers & ModifierKeys.Control) != 0 &&
                (e.Key == Key.F || (e.Key == Key.ImeProcessed && e.ImeProcessedKey == Key.F)))
            {
                MarkdownPanel.HandleFindShortcut();
                e.Handled = true;
                return;
            }
            // While search is visible it captures only these five keys. Every other key falls
            // through to the rules below.
            if (GlobalSearch.Visibility == Visibility.Visible)
            {
                var s = Vm.GlobalSearch;
                switch (e.Key)
                {
                    case Key.Up: s.MoveUp(); GlobalSearch.ScrollToSelected(); e.Handled = true; return;
                    case Key.Down: s.MoveDown(); GlobalSearch.ScrollToSelected(); e.Handled = true; return;
                    case Key.Enter: GlobalSearch.ExecuteAndClose(); e.Handled = true; return;
                    case Key.Escape: GlobalSearch.Close(); e.Handled = true; return;
                    // Tab cycles the result filter, passing whether Shift is held.
                    case Key.Tab: s.CycleFilter((Keyboard.Modifiers & ModifierKeys.Shift) != 0); e.Handled = true; return;
                }
            }

            // ⌘+- / ⌘+= : 터미널 폰트 크기 조정
            if (Vm.SelectedThreadRoom is { } termVm &&
                Services.SettingsService.IsCodingAgentRoomUsable(termVm.Id) &&
                (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // OemMinus and OemPlus are the main-keyboard keys, and Subtract and Add are the
                // numeric keypad keys. The font changes by one step per press.
                bool shrink    = e.Key is Key.OemMinus or Key.Subtract;
                bool increase  = e.Key is Key.OemPlus  or Key.Add;
                if (shrink || increase)
                {
                    MemoThread.TerminalHost.AdjustFontSize(shrink ? -1 : +1);
                    e.Handled = true;
                    return;
                }
            }

            // Esc is consumed while the screen colour picker is active, so it cannot also close
            // panels or rooms.
            if (e.Key == Key.Escape && Services.ScreenColorPicker.IsPicking)
            {
                e.Handled = true; return;
            }

            if (e.Key == Key.Escape && Vm.TagMonitorDropdownOpen)
            {
                Vm.TagMonitorDropdownOpen = false;
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape && Vm.IsSelectionMode)
            {
                Vm.IsSelectionMode = false;
                e.Handled = true;
                return;
            }

            // With settings open and a Border focused, the handler returns without marking the key
            // handled, leaving Esc to the focused element.
            if (e.Key == Key.Escape && _settingsOpen &&
                Keyboard.FocusedElement is Border)
                return;

            // Esc: 사이드패널 최상단 우선 닫기
            if (e.Key == Key.Escape && HasOpenOverlayPanel())
            {
                // Handled is set before the await. The async handler returns to WPF at its first
                // await, and event routing would continue without it.
                e.Handled = true;
                await TryCloseOverlayPanelsOnEscapeAsync();
                return;
            }

            // Shift+Esc: 터미널/브라우저/메모장 닫기 (설정에서 활성화 시)
            if (e.Key == Key.Escape && (Keyboard.Modifiers & ModifierKeys.Shift) != 0 &&
                Vm.SelectedThreadRoom is { } openRoom &&
                Services.SettingsService.LoadEscCloseRoom() &&
                (Services.SettingsService.IsCodingAgentRoomUsable(openRoom.Id) ||
                 Services.SettingsService.IsBrowserRoom(openRoom.Id) ||
                 Services.SettingsService.IsNotepadRoom(openRoom.Id)))
            {
                // Shift+Esc closes a terminal, browser or notepad room immediately when the
                // Esc-close setting is on. Plain Esc below only hints for these room types.
                MemoThread.CloseRoomAnimated();
                e.Handled = true;
                return;
            }

            // From here on only plain Esc is considered, and only with a room selected.
            if (e.Key != Key.Escape)
                return;

            if (Vm.SelectedThreadRoom is not { } currentRoom)
                return;

            // Text inputs keep Esc for themselves.
            if (Keyboard.FocusedElement is TextBox or RichTextBox)
                return;

            // 인라인 추가 UI 닫기
            if (MemoThread.TryCloseInlineDropdown())
            {
                e.Handled = true;
                return;
            }

            if (Vm.MemoMessages.FirstOrDefault(m => m.IsEditing) is { } editing)
            {
                editing.IsEditing = false;
                e.Handled = true;
                return;
            }

            if (MemoThread.TryCloseCodeMode())
            {
                e.Handled = true;
                return;
            }

            if (MemoThread.TryCloseSheetMode())
            {
                e.Handled = true;
                return;
            }

            if (MemoThread.TryCloseTodoMode())
            {
                e.Handled = true;
                return;
            }

            if (MemoThread.TryCloseTimerMode())
            {
                e.Handled = true;
                return;
            }

            // Without the Esc-close setting, plain Esc never closes a room.
            if (!Services.SettingsService.LoadEscCloseRoom())
                return;

            if (Services.SettingsService.IsCodingAgentRoomUsable(currentRoom.Id) ||
                Services.SettingsService.IsBrowserRoom(currentRoom.Id) ||
                Services.SettingsService.IsNotepadRoom(currentRoom.Id))
            {
                var now = DateTime.Now;
                // Example: Esc at t=0 records the time, and another Esc at 300 ms is under 500 ms,
                // so the Shift+Esc hint toast appears.
                if ((now - _lastEscTime).TotalMilliseconds < 500)
                    ShowHintToast("웹브라우저, 터미널, 메모장은\nShift + Esc를 눌러 닫을 수 있습니다.");
                _lastEscTime = now;
                // In coding-agent rooms Esc is left unhandled so it continues to the terminal. In
                // browser and notepad rooms it is consumed.
                if (!Services.SettingsService.IsCodingAgentRoomUsable(currentRoom.Id))   e.Handled = true;
                return;
            }

            // Any other room type closes on plain Esc.
            MemoThread.CloseRoomAnimated();
            e.Handled = true;
        };

        // Every window state change refreshes the maximize icon, the corner style and the
        // maximized margin together.
        StateChanged += (_, _) => { UpdateMaxIcon(); ApplyCornerPreference(); ApplyMaximizeMargin(); };

        // 트레이 아이콘 + 알림 스캐너 초기화
        InitTrayIcon();
        InitNotificationScanner();
        // Realignment is queued with BeginInvoke rather than run inside the ReservedChanged
        // callback.
        PopupWindowBase.ReservedChanged += () => Dispatcher.BeginInvoke(RealignPopups);

        // 오버레이 패널 초기화
        FavoritesPanel.CloseRequested   += async (_, _) => await CloseFavoritesOverlayAsync();
        FolderPanel.CloseRequested      += async (_, _) => await CloseFolderOverlayAsync();
        ShortcutPanel.CloseRequested    += async (_, _) => await CloseShortcutOverlayAsync();
        UrlShortcutPanel.CloseRequested += async (_, _) => await CloseUrlShortcutOverlayAsync();
        TimerPanel.CloseRequested       += async (_, _) => await CloseTimerOverlayAsync();
        DbIpPanel.CloseRequested        += async (_, _) => await CloseDbIpOverlayAsync();
        // Changing the DB IP refreshes the IP shown by the view model.
        DbIpPanel.IpChanged             += (_, _) => Vm.RefreshZentatraIp();
        ShellPanel.CloseRequested       += async (_, _) => await CloseShellOverlayAsync();

        // 캘린더 초기화
        CalendarPanel.CloseRequested += async (_, _) => { if (_calendarOpen) await ToggleCalendarAsync(persist: true); };
        // When the calendar's today count changes, the view model's today schedule is rebuilt from
        // all events active on the current date.
        CalendarPanel.Vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ViewModels.CalendarViewModel.TodayEventCount))
                Vm.RefreshTodaySchedule(CalendarPanel.Vm.AllEvents.Where(ev => ev.IsActiveOn(DateTime.Today)));
        };
        // 달력을 열지 않아도 오늘 일정 칩이 채워지도록 시작 시 한 번 일정을 불러온다.
        Loaded += async (_, _) => { try { await CalendarPanel.ReloadAsync(); } catch { } };

        // Redmine 고정 페이지 닫기 요청
        RedmineView.CloseRequested  += async (_, _) => { if (_redmineOpen) await ToggleRedminePageAsync(); };

        // Redmine 담당 알림 팝업 — 구독한 뒤에 폴링을 시작해야 첫 폴링의 변경도 알림으로 뜬다.
        // 창이 닫히면(로그아웃) 구독을 끊어, 늦게 끝난 폴링의 알림이 닫힌 창으로 오지 않게 한다.
        Vm.RedmineTracker.ToastRequested += ShowRedmineNotification;
        Closed += (_, _) => vm.RedmineTracker.ToastRequested -= ShowRedmineNotification;
        _ = Vm.RedmineTracker.StartIfConfiguredAsync();

        // 프로젝트 외관 변경 시 캘린더 새로고침
        Vm.ProjectVisualChanged += async () => { if (_calendarOpen) await CalendarPanel.ReloadAsync(); };

        // Attaches each overlay border to its own transform field so slide animations on those
        // fields move the borders.
        FavoritesPanelBorder.RenderTransform    = _favoritesT;
        FolderPanelBorder.RenderTransform       = _folderT;
        ShortcutPanelBorder.RenderTransform     = _shortcutT;
        UrlShortcutPanelBorder.RenderTransform  = _urlShortcutT;
        TimerPanelBorder.RenderTransform        = _timerPanelT;
        DbIpPanelBorder.RenderTransform         = _dbIpT;
        ShellPanelBorder.RenderTransform        = _shellT;

        // 초기 상태: 사이드바 260px, 사이드바·메모패널 투명 (입장 애니메이션 대기)
        SidebarColDef.Width      = new GridLength(260);
        SidebarPanel.RenderTransform = _sidebarT;
        MemoPanel.RenderTransform    = _memoT;

        // Both panels stay invisible until PlayEntranceAnimation slides them in.
        SidebarPanel.Opacity = 0;
        MemoPanel.Opacity    = 0;

        // 스레드 패널 초기 숨김
        ThreadColDef.Width = new GridLength(0);
        ThreadPanel.Visibility = Visibility.Collapsed;

        // 초기 스플리터 선택 상태
        SetSplitter(Splitter1, Splitter1ColDef, visible: true);
        SetSplitter(Splitter2, Splitter2ColDef, visible: false);

        // 창/패널 크기 변경 시 최대 너비 업데이트
        SizeChanged               += (_, _) => UpdateColumnMaxWidths();
        SidebarPanel.SizeChanged  += (_, _) => UpdateColumnMaxWidths();
        ThreadPanelBorder.SizeChanged += (_, _) => UpdateColumnMaxWidths();
        MemoPanel.SizeChanged         += (_, _) => UpdateColumnMaxWidths();

        // SelectedFolder 변화 감지
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Vm.SelectedFolder))
            {
                // A selected folder opens the thread panel, and clearing the selection (null)
                // hides it.
                if (vm.SelectedFolder != null)
                    ShowThreadPanel();
                else
                    HideThreadPanel();
            }
            if (e.PropertyName == nameof(Vm.ShowUpdatePopup))
            {
                // The update popup suspends and resumes the web host exactly like the global
                // search overlay.
                if (vm.ShowUpdatePopup) MemoThread.SuspendWebHost();
                else                    MemoThread.ResumeWebHost();
            }
        };

        // CPU/RAM 모니터 초기화
        _perfService = new Services.PerfMonitorService();
        // InvokeAsync queues the assignments on the window's dispatcher, so the view model is
        // written on the UI thread whatever thread raises SnapshotUpdated.
        _perfService.SnapshotUpdated += snap =>
            Dispatcher.InvokeAsync(() =>
            {
                vm.CpuPercent      = snap.CpuPercent;
                vm.MemoryUsedMb    = snap.MemoryUsedMb;
                vm.MemoryTotalMb   = snap.MemoryTotalMb;
            });
        _perfService.Start();
    }

    /// <summary>
    /// Slides in the sidebar and memo panel that the constructor left transparent. They share one
    /// ease-out curve, with 0 passed for the sidebar and 60 for the memo panel.
    /// </summary>
    public void PlayEntranceAnimation()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        SlideIn(SidebarPanel, _sidebarT,   0, ease);
        SlideIn(MemoPanel,    _memoT,      60, ease);
    }
}
