/*
 * Attached property that fills a TextBlock from a message string. A fenced code block becomes the
 * highlighted inlines that CodeHighlighter builds for the parsed language, and any other text
 * becomes one plain Run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TalkRemind_WPF.Behaviors;

public static class CodeBlockRenderer
{
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached(
            "Source", typeof(string), typeof(CodeBlockRenderer),
            new PropertyMetadata(null, OnSourceChanged));

    public static string GetSource(TextBlock tb) => (string)tb.GetValue(SourceProperty);
    public static void SetSource(TextBlock tb, string v) => tb.SetValue(SourceProperty, v);

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock tb) return;
        // Old inlines are removed first, so a null or empty value leaves the block blank.
        tb.Inlines.Clear();
        var raw = e.NewValue as string;
        if (string.IsNullOrEmpty(raw)) return;

        var parsed = CodeBlockParser.TryParse(raw);
        if (!parsed.IsCode)
        {
            tb.Inlines.Add(new Run(raw));
            return;
        }

        // Only the body between the fences is rendered. The fence lines and the language tag are
        // not shown.
        foreach (var inline in CodeHighlighter.BuildInlines(parsed.Body, parsed.Language))
            tb.Inlines.Add(inline);
    }
}
