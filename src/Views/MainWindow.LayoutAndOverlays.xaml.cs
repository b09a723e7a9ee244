/*
 * Arranges the main window's columns and animates its side panels and overlays. Column widths
 * animate through per-frame CompositionTarget.Rendering handlers that return a cancel action, kept
 * in fields so each new sidebar or thread animation stops the one before it; splitters are shown
 * or hidden to match. Every rail overlay follows one order: close the other rail panels, set its
 * open flag, suspend MemoThread's web host, reload the panel, show the dim and viewport, force
 * layout, clip corners, then slide in from the left. Closing reverses this and resumes the web
 * host only after the slide-out. The Redmine page slides in from the right using the same
 * frame-driven slide helper.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Slides the panel 28 px in from the left while fading it in over 300 ms, starting after
    /// delayMs; both animations share the begin time and easing so movement and fade stay in step.
    /// </summary>
    private static void SlideIn(UIElement panel, TranslateTransform transform, int delayMs, IEasingFunction ease)
    {
        var dur = TimeSpan.FromMilliseconds(300);
        var begin = TimeSpan.FromMilliseconds(delayMs);
        transform.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(-28, 0, dur) { BeginTime = begin, EasingFunction = ease });
        panel.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, dur) { BeginTime = begin, EasingFunction = ease });
    }

    private void ApplyTitleBarHeight(int scale)
    {
        // Scale 1 gets a 46 px caption and any other scale 44 px, written to both the grid row and
        // the WindowChrome caption so the drag area matches the drawn bar; with no chrome only the
        // row changes.
        double captionHeight = scale == 1 ? 46 : 44;
        TitleRow.Height = new GridLength(captionHeight);
        var chrome = WindowChrome.GetWindowChrome(this);
        if (chrome is not null)
        {
            chrome.CaptionHeight = captionHeight;
        }
    }

    private void ApplyLogoOffset(int scale)
    {
        // Only a TranslateTransform is adjusted: the logo shifts 1 px left at scale 1 and sits at
        // 0 otherwise; any other transform is left as is.
        if (LogoViewbox.RenderTransform is TranslateTransform logoTransform)
        {
            logoTransform.X = scale == 1 ? -1 : 0;
        }
    }

    /// <summary>左·우측 열의 최대 폭을 초과분 없이 늘림 (창 폭이 좁아지면 자동으로 다시 묶임).</summary>
    private void UpdateColumnMaxWidths()
    {
        // Needs the sidebar column to sit in a Grid that has already been measured; otherwise the
        // current maximums are kept.
        if (SidebarColDef.Parent is not Grid grid) return;
        double total = grid.ActualWidth;
        if (total <= 0) return;

        double splitters = Splitter1ColDef.Width.Value + Splitter2ColDef.Width.Value;
        double sidebar = SidebarColDef.ActualWidth;
        double thread = ThreadColDef.ActualWidth;
        // Free space is what remains for sidebar plus thread after a fixed 48, both splitters and
        // the memo minimum, e.g. total 1200, splitters 8, memo minimum 300 gives 844.
        double free = total - 48 - splitters - MemoMinWidth;
        if (free <= 0) return;

        // Each column may take whatever the other leaves, but never less than its own MinWidth;
        // with free 844, sidebar 250 and thread 320, threadMax is 594 and sidebarMax 524.
        double threadMax = Math.Max(ThreadColDef.MinWidth, free - sidebar);
        double sidebarMax = Math.Max(SidebarColDef.MinWidth, free - thread);
        // Changes under half a pixel are ignored so sub-pixel jitter does not reassign MaxWidth
        // and start another layout pass.
        if (Math.Abs(ThreadColDef.MaxWidth - threadMax) > 0.5)
            ThreadColDef.MaxWidth = threadMax;
        if (Math.Abs(SidebarColDef.MaxWidth - sidebarMax) > 0.5)
            SidebarColDef.MaxWidth = sidebarMax;
    }

    private static void SetSplitter(GridSplitter splitter, ColumnDefinition col, bool visible)
    {
        // The splitter and its column change together so a hidden splitter leaves no 4 px gap.
        splitter.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        col.Width = new GridLength(visible ? 4 : 0);
    }

    public void AnimateSidebarWidth(double toWidth, Action? onComplete = null, int durationMs = 260)
    {
        // Any target of 48 or less counts as collapsed; the flag is set before animating so the
        // thread panel methods, which read it, see the new state at once.
        _sidebarCollapsed = toWidth <= 48;
        // Stops a running sidebar animation so two Rendering handlers never write the same column.
        _sidebarAnimCancel?.Invoke();
        _sidebarAnimCancel = AnimateColumn(SidebarColDef, toWidth, durationMs, easeIn: false, onComplete: onComplete);
        SetSplitter(Splitter1, Splitter1ColDef, !_sidebarCollapsed);
    }

    private void ShowThreadPanel()
    {
        _threadAnimCancel?.Invoke();
        ThreadPanel.Visibility = Visibility.Visible;
        // Uses the absolute width when one is set, else the measured width of a star or auto
        // column.
        double currentWidth = ThreadColDef.Width.IsAbsolute ? ThreadColDef.Width.Value : ThreadColDef.ActualWidth;
        SetSplitter(Splitter2, Splitter2ColDef, true);
        if (!_sidebarCollapsed)
            SetSplitter(Splitter1, Splitter1ColDef, true);

        // A nonzero width, including one left by an interrupted hide, is kept without animating;
        // only the 180 minimum is restored.
        if (currentWidth > 0)
        {
            ThreadColDef.MinWidth = 180;
            return;
        }
        // Reopens at the width saved by the last hide, or 320 the first time; the saved value is
        // cleared so it is used once.
        double restore = _restoredThreadWidth ?? 320;
        _restoredThreadWidth = null;
        // An absolute 0 makes AnimateColumn start from 0 rather than from a measured width.
        ThreadColDef.Width = new GridLength(0);
        // The 180 minimum is applied only on completion, since setting it earlier would clamp the
        // column while it grows.
        _threadAnimCancel = AnimateColumn(ThreadColDef, restore, 250, easeIn: false,
            onComplete: () => ThreadColDef.MinWidth = 180, cacheTarget: ThreadPanelBorder);
    }

    private void HideThreadPanel()
    {
        _threadAnimCancel?.Invoke();
        double currentWidth = ThreadColDef.Width.IsAbsolute ? ThreadColDef.Width.Value : ThreadColDef.ActualWidth;
        // An already empty column needs no animation, so the panel and its splitter are hidden at
        // once.
        if (currentWidth <= 0)
        {
            ThreadPanel.Visibility = Visibility.Collapsed;
            SetSplitter(Splitter2, Splitter2ColDef, false);
            if (!_sidebarCollapsed)
                SetSplitter(Splitter1, Splitter1ColDef, true);
            return;
        }

        // Remembered here so ShowThreadPanel can reopen at the same width.
        _restoredThreadWidth = currentWidth;
        // The minimum must drop to 0 first, or the column could not shrink below 180.
        ThreadColDef.MinWidth = 0;
        // The panel and splitter are hidden only after the column reaches 0, so content stays
        // visible while shrinking; the sidebar splitter is re-shown unless the sidebar is
        // collapsed.
        _threadAnimCancel = AnimateColumn(ThreadColDef, 0, 220, easeIn: true, onComplete: () =>
        {
            ThreadPanel.Visibility = Visibility.Collapsed;
            SetSplitter(Splitter2, Splitter2ColDef, false);
            if (!_sidebarCollapsed)
                SetSplitter(Splitter1, Splitter1ColDef, true);
        }, cacheTarget: ThreadPanelBorder);
    }

    /// <summary>
    /// Animates a column width frame by frame with a Stopwatch clock and returns an action that
    /// stops it; onComplete runs only if the animation reaches its end, never on cancel.
    /// </summary>
    private static Action AnimateColumn(ColumnDefinition col, double toWidth, int durationMs, bool easeIn, Action? onComplete = null, UIElement? cacheTarget = null)
    {
        double from = col.Width.IsAbsolute ? col.Width.Value : col.ActualWidth;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        bool cancelled = false;
        // The target is bitmap-cached only while the width changes; the cache is removed on finish
        // and on cancel.
        if (cacheTarget != null)
            cacheTarget.CacheMode = new BitmapCache();
        EventHandler? handler = null;
        handler = (_, _) =>
        {
            // Guards a frame already queued when cancel ran; the handler detaches itself and
            // leaves the width where it stopped.
            if (cancelled)
            {
                CompositionTarget.Rendering -= handler;
                return;
            }
            // Progress is clamped to 1, e.g. 125 ms of a 250 ms run gives t 0.5, which both
            // easings map to a halfway or lower width.
            double t = Math.Min(1.0, sw.ElapsedMilliseconds / (double)durationMs);
            double f = easeIn ? EaseIn(t) : EaseInOut(t);
            col.Width = new GridLength(from + (toWidth - from) * f);
            if (t >= 1.0)
            {
                CompositionTarget.Rendering -= handler;
                // Sets the exact target so rounding in the last frame leaves no fractional gap.
                col.Width = new GridLength(toWidth);
                if (cacheTarget != null)
                    cacheTarget.CacheMode = null;
                onComplete?.Invoke();
            }
        };
        CompositionTarget.Rendering += handler;
        return () =>
        {
            // Cancelling twice does nothing further.
            if (cancelled) return;
            cancelled = true;
            if (cacheTarget != null)
                cacheTarget.CacheMode = null;
            CompositionTarget.Rendering -= handler;
        };
    }

    /// <summary>
    /// Cubic ease-in-out, symmetric about 0.5: t 0.25 gives 0.0625 and t 0.75 gives 0.9375.
    /// </summary>
    private static double EaseInOut(double t) => t < 0.5 ? 4.0 * t * t * t : 1.0 - Math.Pow(-2 * t + 2, 3) / 2.0;
    /// <summary>
    /// Cubic ease-in: t 0.5 gives 0.125, so motion starts slowly and ends fast.
    /// </summary>
    private static double EaseIn(double t) => t * t * t;

    private void UpdateMaxIcon()
    {
        // Returns if the icon element is not yet present; otherwise icon and tooltip follow the
        // window state.
        if (MaxBtnIcon is null) return;
        bool maximized = WindowState == WindowState.Maximized;
        MaxBtnIcon.Data = (Geometry)FindResource(maximized ? "IconWinRestore" : "IconWinMaximize");
        MaxBtn.ToolTip = maximized ? "이전 크기로" : "최대화";
    }

    /// <summary>
    /// Each toggle picks open or close from its own flag; the open and close methods check the flag
    /// again so repeated calls do nothing.
    /// </summary>
    private async Task ToggleFavoritesOverlayAsync()
    {
        if (_favoritesOpen)
            await CloseFavoritesOverlayAsync();
        else
            await OpenFavoritesOverlayAsync();
    }

    private async Task ToggleShellOverlayAsync()
    {
        if (_shellOpen)
            await CloseShellOverlayAsync();
        else
            await OpenShellOverlayAsync();
    }

    private async Task ToggleFolderOverlayAsync()
    {
        if (_folderOpen)
            await CloseFolderOverlayAsync();
        else
            await OpenFolderOverlayAsync();
    }

    private async Task ToggleShortcutOverlayAsync()
    {
        if (_shortcutOpen)
            await CloseShortcutOverlayAsync();
        else
            await OpenShortcutOverlayAsync();
    }

    private async Task OpenFolderOverlayAsync()
    {
        // Already open: nothing to do.
        if (_folderOpen) return;

        // Other rail panels are closed first, with this panel's key passed along, so overlays do
        // not stack.
        await CloseOtherRailPanelsAsync("folder");

        // The flag is set before the awaits so a second open during them returns at the guard.
        _folderOpen = true;
        // The web host is suspended before the overlay is shown over it and resumed only in the
        // matching close.
        await MemoThread.SuspendWebHostWithSnapshotAsync();

        ApplyFixedOverlayPanelWidths();
        FolderPanel.Reload();
        FolderDim.Visibility = Visibility.Visible;
        FolderOverlayViewport.Visibility = Visibility.Visible;
        FolderDim.Opacity = 1.0;

        // Forces layout so the clip and the slide distance use real sizes rather than zero.
        FolderOverlayViewport.UpdateLayout();
        // Only the right corners are rounded; the left edge stays square against the rail.
        ApplyCornerClip(FolderPanel, radius: 7, topLeft: false, topRight: true, bottomRight: true, bottomLeft: false);

        await AnimateOverlayOpenAsync(FolderPanelBorder, _folderT);
    }

    private async Task OpenShortcutOverlayAsync()
    {
        if (_shortcutOpen) return;

        await CloseOtherRailPanelsAsync("shortcut");

        _shortcutOpen = true;
        await MemoThread.SuspendWebHostWithSnapshotAsync();

        ApplyFixedOverlayPanelWidths();
        ShortcutPanel.Reload();
        // FolderDim is shared by the folder, shortcut, URL shortcut and timer overlays, so each
        // close collapses it.
        FolderDim.Visibility = Visibility.Visible;
        ShortcutOverlayViewport.Visibility = Visibility.Visible;
        FolderDim.Opacity = 1.0;

        ShortcutOverlayViewport.UpdateLayout();
        ApplyCornerClip(ShortcutPanel, radius: 7, topLeft: false, topRight: true, bottomRight: true, bottomLeft: false);

        await AnimateOverlayOpenAsync(ShortcutPanelBorder, _shortcutT);
    }

    private async Task CloseFolderOverlayAsync()
    {
        if (!_folderOpen) return;
        // Cleared before awaiting so a repeated close returns at the guard; the button's Tag is
        // reset too.
        _folderOpen = false;
        FolderBtn.Tag = null;

        await AnimateOverlayCloseAsync(FolderPanelBorder, _folderT);

        // Collapsed only after the slide-out so the panel stays visible while it leaves.
        FolderOverlayViewport.Visibility = Visibility.Collapsed;
        FolderDim.Visibility = Visibility.Collapsed;

        // Pairs with the suspend in the open method.
        MemoThread.ResumeWebHost();
    }

    private async Task CloseShortcutOverlayAsync()
    {
        if (!_shortcutOpen) return;
        _shortcutOpen = false;

        await AnimateOverlayCloseAsync(ShortcutPanelBorder, _shortcutT);

        ShortcutOverlayViewport.Visibility = Visibility.Collapsed;
        FolderDim.Visibility = Visibility.Collapsed;

        MemoThread.ResumeWebHost();
    }

    private async Task ToggleUrlShortcutOverlayAsync()
    {
        if (_urlShortcutOpen)
            await CloseUrlShortcutOverlayAsync();
        else
            await OpenUrlShortcutOverlayAsync();
    }

    private async Task OpenUrlShortcutOverlayAsync()
    {
        if (_urlShortcutOpen) return;

        await CloseOtherRailPanelsAsync("urlshortcut");

        _urlShortcutOpen = true;
        await MemoThread.SuspendWebHostWithSnapshotAsync();

        ApplyFixedOverlayPanelWidths();
        UrlShortcutPanel.Reload();
        FolderDim.Visibility = Visibility.Visible;
        UrlShortcutOverlayViewport.Visibility = Visibility.Visible;
        FolderDim.Opacity = 1.0;

        UrlShortcutOverlayViewport.UpdateLayout();
        ApplyCornerClip(UrlShortcutPanel, radius: 7, topLeft: false, topRight: true, bottomRight: true, bottomLeft: false);

        await AnimateOverlayOpenAsync(UrlShortcutPanelBorder, _urlShortcutT);
    }

    private async Task CloseUrlShortcutOverlayAsync()
    {
        if (!_urlShortcutOpen) return;
        _urlShortcutOpen = false;

        await AnimateOverlayCloseAsync(UrlShortcutPanelBorder, _urlShortcutT);

        UrlShortcutOverlayViewport.Visibility = Visibility.Collapsed;
        FolderDim.Visibility = Visibility.Collapsed;

        MemoThread.ResumeWebHost();
    }

    private async Task ToggleTimerOverlayAsync()
    {
        if (_timerPanelOpen)
            await CloseTimerOverlayAsync();
        else
            await OpenTimerOverlayAsync();
    }

    private async Task OpenTimerOverlayAsync()
    {
        if (_timerPanelOpen) return;

        await CloseOtherRailPanelsAsync("timerpanel");

        _timerPanelOpen = true;
        await MemoThread.SuspendWebHostWithSnapshotAsync();

        ApplyFixedOverlayPanelWidths();
        TimerPanel.Reload();
        FolderDim.Visibility = Visibility.Visible;
        TimerOverlayViewport.Visibility = Visibility.Visible;
        FolderDim.Opacity = 1.0;

        TimerOverlayViewport.UpdateLayout();
        ApplyCornerClip(TimerPanel, radius: 7, topLeft: false, topRight: true, bottomRight: true, bottomLeft: false);

        await AnimateOverlayOpenAsync(TimerPanelBorder, _timerPanelT);
    }

    private async Task CloseTimerOverlayAsync()
    {
        if (!_timerPanelOpen) return;
        _timerPanelOpen = false;

        await AnimateOverlayCloseAsync(TimerPanelBorder, _timerPanelT);

        TimerOverlayViewport.Visibility = Visibility.Collapsed;
        FolderDim.Visibility = Visibility.Collapsed;

        MemoThread.ResumeWebHost();
    }

    private async Task ToggleDbIpOverlayAsync()
    {
        if (_dbIpOpen)
            await CloseDbIpOverlayAsync();
        else
            await OpenDbIpOverlayAsync();
    }

    private async Task OpenDbIpOverlayAsync()
    {
        if (_dbIpOpen) return;

        await CloseOtherRailPanelsAsync("dbip");

        _dbIpOpen = true;
        await MemoThread.SuspendWebHostWithSnapshotAsync();

        // This overlay uses its own dim and does not apply the fixed overlay widths or set dim
        // opacity.
        DbIpPanel.Reload();
        DbIpDim.Visibility = Visibility.Visible;
        DbIpOverlayViewport.Visibility = Visibility.Visible;

        DbIpOverlayViewport.UpdateLayout();
        ApplyCornerClip(DbIpPanel, radius: 7, topLeft: false, topRight: true, bottomRight: true, bottomLeft: false);

        await AnimateOverlayOpenAsync(DbIpPanelBorder, _dbIpT);
    }

    private async Task CloseDbIpOverlayAsync()
    {
        if (!_dbIpOpen) return;
        _dbIpOpen = false;

        await AnimateOverlayCloseAsync(DbIpPanelBorder, _dbIpT);

        DbIpOverlayViewport.Visibility = Visibility.Collapsed;
        DbIpDim.Visibility = Visibility.Collapsed;

        MemoThread.ResumeWebHost();
        // Runs on every close path, including a click on the dim.
        Vm.RefreshZentatraIp();
    }

    /// <summary>
    /// A click on the dim closes the overlay; the returned task is discarded.
    /// </summary>
    private void DbIpDim_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        _ = CloseDbIpOverlayAsync();

    /// <summary>
    /// Routes the toggle through RailGuardAsync; async void is used because this is an event
    /// handler.
    /// </summary>
    private async void Rail_DbIpBtn_Click(object sender, RoutedEventArgs e)
        => await RailGuardAsync(ToggleDbIpOverlayAsync);

    private async Task OpenShellOverlayAsync()
    {
        if (_shellOpen) return;

        await CloseOtherRailPanelsAsync("shell");

        _shellOpen = true;
        await MemoThread.SuspendWebHostWithSnapshotAsync();

        ApplyFixedOverlayPanelWidths();
        ShellPanel.Reload();
        ShellDim.Visibility = Visibility.Visible;
        ShellOverlayViewport.Visibility = Visibility.Visible;
        ShellDim.Opacity = 1.0;

        ShellOverlayViewport.UpdateLayout();
        ApplyCornerClip(ShellPanel, radius: 7, topLeft: false, topRight: true, bottomRight: true, bottomLeft: false);

        await AnimateOverlayOpenAsync(ShellPanelBorder, _shellT);
    }

    private async Task CloseShellOverlayAsync()
    {
        if (!_shellOpen) return;
        _shellOpen = false;
        ShellBtn.Tag = null;

        await AnimateOverlayCloseAsync(ShellPanelBorder, _shellT);

        ShellOverlayViewport.Visibility = Visibility.Collapsed;
        ShellDim.Visibility = Visibility.Collapsed;

        MemoThread.ResumeWebHost();
    }

    private async Task AnimateOverlayOpenAsync(Border border, TranslateTransform t)
    {
        var easing = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        // The transform is attached only while sliding and removed once open.
        border.RenderTransform = t;
        // Clears any animation holding X so the direct assignments below take effect.
        t.BeginAnimation(TranslateTransform.XProperty, null);
        // An explicit Width wins; NaN means auto, so the measured width is used, with 320 when
        // nothing is measured yet.
        double bw = double.IsNaN(border.Width) ? border.ActualWidth : border.Width;
        if (bw <= 0) bw = 320;
        // Starts fully off to the left, one panel width away.
        t.X = -bw;
        border.Opacity = 1.0;

        await SlideXSnappedAsync(t, from: -bw, to: 0d, durationMs: 220d, ease: easing, cacheTarget: border);
        t.X = 0;
        border.RenderTransform = null;
    }

    private async Task AnimateOverlayCloseAsync(Border border, TranslateTransform t)
    {
        var easing = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn };
        // The transform stays attached after closing, leaving the panel off to the left until the
        // caller collapses the viewport.
        border.RenderTransform = t;
        t.BeginAnimation(TranslateTransform.XProperty, null);
        double bw = double.IsNaN(border.Width) ? border.ActualWidth : border.Width;
        if (bw <= 0) bw = 320;
        t.X = 0;
        border.Opacity = 1.0;

        await SlideXSnappedAsync(t, from: 0d, to: -bw, durationMs: 220d, ease: easing, cacheTarget: border);
    }

    private Task SlideXSnappedAsync(TranslateTransform t, double from, double to, double durationMs, System.Windows.Media.Animation.IEasingFunction? ease, UIElement? cacheTarget = null)
    {
        // Removes any animation on X so this handler's assignments are not overridden.
        t.BeginAnimation(TranslateTransform.XProperty, null);
        t.X = from;

        // 순수 X 이동(그라디언트·밝기 등 픽셀 변동 없음)뿐이라 캐시 없이 돌리면 매 프레임 그라디언트 래스터 재수행. 비트맵 1장으로 얼려서 GPU가 평행 이동만 하게. 단, 경량(가상 드라이버) 디바이스에서는 BitmapCache 자체가 GPU 다운로드+래스터화라서 오히려 느려지므로 실제 HW 가속일 때만.
        bool gpuBacked = System.Windows.Media.RenderOptions.ProcessRenderMode == System.Windows.Interop.RenderMode.Default
                          && (System.Windows.Media.RenderCapability.Tier >> 16) >= 2;
        // Without GPU backing the cache is skipped and the element is redrawn each frame.
        if (!gpuBacked) cacheTarget = null;
        if (cacheTarget != null)
            cacheTarget.CacheMode = new System.Windows.Media.BitmapCache();

        var tcs = new TaskCompletionSource<bool>();
        // The clock starts at the first frame's RenderingTime, so duration counts from the first
        // rendered frame rather than from the call.
        TimeSpan startTime = TimeSpan.MinValue;
        EventHandler? handler = null;
        handler = (_, e) =>
        {
            var now = ((RenderingEventArgs)e).RenderingTime;
            if (startTime == TimeSpan.MinValue) startTime = now;
            // A duration of 0 or less finishes on the first frame.
            double linear = durationMs <= 0 ? 1.0 : Math.Min(1.0, (now - startTime).TotalMilliseconds / durationMs);
            double eased = ease != null ? ease.Ease(linear) : linear;
            // E.g. from -320 to 0 over 220 ms: at 110 ms linear is 0.5, EaseOut cubic gives 0.875,
            // so X is -40.
            t.X = from + (to - from) * eased;
            if (linear >= 1.0)
            {
                CompositionTarget.Rendering -= handler;
                t.X = to;
                if (cacheTarget != null)
                    cacheTarget.CacheMode = null;
                // The task completes only when a final frame renders; there is no cancel path.
                tcs.TrySetResult(true);
            }
        };
        CompositionTarget.Rendering += handler;
        return tcs.Task;
    }

    private async Task ToggleRedminePageAsync()
    {
        // Unlike the other toggles, the flag flips before opening or closing, and the open and
        // close methods do not check it.
        _redmineOpen = !_redmineOpen;
        if (_redmineOpen)
            await OpenRedminePageAsync();
        else
            await CloseRedminePageAsync();
    }

    private async Task OpenRedminePageAsync()
    {
        await CloseOtherRailPanelsAsync("redmine");
        // Suspends without a snapshot and without awaiting.
        MemoThread.SuspendWebHost();

        RedmineView.Reload();

        RedminePage.RenderTransform = _redminePageT;

        RedminePageViewport.Visibility = Visibility.Visible;
        // Layout is forced so ActualWidth is known; 800 is used when it is still 0.
        RedminePageViewport.UpdateLayout();

        ApplyPageCornerClip(RedminePage);

        double rm = RedminePage.ActualWidth > 0 ? RedminePage.ActualWidth : 800;

        // The Tag marks the rail button as active; close and instant hide reset it.
        RedmineBtn.Tag = "active";
        var easing = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        // Slides in from the right edge, one page width away.
        await SlideXSnappedAsync(_redminePageT, from: rm, to: 0d, durationMs: 200d, ease: easing, cacheTarget: RedminePage);
    }

    private async Task CloseRedminePageAsync()
    {
        RedmineBtn.Tag = null;
        double rm = RedminePage.ActualWidth > 0 ? RedminePage.ActualWidth : 800;
        var easing = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn };
        await SlideXSnappedAsync(_redminePageT, from: 0d, to: rm, durationMs: 170d, ease: easing, cacheTarget: RedminePage);
        // Collapsed after the slide-out, then X is reset so the page is not left off-screen for
        // the next open.
        RedminePageViewport.Visibility = Visibility.Collapsed;

        _redminePageT.X = 0;
        MemoThread.ResumeWebHost();
    }

    private void HideRedminePageInstant()
    {
        // Resets the same state as a full close, including the flag, without animating.
        _redmineOpen = false;
        RedmineBtn.Tag = null;
        RedminePageViewport.Visibility = Visibility.Collapsed;
        _redminePageT.X = 0;
        MemoThread.ResumeWebHost();
    }

    private async Task OpenFavoritesOverlayAsync()
    {
        if (_favoritesOpen) return;

        await CloseOtherRailPanelsAsync("favorites");

        _favoritesOpen = true;
        await MemoThread.SuspendWebHostWithSnapshotAsync();

        ApplyFixedOverlayPanelWidths();
        FavoritesPanel.Reload();
        FavoritesDim.Visibility = Visibility.Visible;
        FavoritesOverlayViewport.Visibility = Visibility.Visible;
        FavoritesDim.Opacity = 1.0;

        FavoritesOverlayViewport.UpdateLayout();
        ApplyCornerClip(FavoritesPanel, radius: 7, topLeft: false, topRight: true, bottomRight: true, bottomLeft: false);

        await AnimateOverlayOpenAsync(FavoritesPanelBorder, _favoritesT);
    }

    private async Task CloseFavoritesOverlayAsync()
    {
        if (!_favoritesOpen) return;
        _favoritesOpen = false;
        FavoritesBtn.Tag = null;

        await AnimateOverlayCloseAsync(FavoritesPanelBorder, _favoritesT);

        FavoritesOverlayViewport.Visibility = Visibility.Collapsed;
        FavoritesDim.Visibility = Visibility.Collapsed;

        MemoThread.ResumeWebHost();
    }

    private static void EscLog(string msg)
    {
    }
}
