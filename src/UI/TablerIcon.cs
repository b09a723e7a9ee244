/*
 * Draws a named Geometry resource as a rounded 1.5-unit outline, scaled uniformly to fit the
 * control and centred in it. OnRender reads IconName and Stroke on each pass, and both are
 * registered with AffectsRender, so changing either redraws the icon. Nothing is drawn when the
 * resource is missing or not a Geometry, its bounds are empty, there is no brush, or the control
 * has no size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalkRemind_WPF.UI;

/// <summary>
/// 선(stroke) 아이콘. IconName은 앱 리소스의 Geometry 키(IconPlus, IconSearch…)이며,
/// 그 도형을 크기에 맞춰 균일하게 늘려 Stroke(없으면 Foreground)로 그린다.
/// </summary>
public class TablerIcon : Control
{
    public static readonly DependencyProperty IconNameProperty = DependencyProperty.Register(
        nameof(IconName), typeof(string), typeof(TablerIcon),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(TablerIcon),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public string IconName
    {
        get => (string)GetValue(IconNameProperty);
        set => SetValue(IconNameProperty, value);
    }

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    /// <summary>
    /// Asks for no space, so the icon's size comes entirely from Width, Height or the layout slot.
    /// </summary>
    protected override Size MeasureOverride(Size constraint) => new(0, 0);

    protected override void OnRender(DrawingContext dc)
    {
        // TryFindResource looks up the element tree and then in application resources; a key that
        // is not a Geometry draws nothing.
        if (string.IsNullOrEmpty(IconName) || TryFindResource(IconName) is not Geometry geometry) return;
        var brush = Stroke ?? Foreground;
        var bounds = geometry.Bounds;
        if (brush == null || bounds.IsEmpty || ActualWidth <= 0 || ActualHeight <= 0) return;

        const double thickness = 1.5;
        // Leaves half a pen width on each side so the stroke is not clipped.
        double w = Math.Max(ActualWidth - thickness, 1), h = Math.Max(ActualHeight - thickness, 1);
        // Example: a 24 by 24 control with bounds of 20 by 10 gives w = h = 22.5 and scale =
        // min(1.125, 2.25) = 1.125, so the shape becomes 22.5 by 11.25 and is offset by 0.75 and
        // 6.375. The 0.001 floor keeps a straight line of zero width or height from dividing by
        // zero.
        double scale = Math.Min(w / Math.Max(bounds.Width, 0.001), h / Math.Max(bounds.Height, 0.001));
        var transform = new TransformGroup();
        // Applied in order: move the corner of the bounds to the origin, scale, then centre.
        transform.Children.Add(new TranslateTransform(-bounds.X, -bounds.Y));
        transform.Children.Add(new ScaleTransform(scale, scale));
        transform.Children.Add(new TranslateTransform((ActualWidth - bounds.Width * scale) / 2, (ActualHeight - bounds.Height * scale) / 2));
        // The shared resource is never given a transform; only this copy is.
        var shape = geometry.Clone();
        shape.Transform = transform;
        var pen = new Pen(brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        dc.DrawGeometry(null, pen, shape);
    }
}
