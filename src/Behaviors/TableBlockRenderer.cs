/*
 * Rebuilds a Grid from a fenced sheet block whenever the attached Source property changes. The
 * text goes through TableBlockParser, which gives one column per cell of the first row and one
 * grid row per parsed row. Each cell becomes a wrapping TextBlock inside a Border, placed at its
 * row and column. Sizes come from the parsed width and height lists, with Auto where none is
 * given. Brushes are resource references, so they follow theme changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalkRemind_WPF.Behaviors;

/// <summary>
/// ```sheet 블록을 Grid 칸(TextBlock + 테두리)으로 그린다. 열 너비/행 높이는 #sz 메타를 따르고,
/// 강조(hl:r/c)는 첫 행/첫 열을 굵게 표시한다.
/// </summary>
public static class TableBlockRenderer
{
    /// <summary>Source 가 바뀔 때마다 칸을 새로 만든다 (말풍선 템플릿 바인딩용).</summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached("Source", typeof(string), typeof(TableBlockRenderer),
            new PropertyMetadata(null, (d, e) => { if (d is Grid g) Build(g, e.NewValue as string ?? ""); }));

    public static string GetSource(Grid grid) => (string)grid.GetValue(SourceProperty);
    public static void SetSource(Grid grid, string content) => grid.SetValue(SourceProperty, content);

    /// <summary>
    /// Children and both definition lists are cleared first, so each rebuild starts from scratch;
    /// content that is not a table leaves the grid empty.
    /// </summary>
    private static void Build(Grid grid, string content)
    {
        grid.Children.Clear();
        grid.RowDefinitions.Clear();
        grid.ColumnDefinitions.Clear();
        var t = TableBlockParser.TryParse(content);
        if (!t.IsTable) return;
        // The first row fixes the column count, and an empty row list gives no columns.
        int cols = t.Rows.Length > 0 ? t.Rows[0].Length : 0;
        // A fixed width is used only when the list has an entry for this column and that entry
        // holds a value; for widths [120, null] the first column is 120 px and the second is Auto.
        for (int c = 0; c < cols; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = c < t.ColWidths.Length && t.ColWidths[c] is double w ? new GridLength(w) : GridLength.Auto
            });
        for (int r = 0; r < t.Rows.Length; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = r < t.RowHeights.Length && t.RowHeights[r] is double h ? new GridLength(h) : GridLength.Auto
            });
            for (int c = 0; c < t.Rows[r].Length; c++)
            {
                // With HighlightRow every cell of row 0 is SemiBold, and with HighlightCol every
                // cell of column 0; both can apply at once.
                var text = new TextBlock
                {
                    Text = t.Rows[r][c],
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(6, 3, 6, 3),
                    FontWeight = (t.HighlightRow && r == 0) || (t.HighlightCol && c == 0) ? FontWeights.SemiBold : FontWeights.Normal,
                };
                text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                // Each cell draws only its right and bottom edges and drops them on the last
                // column and last row, so only the dividing lines between cells appear.
                var cell = new Border
                {
                    BorderThickness = new Thickness(0, 0, c < cols - 1 ? 1 : 0, r < t.Rows.Length - 1 ? 1 : 0),
                    Child = text,
                };
                cell.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }
    }
}
