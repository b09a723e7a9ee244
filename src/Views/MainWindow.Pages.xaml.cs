/*
 * Runs the left-rail pages and overlays of the main window: a sticky-note overlay, slide-in pages
 * (storage, parser, toolbox, markdown, admin, dev request), a modal trash window, an inline
 * settings view, and a few query-tab handlers. Each page has a bool open flag. Toggle methods flip
 * that flag and then call Open or Close. Open first calls CloseOtherRailPanelsAsync, then suspends
 * the MemoThread web host, marks the rail button Tag "active", shows and lays out the viewport,
 * and slides the page's TranslateTransform from its width to 0. Close reverses this, then
 * collapses the viewport, resets X to 0 and resumes the web host. CloseOtherRailPanelsAsync is the
 * one place that decides which pages and overlays may stay open together.
 */
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TalkRemind_WPF.ViewModels;
using DrawingSize = System.Drawing.Size;
using Media = System.Windows.Media;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Views;

public partial class MainWindow : Window
{
    // ── sticky note overlay ────────────────────────────────────────────────
    private async Task ToggleStickyNoteOverlayAsync()
    {
        // The open flag alone picks the direction, so repeated calls alternate between opening and
        // closing.
        if (_stickyNoteOpen) await CloseStickyNoteOverlayAsync();
        else                 await OpenStickyNoteOverlayAsync();
    }

    private async Task OpenStickyNoteOverlayAsync()
    {
        // The guard makes a second open a no-op. The flag is set only after the other panels
        // close, and CloseOtherRailPanelsAsync skips "stickynote" anyway.
        if (_stickyNoteOpen) return;
        await CloseOtherRailPanelsAsync("stickynote");
        _stickyNoteOpen = true;
        // This overlay awaits the snapshot variant of the suspend before anything becomes visible;
        // the slide pages call the plain SuspendWebHost instead.
        await MemoThread.SuspendWebHostWithSnapshotAsync();
        ApplyFixedOverlayPanelWidths();
        StickyNoteDim.Visibility              = Visibility.Visible;
        StickyNoteOverlayViewport.Visibility = Visibility.Visible;
        StickyNoteDim.Opacity                 = 1;
        // Forces a layout pass so StickyNotePanel has real ActualWidth and ActualHeight;
        // ApplyCornerClip removes the clip when either size is 0.
        StickyNoteOverlayViewport.UpdateLayout();
        // Radius 7 with only the top-right and bottom-right corners rounded (topLeft false,
        // topRight true, bottomRight true, bottomLeft false).
        ApplyCornerClip(StickyNotePanel, 7, false, true, true, false);
        await AnimateOverlayOpenAsync(StickyNotePanelBorder, _stickyNoteT);
        // The panel's content loads only after the open animation has finished.
        await StickyNotePanel.LoadAsync();
    }

    private async Task CloseStickyNoteOverlayAsync()
    {
        if (!_stickyNoteOpen) return;
        // The flag is cleared before the animation is awaited, so a second close during the
        // animation returns at the guard above.
        _stickyNoteOpen = false;
        StickyNoteBtn.Tag = null;
        await AnimateOverlayCloseAsync(StickyNotePanelBorder, _stickyNoteT);
        StickyNoteOverlayViewport.Visibility = Visibility.Collapsed;
        StickyNoteDim.Visibility             = Visibility.Collapsed;
        MemoThread.ResumeWebHost();
    }

    /// <summary>
    /// Clicking the dim layer closes the overlay; the task is discarded because the handler is
    /// synchronous.
    /// </summary>
    private void StickyNoteDim_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => _ = CloseStickyNoteOverlayAsync();

    // ── _storageOpen / _storagePageT slide ────────────────────────────────

    public async Task OpenStorageWithRoomAsync(string roomId)
    {
        // When the storage page is already open, the call only moves to the room, without a second
        // slide or load.
        if (_storageOpen)
        {
            // 이미 열려있으면 방 찾기만
            await StoragePanel.NavigateToRoomAsync(roomId);
            return;
        }
        // The flag is set here, not inside OpenStoragePageAsync, so callers that open storage by
        // other paths must set _storageOpen themselves.
        _storageOpen = true;
        await OpenStoragePageAsync();
        await StoragePanel.NavigateToRoomAsync(roomId);
    }

    private async Task OpenStoragePageAsync()
    {
        await CloseOtherRailPanelsAsync("storage");
        MemoThread.SuspendWebHost();
        StorageBtn.Tag = "active";
        StoragePage.RenderTransform = _storagePageT;
        StoragePageViewport.Visibility = Visibility.Visible;
        StoragePageViewport.UpdateLayout();
        ApplyPageCornerClip(StoragePage);

        // If the page has not been laid out yet (ActualWidth 0), 800 is used as the off-screen
        // start offset for the slide.
        var w = StoragePage.ActualWidth > 0 ? StoragePage.ActualWidth : 800;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // The slide is started but not awaited, so StoragePanel.LoadAsync runs while the page
        // moves. Both are awaited before the method returns.
        var slideTask = SlideXSnappedAsync(_storagePageT, w, 0, 200, ease, StoragePage);
        await StoragePanel.LoadAsync();
        await slideTask;
    }

    private async Task CloseStoragePageAsync()
    {
        StorageBtn.Tag = null;
        var w = StoragePage.ActualWidth > 0 ? StoragePage.ActualWidth : 800;
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        // Slides from 0 out to +w in 170 ms with ease-in, which is shorter than the 200 ms
        // ease-out used on open.
        await SlideXSnappedAsync(_storagePageT, 0, w, 170, ease, StoragePage);
        StoragePageViewport.Visibility = Visibility.Collapsed;
        // X is reset once the viewport is collapsed, so the hidden page does not keep the
        // off-screen offset. This close does not clear _storageOpen; the caller has to.
        _storagePageT.X = 0;
        MemoThread.ResumeWebHost();
    }

    // ── 프로젝트 보관 ──────────────────────────────────────
    private void Rail_ProjectArchiveBtn_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the DataContext is a MainViewModel.
        if (DataContext is not MainViewModel vm) return;
        ProjectArchiveDialog.Open(vm);
    }

    private async void Rail_ParserBtn_Click(object sender, RoutedEventArgs e)
        => await RailGuardAsync(() => ToggleParserPageAsync(-1)); // -1 = 이전 탭 유지

    /// <summary>
    /// The flag is flipped first. A tabIndex of 0 or more selects that tab only after the slide-in
    /// ends, and -1 keeps whatever tab was showing before.
    /// </summary>
    private async Task ToggleParserPageAsync(int tabIndex = -1)
    {
        _parserOpen = !_parserOpen;
        if (_parserOpen)
        {
            await OpenParserPageAsync();
            if (tabIndex >= 0) ParserPanel.OpenTab(tabIndex);
        }
        else await CloseParserPageAsync();
    }

    private async Task OpenParserPageAsync()
    {
        await CloseOtherRailPanelsAsync("parser");
        MemoThread.SuspendWebHost();
        ParserBtn.Tag = "active";
        ParserPage.RenderTransform = _parserPageT;
        ParserPageViewport.Visibility = Visibility.Visible;
        ParserPageViewport.UpdateLayout();
        ApplyPageCornerClip(ParserPage);

        var w = ParserPage.ActualWidth > 0 ? ParserPage.ActualWidth : 800;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        await SlideXSnappedAsync(_parserPageT, w, 0, 200, ease, ParserPage);
    }

    private async Task CloseParserPageAsync()
    {
        ParserBtn.Tag = null;
        var w = ParserPage.ActualWidth > 0 ? ParserPage.ActualWidth : 800;
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        // Duration(...).TimeSpan.TotalMilliseconds evaluates to 170, the same value the storage
        // and admin pages pass as a literal.
        await SlideXSnappedAsync(_parserPageT, 0, w, new Duration(TimeSpan.FromMilliseconds(170)).TimeSpan.TotalMilliseconds, ease, ParserPage);
        ParserPageViewport.Visibility = Visibility.Collapsed;
        _parserPageT.X = 0;
        MemoThread.ResumeWebHost();
    }

    private async void Rail_ToolboxBtn_Click(object sender, RoutedEventArgs e)
        => await RailGuardAsync(() => ToggleToolboxPageAsync(-1));

    private async Task ToggleToolboxPageAsync(int tabIndex = -1)
    {
        _toolboxOpen = !_toolboxOpen;
        if (_toolboxOpen)
        {
            await OpenToolboxPageAsync();
            // As with the parser, a negative index leaves the current toolbox tab in place.
            if (tabIndex >= 0) ToolboxPanel.OpenTab(tabIndex);
        }
        else await CloseToolboxPageAsync();
    }

    private async Task OpenToolboxPageAsync()
    {
        await CloseOtherRailPanelsAsync("toolbox");
        MemoThread.SuspendWebHost();
        ToolboxBtn.Tag = "active";
        ToolboxPage.RenderTransform = _toolboxPageT;
        ToolboxPageViewport.Visibility = Visibility.Visible;
        ToolboxPageViewport.UpdateLayout();
        ApplyPageCornerClip(ToolboxPage);
        var w = ToolboxPage.ActualWidth > 0 ? ToolboxPage.ActualWidth : 800;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        await SlideXSnappedAsync(_toolboxPageT, w, 0, 200, ease, ToolboxPage);
    }

    private async Task CloseToolboxPageAsync()
    {
        ToolboxBtn.Tag = null;
        var w = ToolboxPage.ActualWidth > 0 ? ToolboxPage.ActualWidth : 800;
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        await SlideXSnappedAsync(_toolboxPageT, 0, w, new Duration(TimeSpan.FromMilliseconds(170)).TimeSpan.TotalMilliseconds, ease, ToolboxPage);
        ToolboxPageViewport.Visibility = Visibility.Collapsed;
        _toolboxPageT.X = 0;
        MemoThread.ResumeWebHost();
    }

    private async void Rail_MarkdownBtn_Click(object sender, RoutedEventArgs e)
        => await RailGuardAsync(ToggleMarkdownPageAsync);

    private async Task ToggleMarkdownPageAsync()
    {
        _markdownOpen = !_markdownOpen;
        if (_markdownOpen) await OpenMarkdownPageAsync();
        else               await CloseMarkdownPageAsync();
    }

    private async Task OpenMarkdownPageAsync()
    {
        await CloseOtherRailPanelsAsync("markdown");
        MemoThread.SuspendWebHost();
        MarkdownBtn.Tag = "active";
        MarkdownPage.RenderTransform = _markdownPageT;
        MarkdownPageViewport.Visibility = Visibility.Visible;
        MarkdownPageViewport.UpdateLayout();
        ApplyPageCornerClip(MarkdownPage);
        // Order matters: PrepareOpen runs before the slide, and FinishSlide and then StartWatching
        // run only after the page reaches X = 0.
        MarkdownPanel.PrepareOpen();

        var w = MarkdownPage.ActualWidth > 0 ? MarkdownPage.ActualWidth : 800;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        await SlideXSnappedAsync(_markdownPageT, w, 0, 200, ease, MarkdownPage);
        MarkdownPanel.FinishSlide();
        MarkdownPanel.StartWatching();
    }

    private async Task CloseMarkdownPageAsync()
    {
        MarkdownBtn.Tag = null;
        // Watching stops and PrepareCloseAsync completes before the slide-out starts, the reverse
        // of the open order.
        MarkdownPanel.StopWatching();
        await MarkdownPanel.PrepareCloseAsync();
        var w = MarkdownPage.ActualWidth > 0 ? MarkdownPage.ActualWidth : 800;
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        await SlideXSnappedAsync(_markdownPageT, 0, w, new Duration(TimeSpan.FromMilliseconds(170)).TimeSpan.TotalMilliseconds, ease, MarkdownPage);
        // Hidden rather than Collapsed, so the markdown viewport still takes part in layout while
        // invisible, unlike the other pages.
        MarkdownPageViewport.Visibility = Visibility.Hidden;
        _markdownPageT.X = 0;
        // FinishSlide is called after both the open slide and the close slide.
        MarkdownPanel.FinishSlide();
        MemoThread.ResumeWebHost();
    }

    // ── dev request ───────────────────────────────────────────────

    /// <summary>
    /// DevRequest 전송 다이얼로그 열기.
    /// </summary>
    private void Rail_DevRequestBtn_Click(object sender, RoutedEventArgs e)
    {
        DevRequestSendDialog.Open();
    }

    private async void Rail_AdminPanelBtn_Click(object sender, RoutedEventArgs e)
        => await RailGuardAsync(ToggleAdminPageAsync);

    private async Task ToggleAdminPageAsync()
    {
        _adminPanelOpen = !_adminPanelOpen;
        if (_adminPanelOpen) await OpenAdminPageAsync();
        else                 await CloseAdminPageAsync();
    }

    private async Task OpenAdminPageAsync()
    {
        await CloseOtherRailPanelsAsync("adminpanel");
        MemoThread.SuspendWebHost();
        AdminPanelBtn.Tag = "active";
        AdminPage.RenderTransform = _adminPageT;
        AdminPageViewport.Visibility = Visibility.Visible;
        AdminPageViewport.UpdateLayout();
        ApplyPageCornerClip(AdminPage);

        var w = AdminPage.ActualWidth > 0 ? AdminPage.ActualWidth : 800;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // As with storage, the admin data loads during the slide and both tasks are awaited.
        var slideTask = SlideXSnappedAsync(_adminPageT, w, 0, 200, ease, AdminPage);
        await AdminPanel.LoadAsync();
        await slideTask;
    }

    private async Task CloseAdminPageAsync()
    {
        AdminPanelBtn.Tag = null;
        // The panel is unloaded before the slide-out starts, so the page animates away after
        // unloading.
        await AdminPanel.UnloadAsync();
        var w = AdminPage.ActualWidth > 0 ? AdminPage.ActualWidth : 800;
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        await SlideXSnappedAsync(_adminPageT, 0, w, 170, ease, AdminPage);
        AdminPageViewport.Visibility = Visibility.Collapsed;
        _adminPageT.X = 0;
        MemoThread.ResumeWebHost();
    }

    // ── DevRequest slide ────────────────────────────────

    private async Task ToggleDevRequestPageAsync()
    {
        // Same flag-first toggle as the other pages. OpenDevRequestPageAsync loads during the
        // slide, and the close path unloads before sliding.
        _devRequestOpen = !_devRequestOpen;
        if (_devRequestOpen) await OpenDevRequestPageAsync();
        else                 await CloseDevRequestPageAsync();
    }

    private async Task OpenDevRequestPageAsync()
    {
        await CloseOtherRailPanelsAsync("devrequest");
        MemoThread.SuspendWebHost();
        DevRequestBtn.Tag = "active";
        DevRequestPage.RenderTransform = _devRequestPageT;
        DevRequestPageViewport.Visibility = Visibility.Visible;
        DevRequestPageViewport.UpdateLayout();
        ApplyPageCornerClip(DevRequestPage);

        var w = DevRequestPage.ActualWidth > 0 ? DevRequestPage.ActualWidth : 800;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var slideTask = SlideXSnappedAsync(_devRequestPageT, w, 0, 200, ease, DevRequestPage);
        await DevRequestPanel.LoadAsync();
        await slideTask;
    }

    private async Task CloseDevRequestPageAsync()
    {
        DevRequestBtn.Tag = null;
        await DevRequestPanel.UnloadAsync();
        var w = DevRequestPage.ActualWidth > 0 ? DevRequestPage.ActualWidth : 800;
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        await SlideXSnappedAsync(_devRequestPageT, 0, w, 170, ease, DevRequestPage);
        DevRequestPageViewport.Visibility = Visibility.Collapsed;
        _devRequestPageT.X = 0;
        MemoThread.ResumeWebHost();
    }

    /// <summary>
    /// Completes at once without touching any flag or element.
    /// </summary>
    private Task ClosePerfMonitorPageAsync() => Task.CompletedTask;

    /// <summary>파서 페이지를 애니메이션 없이 즉시 숨기고 상태 초기화</summary>
    private void HideParserPageInstant()
    {
        // Performs the same state reset as CloseParserPageAsync (flag, button Tag, viewport, X,
        // web host) but without animating.
        _parserOpen = false;
        ParserBtn.Tag = null;
        ParserPageViewport.Visibility = Visibility.Collapsed;
        _parserPageT.X = 0;
        MemoThread.ResumeWebHost();
    }

    /// <summary>페이지 자식 요소의 클립 제거</summary>
    private static void ApplyPageCornerClip(Border page)
    {
        // Only removes any clip on the page's child; a child that is not a FrameworkElement is
        // left alone.
        if (page.Child is not FrameworkElement child) return;
        child.Clip = null;
    }

    private static void ApplyPageLeftClip(Border page)
    {
        if (page.Child is not FrameworkElement child) return;
        // Rounds the child's top-left and bottom-left corners with radius 7.
        ApplyCornerClip(child, 7, true, false, false, true);
    }

    private static void ApplyCornerClip(FrameworkElement el,
        double radius, bool topLeft = true, bool topRight = false, bool bottomRight = false, bool bottomLeft = false)
    {
        // Sizes are floored to whole pixels, so the outline edges lie on integer coordinates.
        var w = Math.Floor(el.ActualWidth);
        var h = Math.Floor(el.ActualHeight);
        // A zero-sized element gets no clip at all rather than a degenerate geometry.
        if (w <= 0 || h <= 0) { el.Clip = null; return; }
        // The radius is capped at half the shorter side and rounded so the arc ends land on whole
        // pixels. With radius 7, w = 100 and h = 9 it is Round(4.5) = 4, because Math.Round rounds
        // halves to even.
        radius = Math.Round(Math.Min(radius, Math.Min(w, h) / 2)); // 좌표 정수화 → 안티앨리어싱 제거
        var sg = new StreamGeometry();
        using (var ctx = sg.Open())
        {
            // The outline runs clockwise from the top edge. Each corner is either an arc of the
            // given radius or a sharp point. For example, w = 200, h = 100, r = 7 with only
            // topRight gives (0,0) → (193,0) → arc to (200,7) → (200,100) → (0,100) → back to
            // (0,0).
            ctx.BeginFigure(new System.Windows.Point(topLeft ? radius : 0, 0), true, true);
            ctx.LineTo(new System.Windows.Point(topRight ? w - radius : w, 0), true, false);
            if (topRight) ctx.ArcTo(new System.Windows.Point(w, radius), new System.Windows.Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new System.Windows.Point(w, bottomRight ? h - radius : h), true, false);
            if (bottomRight) ctx.ArcTo(new System.Windows.Point(w - radius, h), new System.Windows.Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new System.Windows.Point(bottomLeft ? radius : 0, h), true, false);
            if (bottomLeft) ctx.ArcTo(new System.Windows.Point(0, h - radius), new System.Windows.Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new System.Windows.Point(0, topLeft ? radius : 0), true, false);
            if (topLeft) ctx.ArcTo(new System.Windows.Point(radius, 0), new System.Windows.Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
        }
        // Freezing makes the geometry read-only before it is assigned as the element's Clip.
        sg.Freeze();
        el.Clip = sg;
    }

    // ── 레일 패널 상호 닫기 ──────────────────────────

    private async Task CloseOtherRailPanelsAsync(string except)
    {
        // trash / favorites: overlay 전용 — 모든 패널과 공존 (닫기 없음)
        bool keepPages    = except is "trash" or "favorites" or "shell" or "folder" or "shortcut" or "dbip";
        // redmine/parser/toolbox/...: page 전용 — 모든 overlay와 공존 (닫기 없음)
        bool keepOverlays = except is "redmine" or "storage" or "toolbox" or "parser" or "markdown"
                                   or "calendar" or "devrequest" or "perfmonitor";

        // ── 페이지 계열 (trash/favorites 진입 시 닫지 않음) ──
        if (!keepPages && except != "redmine"  && _redmineOpen)    { _redmineOpen    = false; await CloseRedminePageAsync(); }
        // Page branches clear the open flag before calling the close method, because the page
        // close methods shown do not reset their own flag. Examples: with except "trash",
        // keepPages is true and keepOverlays is false, so pages stay and overlays close. With
        // "parser" it is the reverse, so other pages close and overlays stay. With "stickynote"
        // both are false, so every other page and overlay closes.
        if (!keepPages && except != "parser"   && _parserOpen)     { _parserOpen     = false; await CloseParserPageAsync(); }
        if (!keepPages && except != "toolbox"  && _toolboxOpen)    { _toolboxOpen    = false; await CloseToolboxPageAsync(); }
        if (!keepPages && except != "markdown" && _markdownOpen)   { _markdownOpen   = false; await CloseMarkdownPageAsync(); }
        if (!keepPages && except != "storage" && _storageOpen) { _storageOpen = false; await CloseStoragePageAsync(); }
        if (!keepPages && except != "devrequest" && _devRequestOpen) { _devRequestOpen = false; await CloseDevRequestPageAsync(); }
        if (!keepPages && except != "adminpanel" && _adminPanelOpen) { _adminPanelOpen = false; await CloseAdminPageAsync(); }
        if (!keepPages && except != "calendar"     && _calendarOpen)     { _calendarOpen = false;     await CloseCalendarPageAsync(); }
        // Trash and settings are checked regardless of keepPages. Settings goes through
        // TryCloseWithConfirm, so it may remain open.
        if (except != "trash"    && _trashOpen)    { _trashOpen    = false; await CloseTrashPageAsync(); }
        if (except != "settings" && _settingsOpen) { _settingsView?.TryCloseWithConfirm(); }

        // favorites overlay: redmine/parser/toolbox 진입 시도 유지
        if (!keepOverlays && except != "favorites"   && _favoritesOpen)    { await CloseFavoritesOverlayAsync(); }
        // shell overlay: 페이지 전용 패널 진입 시 유지
        if (!keepOverlays && except != "shell"       && _shellOpen)        { await CloseShellOverlayAsync(); }
        // Overlay branches leave the flag to the close method; CloseStickyNoteOverlayAsync, for
        // instance, clears _stickyNoteOpen itself.
        if (!keepOverlays && except != "shortcut" && _shortcutOpen) { await CloseShortcutOverlayAsync(); }
        if (!keepOverlays && except != "urlshortcut" && _urlShortcutOpen) { await CloseUrlShortcutOverlayAsync(); }
        if (!keepOverlays && except != "timerpanel" && _timerPanelOpen) { await CloseTimerOverlayAsync(); }
        if (!keepOverlays && except != "dbip"        && _dbIpOpen)         { await CloseDbIpOverlayAsync(); }
        if (!keepOverlays && except != "folder"      && _folderOpen)       { await CloseFolderOverlayAsync(); }
        if (!keepOverlays && except != "stickynote"  && _stickyNoteOpen)   { await CloseStickyNoteOverlayAsync(); }
    }


    // ── 삭제 항목 페이지 ──────────────────────────────────────────────

    private async Task ToggleTrashPageAsync()
    {
        _trashOpen = !_trashOpen;
        if (_trashOpen) await OpenTrashPageAsync();
        else            await CloseTrashPageAsync();
    }

    private async Task OpenTrashPageAsync()
    {
        // Pages are kept open (keepPages is true for "trash"), while the overlays are closed
        // before the modal opens.
        await CloseOtherRailPanelsAsync("trash");

        Vm.IsTrashMode = true;
        MemoThread.SuspendWebHost();

        _trashWindow = new TrashWindow(Vm) { Owner = this };
        // ShowDialog blocks this method until the trash window closes. Everything below it runs
        // only then, restoring the web host, clearing trash mode and resetting the flag so the
        // next toggle opens again.
        _trashWindow.ShowDialog();

        MemoThread.ResumeWebHost();
        _trashWindow = null;
        TrashBtn.Tag = null;
        Vm.IsTrashMode = false;
        _trashOpen     = false;
    }

    public void RequestCloseTrash()
    {
        // Closing the window lets the pending ShowDialog return, and OpenTrashPageAsync then does
        // the cleanup.
        _trashWindow?.Close();
    }

    private Task CloseTrashPageAsync()
    {
        // Completes at once; the state reset happens when ShowDialog returns in
        // OpenTrashPageAsync.
        _trashWindow?.Close();
        return Task.CompletedTask;
    }

    // ── 설정 페이지 ────────────────────────────────────────────────────

    private async Task ToggleSettingsPageAsync()
    {
        _settingsOpen = !_settingsOpen;
        if (_settingsOpen) await OpenSettingsPageAsync();
        else               await CloseSettingsPageAsync();
    }

    private async Task OpenSettingsPageAsync()
    {
        // If a settings view already exists, the call only refocuses it; nothing is closed,
        // suspended or created again.
        if (_settingsView != null) { SettingsHost.Focus(); return; }
        await CloseOtherRailPanelsAsync("settings");
        MemoThread.SuspendWebHost();

        // The dialog gets its Redmine and weather actions as callbacks that forward to the view
        // model's RedmineTracker and Weather.
        var view = new TalkRemind_WPF.Views.SettingsDialog
        {
            DataContext = Vm,
            ApplyRedmineConfig = async (url, key, min, toast) =>
                await Vm.RedmineTracker.ApplyConfigAsync(url, key, min, toast),
            TestRedmine = async (url, key) => await Vm.RedmineTracker.TestConnectionAsync(url, key),
            ApplyWeatherConfig = async () => await Vm.Weather.RestartAsync(),
        };
        // A close request from the view runs the same cleanup as the rail toggle; the task is
        // discarded.
        view.CloseRequested += (_, _) => _ = CloseSettingsPageAsync();
        // Current values are loaded into the view before it is added to the host.
        view.LoadCurrentSettings();

        _settingsView = view;
        SettingsHost.Children.Add(view);
        SettingsHost.Visibility      = Visibility.Visible;
        TitleBarWidgets.Visibility   = Visibility.Collapsed;
        SettingsBtn.Tag = "active";

        // 첫 클릭 ClickDown 중에 레이어 교체가 일어나도 마우스업이
        // 제목줄/윈도우 드래그로 새지 않도록 설정 화면으로 포커스를 넘긴다.
        SettingsHost.Focus();
    }

    private Task CloseSettingsPageAsync()
    {
        if (_settingsView == null) return Task.CompletedTask;
        // Pending edits are flushed while the view is still attached, before it is removed and the
        // reference dropped.
        _settingsView.FlushPendingSave();
        SettingsHost.Children.Remove(_settingsView);
        _settingsView              = null;
        _settingsOpen              = false;
        SettingsBtn.Tag = null;
        SettingsHost.Visibility    = Visibility.Collapsed;
        TitleBarWidgets.Visibility = Visibility.Visible;
        // After the view is gone the view model refreshes its settings, and then the web host
        // resumes.
        Vm.RefreshSettings();
        MemoThread.ResumeWebHost();
        return Task.CompletedTask;
    }

    /// <summary>왼쪽 레일: 잠금하기 버튼</summary>
    private void Rail_LockBtn_Click(object sender, RoutedEventArgs e)
    {
        ((App)System.Windows.Application.Current).LockScreen();
    }

    /// <summary>왼쪽 레일: 삭제 항목 버튼</summary>
    private async void Rail_TrashBtn_Click(object sender, RoutedEventArgs e)
        => await RailGuardAsync(ToggleTrashPageAsync);

    /// <summary>왼쪽 레일: 설정 버튼</summary>
    private async void Rail_ThemeBtn_Click(object sender, RoutedEventArgs e)
        => await RailGuardAsync(ToggleSettingsPageAsync);

    private async void Rail_LogoutBtn_Click(object sender, RoutedEventArgs e)
    {
        // If the confirmation is declined, nothing is logged out.
        if (!ConfirmDialog.Show("로그아웃", "로그아웃하시겠습니까?", "로그아웃", "IconLogOut"))
            return;

        // Logout is awaited before the auth screen is shown and this window closes.
        await Vm.LogoutAsync();

        ((App)System.Windows.Application.Current).ShowAuth(false);
        // Runs after ShowAuth(false), once the auth screen has been requested.
        CloseForLogout();
    }

    // ================================================================== 팝업 쿼리창을 메인 탭으로 이동

    private void BringToMain_Click(object sender, RoutedEventArgs e)
    {
        // With no selected room the click does nothing; otherwise the popup for that room id is
        // moved to the main tabs.
        var room = Vm.SelectedThreadRoom;
        if (room == null) return;
        Vm.BringPopupToMain(room.Id);
    }

    // ==================================================================
    // 쿼리 탭 바
    // ==================================================================

    private async void RoomTab_Click(object sender, RoutedEventArgs e)
    {
        // Only elements whose Tag is a ThreadRoom activate a tab; any other sender is ignored.
        if (sender is FrameworkElement { Tag: ThreadRoom room })
            await Vm.ActivateRoomTabAsync(room);
    }

    private void RoomTabClose_Click(object sender, RoutedEventArgs e)
    {
        // Marking the event handled stops the routed click here, so it does not reach enclosing
        // elements.
        if (sender is FrameworkElement { Tag: ThreadRoom room })
        { Vm.CloseRoomTab(room.Id); e.Handled = true; }
    }

    private async void TabMenuOpen_Click(object sender, RoutedEventArgs e)
    {
        // The menu-open click activates the tagged room exactly as a tab click does.
        if (sender is FrameworkElement { Tag: ThreadRoom room })
            await Vm.ActivateRoomTabAsync(room);
    }
}
