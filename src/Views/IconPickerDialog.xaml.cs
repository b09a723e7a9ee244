/*
 * A modal picker that returns an icon key and an optional palette colour. The constructor builds
 * one button per icon key and one per palette colour, plus a leading default swatch whose value is
 * null. Each click only updates _icon or _color and calls Refresh, which repaints every button
 * from that state. Show filters the incoming colour and either sets an owner or centres the window
 * on screen. It hands back both fields only when the dialog closes with OK.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TalkRemind_WPF.Views;

/// <summary>프로젝트·폴더의 아이콘(Icon* 지오메트리 키)과 색상(팔레트의 hex)을 고르는 창.</summary>
public partial class IconPickerDialog : Window
{
    /// <summary>
    /// Each entry is a resource key. A key with no matching resource gives a button with an empty
    /// path, because the lookup goes through TryFindResource.
    /// </summary>
    private static readonly string[] Icons =
    [
        "IconBox", "IconBoxes", "IconFolder", "IconFolderOpen", "IconArchive", "IconFile", "IconFileText",
        "IconMessageSquare", "IconStar", "IconBell", "IconCalendar", "IconClock", "IconDatabase", "IconServer",
        "IconGlobe", "IconTerminal", "IconWrench", "IconSettings", "IconZap", "IconHash", "IconImage",
        "IconPalette", "IconStickyNote", "IconClipboard", "IconCloud", "IconSun", "IconUserRound", "IconPin",
    ];

    /// <summary>
    /// Show treats any colour outside this list as the default, so only colours listed here can
    /// come back as chosen.
    /// </summary>
    private static readonly string[] Colors =
        ["#EF4444", "#F97316", "#EAB308", "#22C55E", "#14B8A6", "#3B82F6", "#6366F1", "#A855F7", "#EC4899", "#64748B"];

    /// <summary>고를 수 있는 색상들. 저장된 색이 여기 없으면 호출자가 기본색으로 취급한다.</summary>
    public static IReadOnlyCollection<string> ValidHexColors { get; } = Colors;

    /// <summary>
    /// This is the current selection, which Show reads after the dialog closes.
    /// </summary>
    private string _icon;
    /// <summary>
    /// null means the default colour, which the dialog draws with the theme text brush.
    /// </summary>
    private string? _color;

    private IconPickerDialog(string icon, string? color, string label)
    {
        InitializeComponent();
        _icon = icon;
        _color = color;
        Title = label;
        TitleText.Text = label;
        foreach (var key in Icons)
        {
            var btn = new Button
            {
                Tag = key, Width = 34, Height = 34, Margin = new Thickness(2), Cursor = Cursors.Hand,
                BorderThickness = new Thickness(1), Background = Brushes.Transparent,
                Content = new Path { Data = TryFindResource(key) as Geometry, Style = TryFindResource("LucideIcon") as Style, Width = 16, Height = 16 },
            };
            // The foreach variable is captured fresh on each iteration, so each button sets its
            // own key.
            btn.Click += (_, _) => { _icon = key; Refresh(); };
            IconPanel.Children.Add(btn);
        }
        // 첫 칸은 "기본색"(null)
        foreach (var hex in new string?[] { null }.Concat(Colors))
        {
            // The Tag holds the hex string or null. Refresh compares it with _color to outline the
            // chosen swatch.
            var btn = new Button
            {
                Tag = hex, Width = 26, Height = 26, Margin = new Thickness(3), Cursor = Cursors.Hand, BorderThickness = new Thickness(2),
                ToolTip = hex ?? "기본",
            };
            // Palette strings are parsed straight into colours. The null swatch instead follows
            // the TextMutedBrush resource, so it tracks the theme.
            if (hex != null) btn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            else btn.SetResourceReference(BackgroundProperty, "TextMutedBrush");
            btn.Click += (_, _) => { _color = hex; Refresh(); };
            ColorPanel.Children.Add(btn);
        }
        Refresh();
    }

    private void Refresh()
    {
        // Every icon is stroked in the chosen colour, so the grid previews the result. With no
        // colour it uses TextBrush, and Gray if that resource is missing.
        Brush stroke = _color != null
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(_color))
            : (TryFindResource("TextBrush") as Brush ?? Brushes.Gray);
        foreach (Button b in IconPanel.Children)
        {
            // The selected icon gets a PrimaryBrush outline, and the selected swatch below gets
            // TextBrush. If the resource is not found, the border brush is null and nothing is
            // drawn.
            var selected = (string)b.Tag == _icon;
            ((Path)b.Content).Stroke = stroke;
            b.BorderBrush = selected ? TryFindResource("PrimaryBrush") as Brush : Brushes.Transparent;
        }
        foreach (Button b in ColorPanel.Children)
            b.BorderBrush = (string?)b.Tag == _color ? TryFindResource("TextBrush") as Brush : Brushes.Transparent;
    }

    /// <summary>취소하면 null. 색은 팔레트 밖의 값이 들어오면 "기본"(null)로 시작한다.</summary>
    public static (string icon, string? color)? Show(string icon, string? color, string label)
    {
        // A colour that is not in the palette starts the picker on default (null). Pressing OK
        // without touching the colours then returns null.
        var dlg = new IconPickerDialog(icon, color != null && Colors.Contains(color) ? color : null, label);
        // The dialog takes an owner only when the main window is loaded and is not this dialog;
        // otherwise it centres on screen.
        if (Application.Current.MainWindow is { IsLoaded: true } main && main != dlg) dlg.Owner = main;
        else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The OK and Cancel handlers set DialogResult, which ends ShowDialog. Any result other
        // than true, including closing the window, gives null.
        return dlg.ShowDialog() == true ? (dlg._icon, dlg._color) : null;
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void Header_DragMove(object sender, MouseButtonEventArgs e) => WindowDrag.StartFromHeader(sender as FrameworkElement, e);
}
