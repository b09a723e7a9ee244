using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace TalkRemind_WPF.Helpers;

/// <summary>
/// WebView2는 별도 HWND라 WPF의 Clip/부모 경계가 적용되지 않는다. 뷰가 조상 요소 밖으로
/// 삐져나온 부분(애니메이션·스크롤 중 가장자리)을 창 영역(SetWindowRgn)으로 잘라낸다.
/// </summary>
public static class WebViewEdgeClipper
{
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    private static readonly HashSet<FrameworkElement> _pending = new();

    /// <summary>레이아웃이 끝난 뒤 한 번만 클리핑을 다시 계산하도록 예약한다(같은 뷰의 중복 요청은 합침).</summary>
    public static void Schedule(FrameworkElement view)
    {
        if (!_pending.Add(view)) return;
        view.Dispatcher.BeginInvoke(() =>
        {
            _pending.Remove(view);
            Apply(view);
        }, DispatcherPriority.Loaded);
    }

    private static void Apply(FrameworkElement view)
    {
        if (view is not HwndHost host || host.Handle == IntPtr.Zero || !view.IsVisible) return;
        if (view.ActualWidth <= 0 || view.ActualHeight <= 0) return;
        try
        {
            // 뷰 좌표계에서 보이는 사각형 = 뷰 자신 ∩ 각 조상의 경계
            var visible = new Rect(0, 0, view.ActualWidth, view.ActualHeight);
            DependencyObject? cur = VisualTreeHelper.GetParent(view);
            while (cur is FrameworkElement parent && !visible.IsEmpty)
            {
                var bounds = parent.TransformToDescendant(view)
                    .TransformBounds(new Rect(0, 0, parent.ActualWidth, parent.ActualHeight));
                visible.Intersect(bounds);
                if (parent is Window) break;
                cur = VisualTreeHelper.GetParent(parent);
            }

            var dpi = VisualTreeHelper.GetDpi(view);
            IntPtr rgn = visible.IsEmpty
                ? CreateRectRgn(0, 0, 0, 0)
                : CreateRectRgn(
                    (int)Math.Floor(visible.Left * dpi.DpiScaleX),
                    (int)Math.Floor(visible.Top * dpi.DpiScaleY),
                    (int)Math.Ceiling(visible.Right * dpi.DpiScaleX),
                    (int)Math.Ceiling(visible.Bottom * dpi.DpiScaleY));
            // 성공하면 영역 핸들은 시스템 소유가 된다 — 실패했을 때만 직접 해제.
            if (SetWindowRgn(host.Handle, rgn, true) == 0) DeleteObject(rgn);
        }
        catch (Exception)
        {
        }
    }
}
