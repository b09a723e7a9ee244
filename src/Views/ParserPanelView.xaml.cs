/*
 * Hosts eight developer tool tabs in one control: JWT, Base64, JSON and XML decoding or
 * formatting, a regex tester, a line diff, a small REST client, and an embedded spell checker.
 * Most tabs react to input changes, either at once or through a DispatcherTimer debounce, and
 * write results into TextBoxes or RichTextBoxes plus a shared status line and toast. Rewriting a
 * RichTextBox raises its own TextChanged, so the suppress flags (_updatingJwtInput,
 * _suppressRegexHighlight, _suppressDiffHighlight, _suppressParamSync) break those loops. REST
 * requests go through one static HttpClient. Saved requests load from the Supabase service the
 * first time the REST tab opens, and the query-parameter grid and the URL box are kept in sync in
 * both directions.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using TalkRemind_WPF.Behaviors;
using TalkRemind_WPF.Services;
using static TalkRemind_WPF.Services.SettingsService;

namespace TalkRemind_WPF.Views;

public partial class ParserPanelView : UserControl
{
    /// <summary>
    /// Raised by this control's close button and, through the constructor's forwarding, by the
    /// embedded spell tab's own close action; the handler decides what closing means.
    /// </summary>
    public event EventHandler? CloseRequested;
    /// <summary>
    /// Tab index 0–7 in the order JWT, Base64, JSON, XML, Regex, Diff, REST, Spell; it indexes the
    /// button array in UpdateTabIndicator, so it must stay inside that range.
    /// </summary>
    private int _activeTabIndex;
    /// <summary>
    /// True while JwtInput is being rebuilt in code, so the TextChanged those edits raise is
    /// ignored instead of re-entering the rebuild.
    /// </summary>
    private bool _updatingJwtInput;
    /// <summary>
    /// Owned by the newest toast; cancelling it makes an older ShowToast call return before its
    /// fade-out, so it cannot hide a newer message.
    /// </summary>
    private CancellationTokenSource? _toastCts;
    /// <summary>
    /// Tracks whether keyboard focus sits in a text input, so TryHandleEscape can first leave the
    /// input before Escape means anything else.
    /// </summary>
    private bool _inputFocused;
    /// <summary>
    /// One-shot flag: it skips the next focus gain and keeps the following focus loss from clearing
    /// _inputFocused.
    /// </summary>
    private bool _suppressFocusGain;
    /// <summary>
    /// Background for every search or regex hit; the alpha of 130 keeps the text underneath
    /// readable.
    /// </summary>
    private static readonly SolidColorBrush _matchBrush = new(Color.FromArgb(130, 255, 200, 0));
    /// <summary>
    /// Stronger background for the current search hit, painted over _matchBrush by SetActiveMatch
    /// and SetActiveRestMatch.
    /// </summary>
    private static readonly SolidColorBrush _matchActiveBrush = new(Color.FromArgb(230, 255, 140, 0));
    private static readonly FontFamily _fontConsolas = new("Consolas");
    private static readonly FontFamily _fontPretendard = new("pack://application:,,,/Fonts/#Pretendard");
    /// <summary>
    /// Ranges of the current payload search hits, in document order; only valid until
    /// JwtPayloadOutput is rebuilt.
    /// </summary>
    private readonly List<TextRange> _payloadMatches = [];
    /// <summary>
    /// Index into _payloadMatches of the highlighted hit; -1 means no current hit.
    /// </summary>
    private int _payloadMatchIndex = -1;
    /// <summary>
    /// Created on first use; each edit restarts it, so matching runs once typing pauses.
    /// </summary>
    private DispatcherTimer? _regexDebounce;
    private DispatcherTimer? _diffDebounce;
    /// <summary>
    /// Set while regex highlighting is painted, because changing a RichTextBox background raises
    /// TextChanged and would schedule another run.
    /// </summary>
    private bool _suppressRegexHighlight;
    /// <summary>
    /// Same role as _suppressRegexHighlight for the diff panes' paragraph backgrounds.
    /// </summary>
    private bool _suppressDiffHighlight;
    /// <summary>
    /// Low-alpha red for lines only on the left side of the diff.
    /// </summary>
    private static readonly SolidColorBrush _diffDelBrush = new(Color.FromArgb(45, 244, 63, 94));
    /// <summary>
    /// Low-alpha green for lines only on the right side of the diff.
    /// </summary>
    private static readonly SolidColorBrush _diffAddBrush = new(Color.FromArgb(45, 34, 197, 94));
    /// <summary>
    /// One client for all requests, with decompression of every supported encoding. Its own timeout
    /// is infinite because each send gets a 30-second CancellationTokenSource instead, which also
    /// serves the cancel button.
    /// </summary>
    private static readonly HttpClient _restClient = new(new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.All }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    /// <summary>
    /// 20 × 1024 × 1024 = 20,971,520 bytes; the read loop stops once the buffered body reaches this
    /// size.
    /// </summary>
    private const long RestMaxResponseBytes = 20L * 1024 * 1024;
    /// <summary>
    /// Non-null exactly while a request is in flight; RestSendBtn_Click uses it to turn the send
    /// button into a cancel button.
    /// </summary>
    private CancellationTokenSource? _restCts;
    /// <summary>
    /// Which response view is shown, so the copy button copies the matching cached text.
    /// </summary>
    private bool _restShowingHeaders;
    /// <summary>
    /// Full response body as formatted for display; copy and the body view use this rather than the
    /// RichTextBox, which may hold a truncated version.
    /// </summary>
    private string _restResponseText = "";
    /// <summary>
    /// Highlighter language passed to CodeHighlighter for the body: "json", "xml" or "code".
    /// </summary>
    private string _restResponseLang = "code";
    /// <summary>
    /// Response and content headers as "Name: value" lines, filled after each successful response.
    /// </summary>
    private string _restResponseHeadersText = "";
    /// <summary>
    /// Set before the first load starts so switching back to the REST tab never loads the cards
    /// again.
    /// </summary>
    private bool _restCardsLoaded;
    /// <summary>
    /// Pairs the stored row id used for update, delete and sort-order calls with the request data
    /// shown on a card.
    /// </summary>
    private record RestCard(string Id, RestStore.Item Item);
    /// <summary>
    /// Saved requests in display order; index i matches RestSavedCards.Items[i] after each
    /// RebuildRestCards.
    /// </summary>
    private readonly List<RestCard> _restCards = [];
    /// <summary>
    /// Active card reorder drag, or null when no drag is running.
    /// </summary>
    private ReorderDrag<RestCard>? _restCardDrag;
    /// <summary>
    /// Screen point of the last mouse-down on the card list, compared against the system drag
    /// thresholds.
    /// </summary>
    private Point _restCardDragStart;
    /// <summary>
    /// Card under the last mouse-down, waiting for enough movement to become a drag.
    /// </summary>
    private RestCard? _restCardPending;
    /// <summary>
    /// Hits of the response search, valid until the response document is rebuilt.
    /// </summary>
    private readonly List<TextRange> _restMatches = [];
    private int _restMatchIndex = -1;
    /// <summary>
    /// Supported HTTP methods and their label colors, in popup order; the first entry is the
    /// fallback used by SetRestMethod for unknown names.
    /// </summary>
    private static readonly (string Method, Color Color)[] _restMethods =
    [
        ("GET", Color.FromRgb(34, 197, 94)),
        ("POST", Color.FromRgb(51, 153, 255)),
        ("PUT", Color.FromRgb(234, 179, 8)),
        ("PATCH", Color.FromRgb(167, 139, 250)),
        ("DELETE", Color.FromRgb(229, 53, 53)),
    ];
    /// <summary>
    /// One editable key/value row, shared by the query-parameter grid and the header grid. Setters
    /// raise PropertyChanged only when the value really changes, so assigning the same value does
    /// not trigger a URL rebuild.
    /// </summary>
    private sealed class RestParam : INotifyPropertyChanged
    {
        private bool _enabled = true;
        private string _key = "", _value = "", _description = "";
        public bool Enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; OnChanged(nameof(Enabled)); } }
        public string Key { get => _key; set { if (_key == value) return; _key = value; OnChanged(nameof(Key)); } }
        public string Value { get => _value; set { if (_value == value) return; _value = value; OnChanged(nameof(Value)); } }
        public string Description { get => _description; set { if (_description == value) return; _description = value; OnChanged(nameof(Description)); } }
        /// <summary>
        /// A row with blank key and value counts as empty whatever its description or enabled
        /// state; SyncParamsFromUrl uses this to drop blank disabled rows.
        /// </summary>
        public bool IsEmpty => _key.Length == 0 && _value.Length == 0;
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    /// <summary>
    /// Query-parameter rows mirrored from and into the URL's query string.
    /// </summary>
    private readonly ObservableCollection<RestParam> _restParams = [];
    /// <summary>
    /// Request header rows; HeadersToText and SetHeadersFromText convert them to and from the saved
    /// text form.
    /// </summary>
    private readonly ObservableCollection<RestParam> _restHeaders = [];
    /// <summary>
    /// True while params or the URL are updated in code, so param edits do not rewrite the URL and
    /// URL edits do not reparse params.
    /// </summary>
    private bool _suppressParamSync;
    /// <summary>
    /// Set once the two grids are bound to their collections by EnsureRestKvInit.
    /// </summary>
    private bool _restParamsInit;
    /// <summary>
    /// 200 ms debounce from URL typing to reparsing its query into the param grid.
    /// </summary>
    private DispatcherTimer? _urlParamDebounce;

    public ParserPanelView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // The spell-check tab's own ✕ closes the page like the parser's ✕.
        EmbeddedSpell.CloseRequested += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        // Registered with handledEventsToo set to true, so Ctrl+wheel still resizes fonts when an
        // inner ScrollViewer has already handled the wheel event.
        AddHandler(PreviewMouseWheelEvent, new MouseWheelEventHandler(Parser_PreviewMouseWheel), true);
        // Focus arriving in a TextBox, a RichTextBox or anything inside one sets _inputFocused;
        // this handler never clears it.
        AddHandler(Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((_, e) =>
        {
            Log($"GotFocus: suppress={_suppressFocusGain} NewFocus={e.NewFocus?.GetType().Name}");
            // Consumes the flag set by TryHandleEscape, so the focus move it causes is not counted
            // as entering an input.
            if (_suppressFocusGain)
            {
                _suppressFocusGain = false;
                return;
            }
            // The ancestor walk catches focus that lands on an inner element of a text box
            // template instead of the box itself.
            if (e.NewFocus is TextBox or RichTextBox || IsInsideTextInput(e.NewFocus as DependencyObject))
                _inputFocused = true;
            Log($"  → _inputFocused={_inputFocused}");
        }));
        // Any focus loss clears _inputFocused unless TryHandleEscape is in the middle of moving
        // focus.
        AddHandler(Keyboard.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((_, e) =>
        {
            Log($"LostFocus: suppress={_suppressFocusGain} OldFocus={e.OldFocus?.GetType().Name}");
            if (!_suppressFocusGain)
                _inputFocused = false;
            Log($"  → _inputFocused={_inputFocused}");
        }));
    }

    /// <summary>
    /// Every editor and output that follows the parser font size; ApplyParserFontSize skips entries
    /// that are still null.
    /// </summary>
    private Control[] FontScalableAreas() =>
    [
        JsonInput, JsonOutput, XmlInput, XmlOutput, JwtInput, JwtHeaderOutput, JwtPayloadOutput, JwtSignatureOutput,
        Base64Input, Base64Output, RegexPatternInput, RegexTestInput, RegexMatchOutput, DiffLeftInput, DiffRightInput,
        RestUrlInput, RestBodyInput, RestResponseOutput
    ];

    private void ApplyParserFontSize(double size)
    {
        foreach (var c in FontScalableAreas())
            if (c != null) c.FontSize = size;
    }

    /// <summary>
    /// Ctrl+wheel changes the size by one point per event whatever the wheel delta, starting from
    /// the saved size and clamped to 10–28. For example, a saved 28 plus an upward notch stays 28.
    /// The new size is applied and saved, so the saved value is always the starting point.
    /// </summary>
    private void Parser_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        e.Handled = true;
        var size = Math.Clamp(SettingsService.LoadParserFontSize() + (e.Delta > 0 ? 1 : -1), 10, 28);
        ApplyParserFontSize(size);
        SettingsService.SaveParserFontSize(size);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyParserFontSize(SettingsService.LoadParserFontSize());
        // A saved width of zero or less keeps the layout's default columns; otherwise the left
        // column gets fixed pixels and the right takes the rest.
        var jwtSplit = SettingsService.Current.ParserJwtSplitWidth;
        if (jwtSplit > 0)
        {
            JwtLeftCol.Width = new GridLength(jwtSplit, GridUnitType.Pixel);
            JwtRightCol.Width = new GridLength(1, GridUnitType.Star);
        }
        // The width is saved only when a splitter drag ends, not on every move.
        JwtSplitter.AddHandler(GridSplitter.DragCompletedEvent,
            new DragCompletedEventHandler((_, _) =>
                SettingsService.SaveParserJwtSplit(JwtLeftCol.ActualWidth)));
        // POST is the default method, which also enables the body editor through
        // UpdateRestBodyEnabled.
        SetRestMethod("POST");
        // Seeds the body editor with a sample JSON object so a first send has content.
        RestBodyInput.Text =
            "{\r\n  \"model\": \"gpt-4o\",\r\n  \"messages\": [\r\n    { \"role\": \"user\", \"content\": \"hello\" }\r\n  ],\r\n  \"temperature\": 0.7\r\n}";
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
        => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Each tab button's Tag holds its index as text; a Tag that does not parse as an integer is
    /// ignored.
    /// </summary>
    private void TabBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && int.TryParse(btn.Tag?.ToString(), out var idx))
            SwitchTab(idx, animate: true);
    }

    private void SwitchTab(int idx, bool animate)
    {
        // Returns early while named elements are not yet assigned, because handlers can fire
        // during InitializeComponent.
        if (JsonPanel == null) return;
        _activeTabIndex = idx;
        JwtPanel.Visibility = (idx == 0) ? Visibility.Visible : Visibility.Collapsed;
        Base64Panel.Visibility = (idx == 1) ? Visibility.Visible : Visibility.Collapsed;
        JsonPanel.Visibility = (idx == 2) ? Visibility.Visible : Visibility.Collapsed;
        XmlPanel.Visibility = (idx == 3) ? Visibility.Visible : Visibility.Collapsed;
        RegexPanel.Visibility = (idx == 4) ? Visibility.Visible : Visibility.Collapsed;
        DiffPanel.Visibility = (idx == 5) ? Visibility.Visible : Visibility.Collapsed;
        RestPanel.Visibility = (idx == 6) ? Visibility.Visible : Visibility.Collapsed;
        SpellPanel.Visibility = (idx == 7) ? Visibility.Visible : Visibility.Collapsed;
        // Opening the REST tab triggers the one-time saved-card load; opening the spell tab
        // focuses its input.
        if (idx == 6) EnsureRestCardsLoaded();
        if (idx == 7) EmbeddedSpell.FocusInput();
        // The shared status line shows cursor and size data from the previous tab, so it is
        // blanked on every switch.
        StatusCursor.Text = "";
        StatusInfo.Text = "";
        UpdateTabIndicator(animate);
        UpdateTabTextColors();
    }

    private void TabBarGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        => UpdateTabIndicator(animate: false);

    /// <summary>
    /// Moves the sliding underline to the active button by measuring the button's offset from
    /// TabBarGrid. The 260 ms quintic ease-out animation covers both width and X.
    /// </summary>
    private void UpdateTabIndicator(bool animate)
    {
        var btns = new[] { TabBtn0, TabBtn1, TabBtn2, TabBtn3, TabBtn4, TabBtn5, TabBtn6, TabBtn7 };
        var btn = btns[_activeTabIndex];
        // A zero width means the button is not laid out yet; the SizeChanged handler calls this
        // again once it is.
        if (btn.ActualWidth <= 0) return;
        var pos = btn.TransformToAncestor(TabBarGrid).Transform(new Point(0, 0));
        var targetX = pos.X;
        var targetW = btn.ActualWidth;
        var dur = new Duration(TimeSpan.FromMilliseconds(260));
        var ease = new System.Windows.Media.Animation.QuinticEase
            { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        if (animate)
        {
            TabSlidingIndicator.BeginAnimation(WidthProperty,
                new System.Windows.Media.Animation.DoubleAnimation(targetW, dur) { EasingFunction = ease });
            TabIndicatorTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                new System.Windows.Media.Animation.DoubleAnimation(targetX, dur) { EasingFunction = ease });
        }
        else
        {
            // An animation's value overrides local values, so the running animations are removed
            // with null before the width and X are set directly.
            TabSlidingIndicator.BeginAnimation(WidthProperty, null);
            TabSlidingIndicator.Width = targetW;
            TabIndicatorTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            TabIndicatorTranslate.X = targetX;
        }
    }

    private void UpdateTabTextColors()
    {
        SetTabColor(TabJwtText, _activeTabIndex == 0);
        SetTabColor(TabBase64Text, _activeTabIndex == 1);
        SetTabColor(TabJsonText, _activeTabIndex == 2);
        SetTabColor(TabXmlText, _activeTabIndex == 3);
        SetTabColor(TabRegexText, _activeTabIndex == 4);
        SetTabColor(TabDiffText, _activeTabIndex == 5);
        SetTabColor(TabRestText, _activeTabIndex == 6);
        SetTabColor(TabSpellText, _activeTabIndex == 7);
    }

    /// <summary>
    /// Resource references, not fixed brushes, so tab text follows theme changes at run time.
    /// </summary>
    private static void SetTabColor(TextBlock tb, bool active)
    {
        tb.SetResourceReference(TextBlock.ForegroundProperty, active ? "PrimaryBrush" : "TextMutedBrush");
        tb.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <summary>
    /// Counts '\n' characters plus one, and treats empty or null text as one line. For example
    /// "a\r\nb" gives 2 and "a\n" also gives 2, because the empty last line counts.
    /// </summary>
    private static int CountLines(string text)
    {
        if (string.IsNullOrEmpty(text)) return 1;
        int count = 1;
        foreach (var ch in text)
            if (ch == '\n') count++;
        return count;
    }

    /// <summary>
    /// The character count is the raw string length, so each "\r\n" counts as two characters.
    /// </summary>
    private static void UpdateInfo(TextBlock info, string text)
        => info.Text = $"{CountLines(text)}줄  {text.Length}자";

    private static void UpdateCursor(TextBox tb, TextBlock cursor)
    {
        try
        {
            int pos = tb.CaretIndex;
            int line = tb.GetLineIndexFromCharacterIndex(pos);
            int col = pos - tb.GetCharacterIndexFromLineIndex(line < 0 ? 0 : line);
            cursor.Text = $"Ln {line + 1}, Col {col + 1}";
        }
        catch
        {
            cursor.Text = "";
        }
    }

    /// <summary>
    /// Whitespace-only input clears output and status instead of reporting an error; anything else
    /// is formatted again on every change.
    /// </summary>
    private void JsonInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateInfo(JsonInputInfo, JsonInput.Text);
        if (string.IsNullOrWhiteSpace(JsonInput.Text))
        {
            JsonOutput.Text = "";
            UpdateInfo(JsonOutputInfo, "");
            JsonStatus.Text = "";
            return;
        }

        RunJson(indent: true);
    }

    private void JsonInput_SelectionChanged(object sender, RoutedEventArgs e)
        => UpdateCursor(JsonInput, StatusCursor);

    /// <summary>
    /// Parses leniently, skipping comments and allowing trailing commas, then serializes the root
    /// again. The output is normalized JSON: comments are gone and spacing depends only on indent.
    /// </summary>
    private void RunJson(bool indent)
    {
        var raw = JsonInput.Text?.Trim() ?? "";
        if (raw.Length == 0)
        {
            JsonOutput.Text = "";
            SetStatus(JsonStatus, "입력 비어있음", false);
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(raw, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true
            });
            var options = new JsonSerializerOptions
            {
                WriteIndented = indent, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            JsonOutput.Text = JsonSerializer.Serialize(doc.RootElement, options);
            UpdateInfo(JsonOutputInfo, JsonOutput.Text);
            SetStatus(JsonStatus, indent ? "포맷팅 완료" : "압축 완료", true);
        }
        catch (JsonException ex)
        {
            JsonOutput.Text = "[파싱 오류]\n" + ex.Message;
            UpdateInfo(JsonOutputInfo, JsonOutput.Text);
            SetStatus(JsonStatus, "유효하지 않은 JSON", false);
        }
        catch (Exception ex)
        {
            JsonOutput.Text = "[오류]\n" + ex.Message;
            SetStatus(JsonStatus, "오류", false);
        }
    }

    /// <summary>
    /// Setting Text raises TextChanged, which does the formatting; an empty clipboard leaves the
    /// input as it is, and clipboard exceptions are ignored.
    /// </summary>
    private void JsonPasteBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var text = Clipboard.GetText();
            if (!string.IsNullOrEmpty(text)) JsonInput.Text = text;
        }
        catch { }
    }

    /// <summary>
    /// Clearing the input first raises TextChanged, which fills JsonInputInfo with a zero count;
    /// the lines after it blank the info fields again, so their order matters.
    /// </summary>
    private void JsonClearBtn_Click(object sender, RoutedEventArgs e)
    {
        JsonInput.Text = "";
        JsonOutput.Text = "";
        JsonInputInfo.Text = "";
        JsonOutputInfo.Text = "";
        JsonStatus.Text = "";
        StatusCursor.Text = "";
    }

    private void JsonCopyBtn_Click(object sender, RoutedEventArgs e)
        => CopyToClipboard(JsonOutput.Text, JsonStatus);

    private void XmlInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateInfo(XmlInputInfo, XmlInput.Text);
        if (string.IsNullOrWhiteSpace(XmlInput.Text))
        {
            XmlOutput.Text = "";
            UpdateInfo(XmlOutputInfo, "");
            XmlStatus.Text = "";
            return;
        }

        RunXml(indent: true);
    }

    private void XmlInput_SelectionChanged(object sender, RoutedEventArgs e)
        => UpdateCursor(XmlInput, StatusCursor);

    /// <summary>
    /// Same flow as RunJson. The XML declaration is written only when the input had one, and the
    /// indentation unit is two spaces.
    /// </summary>
    private void RunXml(bool indent)
    {
        var raw = XmlInput.Text?.Trim() ?? "";
        if (raw.Length == 0)
        {
            XmlOutput.Text = "";
            SetStatus(XmlStatus, "입력 비어있음", false);
            return;
        }

        try
        {
            // Whitespace text nodes from the input are kept in the document before it is written
            // again.
            var doc = XDocument.Parse(raw, LoadOptions.PreserveWhitespace);
            var sb = new StringBuilder();
            var settings = new XmlWriterSettings
            {
                Indent = indent, IndentChars = "  ", OmitXmlDeclaration = doc.Declaration == null,
                NewLineOnAttributes = false, Encoding = Encoding.UTF8
            };
            using (var writer = XmlWriter.Create(sb, settings))
                doc.Save(writer);
            XmlOutput.Text = sb.ToString();
            UpdateInfo(XmlOutputInfo, XmlOutput.Text);
            SetStatus(XmlStatus, indent ? "포맷팅 완료" : "압축 완료", true);
        }
        catch (XmlException ex)
        {
            XmlOutput.Text = "[파싱 오류]\n" + ex.Message;
            UpdateInfo(XmlOutputInfo, XmlOutput.Text);
            SetStatus(XmlStatus, "유효하지 않은 XML", false);
        }
        catch (Exception ex)
        {
            XmlOutput.Text = "[오류]\n" + ex.Message;
            SetStatus(XmlStatus, "오류", false);
        }
    }

    private void XmlPasteBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var text = Clipboard.GetText();
            if (!string.IsNullOrEmpty(text)) XmlInput.Text = text;
        }
        catch { }
    }

    private void XmlClearBtn_Click(object sender, RoutedEventArgs e)
    {
        XmlInput.Text = "";
        XmlOutput.Text = "";
        XmlInputInfo.Text = "";
        XmlOutputInfo.Text = "";
        XmlStatus.Text = "";
        StatusCursor.Text = "";
    }

    private void XmlCopyBtn_Click(object sender, RoutedEventArgs e)
        => CopyToClipboard(XmlOutput.Text, XmlStatus);

    /// <summary>
    /// Only plain text may be pasted, so rich formatting never reaches the colored token display; a
    /// paste with no text format is cancelled.
    /// </summary>
    private void JwtInput_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetDataPresent(DataFormats.Text))
            e.FormatToApply = DataFormats.Text;
        else
            e.CancelCommand();
    }

    /// <summary>
    /// Reads the plain text, trims it, and rebuilds the box as colored segments with
    /// _updatingJwtInput set, so the TextChanged from the rebuild returns at once. Replacing the
    /// blocks loses the caret, so it is put at the end, which also happens after edits made in the
    /// middle of the token.
    /// </summary>
    private void JwtInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingJwtInput) return;
        var raw = GetRtbText(JwtInput).Trim();
        _updatingJwtInput = true;
        SetRtbJwt(JwtInput, raw);
        JwtInput.CaretPosition = JwtInput.Document.ContentEnd;
        _updatingJwtInput = false;
        if (string.IsNullOrEmpty(raw))
        {
            ClearJwtOutputs();
            return;
        }

        RunJwt(raw);
    }

    private void RunJwt()
    {
        RunJwt(GetRtbText(JwtInput).Trim());
    }

    /// <summary>
    /// Decodes a token of two or three dot-separated parts; one part, or four and more, clears the
    /// outputs.
    /// </summary>
    private void RunJwt(string src)
    {
        if (src.Length == 0)
        {
            ClearJwtOutputs();
            return;
        }

        // A token copied as a JSON string keeps its quotes, so one pair of surrounding double
        // quotes is removed first.
        if (src.Length > 1 && src[0] == '"' && src[^1] == '"') src = src[1..^1];
        var parts = src.Split('.');
        if (parts.Length < 2 || parts.Length > 3)
        {
            ClearJwtOutputs();
            return;
        }

        // Starts true and becomes false if either segment fails base64url decoding; the expiry is
        // shown only when both decoded.
        var ok = true;
        SetRtbCode(JwtHeaderOutput, DecodeJwtSegmentStr(parts[0], ref ok), "json");
        SetRtbCode(JwtPayloadOutput, DecodeJwtSegmentStr(parts[1], ref ok), "json");
        // The signature is shown as raw text, with a placeholder when the token has only two
        // parts.
        JwtSignatureOutput.Text = parts.Length == 3 ? parts[2] : "(서명 없음)";
        UpdateExpDisplay(ok ? parts[1] : null);
    }

    /// <summary>
    /// Shows the payload's exp claim in local time with an expired or valid label. Only an integer
    /// number of seconds is accepted; a fractional or string exp, a missing claim or any decode or
    /// parse failure leaves the line blank.
    /// </summary>
    private void UpdateExpDisplay(string? payloadSeg)
    {
        if (payloadSeg == null) { JwtExpDisplay.Text = ""; return; }
        try
        {
            var raw = Base64UrlDecode(payloadSeg);
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(raw));
            if (doc.RootElement.TryGetProperty("exp", out var expEl) && expEl.TryGetInt64(out var expUnix))
            {
                var expTime = DateTimeOffset.FromUnixTimeSeconds(expUnix).ToLocalTime();
                var isExpired = expTime < DateTimeOffset.Now;
                JwtExpDisplay.Text = $"exp {expTime:yyyy-MM-dd HH:mm:ss} ({(isExpired ? "만료됨" : "유효")})";
                // Expired tokens use the fixed Tomato brush; valid ones use the theme's muted
                // brush, looked up once at this call.
                JwtExpDisplay.Foreground = isExpired ? Brushes.Tomato : (Brush)FindResource("TextMutedBrush");
                return;
            }
        }
        catch { }
        JwtExpDisplay.Text = "";
    }

    private void ClearJwtOutputs()
    {
        ClearRtb(JwtHeaderOutput);
        ClearRtb(JwtPayloadOutput);
        JwtSignatureOutput.Text = "";
        JwtExpDisplay.Text = "";
    }

    /// <summary>
    /// ClearRtb raises TextChanged, so the flag keeps that event from decoding an empty token
    /// before the outputs are cleared here.
    /// </summary>
    private void JwtClearBtn_Click(object sender, RoutedEventArgs e)
    {
        _updatingJwtInput = true;
        ClearRtb(JwtInput);
        _updatingJwtInput = false;
        ClearJwtOutputs();
        StatusCursor.Text = "";
    }

    /// <summary>
    /// Renders the pasted token with the flag set and then decodes it directly, without going
    /// through TextChanged; any exception is ignored.
    /// </summary>
    private void JwtPasteBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var text = Clipboard.GetText().Trim();
            if (string.IsNullOrEmpty(text)) return;
            _updatingJwtInput = true;
            SetRtbJwt(JwtInput, text);
            _updatingJwtInput = false;
            RunJwt(text);
        }
        catch { }
    }

    /// <summary>
    /// Copies the displayed header text, which is pretty-printed JSON, the raw decoded text or the
    /// failure placeholder.
    /// </summary>
    private void JwtCopyHeader_Click(object sender, RoutedEventArgs e)
        => CopyToClipboardToast(GetRtbText(JwtHeaderOutput));

    private void JwtCopyPayload_Click(object sender, RoutedEventArgs e)
        => CopyToClipboardToast(GetRtbText(JwtPayloadOutput));

    private void Base64Input_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateInfo(Base64InputInfo, Base64Input.Text);
        if (string.IsNullOrWhiteSpace(Base64Input.Text))
        {
            Base64Output.Text = "";
            UpdateInfo(Base64OutputInfo, "");
            Base64Status.Text = "";
            return;
        }

        RunBase64();
    }

    private void Base64Input_SelectionChanged(object sender, RoutedEventArgs e)
        => UpdateCursor(Base64Input, StatusCursor);

    /// <summary>
    /// Accepts both standard and URL-safe alphabets by mapping '-' to '+' and '_' to '/'. Missing
    /// padding is restored: a length of 6 gets "==" and becomes 8, a length of 7 gets "=". Length %
    /// 4 == 1 is left alone, so Convert throws and the catch reports invalid input.
    /// </summary>
    private void RunBase64()
    {
        var raw = Base64Input.Text?.Trim() ?? "";
        if (raw.Length == 0)
        {
            Base64Output.Text = "";
            SetStatus(Base64Status, "입력 비어있음", false);
            return;
        }

        try
        {
            var normalized = raw.Replace('-', '+').Replace('_', '/');
            switch (normalized.Length % 4)
            {
                case 2:
                    normalized += "==";
                    break;
                case 3:
                    normalized += "=";
                    break;
            }

            var bytes = Convert.FromBase64String(normalized);
            // The bytes are always read as UTF-8; bytes that are not valid UTF-8 become
            // replacement characters, with no error shown.
            Base64Output.Text = Encoding.UTF8.GetString(bytes);
            UpdateInfo(Base64OutputInfo, Base64Output.Text);
            SetStatus(Base64Status, "디코드 완료", true);
        }
        catch
        {
            Base64Output.Text = "[유효하지 않은 Base64]";
            UpdateInfo(Base64OutputInfo, Base64Output.Text);
            SetStatus(Base64Status, "유효하지 않은 Base64", false);
        }
    }

    private void Base64PasteBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var text = Clipboard.GetText();
            if (!string.IsNullOrEmpty(text)) Base64Input.Text = text;
        }
        catch { }
    }

    private void Base64ClearBtn_Click(object sender, RoutedEventArgs e)
    {
        Base64Input.Text = "";
        Base64Output.Text = "";
        Base64InputInfo.Text = "";
        Base64OutputInfo.Text = "";
        Base64Status.Text = "";
        StatusCursor.Text = "";
    }

    private void Base64CopyBtn_Click(object sender, RoutedEventArgs e)
        => CopyToClipboard(Base64Output.Text, Base64Status);

    /// <summary>
    /// Pattern and flag changes always schedule a run; test text changes are filtered below.
    /// </summary>
    private void RegexPattern_TextChanged(object sender, TextChangedEventArgs e) => ScheduleRegex();
    private void RegexOption_Changed(object sender, RoutedEventArgs e) => ScheduleRegex();

    /// <summary>
    /// Painting highlights changes the RichTextBox and raises TextChanged, which must not schedule
    /// yet another run.
    /// </summary>
    private void RegexTest_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressRegexHighlight) return;
        ScheduleRegex();
    }

    /// <summary>
    /// The handler is removed and added again so the timer keeps exactly one subscription, and Stop
    /// plus Start restarts the 250 ms countdown. So RunRegex fires once, 250 ms after the last
    /// change. The null check covers events raised during InitializeComponent.
    /// </summary>
    private void ScheduleRegex()
    {
        if (RegexPatternInput == null) return;
        _regexDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _regexDebounce.Tick -= OnRegexDebounceTick;
        _regexDebounce.Tick += OnRegexDebounceTick;
        _regexDebounce.Stop();
        _regexDebounce.Start();
    }

    private void OnRegexDebounceTick(object? s, EventArgs e)
    {
        _regexDebounce!.Stop();
        RunRegex();
    }

    /// <summary>
    /// Earlier highlights are removed first, even when the pattern or input is now empty, so stale
    /// marks never remain.
    /// </summary>
    private void RunRegex()
    {
        var pattern = RegexPatternInput.Text ?? "";
        var input = GetRtbText(RegexTestInput);
        UpdateInfo(RegexInputInfo, input);

        _suppressRegexHighlight = true;
        new TextRange(RegexTestInput.Document.ContentStart, RegexTestInput.Document.ContentEnd)
            .ApplyPropertyValue(TextElement.BackgroundProperty, Brushes.Transparent);
        _suppressRegexHighlight = false;

        if (pattern.Length == 0 || input.Length == 0)
        {
            RegexMatchOutput.Text = "";
            RegexStatus.Text = "";
            return;
        }

        var options = RegexOptions.None;
        if (RegexFlagI.IsChecked == true) options |= RegexOptions.IgnoreCase;
        if (RegexFlagM.IsChecked == true) options |= RegexOptions.Multiline;
        if (RegexFlagS.IsChecked == true) options |= RegexOptions.Singleline;

        Regex rx;
        try
        {
            // The one-second timeout applies to each match attempt; exceeding it throws while the
            // matches are enumerated below, not here.
            rx = new Regex(pattern, options, TimeSpan.FromSeconds(1));
        }
        catch (ArgumentException ex)
        {
            RegexMatchOutput.Text = "[패턴 오류]\n" + ex.Message;
            SetStatus(RegexStatus, "유효하지 않은 패턴", false);
            return;
        }

        // Matches are enumerated lazily, so the loop is where timeouts surface; it stops at 500 to
        // limit the output and highlighting work.
        var matches = new List<Match>();
        try
        {
            foreach (Match m in rx.Matches(input))
            {
                matches.Add(m);
                if (matches.Count >= 500) break;
            }
        }
        catch (RegexMatchTimeoutException)
        {
            RegexMatchOutput.Text = "[시간 초과] 패턴이 너무 복잡하거나 입력이 큽니다.";
            SetStatus(RegexStatus, "시간 초과", false);
            return;
        }

        if (matches.Count == 0)
        {
            RegexMatchOutput.Text = "";
            SetStatus(RegexStatus, "매치 없음", false);
            return;
        }

        // Zero-length matches, such as those of "a*" between letters, are listed in the output but
        // get no highlight, since their range would be empty.
        var spans = new List<(int S, int E)>(matches.Count);
        foreach (var m in matches)
            if (m.Length > 0)
                spans.Add((m.Index, m.Index + m.Length));
        _suppressRegexHighlight = true;
        foreach (var r in ResolveRanges(RegexTestInput.Document, spans))
            r.ApplyPropertyValue(TextElement.BackgroundProperty, _matchBrush);
        _suppressRegexHighlight = false;

        // Each line reads "number. [start index] value", followed by successful groups. Group 0 is
        // skipped because it equals the whole match. An unnamed group's name is its number as
        // text, which is how it gets the numbered label instead of a name.
        var sb = new StringBuilder();
        for (int i = 0; i < matches.Count; i++)
        {
            var m = matches[i];
            sb.Append(i + 1).Append(". [").Append(m.Index).Append("] ").AppendLine(SingleLine(m.Value));
            for (int g = 1; g < m.Groups.Count; g++)
            {
                var grp = m.Groups[g];
                if (!grp.Success) continue;
                var name = rx.GroupNameFromNumber(g);
                sb.Append("     ").Append(name == g.ToString() ? $"그룹{g}" : name).Append(": ")
                    .AppendLine(SingleLine(grp.Value));
            }
        }

        // The note is added whenever the cap was reached, including when there were exactly 500
        // matches.
        if (matches.Count >= 500) sb.AppendLine("... (500건까지만 표시)");
        RegexMatchOutput.Text = sb.ToString().TrimEnd();
        SetStatus(RegexStatus, $"{matches.Count}건 매치", true);
    }

    /// <summary>
    /// Flattens any newline form into spaces and caps the text at 200 characters plus an ellipsis,
    /// so a 250-character match shows its first 200.
    /// </summary>
    private static string SingleLine(string s)
    {
        s = s.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        return s.Length > 200 ? s[..200] + "…" : s;
    }

    /// <summary>
    /// Turns character spans in GetRtbText's string into TextRanges in one forward pass, so spans
    /// must be sorted and non-overlapping, as regex matches are. pos tracks the offset in that
    /// string. Text runs add their length, and each paragraph end or LineBreak adds 2 for the
    /// "\r\n" that TextRange.Text puts there. For example, paragraphs "ab" and "cd" give
    /// "ab\r\ncd": the span 4–6 starts at the first paragraph's end and ends two characters into
    /// the second run.
    /// </summary>
    private static List<TextRange> ResolveRanges(FlowDocument doc, List<(int S, int E)> spans)
    {
        var result = new List<TextRange>(spans.Count);
        if (spans.Count == 0) return result;
        var anchors = new List<int>(spans.Count * 2);
        foreach (var sp in spans)
            { anchors.Add(sp.S); anchors.Add(sp.E); }
        var ptrs = new List<TextPointer>(anchors.Count);
        int pos = 0, ai = 0;
        var p = doc.ContentStart;
        while (p != null && ai < anchors.Count)
        {
            var ctx = p.GetPointerContext(LogicalDirection.Forward);
            if (ctx == TextPointerContext.Text)
            {
                int len = p.GetTextRunLength(LogicalDirection.Forward);
                // Several anchors can fall inside one run; each becomes a pointer at its offset
                // from the run's start.
                while (ai < anchors.Count && anchors[ai] <= pos + len)
                    ptrs.Add(p.GetPositionAtOffset(anchors[ai++] - pos));
                pos += len;
                p = p.GetPositionAtOffset(len);
            }
            else
            {
                if (ctx == TextPointerContext.ElementEnd && p.Parent is Paragraph)
                {
                    pos += 2;
                    // Anchors that fall on the two newline characters resolve to the paragraph's
                    // end position.
                    while (ai < anchors.Count && anchors[ai] <= pos) { ai++; ptrs.Add(p); }
                }
                else if (ctx == TextPointerContext.ElementEnd && p.GetAdjacentElement(LogicalDirection.Forward) is LineBreak)
                {
                    pos += 2;
                    while (ai < anchors.Count && anchors[ai] <= pos) { ai++; ptrs.Add(p); }
                }
                p = p.GetNextContextPosition(LogicalDirection.Forward);
            }
        }
        // Anchors beyond the document's text resolve to ContentEnd, so every span still yields a
        // start and an end pointer.
        while (ai < anchors.Count) { ai++; ptrs.Add(doc.ContentEnd); }
        // Pointers come in start/end pairs, in the same order as the spans.
        for (int i = 0; i + 1 < ptrs.Count; i += 2)
            result.Add(new TextRange(ptrs[i], ptrs[i + 1]));
        return result;
    }

    private void RegexPasteBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string text = Clipboard.GetText();
            if (!string.IsNullOrEmpty(text))
            {
                // SetRtbPlain replaces the document, and its TextChanged schedules a regex run.
                SetRtbPlain(RegexTestInput, text);
            }
        }
        catch { }
    }

    /// <summary>
    /// The timer is stopped so a pending run cannot fire on the old text. Clearing the pattern
    /// schedules one more run, which finds both inputs empty and only resets.
    /// </summary>
    private void RegexClearBtn_Click(object sender, RoutedEventArgs e)
    {
        _regexDebounce?.Stop();
        RegexPatternInput.Text = "";
        _suppressRegexHighlight = true;
        ClearRtb(RegexTestInput);
        _suppressRegexHighlight = false;
        RegexMatchOutput.Text = "";
        RegexStatus.Text = "";
        RegexInputInfo.Text = "";
    }

    private void RegexCopyBtn_Click(object sender, RoutedEventArgs e)
        => CopyToClipboardToast(RegexMatchOutput.Text);

    /// <summary>
    /// Ignores TextChanged caused by painting paragraph backgrounds; real edits restart the 300 ms
    /// debounce.
    /// </summary>
    private void DiffInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressDiffHighlight) return;
        ScheduleDiff();
    }

    private void ScheduleDiff()
    {
        if (DiffLeftInput == null) return;
        _diffDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _diffDebounce.Tick -= OnDiffDebounceTick;
        _diffDebounce.Tick += OnDiffDebounceTick;
        _diffDebounce.Stop();
        _diffDebounce.Start();
    }

    private void OnDiffDebounceTick(object? s, EventArgs e)
    {
        _diffDebounce!.Stop();
        RunDiff();
    }

    /// <summary>
    /// Each Paragraph is one line, so the diff works on paragraph texts. A side with a single empty
    /// paragraph counts as empty and is passed as zero lines, so every line on the other side is
    /// marked.
    /// </summary>
    private void RunDiff()
    {
        var leftParas = DiffLeftInput.Document.Blocks.OfType<Paragraph>().ToArray();
        var rightParas = DiffRightInput.Document.Blocks.OfType<Paragraph>().ToArray();
        var left = leftParas.Select(p => new TextRange(p.ContentStart, p.ContentEnd).Text).ToArray();
        var right = rightParas.Select(p => new TextRange(p.ContentStart, p.ContentEnd).Text).ToArray();

        bool leftEmpty = left.Length == 0 || (left.Length == 1 && left[0].Length == 0);
        bool rightEmpty = right.Length == 0 || (right.Length == 1 && right[0].Length == 0);

        // Paragraph backgrounds are set with the suppress flag on, because each change raises
        // TextChanged on the RichTextBox.
        _suppressDiffHighlight = true;
        if (leftEmpty && rightEmpty)
        {
            PaintParagraphs(leftParas, null, null);
            PaintParagraphs(rightParas, null, null);
            _suppressDiffHighlight = false;
            DiffLeftInfo.Text = "";
            DiffRightInfo.Text = "";
            StatusInfo.Text = "";
            return;
        }

        var (delSet, insSet) = DiffLines(leftEmpty ? [] : left, rightEmpty ? [] : right);
        PaintParagraphs(leftParas, delSet, _diffDelBrush);
        PaintParagraphs(rightParas, insSet, _diffAddBrush);
        _suppressDiffHighlight = false;

        // The side labels show only nonzero counts; the status line shows both counts or a
        // no-difference message.
        DiffLeftInfo.Text = delSet.Count > 0 ? $"−{delSet.Count}" : "";
        DiffRightInfo.Text = insSet.Count > 0 ? $"+{insSet.Count}" : "";
        StatusInfo.Text = delSet.Count + insSet.Count == 0 ? "차이 없음" : $"−{delSet.Count}  +{insSet.Count}";
    }

    /// <summary>
    /// Null for marked clears every paragraph's background; otherwise only the listed indices get
    /// the brush.
    /// </summary>
    private static void PaintParagraphs(Paragraph[] paras, HashSet<int>? marked, Brush? brush)
    {
        for (int i = 0; i < paras.Length; i++)
            paras[i].Background = (marked != null && marked.Contains(i)) ? brush : null;
    }

    /// <summary>
    /// Removes the common prefix and suffix, then runs a longest-common-subsequence table on the
    /// middle. dp[i, j] holds the LCS length of the middle from a-index i and b-index j onward. The
    /// returned sets hold original line indices, with the prefix length added back.
    /// </summary>
    private static (HashSet<int> Del, HashSet<int> Ins) DiffLines(string[] a, string[] b)
    {
        var del = new HashSet<int>();
        var ins = new HashSet<int>();
        int n = a.Length, m = b.Length;
        int pre = 0;
        while (pre < n && pre < m && a[pre] == b[pre]) pre++;
        int aEnd = n, bEnd = m;
        while (aEnd > pre && bEnd > pre && a[aEnd - 1] == b[bEnd - 1]) { aEnd--; bEnd--; }
        int an = aEnd - pre, bm = bEnd - pre;

        // The product is taken in long so it cannot overflow. Above 9,000,000 cells, for example
        // 3001 × 3000 = 9,003,000, the table is skipped and every middle line is marked changed.
        if ((long)an * bm > 9_000_000)
        {
            for (int k = pre; k < aEnd; k++) del.Add(k);
            for (int k = pre; k < bEnd; k++) ins.Add(k);
            return (del, ins);
        }

        var dp = new int[an + 1, bm + 1];
        for (int i = an - 1; i >= 0; i--)
            for (int j = bm - 1; j >= 0; j--)
                dp[i, j] = a[pre + i] == b[pre + j]
                    ? dp[i + 1, j + 1] + 1
                    : Math.Max(dp[i + 1, j], dp[i, j + 1]);

        // Equal lines advance both sides. Otherwise the walk deletes when that keeps at least as
        // long a subsequence, so ties list deletions first. For a = [x, y, z] and b = [x, q, z],
        // the middle is [y] against [q], giving Del {1} and Ins {1}.
        int x = 0, y = 0;
        while (x < an && y < bm)
        {
            if (a[pre + x] == b[pre + y]) { x++; y++; }
            else if (dp[x + 1, y] >= dp[x, y + 1]) del.Add(pre + x++);
            else ins.Add(pre + y++);
        }
        while (x < an) del.Add(pre + x++);
        while (y < bm) ins.Add(pre + y++);
        return (del, ins);
    }

    private void DiffLeftPasteBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var text = Clipboard.GetText();
            if (!string.IsNullOrEmpty(text)) SetRtbPlain(DiffLeftInput, text);
        }
        catch { }
    }

    private void DiffRightPasteBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var text = Clipboard.GetText();
            if (!string.IsNullOrEmpty(text)) SetRtbPlain(DiffRightInput, text);
        }
        catch { }
    }

    private void DiffClearBtn_Click(object sender, RoutedEventArgs e)
    {
        _diffDebounce?.Stop();
        _suppressDiffHighlight = true;
        ClearRtb(DiffLeftInput);
        ClearRtb(DiffRightInput);
        _suppressDiffHighlight = false;
        DiffLeftInfo.Text = "";
        DiffRightInfo.Text = "";
        StatusInfo.Text = "";
    }

    /// <summary>
    /// Same plain-text paste rule as JwtInput_Pasting, for RichTextBoxes that take only plain text.
    /// </summary>
    private void PlainTextOnly_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetDataPresent(DataFormats.Text))
            e.FormatToApply = DataFormats.Text;
        else
            e.CancelCommand();
    }

    /// <summary>
    /// Puts each line into its own zero-margin paragraph, which is the one-paragraph-per-line
    /// layout that RunDiff and ResolveRanges count on. Null becomes empty, and "a\r\nb\n" gives
    /// three paragraphs, the last one empty.
    /// </summary>
    private static void SetRtbPlain(RichTextBox rtb, string text)
    {
        rtb.Document.Blocks.Clear();
        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        foreach (var line in lines)
        {
            rtb.Document.Blocks.Add(new Paragraph(new Run(line)) { Margin = new Thickness(0) });
        }

        if (rtb.Document.Blocks.Count == 0)
            rtb.Document.Blocks.Add(new Paragraph { Margin = new Thickness(0) });

        rtb.Document.PagePadding = new Thickness(0);
    }

    /// <summary>
    /// Read from the running App on every access.
    /// </summary>
    private SupabaseService Supabase => ((App)System.Windows.Application.Current).Supabase;

    /// <summary>
    /// The popup items are built once, on the first open; later opens reuse them.
    /// </summary>
    private void RestMethodBtn_Click(object sender, RoutedEventArgs e)
    {
        if (RestMethodMenu.Children.Count == 0)
        {
            var itemStyle = (Style)FindResource("PopupMenuItem");
            foreach (var (method, color) in _restMethods)
            {
                var item = new Button
                {
                    Style = itemStyle,
                    Content = new TextBlock
                    {
                        Text = method,
                        FontFamily = _fontPretendard,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Frozen(color)
                    }
                };
                item.Click += (_, _) =>
                {
                    SetRestMethod(method);
                    RestMethodPopup.IsOpen = false;
                };
                RestMethodMenu.Children.Add(item);
            }
        }

        RestMethodPopup.IsOpen = true;
    }

    /// <summary>
    /// A name not in the table makes FirstOrDefault return a default tuple with a null Method, so
    /// the first entry, GET, is used instead.
    /// </summary>
    private void SetRestMethod(string method)
    {
        var found = _restMethods.FirstOrDefault(m => m.Method == method);
        if (found.Method == null) found = _restMethods[0];
        RestMethodLabel.Text = found.Method;
        RestMethodLabel.Foreground = Frozen(found.Color);
        UpdateRestBodyEnabled();
    }

    /// <summary>
    /// Only POST, PUT and PATCH take a body. Other methods dim and disable the editor and show a
    /// hint, and RestSendBtn_Click attaches no content for them.
    /// </summary>
    private void UpdateRestBodyEnabled()
    {
        var hasBody = RestMethodLabel.Text is "POST" or "PUT" or "PATCH";
        RestBodyInput.IsEnabled = hasBody;
        RestBodyInput.Opacity = hasBody ? 1.0 : 0.5;
        RestBodyHint.Text = hasBody ? "" : RestMethodLabel.Text + " 요청은 바디 없음";
    }

    /// <summary>
    /// Enter sends only when no request is in flight; during a request it is swallowed rather than
    /// cancelling.
    /// </summary>
    private void RestUrlInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (_restCts == null) RestSendBtn_Click(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Clicking while a request is in flight cancels it; the finally block below then restores the
    /// button.
    /// </summary>
    private async void RestSendBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_restCts != null)
        {
            _restCts.Cancel();
            return;
        }

        var url = RestUrlInput.Text?.Trim() ?? "";
        if (url.Length == 0) return;
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "https://" + url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            RestStatusCode.Text = "잘못된 URL";
            RestStatusCode.Foreground = (Brush)FindResource("DangerBrush");
            return;
        }

        var method = RestMethodLabel.Text;
        using var req = new HttpRequestMessage(new HttpMethod(method), uri);
        // Makes sure the header collection is bound before it is read.
        EnsureRestKvInit();
        string? contentType = null;
        var deferred = new List<(string K, string V)>();
        // Disabled rows and rows with a blank key are skipped, and keys and values are trimmed.
        // Content-Type is held back because it belongs to the content. Other names the request
        // headers reject are deferred to the content headers, which exist only for body methods,
        // so for GET they are not sent.
        foreach (var h in _restHeaders)
        {
            if (!h.Enabled) continue;
            var k = h.Key.Trim();
            if (k.Length == 0) continue;
            var v = h.Value.Trim();
            if (k.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = v;
            else if (!req.Headers.TryAddWithoutValidation(k, v)) deferred.Add((k, v));
        }

        // A fixed default User-Agent is added only when the header rows did not supply one.
        if (!req.Headers.Contains("User-Agent"))
            req.Headers.TryAddWithoutValidation("User-Agent", "Devez-RestClient");
        if (method is "POST" or "PUT" or "PATCH")
        {
            // The body always starts as UTF-8 JSON content. A user Content-Type that parses
            // replaces it and gets charset utf-8 when it has none, so "text/plain" becomes
            // "text/plain; charset=utf-8". One that does not parse is written as raw text after
            // the default is removed.
            req.Content = new StringContent(RestBodyInput.Text ?? "", Encoding.UTF8, "application/json");
            if (contentType != null && System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(contentType, out var mediaType))
            {
                mediaType.CharSet ??= "utf-8";
                req.Content.Headers.ContentType = mediaType;
            }
            else if (contentType != null)
            {
                req.Content.Headers.Remove("Content-Type");
                req.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            }
            foreach (var (k, v) in deferred)
                req.Content.Headers.TryAddWithoutValidation(k, v);
        }

        // The 30-second token covers the send and the body read; the cancel button cancels the
        // same source, and both cases end in the OperationCanceledException handler.
        _restCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        RestSendLabel.Text = "취소";
        RestStatusCode.Text = "요청 중...";
        RestStatusCode.Foreground = (Brush)FindResource("TextMutedBrush");
        RestMeta.Text = "";
        // The previous response, cached texts and search state are reset, and the view returns to
        // the body.
        ClearRtb(RestResponseOutput);
        _restResponseText = "";
        _restResponseHeadersText = "";
        SetRestResponseView(false);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Completes as soon as headers arrive, so the body is streamed by the loop below with
            // its size cap instead of being buffered whole by HttpClient.
            using var resp = await _restClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, _restCts.Token);
            byte[] bytes;
            var truncatedRead = false;
            var stream = await resp.Content.ReadAsStreamAsync(_restCts.Token);
            try
            {
                using var ms = new MemoryStream();
                var buffer = new byte[80 * 1024];
                int read;
                // Reads 80 KB chunks and stops once the total reaches the cap, so the kept body
                // can exceed 20 MiB by less than one chunk.
                while ((read = await stream.ReadAsync(buffer, _restCts.Token)) > 0)
                {
                    ms.Write(buffer, 0, read);
                    if (ms.Length >= RestMaxResponseBytes) { truncatedRead = true; break; }
                }
                bytes = ms.ToArray();
            }
            finally
            {
                await stream.DisposeAsync();
            }

            sw.Stop();
            var code = (int)resp.StatusCode;
            // TrimEnd removes the space left when there is no reason phrase. Codes below 300 use
            // the success brush, 300–399 muted and 400 and up danger: 204 is green, 304 muted and
            // 404 red.
            RestStatusCode.Text = $"{code} {resp.ReasonPhrase}".TrimEnd();
            RestStatusCode.Foreground = code < 400
                ? (Brush)FindResource(code < 300 ? "SuccessBrush" : "TextMutedBrush")
                : (Brush)FindResource("DangerBrush");
            RestMeta.Text = $"{sw.ElapsedMilliseconds}ms · {FormatSize(bytes.Length)}" +
                            (truncatedRead ? " (20MB 초과 — 잘림)" : "");

            // Response headers come first, then content headers; headers with several values are
            // joined with ", ".
            var hsb = new StringBuilder();
            foreach (var h in resp.Headers) hsb.Append(h.Key).Append(": ").AppendLine(string.Join(", ", h.Value));
            foreach (var h in resp.Content.Headers) hsb.Append(h.Key).Append(": ").AppendLine(string.Join(", ", h.Value));
            _restResponseHeadersText = hsb.ToString().TrimEnd();

            // The body is decoded as UTF-8 whatever charset the response declares.
            var raw = Encoding.UTF8.GetString(bytes);
            var media = resp.Content.Headers.ContentType?.MediaType ?? "";
            var lang = "code";
            var body = raw;
            var trimmed = raw.TrimStart();
            // JSON is detected by a media type containing "json" or a body starting with '{' or
            // '['. It is pretty-printed when it parses, and otherwise shown as is with the plain
            // "code" highlighting. An XML media type only selects XML highlighting; the text is
            // not reformatted.
            if (media.Contains("json", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith('{') || trimmed.StartsWith('['))
            {
                try
                {
                    using var doc = JsonDocument.Parse(raw);
                    body = JsonSerializer.Serialize(doc.RootElement,
                        new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                    lang = "json";
                }
                catch { }
            }
            else if (media.Contains("xml", StringComparison.OrdinalIgnoreCase))
            {
                lang = "xml";
            }

            _restResponseText = body;
            _restResponseLang = lang;
            RenderRestBody();
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            RestStatusCode.Text = "취소됨 / 시간 초과(30초)";
            RestStatusCode.Foreground = (Brush)FindResource("DangerBrush");
        }
        catch (Exception ex)
        {
            sw.Stop();
            RestStatusCode.Text = "요청 실패";
            RestStatusCode.Foreground = (Brush)FindResource("DangerBrush");
            // Adds one level of inner exception message, which often carries the more specific
            // cause.
            var msg = ex.Message;
            if (ex.InnerException != null) msg += "\n" + ex.InnerException.Message;
            _restResponseText = msg;
            _restResponseLang = "code";
            SetRtbPlain(RestResponseOutput, msg);
        }
        finally
        {
            // Clearing _restCts is what lets the next click or Enter send again.
            _restCts?.Dispose();
            _restCts = null;
            RestSendLabel.Text = "전송";
        }
    }

    /// <summary>
    /// Uses 1024-based units with one optional decimal: 1023 gives "1023B", 1536 gives "1.5KB" and
    /// 2,097,152 gives "2MB".
    /// </summary>
    private static string FormatSize(long bytes)
        => bytes < 1024 ? $"{bytes}B" :
            bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#}KB" :
            $"{bytes / (1024.0 * 1024.0):0.#}MB";

    /// <summary>
    /// Copies the full cached text, even when the body display is truncated.
    /// </summary>
    private void RestCopyBtn_Click(object sender, RoutedEventArgs e)
        => CopyToClipboardToast(_restShowingHeaders ? _restResponseHeadersText : _restResponseText);

    private void RestViewBody_Click(object sender, RoutedEventArgs e) => SetRestResponseView(false);
    private void RestViewHeaders_Click(object sender, RoutedEventArgs e) => SetRestResponseView(true);

    /// <summary>
    /// The document is rebuilt below, so the old search ranges are dropped first; the search box
    /// keeps its text.
    /// </summary>
    private void SetRestResponseView(bool showHeaders)
    {
        ClearRestSearchState();
        _restShowingHeaders = showHeaders;
        RestViewBodyText.FontWeight = showHeaders ? FontWeights.Normal : FontWeights.SemiBold;
        RestViewHeadersText.FontWeight = showHeaders ? FontWeights.SemiBold : FontWeights.Normal;
        RestViewBodyText.SetResourceReference(TextBlock.ForegroundProperty,
            showHeaders ? "TextMutedBrush" : "PrimaryBrush");
        RestViewHeadersText.SetResourceReference(TextBlock.ForegroundProperty,
            showHeaders ? "PrimaryBrush" : "TextMutedBrush");
        if (showHeaders)
            SetRtbPlain(RestResponseOutput, _restResponseHeadersText);
        else
            RenderRestBody();
    }

    /// <summary>
    /// Bodies over 200,000 characters are shown truncated as plain text with a note and no
    /// highlighting; shorter ones are highlighted by language.
    /// </summary>
    private void RenderRestBody()
    {
        const int max = 200_000;
        if (_restResponseText.Length > max)
        {
            SetRtbPlain(RestResponseOutput,
                _restResponseText[..max] + "\n... (표시 생략 — 복사 버튼으로 전체 복사)");
            return;
        }

        SetRtbCode(RestResponseOutput, _restResponseText, _restResponseLang);
    }
    /// <summary>
    /// The flag is set before the await, so a second tab switch during the load does not start
    /// another one.
    /// </summary>
    private async void EnsureRestCardsLoaded()
    {
        if (_restCardsLoaded) return;
        _restCardsLoaded = true;
        await LoadRestCardsAsync();
    }

    /// <summary>
    /// _restCards is cleared only after the rows arrive, so a failed load keeps the current list;
    /// the card view is rebuilt either way.
    /// </summary>
    private async Task LoadRestCardsAsync()
    {
        try
        {
            var rows = await Supabase.LoadRestRequestsAsync();
            _restCards.Clear();
            foreach (var r in rows)
                _restCards.Add(new RestCard(r.Id,
                    new RestStore.Item(r.Name, r.Method, r.Url, r.Headers, r.Body)));
        }
        catch { }

        RebuildRestCards();
    }

    /// <summary>
    /// Rebuilds the list in _restCards order, which TryStartRestCardDrag relies on when it maps a
    /// card's index to its item.
    /// </summary>
    private void RebuildRestCards()
    {
        if (RestSavedCards == null) return;
        RestSavedCards.Items.Clear();
        foreach (var card in _restCards)
            RestSavedCards.Items.Add(BuildRestCard(card));
        RestSavedEmpty.Visibility = _restCards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Needs a URL and a signed-in user. The name prompt defaults to the URL, and a blank or
    /// cancelled name saves nothing. Saving under an existing name, compared exactly and
    /// case-sensitively, updates that record and moves it to the top; otherwise a new record goes
    /// to the top. Headers are stored in HeadersToText's format, and the body is stored even for
    /// methods that send none.
    /// </summary>
    private async void RestSaveBtn_Click(object sender, RoutedEventArgs e)
    {
        var url = RestUrlInput.Text?.Trim() ?? "";
        if (url.Length == 0) { ShowToast("URL을 먼저 입력하세요", false); return; }
        if (Supabase.UserId == null) { ShowToast("로그인 후 저장할 수 있습니다", false); return; }
        var name = PromptDialog.Show("요청 저장", "저장할 이름을 입력하세요", url);
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim();
        var method = RestMethodLabel.Text;
        var headers = HeadersToText();
        var body = RestBodyInput.Text ?? "";
        try
        {
            var existing = _restCards.FirstOrDefault(c => c.Item.Name == name);
            if (existing != null)
            {
                await Supabase.UpdateRestRequestAsync(existing.Id, name, method, url, headers, body);
                _restCards.Remove(existing);
                _restCards.Insert(0, existing with { Item = new RestStore.Item(name, method, url, headers, body) });
            }
            else
            {
                var id = await Supabase.AddRestRequestAsync(name, method, url, headers, body);
                // A null id from the service means the insert failed; the local list is left
                // unchanged.
                if (id == null) { ShowToast("저장 실패", false); return; }
                _restCards.Insert(0, new RestCard(id, new RestStore.Item(name, method, url, headers, body)));
            }

            RebuildRestCards();
            ShowToast("저장되었습니다", true);
        }
        catch { ShowToast("저장 실패", false); }
    }

    /// <summary>
    /// Builds one card: a colored method badge and name on top, the URL below, a delete context
    /// menu, a hover background and a click that loads the request. Tag holds the RestCard so
    /// RestCardFromSource can find the card under the mouse.
    /// </summary>
    private FrameworkElement BuildRestCard(RestCard card)
    {
        var it = card.Item;

        var methodBadge = new TextBlock
        {
            Text = it.Method,
            FontFamily = _fontPretendard,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = Frozen(_restMethods.FirstOrDefault(m => m.Method == it.Method).Color)
        };
        methodBadge.SetResourceReference(TextBlock.FontSizeProperty, "Fs11");
        var nameText = new TextBlock
        {
            Text = it.Name,
            Margin = new Thickness(8, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        nameText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        nameText.SetResourceReference(TextBlock.FontSizeProperty, "Fs13");
        var top = new Grid { ColumnDefinitions =
        {
            new ColumnDefinition { Width = GridLength.Auto },
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
        }};
        Grid.SetColumn(methodBadge, 0);
        Grid.SetColumn(nameText, 1);
        top.Children.Add(methodBadge);
        top.Children.Add(nameText);
        var urlText = new TextBlock
        {
            Text = it.Url,
            Margin = new Thickness(0, 4, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontFamily = _fontPretendard
        };
        urlText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        urlText.SetResourceReference(TextBlock.FontSizeProperty, "Fs11");
        var content = new StackPanel();
        content.Children.Add(top);
        content.Children.Add(urlText);
        var deleteItem = new MenuItem
        {
            Header = "삭제",
            Icon = new System.Windows.Shapes.Path
            {
                Data = (Geometry)FindResource("IconTrash2"),
                Style = (Style)FindResource("LucideIcon"),
                Width = 13, Height = 13, Stroke = (Brush)FindResource("DangerBrush")
            }
        };
        // Deletion needs the confirm dialog; a cancel leaves the card in place.
        deleteItem.Click += async (_, _) =>
        {
            if (!ConfirmDialog.Show("요청 삭제", "삭제하시겠습니까?", "삭제", "IconTrash2", danger: true))
                return;
            await DeleteRestCardAsync(card);
        };
        var card2 = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 8, 8),
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = content,
            ToolTip = it.Url,
            Tag = card,
            ContextMenu = new ContextMenu { Items = { deleteItem } }
        };
        card2.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LineBrush");
        card2.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "PanelBrush");
        card2.MouseEnter += (_, _) => card2.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "PanelSoftBrush");
        card2.MouseLeave += (_, _) => card2.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "PanelBrush");
        card2.MouseLeftButtonUp += (_, _) => RestoreRestItem(it);
        return card2;
    }

    /// <summary>
    /// The card is removed locally only after the service call returns without throwing; on failure
    /// a toast reports it and the list is unchanged.
    /// </summary>
    private async Task DeleteRestCardAsync(RestCard card)
    {
        try
        {
            await Supabase.DeleteRestRequestAsync(card.Id);
            _restCards.Remove(card);
            RebuildRestCards();
        }
        catch { ShowToast("삭제 실패", false); }
    }

    /// <summary>
    /// Setting the URL raises TextChanged, so the param grid is refreshed from the restored query
    /// after the debounce.
    /// </summary>
    private void RestoreRestItem(RestStore.Item h)
    {
        SetRestMethod(h.Method);
        RestUrlInput.Text = h.Url;
        SetHeadersFromText(h.Headers);
        RestBodyInput.Text = h.Body;
    }

    /// <summary>
    /// A drag starts only in RestCards_MouseMove, once the pointer has moved past the system's
    /// minimum drag distance from this point.
    /// </summary>
    private void RestCards_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _restCardDragStart = e.GetPosition(null);
        _restCardPending = RestCardFromSource(e.OriginalSource as DependencyObject);
    }

    private void RestCards_MouseMove(object sender, MouseEventArgs e)
    {
        // During a drag every move goes to the drag object and is marked handled, so nothing else
        // reacts to it.
        if (_restCardDrag != null)
        {
            _restCardDrag.Update(e);
            e.Handled = true;
            return;
        }
        if (e.LeftButton != MouseButtonState.Pressed || _restCardPending == null) return;
        var pos = e.GetPosition(null);
        // Movement must exceed the threshold on either axis; smaller moves keep the card pending,
        // so a plain click stays a click.
        if (Math.Abs(pos.X - _restCardDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(pos.Y - _restCardDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        TryStartRestCardDrag(_restCardPending);
        _restCardPending = null;
        if (_restCardDrag != null) { _restCardDrag.Update(e); e.Handled = true; }
    }

    /// <summary>
    /// Any release clears the pending card; only a running drag is committed.
    /// </summary>
    private async void RestCards_MouseUp(object sender, MouseButtonEventArgs e)
    {
        _restCardPending = null;
        if (_restCardDrag != null)
        {
            e.Handled = true;
            await FinishRestCardDragAsync(commit: true);
        }
    }

    /// <summary>
    /// Losing capture for any other reason ends the drag without committing the new order.
    /// </summary>
    private void RestCards_LostCapture(object sender, MouseEventArgs e)
    {
        if (_restCardDrag != null) _ = FinishRestCardDragAsync(commit: false);
    }

    /// <summary>
    /// A reorder needs at least two cards. Rows pair each RestCard with its list item by index. The
    /// commit callback moves the card to the clamped drop index, rebuilds the list and writes every
    /// card's position as its sort order. For example, dragging C to the top of [A, B, C] gives C =
    /// 0, A = 1, B = 2.
    /// </summary>
    private void TryStartRestCardDrag(RestCard source)
    {
        try
        {
            if (_restCards.Count < 2) return;
            int index = _restCards.IndexOf(source);
            if (index < 0) return;
            if (RestSavedCards.Items[index] is not FrameworkElement card) return;
            card.UpdateLayout();
            var rows = _restCards
                .Select((c, i) => (Item: c, Elem: RestSavedCards.Items[i] as FrameworkElement))
                .Where(r => r.Elem != null)
                .Select(r => (r.Item, r.Elem!));
            _restCardDrag = ReorderDrag<RestCard>.TryStart(
                RestSavedCards, rows, source, card,
                async (src, newIdx, _) =>
                {
                    int from = _restCards.IndexOf(src);
                    if (from < 0) return;
                    int target = Math.Clamp(newIdx, 0, Math.Max(0, _restCards.Count - 1));
                    if (target == from) return;
                    var moved = _restCards[from];
                    _restCards.RemoveAt(from);
                    _restCards.Insert(target, moved);
                    RebuildRestCards();
                    for (int i = 0; i < _restCards.Count; i++)
                    {
                        Supabase.UpdateRestRequestSortOrderAsync(_restCards[i].Id, i);
                    }
                },
                sourceCard: card);
            if (_restCardDrag == null) return;
            // Subtree capture keeps mouse events coming to the list while the pointer is over its
            // child cards.
            Mouse.Capture(RestSavedCards, System.Windows.Input.CaptureMode.SubTree);
        }
        catch { _restCardDrag = null; }
    }

    private async Task FinishRestCardDragAsync(bool commit)
    {
        // The drag fields are cleared before capture is released. Releasing raises
        // LostMouseCapture, and RestCards_LostCapture then sees no drag, so the drag is not
        // finished twice.
        var drag = _restCardDrag;
        _restCardDrag = null;
        _restCardPending = null;
        if (Mouse.Captured == RestSavedCards) Mouse.Capture(null);
        if (drag != null) await drag.FinishAsync(commit);
    }

    /// <summary>
    /// Walks up the visual tree from the hit element to the first element whose Tag is a RestCard,
    /// or returns null.
    /// </summary>
    private static RestCard? RestCardFromSource(DependencyObject? src)
    {
        while (src != null)
        {
            if (src is FrameworkElement fe && fe.Tag is RestCard c) return c;
            src = VisualTreeHelper.GetParent(src);
        }

        return null;
    }
    /// <summary>
    /// The three auth items are built on the first open. Bearer adds the "Bearer " prefix. Basic
    /// encodes the whole "user:password" input as UTF-8 Base64. API Key splits at the first colon,
    /// so input with no colon or a colon first is ignored. An empty or cancelled prompt changes
    /// nothing.
    /// </summary>
    private void RestAuthBtn_Click(object sender, RoutedEventArgs e)
    {
        if (RestAuthMenu.Children.Count == 0)
        {
            AddRestAuthItem("Bearer Token", () =>
            {
                var t = PromptDialog.Show("Bearer Token", "토큰 값을 입력하세요 (\"Bearer\" 접두사 제외)", "");
                if (string.IsNullOrEmpty(t)) return;
                UpsertRestHeader("Authorization", "Bearer " + t);
            });
            AddRestAuthItem("Basic Auth", () =>
            {
                var t = PromptDialog.Show("Basic Auth", "사용자명:비밀번호 형식으로 입력하세요", "");
                if (string.IsNullOrEmpty(t)) return;
                var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(t));
                UpsertRestHeader("Authorization", "Basic " + b64);
            });
            AddRestAuthItem("API Key", () =>
            {
                var t = PromptDialog.Show("API Key", "헤더명: 키값 형식으로 입력하세요", "X-API-Key: ");
                if (string.IsNullOrEmpty(t)) return;
                var idx = t.IndexOf(':');
                if (idx <= 0) return;
                UpsertRestHeader(t[..idx].Trim(), t[(idx + 1)..].Trim());
            });
        }

        RestAuthPopup.IsOpen = true;
    }

    /// <summary>
    /// The popup closes before the action runs, so the prompt dialog does not open under an open
    /// popup.
    /// </summary>
    private void AddRestAuthItem(string label, Action action)
    {
        var text = new TextBlock
        {
            Text = label
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        text.SetResourceReference(TextBlock.FontSizeProperty, "Fs13");
        var item = new Button
        {
            Style = (Style)FindResource("PopupMenuItem"),
            Content = text
        };
        item.Click += (_, _) =>
        {
            RestAuthPopup.IsOpen = false;
            action();
        };
        RestAuthMenu.Children.Add(item);
    }

    /// <summary>
    /// Matches an existing header by trimmed key, ignoring case; a match gets the new value and is
    /// enabled again, otherwise a new row is added at the top.
    /// </summary>
    private void UpsertRestHeader(string key, string value)
    {
        EnsureRestKvInit();
        var existing = _restHeaders.FirstOrDefault(h => h.Key.Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
        if (existing != null) { existing.Value = value; existing.Enabled = true; return; }
        _restHeaders.Insert(0, new RestParam { Key = key, Value = value });
    }

    /// <summary>
    /// Only text starting with "curl " (any case) is taken over; the normal paste is cancelled and
    /// the command fills the method, URL, headers and body instead.
    /// </summary>
    private void RestUrlInput_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(DataFormats.Text)) return;
        var text = (e.DataObject.GetData(DataFormats.Text) as string)?.Trim() ?? "";
        if (!text.StartsWith("curl ", StringComparison.OrdinalIgnoreCase)) return;
        e.CancelCommand();
        ApplyCurl(text);
    }

    /// <summary>
    /// Backslash and caret line continuations and any remaining newlines become spaces before
    /// tokenizing. Token 0, the command name, is skipped. Known options take the next token, -o
    /// discards its value, and the first token not starting with '-' becomes the URL. Only the last
    /// data option is kept, and the header rows are replaced entirely.
    /// </summary>
    private void ApplyCurl(string curl)
    {
        curl = curl.Replace("\\\r\n", " ").Replace("\\\n", " ")
            .Replace("^\r\n", " ").Replace("^\n", " ")
            .Replace("\r\n", " ").Replace("\n", " ");
        var toks = TokenizeCurl(curl);
        string method = "", url = "", data = "";
        var headers = new List<string>();
        bool hasData = false;
        for (int i = 1; i < toks.Count; i++)
        {
            var t = toks[i];
            switch (t)
            {
                case "-X" or "--request":
                    if (++i < toks.Count) method = toks[i].ToUpperInvariant();
                    continue;
                case "-H" or "--header":
                    if (++i < toks.Count) headers.Add(toks[i]);
                    continue;
                case "-d" or "--data" or "--data-raw" or "--data-binary" or "--data-ascii":
                    if (++i < toks.Count) { data = toks[i]; hasData = true; }
                    continue;
                case "-u" or "--user":
                    if (++i < toks.Count)
                        headers.Add("Authorization: Basic " +
                                    Convert.ToBase64String(Encoding.UTF8.GetBytes(toks[i])));
                    continue;
                case "-b" or "--cookie":
                    if (++i < toks.Count) headers.Add("Cookie: " + toks[i]);
                    continue;
                case "--url":
                    if (++i < toks.Count) url = toks[i];
                    continue;
                case "-o" or "--output":
                    i++;
                    continue;
                case "-A" or "--user-agent":
                    if (++i < toks.Count) headers.Add("User-Agent: " + toks[i]);
                    continue;
            }

            if (!t.StartsWith('-') && url.Length == 0) url = t;
        }

        // With no -X, or an -X naming a method not in the table, the method is POST when data was
        // given and GET otherwise.
        if (method.Length == 0) method = hasData ? "POST" : "GET";
        if (_restMethods.All(m => m.Method != method)) method = hasData ? "POST" : "GET";
        SetRestMethod(method);
        if (url.Length > 0) RestUrlInput.Text = url;
        SetHeadersFromText(string.Join("\n", headers));
        if (hasData) RestBodyInput.Text = data;
        ShowToast("cURL 명령을 가져왔습니다", false);
    }

    /// <summary>
    /// Splits on whitespace outside quotes. Single and double quotes group text and are removed,
    /// and quoted and unquoted parts next to each other join into one token, so -H "X: a b" gives
    /// -H and "X: a b". Inside double quotes a backslash keeps the next character; inside single
    /// quotes everything is literal. A '$' right before a single quote is dropped, so $'…' is read
    /// as an ordinary single-quoted token.
    /// </summary>
    private static List<string> TokenizeCurl(string s)
    {
        var list = new List<string>();
        var cur = new StringBuilder();
        char q = '\0';
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (q != '\0')
            {
                if (c == q) q = '\0';
                else if (c == '\\' && q == '"' && i + 1 < s.Length) cur.Append(s[++i]);
                else cur.Append(c);
            }
            else if (c is '"' or '\'') q = c;
            else if (c == '$' && i + 1 < s.Length && s[i + 1] == '\'') continue;
            else if (char.IsWhiteSpace(c))
            {
                if (cur.Length > 0) { list.Add(cur.ToString()); cur.Clear(); }
            }
            else cur.Append(c);
        }

        if (cur.Length > 0) list.Add(cur.ToString());
        return list;
    }

    /// <summary>
    /// Binds the two grids to their collections once, on first need.
    /// </summary>
    private void EnsureRestKvInit()
    {
        if (_restParamsInit) return;
        _restParamsInit = true;
        RestParamsList.ItemsSource = _restParams;
        RestHeadersList.ItemsSource = _restHeaders;
    }

    /// <summary>
    /// Param rows added through here get the change handler that rewrites the URL when a row is
    /// edited.
    /// </summary>
    private void AddRestParamRow(RestParam p)
    {
        p.PropertyChanged += OnRestParamChanged;
        _restParams.Add(p);
    }

    /// <summary>
    /// Any param edit rebuilds the URL's query string and the select-all state, unless a bulk
    /// update is running.
    /// </summary>
    private void OnRestParamChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_suppressParamSync) return;
        SyncUrlFromParams();
        UpdateParamSelectAllState();
    }

    /// <summary>
    /// Header edits affect only the select-all checkbox; headers are read from the rows at send
    /// time.
    /// </summary>
    private void OnRestHeaderChanged(object? sender, PropertyChangedEventArgs e)
    {
        UpdateHeaderSelectAllState();
    }

    private void RestParamAdd_Click(object sender, RoutedEventArgs e)
    {
        AddRestParamRow(new RestParam());
        UpdateParamSelectAllState();
    }

    private void RestHeaderAdd_Click(object sender, RoutedEventArgs e)
    {
        EnsureRestKvInit();
        var p = new RestParam();
        p.PropertyChanged += OnRestHeaderChanged;
        _restHeaders.Add(p);
        UpdateHeaderSelectAllState();
    }

    /// <summary>
    /// One delete handler serves both grids; the row's DataContext decides which collection it
    /// belongs to, and its handler is removed before it is.
    /// </summary>
    private void RestParamDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: RestParam p })
        {
            if (_restParams.Contains(p))
            {
                p.PropertyChanged -= OnRestParamChanged;
                _restParams.Remove(p);
                SyncUrlFromParams();
                UpdateParamSelectAllState();
            }
            else if (_restHeaders.Contains(p))
            {
                p.PropertyChanged -= OnRestHeaderChanged;
                _restHeaders.Remove(p);
                UpdateHeaderSelectAllState();
            }
        }
    }

    /// <summary>
    /// Applies the box's new state to every row. Each change raises OnRestHeaderChanged, which
    /// recomputes the box, and the final assignment keeps the clicked state.
    /// </summary>
    private void RestHeaderSelectAll_Click(object sender, RoutedEventArgs e)
    {
        var check = RestHeaderSelectAll.IsChecked == true;
        foreach (var h in _restHeaders) h.Enabled = check;
        RestHeaderSelectAll.IsChecked = check;
    }

    /// <summary>
    /// Sync is suppressed during the bulk change, so the URL is rebuilt once after it instead of
    /// once per row.
    /// </summary>
    private void RestParamSelectAll_Click(object sender, RoutedEventArgs e)
    {
        var check = RestParamSelectAll.IsChecked == true;
        _suppressParamSync = true;
        foreach (var p in _restParams) p.Enabled = check;
        _suppressParamSync = false;
        SyncUrlFromParams();
        RestParamSelectAll.IsChecked = check;
    }

    /// <summary>
    /// Three-state result: all rows enabled gives true, none gives false, a mix gives null
    /// (indeterminate), and no rows gives false. For example, 2 of 3 enabled shows indeterminate.
    /// </summary>
    private void UpdateHeaderSelectAllState()
    {
        if (RestHeaderSelectAll == null) return;
        if (_restHeaders.Count == 0) { RestHeaderSelectAll.IsChecked = false; return; }
        var any = _restHeaders.Count(h => h.Enabled);
        RestHeaderSelectAll.IsChecked = (any == _restHeaders.Count) ? true : (any == 0 ? false : null);
    }

    private void UpdateParamSelectAllState()
    {
        if (RestParamSelectAll == null) return;
        if (_restParams.Count == 0) { RestParamSelectAll.IsChecked = false; return; }
        var any = _restParams.Count(p => p.Enabled);
        RestParamSelectAll.IsChecked = (any == _restParams.Count) ? true : (any == 0 ? false : null);
    }

    /// <summary>
    /// One line per row with a nonblank key, as "Key: Value". Disabled rows get a "# " prefix and a
    /// description follows after a tab. Lines are joined with '\n' and the trailing newline
    /// trimmed, in the form SetHeadersFromText reads back.
    /// </summary>
    private string HeadersToText()
    {
        var sb = new StringBuilder();
        foreach (var h in _restHeaders)
        {
            var key = h.Key.Trim();
            if (key.Length == 0) continue;
            if (!h.Enabled) sb.Append("# ");
            sb.Append(key).Append(": ").Append(h.Value.Trim());
            if (h.Description.Trim().Length > 0) sb.Append('\t').Append(h.Description.Trim());
            sb.Append('\n');
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Reads HeadersToText's format. Lines without a colon, or with the colon first, are skipped.
    /// The key ends at the first colon, so "Host: a:8080" keeps "a:8080" as the value, and the
    /// value ends at the first tab. Only an exact "# " prefix disables a line. An empty result
    /// leaves one blank row so the grid always has a row to type in.
    /// </summary>
    private void SetHeadersFromText(string? text)
    {
        EnsureRestKvInit();
        _restHeaders.Clear();
        foreach (var line in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var t = line.Trim();
            if (t.Length == 0) continue;
            bool enabled = true;
            if (t.StartsWith("# ", StringComparison.Ordinal)) { enabled = false; t = t[2..].Trim(); }
            int i = t.IndexOf(':');
            if (i <= 0) continue;
            var after = t[(i + 1)..];
            int tab = after.IndexOf('\t');
            _restHeaders.Add(new RestParam
            {
                Enabled = enabled,
                Key = t[..i].Trim(),
                Value = (tab < 0 ? after : after[..tab]).Trim(),
                Description = tab < 0 ? "" : after[(tab + 1)..].Trim()
            });
        }

        if (_restHeaders.Count == 0) _restHeaders.Add(new RestParam());
        foreach (var h in _restHeaders) h.PropertyChanged += OnRestHeaderChanged;
        UpdateHeaderSelectAllState();
    }

    /// <summary>
    /// Replaces everything after the first '?' with the enabled params that have a nonblank key,
    /// each percent-encoded, so key q with value "a b" gives "?q=a%20b". With no such params the
    /// query is removed. The flag keeps the URL's TextChanged from scheduling a reparse of the text
    /// written here.
    /// </summary>
    private void SyncUrlFromParams()
    {
        _suppressParamSync = true;
        var raw = RestUrlInput.Text ?? "";
        var qi = raw.IndexOf('?');
        var baseUrl = qi < 0 ? raw : raw[..qi];
        var parts = _restParams
            .Where(p => p.Enabled && p.Key.Trim().Length > 0)
            .Select(p => Uri.EscapeDataString(p.Key.Trim()) + "=" + Uri.EscapeDataString(p.Value))
            .ToList();
        RestUrlInput.Text = parts.Count == 0 ? baseUrl : baseUrl + "?" + string.Join("&", parts);
        _suppressParamSync = false;
    }

    /// <summary>
    /// Rebuilds the param rows from the URL's query. Disabled rows that are not empty are not in
    /// the URL, so they are kept and added after the parsed rows; enabled rows are replaced by what
    /// the URL holds. Old rows are unsubscribed before the clear so they no longer rewrite the URL.
    /// </summary>
    private void SyncParamsFromUrl()
    {
        EnsureRestKvInit();
        _suppressParamSync = true;
        var keep = _restParams.Where(p => !p.Enabled && !p.IsEmpty).ToList();
        foreach (var p in _restParams) p.PropertyChanged -= OnRestParamChanged;
        _restParams.Clear();
        foreach (var (k, v) in ParseQueryPairs(RestUrlInput.Text))
            AddRestParamRow(new RestParam { Key = k, Value = v });
        foreach (var p in keep) AddRestParamRow(p);
        _suppressParamSync = false;
        UpdateParamSelectAllState();
    }

    /// <summary>
    /// Edits from SyncUrlFromParams are ignored; typed edits restart the 200 ms debounce before
    /// reparsing.
    /// </summary>
    private void RestUrlInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressParamSync) return;
        _urlParamDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _urlParamDebounce.Tick -= UrlParamDebounceTick;
        _urlParamDebounce.Tick += UrlParamDebounceTick;
        _urlParamDebounce.Stop();
        _urlParamDebounce.Start();
    }

    private void UrlParamDebounceTick(object? s, EventArgs e)
    {
        _urlParamDebounce!.Stop();
        SyncParamsFromUrl();
    }

    /// <summary>
    /// Splits the text after the first '?' on '&amp;', skipping empty pairs. A pair without '='
    /// gets an empty value, and '+' becomes a space before percent-decoding. For example
    /// "?a=1&amp;b&amp;c=x+y%21" gives (a, 1), (b, "") and (c, "x y!"). A URL ending at the '?'
    /// gives no pairs.
    /// </summary>
    private static List<(string Key, string Value)> ParseQueryPairs(string? url)
    {
        var list = new List<(string, string)>();
        var u = url ?? "";
        int q = u.IndexOf('?');
        if (q < 0 || q == u.Length - 1) return list;
        foreach (var pair in u[(q + 1)..].Split('&'))
        {
            if (pair.Length == 0) continue;
            int eq = pair.IndexOf('=');
            var k = eq < 0 ? pair : pair[..eq];
            var v = eq < 0 ? "" : pair[(eq + 1)..];
            list.Add((SafeUnescape(k), SafeUnescape(v)));
        }

        return list;

        static string SafeUnescape(string s)
        {
            // If decoding throws, the raw text is kept instead of losing the pair.
            try { return Uri.UnescapeDataString(s.Replace('+', ' ')); }
            catch { return s; }
        }
    }
    private void RestReqHeaders_Click(object sender, RoutedEventArgs e) => SetRestReqView(false);
    /// <summary>
    /// Parses the URL at once, so the grid is current without waiting for the debounce.
    /// </summary>
    private void RestReqParams_Click(object sender, RoutedEventArgs e)
    {
        SyncParamsFromUrl();
        SetRestReqView(true);
    }

    private void SetRestReqView(bool showParams)
    {
        RestHeadersView.Visibility = showParams ? Visibility.Collapsed : Visibility.Visible;
        RestParamsView.Visibility = showParams ? Visibility.Visible : Visibility.Collapsed;
        RestReqHeadersText.FontWeight = showParams ? FontWeights.Normal : FontWeights.SemiBold;
        RestReqParamsText.FontWeight = showParams ? FontWeights.SemiBold : FontWeights.Normal;
        RestReqHeadersText.SetResourceReference(TextBlock.ForegroundProperty,
            showParams ? "TextMutedBrush" : "PrimaryBrush");
        RestReqParamsText.SetResourceReference(TextBlock.ForegroundProperty,
            showParams ? "PrimaryBrush" : "TextMutedBrush");
    }
    private void RestSearchToggle_Click(object sender, RoutedEventArgs e)
    {
        if (RestSearchBar.Visibility == Visibility.Visible) CloseRestSearch();
        else OpenRestSearch();
    }

    private void RestSearchClose_Click(object sender, RoutedEventArgs e) => CloseRestSearch();

    /// <summary>
    /// Ctrl+F inside the response opens the search bar instead of reaching the RichTextBox.
    /// </summary>
    private void RestResponse_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            OpenRestSearch();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Focus is deferred at Input priority so the bar is visible and laid out before the box takes
    /// focus.
    /// </summary>
    private void OpenRestSearch()
    {
        RestSearchBar.Visibility = Visibility.Visible;
        Dispatcher.BeginInvoke(() =>
        {
            RestSearchBox.Focus();
            RestSearchBox.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Clearing the box raises TextChanged, which removes the highlights through
    /// HighlightRestSearch.
    /// </summary>
    private void CloseRestSearch()
    {
        if (RestSearchBar.Visibility != Visibility.Visible) return;
        RestSearchBox.Text = "";
        RestSearchBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Enter moves to the next hit and Shift+Enter to the previous one.
    /// </summary>
    private void RestSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseRestSearch();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            NavigateRestMatch((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1);
            e.Handled = true;
        }
    }

    private void RestSearch_TextChanged(object sender, TextChangedEventArgs e)
        => HighlightRestSearch(RestSearchBox.Text);

    /// <summary>
    /// Clears all backgrounds, then collects up to 500 case-insensitive hits. Each search starts at
    /// the end of the previous hit, so hits never overlap. The first hit becomes the current one.
    /// </summary>
    private void HighlightRestSearch(string query)
    {
        _restMatches.Clear();
        _restMatchIndex = -1;
        var doc = RestResponseOutput.Document;
        new TextRange(doc.ContentStart, doc.ContentEnd)
            .ApplyPropertyValue(TextElement.BackgroundProperty, Brushes.Transparent);

        if (string.IsNullOrEmpty(query))
        {
            RestSearchCount.Text = "";
            return;
        }

        var pointer = doc.ContentStart;
        while (_restMatches.Count < 500)
        {
            var range = FindTextInRtb(pointer, doc.ContentEnd, query);
            if (range == null) break;
            range.ApplyPropertyValue(TextElement.BackgroundProperty, _matchBrush);
            _restMatches.Add(range);
            pointer = range.End;
        }

        if (_restMatches.Count > 0)
        {
            _restMatchIndex = 0;
            SetActiveRestMatch(0);
        }
        else
        {
            RestSearchCount.Text = "없음";
        }
    }

    /// <summary>
    /// Repaints every hit so only the chosen one uses the active brush; the counter is 1-based.
    /// </summary>
    private void SetActiveRestMatch(int index)
    {
        for (int i = 0; i < _restMatches.Count; i++)
            _restMatches[i].ApplyPropertyValue(
                TextElement.BackgroundProperty, i == index ? _matchActiveBrush : _matchBrush);
        RestSearchCount.Text = $"{index + 1}/{_restMatches.Count}";
        ScrollToMatchPointer(RestResponseOutput, _restMatches[index].Start);
    }

    /// <summary>
    /// Wraps in both directions: with 5 hits, moving back from index 0 gives ((-1 % 5) + 5) % 5 =
    /// 4.
    /// </summary>
    private void NavigateRestMatch(int direction)
    {
        if (_restMatches.Count == 0) return;
        _restMatchIndex = ((_restMatchIndex + direction) % _restMatches.Count + _restMatches.Count) % _restMatches.Count;
        SetActiveRestMatch(_restMatchIndex);
    }

    private void ClearRestSearchState()
    {
        _restMatches.Clear();
        _restMatchIndex = -1;
        if (RestSearchCount != null) RestSearchCount.Text = "";
    }
    /// <summary>
    /// TextRange text ends with the last paragraph's newline, so trailing CR and LF characters are
    /// trimmed, including any trailing blank lines.
    /// </summary>
    private static string GetRtbText(RichTextBox rtb)
    {
        var range = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
        return range.Text.TrimEnd('\r', '\n');
    }

    /// <summary>
    /// Leaves one empty zero-margin paragraph so the box stays editable, with the same zero padding
    /// SetRtbPlain uses.
    /// </summary>
    private static void ClearRtb(RichTextBox rtb)
    {
        rtb.Document.Blocks.Clear();
        rtb.Document.Blocks.Add(new Paragraph { Margin = new Thickness(0) });
        rtb.Document.PagePadding = new Thickness(0);
    }

    /// <summary>
    /// The whole highlighted text goes into one paragraph made of CodeHighlighter's inlines,
    /// replacing the document.
    /// </summary>
    private static void SetRtbCode(RichTextBox rtb, string code, string language)
    {
        var para = new Paragraph { Margin = new Thickness(0) };
        foreach (var inline in CodeHighlighter.BuildInlines(code, language))
            para.Inlines.Add(inline);
        rtb.Document.Blocks.Clear();
        rtb.Document.Blocks.Add(para);
        rtb.Document.PagePadding = new Thickness(0);
    }

    private static readonly SolidColorBrush JwtPart1 = Frozen(Color.FromRgb(224, 108, 117));
    private static readonly SolidColorBrush JwtPart2 = Frozen(Color.FromRgb(97, 175, 239));
    private static readonly SolidColorBrush JwtPart3 = Frozen(Color.FromRgb(86, 182, 194));
    private static readonly SolidColorBrush JwtDot = Frozen(Color.FromRgb(92, 99, 112));
    /// <summary>
    /// Colors segments by position: the first, the second, and a shared third brush for the rest.
    /// Dots are separate gray runs, and empty segments add no run but keep their dots, so "a..b"
    /// still shows both dots.
    /// </summary>
    private static void SetRtbJwt(RichTextBox rtb, string token)
    {
        var para = new Paragraph { Margin = new Thickness(0) };
        if (!string.IsNullOrEmpty(token))
        {
            var parts = token.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                var brush = i switch { 0 => JwtPart1, 1 => JwtPart2, _ => JwtPart3 };
                if (parts[i].Length > 0)
                    para.Inlines.Add(new Run(parts[i]) { Foreground = brush });
                if (i < parts.Length - 1)
                    para.Inlines.Add(new Run(".") { Foreground = JwtDot });
            }
        }
        rtb.Document.Blocks.Clear();
        rtb.Document.Blocks.Add(para);
        rtb.Document.PagePadding = new Thickness(0);
    }

    /// <summary>
    /// A frozen brush can no longer change, so one instance can be shared by every element that
    /// uses it.
    /// </summary>
    private static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// The brush is looked up once at call time, so this text does not follow later theme changes,
    /// unlike the resource references used elsewhere.
    /// </summary>
    private void SetStatus(TextBlock block, string msg, bool ok)
    {
        block.Text = msg;
        block.Foreground = (Brush)FindResource(ok ? "SuccessBrush" : "DangerBrush");
    }

    /// <summary>
    /// Empty text does nothing; if Clipboard.SetText throws, the status shows a copy failure
    /// instead.
    /// </summary>
    private static void CopyToClipboard(string? text, TextBlock status)
    {
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            Clipboard.SetText(text);
            status.Text = "복사 완료";
            status.Foreground = (Brush)status.FindResource("SuccessBrush");
        }
        catch
        {
            status.Text = "복사 실패";
            status.Foreground = (Brush)status.FindResource("DangerBrush");
        }
    }

    private void CopyToClipboardToast(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            Clipboard.SetText(text);
            ShowToast("복사되었습니다");
        }
        catch
        {
            ShowToast("복사 실패");
        }
    }

    /// <summary>
    /// Cancels the previous toast so its pending fade-out never runs, then fades in over 180 ms,
    /// waits one second and fades out over 320 ms. Accent toasts use the primary background with
    /// white semibold text; the others use the panel background with a 1-pixel border.
    /// </summary>
    private async void ShowToast(string message, bool accent = false)
    {
        _toastCts?.Cancel();
        _toastCts = new CancellationTokenSource();
        var token = _toastCts.Token;
        ToastText.Text = message;
        if (accent)
        {
            ToastBorder.SetResourceReference(Border.BackgroundProperty, "PrimaryBrush");
            ToastBorder.BorderThickness = new Thickness(0);
            ToastText.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White);
            ToastText.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            ToastBorder.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
            ToastBorder.BorderThickness = new Thickness(1);
            ToastText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            ToastText.FontWeight = FontWeights.Normal;
        }
        var ease = new System.Windows.Media.Animation.CubicEase
            { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        ToastBorder.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(180))) { EasingFunction = ease });
        try { await Task.Delay(1000, token); }
        catch (TaskCanceledException) { return; }
        ToastBorder.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(320))) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn } });
    }

    public void OpenTab(int idx) => SwitchTab(idx, animate: true);

    /// <summary>
    /// Type names match case-sensitively, and unknown names are ignored. JWT text takes the same
    /// render-then-decode path as a paste; the other types set Text and let their TextChanged
    /// handlers do the work.
    /// </summary>
    public void LoadContent(string type, string text)
    {
        int idx = type switch
        {
            "JWT" => 0,
            "Base64" => 1,
            "JSON" => 2,
            "XML" => 3,
            _ => -1
        };
        if (idx < 0) return;
        SwitchTab(idx, animate: true);
        switch (idx)
        {
            case 0:
                _updatingJwtInput = true;
                SetRtbJwt(JwtInput, text);
                JwtInput.CaretPosition = JwtInput.Document.ContentEnd;
                _updatingJwtInput = false;
                RunJwt(text);
                break;
            case 1: Base64Input.Text = text; break;
            case 2: JsonInput.Text = text; break;
            case 3: XmlInput.Text = text; break;
        }
    }

    /// <summary>
    /// Escape closes the payload search first, then the response search, then leaves a focused text
    /// input by moving focus to the close button. It returns false when none of these applies,
    /// leaving Escape to the caller.
    /// </summary>
    public bool TryHandleEscape()
    {
        if (PayloadSearchBar.Visibility == Visibility.Visible)
        {
            ClosePayloadSearch();
            return true;
        }

        if (RestSearchBar.Visibility == Visibility.Visible)
        {
            CloseRestSearch();
            return true;
        }

        var focused = Keyboard.FocusedElement;
        Log($"TryHandleEscape: _inputFocused={_inputFocused} focused={focused?.GetType().Name} suppress={_suppressFocusGain}");
        if (_inputFocused)
        {
            _inputFocused = false;
            // Consumed by the GotKeyboardFocus that CloseBtn.Focus raises, so that focus change
            // does not mark an input as focused again.
            _suppressFocusGain = true;
            CloseBtn.Focus();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Walks up the visual tree, so focus on an inner element of a text box template still counts
    /// as being in the input.
    /// </summary>
    private static bool IsInsideTextInput(DependencyObject? obj)
    {
        var cur = obj;
        while (cur != null)
        {
            if (cur is TextBox or RichTextBox) return true;
            cur = VisualTreeHelper.GetParent(cur);
        }

        return false;
    }

    private static void Log(string msg) { }

    private void PayloadSearchToggle_Click(object sender, RoutedEventArgs e)
    {
        TogglePayloadSearch();
    }

    private void PayloadSearchClose_Click(object sender, RoutedEventArgs e)
    {
        ClosePayloadSearch();
    }

    private void JwtPayload_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            OpenPayloadSearch();
            e.Handled = true;
        }
    }

    private void PayloadSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            ClosePayloadSearch();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            NavigatePayloadMatch((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1);
            e.Handled = true;
        }
    }

    private void TogglePayloadSearch()
    {
        if (PayloadSearchBar.Visibility == Visibility.Visible)
            ClosePayloadSearch();
        else
            OpenPayloadSearch();
    }

    /// <summary>
    /// If the bar is already open, the box is only focused and selected again. Otherwise running
    /// animations are removed and the bar is shown and measured, using 50 when it has no height
    /// yet. It then slides down from its own height and fades in over 220 ms, with focus deferred
    /// until the bar is ready.
    /// </summary>
    private void OpenPayloadSearch()
    {
        if (PayloadSearchBar.Visibility == Visibility.Visible)
        {
            PayloadSearchBox.Focus();
            PayloadSearchBox.SelectAll();
        }
        else
        {
            PayloadSearchBarTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
            PayloadSearchBar.BeginAnimation(OpacityProperty, null);
            PayloadSearchBtn.Tag = "active";
            PayloadSearchBar.Visibility = Visibility.Visible;
            PayloadSearchBar.UpdateLayout();
            var barH = PayloadSearchBar.ActualHeight > 0 ? PayloadSearchBar.ActualHeight : 50.0;
            PayloadSearchBarTransform.Y = -barH;
            PayloadSearchBar.Opacity = 0;
            var openDur = new Duration(TimeSpan.FromMilliseconds(220));
            var openEase = new System.Windows.Media.Animation.CubicEase
                { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            PayloadSearchBarTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(-barH, 0, openDur) { EasingFunction = openEase });
            PayloadSearchBar.BeginAnimation(OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 1, openDur) { EasingFunction = openEase });
            Dispatcher.BeginInvoke(() =>
            {
                PayloadSearchBox.Focus();
                PayloadSearchBox.SelectAll();
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Slides the bar up and fades it over 200 ms. On completion it collapses, clears the
    /// animations and resets Y and opacity, so the next open starts from known values. Clearing the
    /// box first removes the highlights through its TextChanged.
    /// </summary>
    private void ClosePayloadSearch()
    {
        if (PayloadSearchBar.Visibility != Visibility.Visible) return;
        PayloadSearchBtn.Tag = null;
        PayloadSearchBox.Text = "";
        var barH = PayloadSearchBar.ActualHeight > 0 ? PayloadSearchBar.ActualHeight : 50.0;
        var closeDur = new Duration(TimeSpan.FromMilliseconds(200));
        var closeEase = new System.Windows.Media.Animation.CubicEase
            { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn };
        var slideAnim = new System.Windows.Media.Animation.DoubleAnimation(0, -barH, closeDur) { EasingFunction = closeEase };
        var fadeAnim = new System.Windows.Media.Animation.DoubleAnimation(1, 0, closeDur) { EasingFunction = closeEase };
        slideAnim.Completed += (_, _) =>
        {
            PayloadSearchBar.Visibility = Visibility.Collapsed;
            PayloadSearchBarTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
            PayloadSearchBar.BeginAnimation(OpacityProperty, null);
            PayloadSearchBarTransform.Y = 0;
            PayloadSearchBar.Opacity = 1;
        };
        PayloadSearchBarTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slideAnim);
        PayloadSearchBar.BeginAnimation(OpacityProperty, fadeAnim);
    }

    private void PayloadSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        HighlightPayload(PayloadSearchBox.Text);
    }

    /// <summary>
    /// Same flow as HighlightRestSearch on the payload view, but it keeps every hit it finds.
    /// </summary>
    private void HighlightPayload(string query)
    {
        _payloadMatches.Clear();
        _payloadMatchIndex = -1;

        var doc = JwtPayloadOutput.Document;
        new TextRange(doc.ContentStart, doc.ContentEnd)
            .ApplyPropertyValue(TextElement.BackgroundProperty, System.Windows.Media.Brushes.Transparent);

        if (string.IsNullOrEmpty(query))
        {
            PayloadSearchCount.Text = "";
            return;
        }

        var pointer = doc.ContentStart;
        while (true)
        {
            var match = FindTextInRtb(pointer, doc.ContentEnd, query);
            if (match == null) break;
            match.ApplyPropertyValue(TextElement.BackgroundProperty, _matchBrush);
            _payloadMatches.Add(match);
            pointer = match.End;
        }

        if (_payloadMatches.Count > 0)
        {
            _payloadMatchIndex = 0;
            SetActiveMatch(0);
        }
        else
        {
            PayloadSearchCount.Text = "없음";
        }
    }

    private void SetActiveMatch(int index)
    {
        for (int i = 0; i < _payloadMatches.Count; i++)
            _payloadMatches[i].ApplyPropertyValue(TextElement.BackgroundProperty,
                i == index ? _matchActiveBrush : _matchBrush);
        PayloadSearchCount.Text = $"{index + 1}/{_payloadMatches.Count}";
        ScrollToMatchPointer(JwtPayloadOutput, _payloadMatches[index].Start);
    }

    /// <summary>
    /// Runs at Loaded priority so the new highlight and layout are in place before the position is
    /// measured. When there is no ScrollViewer or no character rectangle, it falls back to bringing
    /// the paragraph into view. A hit outside the viewport is scrolled to about a third of the way
    /// down: with offset 1000, viewport 300 and rect.Top 450, the target is 1450 − 100 = 1350.
    /// </summary>
    private void ScrollToMatchPointer(RichTextBox rtb, TextPointer pointer)
    {
        Dispatcher.BeginInvoke(() =>
        {
            var scrollViewer = FindScrollViewer(rtb);
            if (scrollViewer == null)
            {
                pointer.Paragraph?.BringIntoView();
                return;
            }

            var rect = pointer.GetCharacterRect(LogicalDirection.Forward);
            if (rect.IsEmpty)
            {
                pointer.Paragraph?.BringIntoView();
            }
            else if (rect.Top < 0 || rect.Bottom > scrollViewer.ViewportHeight)
            {
                double target = scrollViewer.VerticalOffset + rect.Top;
                scrollViewer.ScrollToVerticalOffset(
                    Math.Max(0, target - scrollViewer.ViewportHeight / 3.0));
            }
            // 화면 안에 이미 보이면 스크롤하지 않는다 — 배경 강조만 바뀜
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer found under the control.
    /// </summary>
    private static System.Windows.Controls.ScrollViewer? FindScrollViewer(DependencyObject obj)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
        {
            var child = VisualTreeHelper.GetChild(obj, i);
            if (child is System.Windows.Controls.ScrollViewer sv) return sv;
            var found = FindScrollViewer(child);
            if (found != null) return found;
        }

        return null;
    }

    private void NavigatePayloadMatch(int direction)
    {
        if (_payloadMatches.Count == 0) return;
        _payloadMatchIndex = ((_payloadMatchIndex + direction) % _payloadMatches.Count + _payloadMatches.Count) % _payloadMatches.Count;
        SetActiveMatch(_payloadMatchIndex);
    }

    /// <summary>
    /// Looks for the query inside one text run at a time, ignoring case, and returns the first hit
    /// at or after start. A query that crosses a run boundary, for example across two highlighted
    /// tokens, is not matched.
    /// </summary>
    private static TextRange? FindTextInRtb(TextPointer start, TextPointer end, string query)
    {
        var pointer = start;
        while (pointer != null && pointer.CompareTo(end) < 0)
        {
            if (pointer.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                var run = pointer.GetTextInRun(LogicalDirection.Forward);
                var idx = run.IndexOf(query, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    var s = pointer.GetPositionAtOffset(idx);
                    var e = pointer.GetPositionAtOffset(idx + query.Length);
                    if (s != null && e != null) return new TextRange(s, e);
                }
            }

            pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
        }

        return null;
    }

    /// <summary>
    /// Base64url-decodes a segment, reads it as UTF-8 and pretty-prints it when it is JSON. Text
    /// that is not JSON is returned as is and leaves ok untouched. Only a decode failure sets ok to
    /// false, so the caller must start it at true.
    /// </summary>
    private static string DecodeJwtSegmentStr(string segment, ref bool ok)
    {
        try
        {
            var bytes = Base64UrlDecode(segment);
            var text = Encoding.UTF8.GetString(bytes);
            try
            {
                using var doc = JsonDocument.Parse(text);
                return JsonSerializer.Serialize(doc.RootElement,
                    new JsonSerializerOptions
                        { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            }
            catch
            {
                return text;
            }
        }
        catch
        {
            ok = false;
            return "[디코드 실패]";
        }
    }

    /// <summary>
    /// Same padding rule as RunBase64, but a length with remainder 1 throws at once, since no
    /// padding can make it valid. For example, a 22-character segment gets "==" and becomes 24.
    /// </summary>
    private static byte[] Base64UrlDecode(string s)
    {
        var normalized = s.Replace('-', '+').Replace('_', '/');
        switch (normalized.Length % 4)
        {
            case 2:
                normalized += "==";
                break;
            case 3:
                normalized += "=";
                break;
            case 1:
                throw new FormatException("Base64Url 길이가 잘못되었습니다.");
        }

        return Convert.FromBase64String(normalized);
    }

    /// <summary>
    /// Builds a status text with a relative expiry. A past exp shows the expiry date and time.
    /// Under 60 minutes it shows whole minutes, under 48 hours hours with one decimal (90 minutes
    /// shows 1.5), and beyond that whole days. Any failure returns the plain completion text.
    /// </summary>
    private static string AppendExpiryHint(string payloadSegment)
    {
        try
        {
            var bytes = Base64UrlDecode(payloadSegment);
            var text = Encoding.UTF8.GetString(bytes);
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("exp", out var expEl) && expEl.TryGetInt64(out var expUnix))
            {
                var expTime = DateTimeOffset.FromUnixTimeSeconds(expUnix).ToLocalTime();
                var diff = expTime - DateTimeOffset.Now;
                string hint = diff.TotalSeconds < 0
                    ? $"만료됨 ({expTime:yyyy-MM-dd HH:mm})"
                    : diff.TotalMinutes < 60
                        ? $"{(int)diff.TotalMinutes}분 후 만료"
                        : diff.TotalHours < 48
                            ? $"{diff.TotalHours:0.#}시간 후 만료"
                            : $"{(int)diff.TotalDays}일 후 만료";
                return $"디코드 완료 · {hint}";
            }
        }
        catch { }

        return "디코드 완료";
    }
}
