using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace TalkRemind_WPF.Services;

public static partial class ShellShortcutIconCatalog
{
    /// <summary>Preset id → icon geometry key of the app's resources; the OpenCode preset is drawn as text.</summary>
    private static readonly Dictionary<string, string> GeometryKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["terminal"] = "IconTerminal",
        ["server"] = "IconServer",
        ["database"] = "IconDatabase",
        ["globe"] = "IconGlobe",
        ["folder"] = "IconFolder",
        ["wrench"] = "IconWrench",
    };

    private static readonly Dictionary<(string, bool), ImageSource?> Cache = new();

    /// <summary>
    /// A frozen 24x24 drawing of the preset: dark strokes for light themes, light strokes when dark
    /// is true. Null for "" or unknown ids, or when the icon geometry is not found.
    /// </summary>
    public static ImageSource? GetImageSource(string? presetId, bool dark)
    {
        var id = NormalizePresetId(presetId);
        if (id.Length == 0) return null;
        if (Cache.TryGetValue((id, dark), out var cached)) return cached;

        var brush = dark ? Brushes.WhiteSmoke : new SolidColorBrush(Color.FromRgb(0x1F, 0x29, 0x37));
        Geometry? geometry;
        Drawing drawing;
        if (GeometryKeys.TryGetValue(id, out var key))
        {
            geometry = Application.Current?.TryFindResource(key) as Geometry;
            if (geometry == null) return null;
            drawing = new GeometryDrawing(null, new Pen(brush, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, geometry);
        }
        else
        {
            // OpenCode: a rounded square with "oc" in it.
            var text = new FormattedText("oc", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 12, brush, 1.0);
            geometry = text.BuildGeometry(new Point(12 - text.Width / 2, 12 - text.Height / 2));
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(null, new Pen(brush, 2), new RectangleGeometry(new Rect(1, 1, 22, 22), 5, 5)));
            group.Children.Add(new GeometryDrawing(brush, null, geometry));
            drawing = group;
        }
        var image = new DrawingImage(drawing);
        image.Freeze();
        Cache[(id, dark)] = image;
        return image;
    }
}
