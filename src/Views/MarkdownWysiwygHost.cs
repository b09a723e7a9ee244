using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TalkRemind_WPF.Views;

/// <summary>
/// Markdown editor placed as MdHost in MarkdownEditorView: a plain-text box over the markdown
/// source. It keeps the baseline text (last loaded or saved) and reports every edit as
/// (markdown, dirty) where dirty means the text differs from that baseline. Ctrl+S asks the page
/// to save.
/// </summary>
public class MarkdownWysiwygHost : UserControl, IDisposable
{
    private readonly TextBox _box;
    private readonly Border _toast;
    private readonly TextBlock _toastText;
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromMilliseconds(1600) };
    private string _baseline = "";
    private bool _suppress;
    private bool _readyRaised;

    public event Action<string, bool>? MarkdownChanged;
    public event Action<string>? BaselineReady;
    public event Action? SaveRequested;
    public event Action? EditorReady;

    /// <summary>A text box needs no start-up, so the editor is ready at once.</summary>
    public bool IsReady => true;

    public MarkdownWysiwygHost()
    {
        _box = new TextBox
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8),
            FontFamily = new FontFamily("Consolas, Malgun Gothic"),
            IsReadOnly = true
        };
        _box.SetResourceReference(ForegroundProperty, "TextBrush");
        _box.SetResourceReference(BackgroundProperty, "PanelBrush");
        _box.SetResourceReference(TextBox.CaretBrushProperty, "TextBrush");
        _box.TextChanged += (_, _) =>
        {
            if (!_suppress) MarkdownChanged?.Invoke(_box.Text, _box.Text != _baseline);
        };
        _box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                SaveRequested?.Invoke();
            }
        };

        _toastText = new TextBlock { Margin = new Thickness(12, 6, 12, 6) };
        _toastText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        _toast = new Border
        {
            Child = _toastText,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 16),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        _toast.SetResourceReference(Border.BackgroundProperty, "PanelSoftBrush");
        _toast.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
            fade.Completed += (_, _) => _toast.Visibility = Visibility.Collapsed;
            _toast.BeginAnimation(OpacityProperty, fade);
        };

        var grid = new Grid();
        grid.Children.Add(_box);
        grid.Children.Add(_toast);
        Content = grid;
    }

    public Task EnsureReadyAsync()
    {
        if (!_readyRaised)
        {
            _readyRaised = true;
            EditorReady?.Invoke();
        }
        return Task.CompletedTask;
    }

    /// <summary>Colours follow the theme's dynamic brushes, so a theme switch needs no extra work.</summary>
    public void ApplyTheme(string theme) { }

    /// <summary>
    /// With resetBaseline the text becomes the new baseline (BaselineReady); otherwise it is an
    /// edit against the current baseline (MarkdownChanged).
    /// </summary>
    public void SetMarkdown(string markdown, bool resetBaseline)
    {
        markdown ??= "";
        _suppress = true;
        try { _box.Text = markdown; }
        finally { _suppress = false; }
        _box.CaretIndex = 0;
        if (resetBaseline)
        {
            _baseline = markdown;
            BaselineReady?.Invoke(markdown);
        }
        else MarkdownChanged?.Invoke(markdown, markdown != _baseline);
    }

    public void SetEditable(bool editable) => _box.IsReadOnly = !editable;

    /// <summary>The current text becomes the baseline (after a save).</summary>
    public void MarkClean() => _baseline = _box.Text;

    public void FocusEditor()
    {
        _box.Focus();
        Keyboard.Focus(_box);
    }

    public void ShowToast(string text)
    {
        _toastText.Text = text;
        _toast.BeginAnimation(OpacityProperty, null);
        _toast.Opacity = 1;
        _toast.Visibility = Visibility.Visible;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    /// <summary>Picture of the editor as shown now (used for the page's swap animation).</summary>
    public Task<BitmapSource?> CaptureAsync()
    {
        if (ActualWidth < 1 || ActualHeight < 1) return Task.FromResult<BitmapSource?>(null);
        var dpi = VisualTreeHelper.GetDpi(this);
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        // Drawn through a brush so the control's offset inside its parent does not shift the picture.
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
            dc.DrawRectangle(new VisualBrush(this), null, new Rect(0, 0, ActualWidth, ActualHeight));
        bmp.Render(dv);
        bmp.Freeze();
        return Task.FromResult<BitmapSource?>(bmp);
    }

    public void Dispose() => _toastTimer.Stop();
}
