/*
 * Gives a ScrollViewer smooth vertical scrolling in two ways. When the attached IsEnabled flag is
 * true, each mouse-wheel notch moves a per-viewer target in the shared _lerps dictionary, and one
 * CompositionTarget.Rendering handler per viewer eases the real offset toward that target every
 * frame, then unhooks itself. AnimateTo and AnimateToHorizontal instead run a DoubleAnimation on
 * private attached offset properties. The change callbacks of those properties forward each
 * animated value to ScrollToVerticalOffset or ScrollToHorizontalOffset, because ScrollViewer's own
 * offset properties are read-only.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TalkRemind_WPF.Behaviors;

public static class SmoothScroll
{
    // ── WPF 애니메이션용 DP (ScrollViewer 에 애니메이션 걸기 위한 Attached Property) ──
    private static readonly DependencyProperty VerticalOffsetProperty =
        DependencyProperty.RegisterAttached("VerticalOffset", typeof(double),
            typeof(SmoothScroll), new PropertyMetadata(0.0, (d, e) =>
                (d as ScrollViewer)?.ScrollToVerticalOffset((double)e.NewValue)));

    private static readonly DependencyProperty HorizontalOffsetProperty =
        DependencyProperty.RegisterAttached("HorizontalOffset", typeof(double),
            typeof(SmoothScroll), new PropertyMetadata(0.0, (d, e) =>
                (d as ScrollViewer)?.ScrollToHorizontalOffset((double)e.NewValue)));

    // ── 마우스 휠 핸들러 등록용 Attached Property ─────────────────────
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool),
            typeof(SmoothScroll), new PropertyMetadata(false, OnIsEnabledChanged));

    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);
    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer sv) return;
        if ((bool)e.NewValue)
            sv.PreviewMouseWheel += OnPreviewMouseWheel;
        else
            sv.PreviewMouseWheel -= OnPreviewMouseWheel;
    }

    // 부모 요소로 휠 이벤트가 전달되지 않도록 Handled = true 로 항상 소비한다.
    //
    // 보간 방식: 애니메이션 없이 Rendering 이벤트에서 매 프레임 목표 위치를 향해 lerp.
    private sealed class LerpState
    {
        public double Target;
        public DateTime LastTick = DateTime.UtcNow;
    }

    private static readonly Dictionary<ScrollViewer, LerpState> _lerps = new();

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer sv) return;
        e.Handled = true;

        // Delta 양수(휠 위로) → 오프셋 감소
        double delta = e.Delta * 0.5;

        // A viewer that is already easing only gets its target moved, so quick successive notches
        // add up in one running handler rather than stacking handlers.
        if (_lerps.TryGetValue(sv, out var state))
        {
            // With Delta 120, delta is 60, so a target of 100 becomes 40; the result is clamped to
            // the range 0 to ScrollableHeight.
            state.Target = Clamp(state.Target - delta, 0, sv.ScrollableHeight);
            return;
        }

        state = new LerpState { Target = Clamp(sv.VerticalOffset - delta, 0, sv.ScrollableHeight) };
        _lerps[sv] = state;

        // The handler starts as null so the lambda can refer to itself and remove itself from
        // Rendering.
        EventHandler handler = null!;
        handler = (_, _) =>
        {
            if (!_lerps.TryGetValue(sv, out var s))
            {
                CompositionTarget.Rendering -= handler;
                return;
            }

            var now = DateTime.UtcNow;
            // Capping the frame gap at 50 ms keeps a stalled frame from producing one large jump.
            double dtMs = Math.Min((now - s.LastTick).TotalMilliseconds, 50.0);
            s.LastTick = now;

            double current   = sv.VerticalOffset;
            double remaining = s.Target - current;

            // The exponential step only shrinks the gap and never closes it, so the offset snaps
            // to the target within half a pixel and the dictionary entry is removed.
            if (Math.Abs(remaining) < 0.5)
            {
                sv.ScrollToVerticalOffset(s.Target);
                CompositionTarget.Rendering -= handler;
                _lerps.Remove(sv);
                return;
            }

            // factor ^ (dtMs/10) → 약 10ms 기준 factor 보정(60/120/144Hz 무관한 일관된 속도).
            const double Factor = 0.72;
            // At 10 ms the offset covers 28% of the remaining gap; at 20 ms it covers 1 - 0.5184 =
            // 48.16%, the same as two 10 ms frames, so the speed does not depend on the refresh
            // rate.
            double step = 1.0 - Math.Pow(Factor, dtMs / 10.0);
            sv.ScrollToVerticalOffset(current + step * remaining);
        };
        CompositionTarget.Rendering += handler;
    }

    // ── 프로그래매틱 스크롤 (코드에서 호출) ────────────
    private static readonly CubicEase _easeOut = new() { EasingMode = EasingMode.EaseOut };

    public static void AnimateTo(ScrollViewer sv, double target)
    {
        target = Clamp(target, 0, sv.ScrollableHeight);
        // The animation runs from the current offset to the clamped target over 260 ms with a
        // cubic ease-out.
        var anim = new DoubleAnimation(sv.VerticalOffset, target, new Duration(TimeSpan.FromMilliseconds(260)))
            { EasingFunction = _easeOut };
        sv.BeginAnimation(VerticalOffsetProperty, anim);
    }

    public static void AnimateToHorizontal(ScrollViewer sv, double target)
    {
        target = Clamp(target, 0, sv.ScrollableWidth);
        // A move of less than half a pixel starts no animation.
        if (Math.Abs(target - sv.HorizontalOffset) < 0.5) return;

        var anim = new DoubleAnimation(sv.HorizontalOffset, target, new Duration(TimeSpan.FromMilliseconds(220)))
            { EasingFunction = _easeOut };
        sv.BeginAnimation(HorizontalOffsetProperty, anim);
    }

    private static double Clamp(double v, double min, double max) =>
        v < min ? min : v > max ? max : v;
}
