/*
 * Shows a modal color picker built from the Colors table. Each entry becomes a swatch button.
 * Clicking one stores its key and closes the dialog with a true result. Show returns that key, or
 * null if the dialog is cancelled or closed. The entry with an empty key is drawn with theme
 * brushes and a text label instead of fixed colors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalkRemind_WPF.Views;

public partial class ColorPickerPopup : Window
{
    /// <summary>
    /// Each entry holds a key, a tooltip name, and background and border hex colors. The first
    /// entry uses empty strings and stands for the default swatch.
    /// </summary>
    private static readonly (string Key, string Name, string Bg, string Border)[] Colors =
    {
        ("",       "기본",  "",         ""),
        ("yellow", "노랑",  "#FFFDE7",  "#E8D44D"),
        ("orange", "주황",  "#FFF3E0",  "#FFB74D"),
        ("pink",   "분홍",  "#FCE4EC",  "#F48FB1"),
        ("green",  "초록",  "#E8F5E9",  "#81C784"),
        ("blue",   "파랑",  "#E3F2FD",  "#64B5F6"),
        ("purple", "보라",  "#EDE7F6",  "#9575CD"),
    };

    private string? _result;

    private ColorPickerPopup() { InitializeComponent(); BuildSwatches(); }

    public static string? Show(Window owner)
    {
        var dlg = new ColorPickerPopup { Owner = owner };
        dlg.ShowDialog();
        // A cancelled dialog leaves _result null. Picking the default swatch returns "", so
        // callers can tell the two cases apart.
        return dlg._result;
    }

    private void BuildSwatches()
    {
        foreach (var (key, name, bg, border) in Colors)
        {
            // Each iteration's key is copied into a local so every click handler returns its own
            // swatch's key.
            var capturedKey = key;
            var btn = new Button
            {
                Width = 42, Height = 42,
                Margin = new Thickness(4),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = name,
                Template = MakeSwatch(bg, border),
            };
            // Setting DialogResult closes the dialog right after the key is stored.
            btn.Click += (_, _) => { _result = capturedKey; DialogResult = true; };
            ColorPanel.Children.Add(btn);
        }
    }

    /// <summary>
    /// Builds a template that swaps the button's normal look for a rounded box with a 2-pixel
    /// border. The swatch has no other visual parts.
    /// </summary>
    private ControlTemplate MakeSwatch(string bg, string border)
    {
        var tmpl = new ControlTemplate(typeof(Button));
        var border2 = new System.Windows.FrameworkElementFactory(typeof(Border));
        border2.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border2.SetValue(Border.BorderThicknessProperty, new Thickness(2));

        // An empty background means the default entry. Resource references tie it to the
        // PanelBrush, LineBrush and TextMutedBrush resources, and a small label is added.
        if (string.IsNullOrEmpty(bg))
        {
            border2.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
            border2.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            var noneText = new System.Windows.FrameworkElementFactory(typeof(TextBlock));
            noneText.SetValue(TextBlock.TextProperty, "기본");
            noneText.SetValue(TextBlock.FontSizeProperty, 10.0);
            noneText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            noneText.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            noneText.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border2.AppendChild(noneText);
        }
        else
        {
            // Both hex strings are parsed into Colors and wrapped in solid brushes.
            border2.SetValue(Border.BackgroundProperty,
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg)));
            border2.SetValue(Border.BorderBrushProperty,
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(border)));
        }

        tmpl.VisualTree = border2;
        return tmpl;
    }

    private void Header_DragMove(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { if (e.ClickCount == 1) DragMove(); }

    /// <summary>
    /// Closing without setting _result makes Show return null.
    /// </summary>
    private void CancelBtn_Click(object sender, RoutedEventArgs e) => Close();
}
