using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;
using System.Windows.Media;
using System.Drawing;
using System.Drawing.Imaging;
using static TalkRemind_WPF.Services.ToolService;

namespace TalkRemind_WPF.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// 힌트 토스트 — 메모 스레드 영역 가운데에 겹쳐 뜨고, 잠시 후 페이드아웃되어 사라집니다.
    /// 화면 좌표를 정확히 배치하려면 DPI 환산이 필요합니다
    /// (장치 독립 픽셀 ↔ 화면 픽셀).
    /// </summary>
    private async void ShowHintToast(string message)
    {
        var text = new TextBlock
        {
            Text = message,
            FontSize = 13,
            Foreground = TryFindResource("TextBrush") as System.Windows.Media.Brush,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360
        };
        var border = new Border
        {
            Child = text,
            CornerRadius = new CornerRadius(12),
            Background = TryFindResource("PanelBrush") as System.Windows.Media.Brush,
            BorderBrush = TryFindResource("LineBrush") as System.Windows.Media.Brush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(22, 11, 22, 11),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                Opacity = 0.25,
                ShadowDepth = 4,
                BlurRadius = 18,
                Direction = 270
            }
        };
        var win = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowActivated = false,   // 토스트가 포커스를 훔치지 않음
            Content = border,
            Owner = this
        };
        // 클릭 통과 — 토스트가 아래 창의 마우스 입력을 가로채지 않도록 투명 레이어 창으로 고정한다.
        win.SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(win).Handle;
            int ex = GetWindowLongW32(hwnd, GWL_EXSTYLE_HINT);
            SetWindowLongW32(hwnd, GWL_EXSTYLE_HINT, ex | WS_EX_LAYERED_HINT | 0x20);
        };
        // Show comes first so SourceInitialized fires and the handle exists for the style change.
        win.Show();
        // Forces a measure so that ActualWidth and ActualHeight of the size-to-content toast are
        // real before it is centered.
        win.UpdateLayout();

        // 메모 스레드 영역 가운데에 배치 — 화면 픽셀 원점을 장치 독립 픽셀로 환산해
        // 모니터 배율이 높아도 정확히 가운데에 놓인다.
        var origin = MemoThread.PointToScreen(new System.Windows.Point(0, 0));
        var dpi = VisualTreeHelper.GetDpi(this);
        double cx = MemoThread.ActualWidth;
        double cy = MemoThread.ActualHeight;
        // PointToScreen returns physical pixels, so the origin is divided by the DPI scale to get
        // units comparable to Left and Top. For example, at 150% an origin of 900 px becomes 600.
        // A MemoThread 800 wide and a toast 300 wide then give Left = 600 + 250 = 850.
        double cleft = origin.X / dpi.DpiScaleX;
        double ctop = origin.Y / dpi.DpiScaleY;
        win.Left = cleft + (cx - win.ActualWidth) / 2;
        win.Top = ctop + (cy - win.ActualHeight) / 2;

        // The toast stays visible for 1400 ms and then fades for 300 ms, about 1.7 s in all.
        await Task.Delay(1400);
        // The toast may already be closed during the delay, for example when its owner closes, so
        // the fade is skipped.
        if (!win.IsLoaded) return;
        var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(300)))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
        };
        // Close can throw if the window is already going away, and a failure here is ignored.
        fade.Completed += (_, _) => { try { win.Close(); } catch { } };
        win.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>로그아웃 전용 — 위치·크기를 다시 저장하지 않고, 로그인 창 말고 남은 창을 모두 닫고 종료합니다.</summary>
    public void CloseForLogout()
    {
        // The flag is set before Close, so PrepareExit returns early and the session is not saved.
        _isExiting = true;
        // 떠 있는 스티커메모는 종료 때처럼 표시를 남겨 다음 로그인에 다시 뜨게 한다.
        _stickyNoteService?.NotifyShuttingDown();
        // PrepareExit를 건너뛰므로 이전 사용자의 팝업 방·스티커메모·타이머 창을 여기서 닫는다(방금 띄운 로그인 창은 남긴다).
        CloseOtherWindows(keep: w => w is AuthWindow);
        Close();
    }

    /// <summary>
    /// 메인 창을 화면에서 숨깁니다(Hide).
    /// 작업 표시줄 항목 제거, 창 배치·스레드 탭은 그대로 보존됩니다.
    /// </summary>
    private void HideToTray()
    {
        Hide();
    }

    /// <summary>
    /// 숨겨진 메인 창을 다시 표시합니다.
    /// 최소화 상태라면 일반 상태로 되돌린 뒤 전면에 가져옵니다.
    /// </summary>
    private void RestoreFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        // After Show, the window is pulled back onto a current screen before it is activated.
        EnsureVisibleOnCurrentScreens();
        Activate();
        // 포그라운드 강제 전환 — 강제 숨김에서 복귀하면 창이 보이는데도 입력이 안 되는 문제(포커스 골짜기) 방지.
        ForceWindowToForeground();
    }

    /// <summary>
    /// 완전 종료를 외부 호출 가능한 형태로 노출합니다.
    /// MainWindow 내부의 <see cref="ExitApp"/>과 동일한 경로를 사용합니다.
    /// </summary>
    public void RequestExit() => ExitApp();

    private void ExitApp()
    {
        if (_isExiting) return;
        PrepareExit();
        Close();
    }

    /// <summary>최초 1회 종료 상태 플래그·세션 저장·리소스 정리를 수행합니다.</summary>
    private void PrepareExit()
    {
        // This guard makes the whole shutdown sequence run at most once, whichever path reaches it
        // first.
        if (_isExiting) return;
        // The listener is removed only if a main handle was recorded.
        if (_mainHwnd != IntPtr.Zero)
            ToolService.RemoveClipboardFormatListener(_mainHwnd);
        _isExiting = true;
        _stickyNoteService?.NotifyShuttingDown();

        if (DataContext is MainViewModel vm)
        {
            vm.IsShuttingDown = true;
            vm.PersistThreadTabLayoutNow();
            var s = vm.GetSession();
            CaptureGeometry(s);
            s.ExpandedProjectIds = SidebarPanel.GetExpandedProjectIds().ToList();
            SessionService.Save(s);
        }

        // The tray icon is disposed so it does not stay in the notification area after exit.
        _notifyIcon?.Dispose();

        CloseOtherWindows();
    }

    /// <summary>남아 있는 다른 창(이 창 제외, 로드된 창, keep 이 고른 창 제외)을 일괄 닫기.</summary>
    private void CloseOtherWindows(Func<Window, bool>? keep = null)
    {
        foreach (var win in Application.Current.Windows.Cast<Window>()
            .Where(w => w != this && w.IsLoaded && keep?.Invoke(w) != true).ToList())
        {
            // One window failing to close does not stop the others.
            try { win.Close(); } catch { }
        }
    }

    // ────────────────────────────────────────────
    // 창 위치·크기 세션 저장 / 복원
    // ────────────────────────────────────────────

    public void ApplyGeometry(SessionState s)
    {
        // 크기는 항상 먼저 복원 — 위치 계산이 실제 창 크기를 쓰도록 한다(잘못된 '중앙' 근거 방지)
        if (s.WindowWidth is { } w && s.WindowHeight is { } h && w >= MinWidth && h >= MinHeight)
        { Width = w; Height = h; }

        // 위치 — 가시 화면 밖이면 복원 자체를 건너뛰어 창이 사라지지 않게
        if (s.WindowLeft is { } l && s.WindowTop is { } t && IsOnAnyScreen(l, t, Width, Height))
        {
            // Manual is required; otherwise the startup location overrides Left and Top.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = l;
            Top = t;
        }

        if (s.WindowState is ({ } state) and 2) // 최대화
            WindowState = state == 2 ? WindowState.Maximized : WindowState.Normal;

        // 너비만 복원, Height는 항상 Auto
        if (s.SidebarWidth is { } sw && sw >= 48 && sw <= 600)
            SidebarColDef.Width = new GridLength(sw);
        // The width is kept in a field rather than applied to the column here.
        if (s.ThreadWidth is { } tw && tw >= 100 && tw <= 800)
            _restoredThreadWidth = tw;
        // 세션 복원이 창보다 먼저 폴더를 골라 두어 SelectedFolder 변경을 듣지 못했으니, 방 목록을 여기서 저장된 너비로 연다.
        if (Vm.SelectedFolder != null)
            ShowThreadPanel();

        // 오버레이 패널 — 고정폭
        ApplyFixedOverlayPanelWidths();
        RedmineView.ApplyPanelWidths(s);

        // 펼쳐 둔 프로젝트 복원
        if (s.ExpandedProjectIds.Count > 0)
            SidebarPanel.ApplyExpandedProjectIds(s.ExpandedProjectIds);
    }

    public void CaptureGeometry(SessionState s)
    {
        // 창 위치·크기: 최대화 상태면 RestoreBounds, 아니면 현재 위치·크기를 저장
        var rect = WindowState == WindowState.Maximized
            ? RestoreBounds
            : new Rect(Left, Top, ActualWidth, ActualHeight);
        // Left and Top can be NaN, and an empty RestoreBounds has a non-positive size. In those
        // cases the previously saved bounds are kept.
        if (!double.IsNaN(rect.Left) && !double.IsNaN(rect.Top) && rect.Width > 0 && rect.Height > 0)
        {
            s.WindowLeft = rect.Left;
            s.WindowTop = rect.Top;
            s.WindowWidth = rect.Width;
            s.WindowHeight = rect.Height;
        }
        // Minimized is saved as 0, so the next start never opens minimized.
        s.WindowState = WindowState == WindowState.Minimized ? 0 : (int)WindowState;

        // 너비만 저장, Height는 저장 안 함 (기본값 Auto 유지)
        double sidebarTrueWidth = SidebarColDef.Width.IsAbsolute
            ? SidebarColDef.Width.Value

            : SidebarColDef.ActualWidth;
        // Widths under 48 are not saved, matching the 48 lower bound on restore.
        if (sidebarTrueWidth >= 48)
            s.SidebarWidth = sidebarTrueWidth;

        double threadTrueWidth = ThreadColDef.Width.IsAbsolute
            ? ThreadColDef.Width.Value
            : ThreadColDef.ActualWidth;
        // Any positive width is saved, but on restore only 100–800 is accepted.
        if (threadTrueWidth > 0)
            s.ThreadWidth = threadTrueWidth;

        // 폴더·즐겨찾기·셸 패널 — 항상 고정폭(캡처된 넓이와 무관)
        s.FolderPanelWidth = OverlayPanelFixedWidth;
        s.FavoritesWidth = OverlayPanelFixedWidth;
        s.ShellPanelWidth = OverlayPanelFixedWidth;
        // Redmine 패널
        RedmineView.CapturePanelWidths(s);
    }

    /// <summary>
    /// (left, top, width, height) 창이 가상 화면 안에 충분히 들어오는지 검사합니다
    /// (이동·해상도 변경 후 복원 보호용).
    /// 가로로 60 이상, 상단 탭 영역(TabEdgeZone) 세로로 20 이상 겹치면 합격입니다.
    /// </summary>
    private static bool IsOnAnyScreen(double left, double top, double width, double height)
    {
        double vl = SystemParameters.VirtualScreenLeft;
        double vt = SystemParameters.VirtualScreenTop;
        double vr = vl + SystemParameters.VirtualScreenWidth;
        double vb = vt + SystemParameters.VirtualScreenHeight;

        // The window's top strip, TabEdgeZone high, is intersected with the virtual screen. With a
        // screen from 0 to 1920, a window at left 1880 overlaps by only 40, so the check fails.
        double l0 = Math.Max(left, vl), t0 = Math.Max(top, vt);
        double r0 = Math.Min(left + width, vr), b0 = Math.Min(top + TabEdgeZone, vb);
        return r0 - l0 >= 60 && b0 - t0 >= 20;
    }
}
