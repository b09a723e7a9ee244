/*
 * Lets the user add, rename, recolor and delete tags through TagService, with a palette of preset
 * colors. One name box and one color selection serve both adding and editing. _editingItem
 * switches the Add button between creating a tag and updating an existing one. _selectedColor
 * holds the chosen color between palette clicks and the button press.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views;

public partial class TagManagerDialog : Window
{
    /// <summary>
    /// Null means the form adds a new tag; otherwise it is the tag whose changes the Add button
    /// saves.
    /// </summary>
    private TagItem? _editingItem;
    /// <summary>
    /// Matches the gray preset, so that swatch starts highlighted.
    /// </summary>
    private string _selectedColor = "#888888";

    private static readonly (string Hex, string Label)[] Presets =
    [
        ("#E53535", "빨강"), ("#EAB308", "노랑"), ("#22C55E", "초록"),
        ("#3399FF", "파랑"), ("#A78BFA", "보라"), ("#F97316", "주황"),
        ("#EC4899", "분홍"), ("#888888", "회색")
    ];

    public TagManagerDialog()
    {
        InitializeComponent();
        TagService.EnsureLoaded();
        BuildColorPalette();
        // Unlike the table dialog, Escape here closes the window.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    public static void Show(Window? owner = null)
    {
        new TagManagerDialog { Owner = owner ?? Application.Current.MainWindow }.ShowDialog();
    }

    private void BuildColorPalette()
    {
        ColorPalette.Children.Clear();
        foreach (var (hex, label) in Presets)
        {
            var swatch = BuildThemeSwatch(hex, label);
            var h = hex;
            swatch.MouseLeftButtonUp += (_, _) => SelectColor(h);
            ColorPalette.Children.Add(swatch);
        }
        // Applies the highlight for the current color once all swatches exist.
        SelectColor(_selectedColor);
    }

    private void SelectColor(string hex)
    {
        _selectedColor = hex;
        // Every child must be a Border whose Tag holds a color string, as BuildThemeSwatch makes
        // them.
        foreach (Border b in ColorPalette.Children)
        {
            var tag = (string)b.Tag!;
            // Colors are compared after parsing rather than as strings, so "#888888" and
            // "#FF888888" both count as the gray preset. A color matching no preset highlights
            // nothing, but _selectedColor still keeps it.
            var c1 = (Color)ColorConverter.ConvertFromString(tag);
            var c2 = (Color)ColorConverter.ConvertFromString(hex);
            b.BorderThickness = c1 == c2 ? new Thickness(1.5) : new Thickness(1);
            b.BorderBrush = c1 == c2
                ? (Brush)FindResource("PrimaryBrush")
                : (Brush)FindResource("LineBrush");
        }
    }

    private Border BuildThemeSwatch(string hex, string label)
    {
        var color = (Color)ColorConverter.ConvertFromString(hex);
        // The swatch shows its color twice: as a faint background at 20% opacity and as a solid
        // 12-pixel dot in the center.
        var border = new Border
        {
            Tag = hex,
            Width = 28, Height = 28,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(color) { Opacity = 0.2 },
            BorderBrush = (Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = Cursors.Hand,
            ToolTip = label
        };

        border.Child = new Ellipse
        {
            Width = 12, Height = 12,
            Fill = new SolidColorBrush(color),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        return border;
    }

    private void Header_DragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Typing clears the red error border that AddBtn_Click sets for an empty name.
        NameFrame.BorderBrush = (Brush)FindResource("LineBrush");
    }

    private void AddBtn_Click(object sender, RoutedEventArgs e)
    {
        // A name made only of whitespace trims to empty and is rejected.
        var name = NameBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            NameFrame.BorderBrush = (Brush)FindResource("DangerBrush");
            return;
        }

        if (_editingItem != null)
        {
            // After saving, the form goes back to add mode.
            TagService.Update(_editingItem, name, _selectedColor);
            _editingItem = null;
            AddBtnText.Text = "추가";
        }
        else
        {
            TagService.Add(new TagItem { Name = name, Color = _selectedColor });
        }

        // Clears the form back to an empty name and gray, whichever mode was used.
        NameBox.Text = "";
        SelectColor("#888888");
    }

    private void EditBtn_Click(object sender, RoutedEventArgs e)
    {
        // Each edit and delete button carries its TagItem in Tag; clicks from anything else are
        // ignored.
        if (sender is not Button btn || btn.Tag is not TagItem item) return;
        _editingItem = item;
        NameBox.Text = item.Name;
        SelectColor(item.Color);
        AddBtnText.Text = "저장";
        NameBox.Focus();
    }

    private void DeleteBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not TagItem item) return;
        TagService.Remove(item);
    }
}
