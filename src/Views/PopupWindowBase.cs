/*
 * Base class for popup windows that slide and fade into the bottom-right corner of the
 * notification work area. Windows that reserve the bottom slot join a static list when loaded and
 * leave it when closed, raising ReservedChanged each time. Every other popup positions itself
 * above the total height of that list. Subclasses can also animate their vertical position or fade
 * out before closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;

namespace TalkRemind_WPF.Views;

public abstract class PopupWindowBase : Window
{
    /// <summary>
    /// Adds a 4-unit gap to each loaded reserving window. Heights of 120 and 80 give 212.
    /// </summary>
    public static double ReservedBottomHeight =>
        _reserving.Where(w => w.IsLoaded).Sum(w => w.ActualHeight + 4);

    public static event Action? ReservedChanged;

    protected virtual bool ReservesBottomSlot => false;

    /// <summary>
    /// Shared by every popup instance. Membership is managed only by the Loaded and Closed handlers
    /// below.
    /// </summary>
    private static readonly List<PopupWindowBase> _reserving = [];

    protected PopupWindowBase()
    {
        Loaded += (_, _) => AnimateIn();
        // Registered after AnimateIn, so a reserving window positions itself before it joins the
        // list.
        Loaded += (_, _) =>
        {
            if (!ReservesBottomSlot) return;
            _reserving.Add(this);
            ReservedChanged?.Invoke();
        };
        Closed += (_, _) =>
        {
            // Remove is false for windows that never reserved, so only real changes raise the
            // event.
            if (_reserving.Remove(this))
                ReservedChanged?.Invoke();
        };
    }

    private void AnimateIn()
    {
        PositionBottomRight();

        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
        BeginAnimation(OpacityProperty, fadeIn);

        // The slide only happens when the subclass sets a TranslateTransform. The window starts 30
        // units lower and eases up.
        if (RenderTransform is System.Windows.Media.TranslateTransform tt)
        {
            tt.Y = 30;
            tt.BeginAnimation(
                System.Windows.Media.TranslateTransform.YProperty,
                new DoubleAnimation(30, 0, TimeSpan.FromMilliseconds(240))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                        { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                });
        }
    }

    private void PositionBottomRight()
    {
        var workArea = Services.MonitorHelper.GetNotificationWorkingArea();

        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        var dpiScaleX = dpi.DpiScaleX;
        var dpiScaleY = dpi.DpiScaleY;

        // Forces a layout pass so ActualHeight is measured before the window is positioned.
        UpdateLayout();
        var w = ActualWidth > 0 ? ActualWidth : Width;
        var h = ActualHeight;

        // Divides by the DPI scale to turn work-area pixels into WPF units. A right edge of 2880
        // at scale 1.5 with width 360 gives Left 1560.
        Left = workArea.Right / dpiScaleX - w;
        Top = workArea.Bottom / dpiScaleY - h + 1;

        if (!ReservesBottomSlot)
            Top -= ReservedBottomHeight;
    }

    public void ShiftUp(double pixels)
    {
        var anim = new DoubleAnimation(Top, Top - pixels, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase
                { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        anim.Completed += (_, _) => Top -= pixels;
        BeginAnimation(TopProperty, anim);
    }

    public void AnimateTo(double targetTop)
    {
        var anim = new DoubleAnimation(Top, targetTop, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase
                { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        anim.Completed += (_, _) => Top = targetTop;
        // The completion handler also writes the target as the local Top value.
        BeginAnimation(TopProperty, anim);
    }

    public void CloseWithAnimation()
    {
        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase
                { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
        };
        // Closes only after the fade finishes. Closing then runs the Closed handler, which
        // releases any reserved slot.
        fadeOut.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fadeOut);
    }
}
