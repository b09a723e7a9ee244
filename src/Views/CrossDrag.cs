using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TalkRemind_WPF.Views;

/// <summary>
/// 마우스를 잡은(capture) 채 드래그하는 동안 쓰는 도우미: 커서 아래 요소 찾기(다른 창 포함),
/// 놓을 대상 강조, 행 밀기. 커서는 화면 좌표로 읽으므로 캡처나 다른 창과 무관하다.
/// 요소 찾기는 히트 테스트가 아니라 배치 영역 기준이라, 드래그 중 IsHitTestVisible을 끈 요소도 찾는다.
/// </summary>
public static class CrossDrag
{
    private static HighlightAdorner? _highlight;

    /// <summary>Outlines one element at a time; null clears.</summary>
    public static void Highlight(FrameworkElement? el)
    {
        if (el != null && _highlight?.AdornedElement == el) return;
        ClearHighlight();
        if (el == null) return;
        var layer = AdornerLayer.GetAdornerLayer(el);
        if (layer == null) return;
        _highlight = new HighlightAdorner(el);
        layer.Add(_highlight);
    }

    public static void ClearHighlight()
    {
        if (_highlight == null) return;
        AdornerLayer.GetAdornerLayer(_highlight.AdornedElement)?.Remove(_highlight);
        _highlight = null;
    }

    /// <summary>False for a null element (a host window that is not there).</summary>
    public static bool CursorOver(FrameworkElement? el) => el != null && CursorPointIn(el) is { } p && Inside(el, p);

    /// <summary>The cursor in the element's coordinates; null when the element is not on screen.</summary>
    public static Point? CursorPointIn(FrameworkElement el)
    {
        if (!el.IsVisible || PresentationSource.FromVisual(el) == null || !GetCursorPos(out var pt)) return null;
        try { return el.PointFromScreen(new Point(pt.X, pt.Y)); }
        catch { return null; }
    }

    /// <summary>The cursor's Y in the element, NaN when the cursor is outside it.</summary>
    public static double CursorYIn(FrameworkElement el)
        => CursorPointIn(el) is { } p && Inside(el, p) ? p.Y : double.NaN;

    /// <summary>The last-drawn visible Border with that name under the cursor in the window.</summary>
    public static Border? BorderUnderCursor(Window win, string name)
        => Under<Border>(win, b => b.Name == name);

    /// <summary>The last-drawn visible Button under the cursor whose name is one of names (any name when none given).</summary>
    public static Button? ButtonUnderCursor(Window win, params string[] names)
        => Under<Button>(win, b => names.Length == 0 || names.Contains(b.Name));

    /// <summary>Slides the element vertically by y (animated) without changing layout.</summary>
    public static void ShiftY(FrameworkElement el, double y)
    {
        var t = Translate(el);
        t.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(y, TimeSpan.FromMilliseconds(120)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    public static void ResetShiftY(FrameworkElement el)
    {
        if (el.RenderTransform is not TranslateTransform t || t.IsFrozen) return;
        t.BeginAnimation(TranslateTransform.YProperty, null);
        t.Y = 0;
    }

    public static void AnimateMinHeight(FrameworkElement el, double from, double to)
        => el.BeginAnimation(FrameworkElement.MinHeightProperty,
            new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(160)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });

    private static TranslateTransform Translate(FrameworkElement el)
    {
        if (el.RenderTransform is TranslateTransform t && !t.IsFrozen) return t;
        // Any other transform (a hover offset, an identity) is replaced by a plain translation.
        var nt = new TranslateTransform();
        el.RenderTransform = nt;
        return nt;
    }

    private static bool Inside(FrameworkElement el, Point p)
        => p.X >= 0 && p.Y >= 0 && p.X <= el.ActualWidth && p.Y <= el.ActualHeight;

    private static T? Under<T>(Window? win, Func<T, bool> match) where T : FrameworkElement
    {
        if (win == null || CursorPointIn(win) is not { } p) return null;
        T? found = null;
        Walk(win);
        return found;

        void Walk(DependencyObject node)
        {
            int n = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < n; i++)
            {
                if (VisualTreeHelper.GetChild(node, i) is not UIElement child || !child.IsVisible) continue;
                if (child is T el && match(el) && CursorOver(el)) found = el;
                Walk(child);
            }
        }
    }

    private sealed class HighlightAdorner : Adorner
    {
        public HighlightAdorner(UIElement el) : base(el) { IsHitTestVisible = false; }

        protected override void OnRender(DrawingContext dc)
        {
            var brush = TryFindResource("PrimaryBrush") as Brush ?? Brushes.RoyalBlue;
            var fill = brush.Clone();
            fill.Opacity = 0.12;
            var r = new Rect(AdornedElement.RenderSize);
            r.Inflate(-1, -1);
            dc.DrawRoundedRectangle(fill, new Pen(brush, 2), r, 8, 8);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT pt);
}
