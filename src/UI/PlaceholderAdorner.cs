using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace TalkRemind_WPF.UI;

/// <summary>
/// TextBox가 비어 있을 때 보이는 안내(placeholder). 첨부 속성 값은 요소(예: Border+TextBlock)나 문자열.
/// 장식 레이어(AdornerLayer)에 그려지므로 TextBox 배치에 영향을 주지 않고 클릭도 통과한다.
/// </summary>
public sealed class PlaceholderAdorner : Adorner
{
    public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached(
        "Placeholder", typeof(object), typeof(PlaceholderAdorner), new PropertyMetadata(null, OnPlaceholderChanged));

    public static object GetPlaceholder(DependencyObject o) => o.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(DependencyObject o, object v) => o.SetValue(PlaceholderProperty, v);

    private readonly UIElement _content;

    private PlaceholderAdorner(TextBox box, UIElement content) : base(box)
    {
        _content = content;
        IsHitTestVisible = false;
        AddVisualChild(content);
    }

    private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;
        box.Loaded -= Box_Changed;
        box.TextChanged -= Box_Changed;
        box.IsVisibleChanged -= Box_VisibleChanged;
        box.Loaded += Box_Changed;
        box.TextChanged += Box_Changed;
        box.IsVisibleChanged += Box_VisibleChanged;
        if (box.IsLoaded) Update(box);
    }

    private static void Box_Changed(object sender, RoutedEventArgs e) => Update((TextBox)sender);
    private static void Box_VisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => Update((TextBox)sender);

    /// <summary>Adds the adorner while the box is empty and removes it once text is typed.</summary>
    private static void Update(TextBox box)
    {
        var layer = AdornerLayer.GetAdornerLayer(box);
        if (layer == null) return;
        var existing = layer.GetAdorners(box)?.OfType<PlaceholderAdorner>().FirstOrDefault();
        if (box.Text.Length > 0 || GetPlaceholder(box) is not { } value)
        {
            if (existing != null) layer.Remove(existing);
            return;
        }
        // The layer outlives a hidden panel, so the placeholder is hidden along with its box.
        if (existing != null) { existing.Visibility = box.IsVisible ? Visibility.Visible : Visibility.Collapsed; return; }
        var content = value as UIElement ?? new TextBlock { Text = value.ToString(), Foreground = Brushes.Gray };
        // A placeholder element is a visual child of one adorner at a time.
        if (VisualTreeHelper.GetParent(content) is PlaceholderAdorner old) old.RemoveVisualChild(content);
        layer.Add(new PlaceholderAdorner(box, content) { Visibility = box.IsVisible ? Visibility.Visible : Visibility.Collapsed });
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _content;

    protected override Size MeasureOverride(Size constraint)
    {
        _content.Measure(AdornedElement.RenderSize);
        return AdornedElement.RenderSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Left-aligned at the text start and centred vertically in the box.
        var box = (TextBox)AdornedElement;
        var left = box.Padding.Left + box.BorderThickness.Left + 2;
        var top = Math.Max(0, (finalSize.Height - _content.DesiredSize.Height) / 2);
        _content.Arrange(new Rect(left, top, Math.Max(0, finalSize.Width - left), _content.DesiredSize.Height));
        return finalSize;
    }
}
