using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalkRemind_WPF.Views;

/// <summary>
/// 드래그 도우미. DoDrag는 OLE 드래그 동안 끌리는 요소의 반투명 고스트를 커서에 붙여 보여 준다.
/// CrossWindowGhost는 다른 창(스티키 노트 등) 위에서도 보이는 최상위 투명 창 고스트다.
/// </summary>
public static class DragHelper
{
    public static void DoDrag(DependencyObject source, object data, DragDropEffects effects)
    {
        using var ghost = source is FrameworkElement fe && fe.ActualWidth > 0 ? new CrossWindowGhost(fe, 0, 0, 0.7) : null;
        GiveFeedbackEventHandler follow = (_, _) => ghost?.MoveToMouse();
        if (source is UIElement ui) ui.GiveFeedback += follow;
        try
        {
            ghost?.MoveToMouse();
            DragDrop.DoDragDrop(source, data, effects);
        }
        catch (COMException) { }   // 드래그 중 OLE 실패 — 드롭 없음
        finally
        {
            if (source is UIElement u) u.GiveFeedback -= follow;
        }
    }

    /// <summary>
    /// The row is captured as an image into a click-through, non-activating topmost window that
    /// follows the cursor, keeping the point where the row was grabbed. While the ghost lives, the
    /// row itself is dimmed. visibleGroupCount of 2 or more draws a count badge at the bubble's X
    /// offset (widthHint) for a multi-bubble drag.
    /// </summary>
    public sealed class CrossWindowGhost : IDisposable
    {
        private Window? _window;
        private readonly FrameworkElement _row;
        private readonly object _rowOpacity;
        private readonly Point _grab;
        private bool _disposed;

        public CrossWindowGhost(FrameworkElement dragRow, int visibleGroupCount, double widthHint, double opacity)
        {
            _row = dragRow;
            _grab = Mouse.GetPosition(dragRow);
            var dpi = VisualTreeHelper.GetDpi(dragRow);
            int w = Math.Max(1, (int)Math.Ceiling(dragRow.ActualWidth * dpi.DpiScaleX));
            int h = Math.Max(1, (int)Math.Ceiling(dragRow.ActualHeight * dpi.DpiScaleY));
            var bmp = new RenderTargetBitmap(w, h, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            // The row is drawn through a VisualBrush so its own offset inside the parent is ignored.
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
                dc.DrawRectangle(new VisualBrush(dragRow), null, new Rect(0, 0, dragRow.ActualWidth, dragRow.ActualHeight));
            bmp.Render(dv);
            bmp.Freeze();

            var content = new Grid { Width = dragRow.ActualWidth, Height = dragRow.ActualHeight };
            content.Children.Add(new Image { Source = bmp, Opacity = opacity });
            if (visibleGroupCount >= 2)
            {
                var badge = new Border
                {
                    Background = (Brush?)dragRow.TryFindResource("PrimaryBrush") ?? Brushes.RoyalBlue,
                    CornerRadius = new CornerRadius(9),
                    MinWidth = 18, Height = 18, Padding = new Thickness(5, 0, 5, 0),
                    HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(Math.Max(0, widthHint - 6), 0, 0, 0),
                    Child = new TextBlock
                    {
                        Text = visibleGroupCount.ToString(), Foreground = Brushes.White, FontSize = 11,
                        FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                };
                content.Children.Add(badge);
            }

            _window = new Window
            {
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                ShowInTaskbar = false, ShowActivated = false, Topmost = true, ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight, IsHitTestVisible = false, Focusable = false,
                Content = content
            };
            _window.SourceInitialized += (_, _) =>
            {
                var hwnd = new WindowInteropHelper(_window).Handle;
                SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            };
            _rowOpacity = dragRow.ReadLocalValue(UIElement.OpacityProperty);
            dragRow.Opacity = 0.35;
            MoveToMouse();
            _window.Show();
        }

        public void MoveToMouse()
        {
            if (_window == null || !GetCursorPos(out var pt)) return;
            var source = PresentationSource.FromVisual(_row) ?? PresentationSource.FromVisual(_window);
            var dip = source?.CompositionTarget?.TransformFromDevice.Transform(new Point(pt.X, pt.Y)) ?? new Point(pt.X, pt.Y);
            _window.Left = dip.X - _grab.X;
            _window.Top = dip.Y - _grab.Y;
        }

        /// <summary>Closes the ghost window but leaves the row dimmed until Dispose.</summary>
        public void RemoveWindowOnly()
        {
            _window?.Close();
            _window = null;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            RemoveWindowOnly();
            if (_rowOpacity == DependencyProperty.UnsetValue) _row.ClearValue(UIElement.OpacityProperty);
            else _row.SetValue(UIElement.OpacityProperty, _rowOpacity);
        }

        private const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;

        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT pt);
}
