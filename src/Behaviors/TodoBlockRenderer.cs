using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Behaviors;

/// <summary>
/// كرت ToDo بصري: يبني رأساً + عناصر بصندوق اختيار أصلي
/// ويحدّث نص الرسالة الأصلي عبر ToggleCommand عند التبديل.
/// </summary>
public static class TodoBlockRenderer
{
    /// <summary>
    /// Raw message text, and each change triggers a full rebuild of the panel.
    /// </summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached("Source", typeof(string), typeof(TodoBlockRenderer),
            new PropertyMetadata(null, OnSourceChanged));

    /// <summary>
    /// This property has no change callback because the command is read only when a checkbox is
    /// clicked, so swapping it never rebuilds the card.
    /// </summary>
    public static readonly DependencyProperty ToggleCommandProperty =
        DependencyProperty.RegisterAttached("ToggleCommand", typeof(ICommand), typeof(TodoBlockRenderer),
            new PropertyMetadata(null));

    /// <summary>
    /// Marks the whole card as done, which strikes through the title and stops the checkboxes from
    /// taking clicks. It shares the rebuild callback with Source.
    /// </summary>
    public static readonly DependencyProperty IsCheckedProperty =
        DependencyProperty.RegisterAttached("IsChecked", typeof(bool), typeof(TodoBlockRenderer),
            new PropertyMetadata(false, OnSourceChanged));

    /// <summary>
    /// Base text size, 13 by default, that the checkbox size is scaled from. Changing it also
    /// rebuilds the card.
    /// </summary>
    public static readonly DependencyProperty FontSizeSourceProperty =
        DependencyProperty.RegisterAttached("FontSizeSource", typeof(double), typeof(TodoBlockRenderer),
            new PropertyMetadata(13.0, OnSourceChanged));

    public static string GetSource(StackPanel p) => (string)p.GetValue(SourceProperty);
    public static void SetSource(StackPanel p, string v) => p.SetValue(SourceProperty, v);
    public static ICommand? GetToggleCommand(StackPanel p) => (ICommand?)p.GetValue(ToggleCommandProperty);
    public static void SetToggleCommand(StackPanel p, ICommand? v) => p.SetValue(ToggleCommandProperty, v);
    public static bool GetIsChecked(StackPanel p) => (bool)p.GetValue(IsCheckedProperty);
    public static void SetIsChecked(StackPanel p, bool v) => p.SetValue(IsCheckedProperty, v);
    public static double GetFontSizeSource(StackPanel p) => (double)p.GetValue(FontSizeSourceProperty);
    public static void SetFontSizeSource(StackPanel p, double v) => p.SetValue(FontSizeSourceProperty, v);

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only StackPanel hosts are handled. Old rows are cleared before parsing, so text that
        // isn't a to-do leaves the panel empty.
        if (d is not StackPanel panel) return;
        panel.Children.Clear();
        var parsed = TodoBlockParser.TryParse(GetSource(panel));
        if (!parsed.IsTodo) return;

        // حجم صندوق الاختيار بالنسبة لحجم الخط المصدر.
        double boxFont = Math.Ceiling(GetFontSizeSource(panel) * 18.0 / 13.0);
        bool done = GetIsChecked(panel);

        // الرأس: العنوان + العدّاد
        if (parsed.Title.Length > 0 || parsed.Items.Length > 0)
        {
            // The header exists only when there is a title or at least one item. Its bottom margin
            // of 7 separates it from the item rows only when rows follow.
            var head = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, parsed.Items.Length > 0 ? 7 : 0),
            };
            if (parsed.Title.Length > 0)
            {
                var run = new Run(parsed.Title) { FontWeight = FontWeights.SemiBold };
                if (done) run.TextDecorations = TextDecorations.Strikethrough;
                head.Inlines.Add(run);
            }
            if (parsed.Items.Length > 0)
            {
                // The counter compares done items with all items, so 1 of 3 done reads "1/3". It
                // gets two leading spaces only when a title comes before it.
                int c = parsed.Items.Count(i => i.Done);
                var count = new Run((parsed.Title.Length > 0 ? "  " : "") + $"{c}/{parsed.Items.Length}");
                count.SetResourceReference(Run.ForegroundProperty, "TextMutedBrush");
                head.Inlines.Add(count);
            }
            head.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            panel.Children.Add(head);
        }

        // العناصر: صندوق + رقم + نص
        for (int idx = 0; idx < parsed.Items.Length; idx++)
        {
            var item = parsed.Items[idx];
            // Each iteration gets its own copy because the for variable idx is shared by every
            // iteration. A handler that captured idx directly would see its final value.
            int capturedIndex = idx;
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Tag carries boxFont, which is the source size scaled by 18/13 and rounded up. A
            // source size of 13 gives 18, and 15 gives ceil(20.77) = 21.
            var cb = new CheckBox
            {
                IsChecked = item.Done,
                Margin = new Thickness(0, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                IsTabStop = false,
                // عند اكتمال الكرت: العرض للقراءة فقط — بلا نقر
                IsHitTestVisible = !done,
                Tag = boxFont,
            };
            cb.SetResourceReference(FrameworkElement.StyleProperty, "ModernCheckBox");
            cb.Click += (_, args) =>
            {
                // Marking the Click handled stops it from bubbling further. The checkbox has
                // already flipped itself by the time Click fires, so when TryToggle fails the box
                // is set back to the state parsed for this render.
                args.Handled = true;
                if (!TryToggle(panel, capturedIndex))
                    cb.IsChecked = item.Done; // تعذّر التبديل: تراجع البصري
            };
            Grid.SetColumn(cb, 0);
            row.Children.Add(cb);

            // The number is 1-based for display, while TryToggle receives the 0-based index.
            var number = new TextBlock
            {
                Text = $"{idx + 1}.",
                MinWidth = 16,
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            number.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            Grid.SetColumn(number, 1);
            row.Children.Add(number);

            var text = new TextBlock
            {
                Text = item.Text,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Top,
            };
            // Done items use the muted brush. These are dynamic resource references, so theme
            // brush changes apply without a rebuild.
            if (item.Done)
                text.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            else
                text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            Grid.SetColumn(text, 2);
            row.Children.Add(text);

            panel.Children.Add(row);
        }
    }

    /// <summary>
    /// يبدّل العنصر <paramref name="index"/> ضمن نص الرسالة الأصلي ويرفعه للأمر.
    /// يُرجع true عند النجاح.
    /// </summary>
    private static bool TryToggle(StackPanel panel, int index)
    {
        // Returns false without a MemoMessage data context that has a non-empty id, because the
        // command argument needs that id.
        if (panel.DataContext is not MemoMessage msg || string.IsNullOrEmpty(msg.Id)) return false;
        var newRaw = TodoBlockParser.ToggleItem(msg.Content, index);
        // A null from ToggleItem means the item couldn't be toggled in the current content, and
        // nothing is changed.
        if (newRaw == null) return false;
        var cmd = GetToggleCommand(panel);
        // The argument is an (Id, Content) tuple, the same shape as EditMemoCommand's parameter in
        // IRoomVm.
        var arg = (msg.Id, newRaw);
        if (cmd == null || !cmd.CanExecute(arg)) return false;
        // Content is written only after every check passes and before Execute, so the message
        // shows the new state at once. A false return from any earlier step leaves it untouched.
        msg.Content = newRaw;     // فوري تفاؤلياً؛ الأمر يُثبته
        cmd.Execute(arg);
        return true;
    }
}
