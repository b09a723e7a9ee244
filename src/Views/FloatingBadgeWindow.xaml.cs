/*
 * A small floating badge window that never takes activation from other windows. Its size, opacity
 * and position come from SettingsService. It restores the saved position if enough of it is on
 * screen, and otherwise places itself near the bottom-right of the notification working area. A
 * left-button press followed by more than 4 units of movement drags the window and saves its new
 * position. A press and release without that movement calls App.PerformActivationToggle instead.
 * The mouse handlers share _isDragging to tell a drag from a click.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Animation;
using TalkRemind_WPF.Services;

using Point = System.Windows.Point;

namespace TalkRemind_WPF.Views
{
    public partial class FloatingBadgeWindow : Window
    {
        /// <summary>
        /// Set once movement passes the 4-unit threshold; OnMouseLeftButtonUp reads it to tell a
        /// click from a drag, then clears it.
        /// </summary>
        private bool _isDragging;
        private Point _dragStart;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Extended-style index, the no-activate style flag, the mouse-activation message and the
        /// reply that refuses activation.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WM_MOUSEACTIVATE = 0x0021;
        private const int MA_NOACTIVATE = 3;

        public FloatingBadgeWindow()
        {
            InitializeComponent();
            ApplySettings();
            Loaded += (s, e) => PositionWindow();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            // The style is ORed in once the HWND exists, keeping the other extended styles.
            // Clicking the badge then does not take focus from the foreground window.
            SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE);

            var source = System.Windows.Interop.HwndSource.FromHwnd(hwnd);
            // WndProc answers WM_MOUSEACTIVATE with MA_NOACTIVATE and leaves every other message
            // unhandled.
            source?.AddHook(WndProc);
        }

        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_MOUSEACTIVATE)
            {
                handled = true;
                return new IntPtr(MA_NOACTIVATE);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Called from the constructor, and callable again later. Before load it only applies size
        /// and opacity. After load it repositions when no saved coordinates exist or the current
        /// Left/Top is no longer sufficiently visible.
        /// </summary>
        public void ApplySettings()
        {
            var size = SettingsService.LoadBadgeSize();
            BadgeBorder.Width = size;
            BadgeBorder.Height = size;
            this.Opacity = SettingsService.LoadBadgeOpacity();

            if (!IsLoaded) return;

            var savedX = SettingsService.LoadBadgeX();
            var savedY = SettingsService.LoadBadgeY();
            // A negative saved coordinate is treated as no saved position.
            if (savedX < 0 || savedY < 0 || !IsSavedPositionVisible(Left, Top))
                PositionWindow();
        }

        private void PositionWindow()
        {
            var savedX = SettingsService.LoadBadgeX();
            var savedY = SettingsService.LoadBadgeY();
            if (savedX < 0 || savedY < 0 || !IsSavedPositionVisible(savedX, savedY))
            {
                var rect = MonitorHelper.GetNotificationWorkingArea();
                var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
                // Before layout ActualWidth is 0, so the width is estimated as badge size plus 16;
                // a size of 48 gives 64.
                var w = ActualWidth > 0 ? ActualWidth : SettingsService.LoadBadgeSize() + 16;
                // The working-area edges are divided by the DPI scale to convert them to WPF
                // units, then inset by the width plus 8. For example, Right 1920 at scale 1.5
                // gives 1280, so with width 64 Left becomes 1208. Top reuses the width as the
                // height because the badge is square.
                Left = (rect.Right / dpi.DpiScaleX) - w - 8;
                Top = (rect.Bottom / dpi.DpiScaleY) - w - 8;
            }
            else
            {
                Left = savedX;
                Top = savedY;
            }
        }

        /// <summary>
        /// Intersects a square of side badge size plus 16 with the virtual-screen bounds and
        /// requires at least 24 units of overlap on each axis. With a screen spanning 0 to 1920 and
        /// width 64, left 1900 leaves only 20 units visible, so the check returns false.
        /// </summary>
        private bool IsSavedPositionVisible(double left, double top)
        {
            var width = SettingsService.LoadBadgeSize() + 16;
            var virtualLeft = SystemParameters.VirtualScreenLeft;
            var virtualTop = SystemParameters.VirtualScreenTop;
            var virtualRight = virtualLeft + SystemParameters.VirtualScreenWidth;
            var virtualBottom = virtualTop + SystemParameters.VirtualScreenHeight;

            var visibleLeft = Math.Max(left, virtualLeft);
            var visibleTop = Math.Max(top, virtualTop);
            var visibleRight = Math.Min(left + width, virtualRight);
            var visibleBottom = Math.Min(top + width, virtualBottom);

            return (visibleRight - visibleLeft) >= 24 && (visibleBottom - visibleTop) >= 24;
        }

        // ── 드래그 ──────────────────────────────────────────
        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Each press starts undecided; only later movement can turn it into a drag.
            _isDragging = false;
            _dragStart = e.GetPosition(this);
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Once a drag has started, further moves are ignored.
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || _isDragging) return;

            var pos = e.GetPosition(this);
            if (Math.Abs(pos.X - _dragStart.X) > 4 || Math.Abs(pos.Y - _dragStart.Y) > 4)
            {
                _isDragging = true;
                // DragMove returns only when the button is released, so the saved Left/Top is the
                // final dropped position.
                DragMove();
                SettingsService.SaveBadgeX(Left);
                SettingsService.SaveBadgeY(Top);
            }
        }

        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // A press and release without dragging counts as a click.
            if (!_isDragging)
                (System.Windows.Application.Current as App)?.PerformActivationToggle();
            _isDragging = false;
        }

        // ── 호버 오버레이 ───────────────────────────────────
        protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            // Hover fades the overlay in over 150 ms, always starting from fully transparent;
            // leaving fades it back out.
            var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
            HoverOverlay.BeginAnimation(OpacityProperty, anim);
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            var anim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
            HoverOverlay.BeginAnimation(OpacityProperty, anim);
        }
    }
}
