/*
 * Takes text typed or pasted into the input box, sends its trimmed form to
 * SpellcheckService.CheckAsync, and shows the corrected text in a rich text box with changed words
 * shaded. The click handler owns the request cycle: it blocks re-entry with _checking, clears old
 * results, awaits the service, then hands the original and corrected strings to
 * ApplyDiffHighlight. That method splits both strings with Tokenize, aligns them with a
 * longest-common-subsequence table in FindChangedTokens, and builds one paragraph of runs from the
 * corrected tokens. A character and line counter follows the input on every change, and closing is
 * only requested through an event.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views
{
    /// <summary>
    /// 맞춤법 검사 패널 UserControl.
    /// 좌측 입력 → 우측 교정 결과(변경 단어 노란색 강조)
    /// </summary>
    public partial class SpellcheckPanelView : UserControl
    {
        /// <summary>
        /// One static brush serves every instance; alpha 70 of 255 keeps the corrected text
        /// readable beneath the shading.
        /// </summary>
        private static readonly SolidColorBrush _diffBrush =
            new SolidColorBrush(Color.FromArgb(70, 255, 190, 0));

        /// <summary>
        /// The panel never closes itself; the host listens and decides what closing means.
        /// </summary>
        public event EventHandler? CloseRequested;

        /// <summary>
        /// Defaults to true; the callback collapses SpellHeader, so a hidden header takes no layout
        /// space.
        /// </summary>
        public static readonly DependencyProperty ShowHeaderProperty =
            DependencyProperty.Register(nameof(ShowHeader), typeof(bool), typeof(SpellcheckPanelView),
                new PropertyMetadata(true, (d, e) =>
                {
                    if (d is SpellcheckPanelView v)
                        v.SpellHeader.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
                }));

        public bool ShowHeader
        {
            get => (bool)GetValue(ShowHeaderProperty);
            set => SetValue(ShowHeaderProperty, value);
        }

        /// <summary>
        /// Set only while a request is awaited, so a second click during that await returns at
        /// once.
        /// </summary>
        private bool _checking;

        public SpellcheckPanelView()
        {
            InitializeComponent();
            // Focus waits for Loaded because the box cannot take focus before it is in a displayed
            // tree.
            Loaded += (_, _) => InputBox.Focus();
            UpdateInputInfo();
        }

        public void FocusInput() => InputBox.Focus();

        /// <summary>
        /// The whole-document range ends with a paragraph break, which is trimmed so copied text
        /// has no trailing newline.
        /// </summary>
        private string GetOutputText(RichTextBox rtb)
        {
            var range = new System.Windows.Documents.TextRange(
                rtb.Document.ContentStart, rtb.Document.ContentEnd);
            return range.Text.TrimEnd('\r', '\n');
        }

        private async void CheckBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_checking) return;
            // The trimmed text is both sent and diffed, so leading or trailing whitespace never
            // shows up as a change.
            var original = InputBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(original))
            {
                StatusText.Text = "원문을 입력하세요";
                InputBox.Focus();
                return;
            }

            _checking = true;
            CheckBtn.IsEnabled = false;
            StatusText.Text = "검사 중...";
            SummaryText.Text = "";
            // Old output is cleared before the await, so a failed check leaves the output empty.
            OutputBox.Document.Blocks.Clear();

            try
            {
                var res = await SpellcheckService.CheckAsync(original);
                ApplyDiffHighlight(original, res.Corrected);
                SummaryText.Text = string.IsNullOrWhiteSpace(res.Summary) ? "" : res.Summary;
                StatusText.Text = "완료";
            }
            catch
            {
                StatusText.Text = "사용량 제한에 도달했습니다.";
                ConfirmDialog.Alert("맞춤법 검사", "사용량 제한에 도달했습니다.", "확인", "IconMessageSquare");
            }
            finally
            {
                // Runs on success and failure, so the button never stays disabled.
                _checking = false;
                CheckBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// 원본과 교정본을 단어 단위 LCS로 비교해 교정본의 변경 단어를 노란색 배경으로 강조.
        /// </summary>
        private void ApplyDiffHighlight(string original, string corrected)
        {
            OutputBox.Document.Blocks.Clear();

            var origTokens = Tokenize(original);
            var corrTokens = Tokenize(corrected);
            // Flags are indexed by corrected-token position, one per entry in corrTokens.
            var changed = FindChangedTokens(origTokens, corrTokens);

            var para = new System.Windows.Documents.Paragraph { Margin = new Thickness(0) };

            for (int i = 0; i < corrTokens.Count; i++)
            {
                var tok = corrTokens[i];
                var run = new System.Windows.Documents.Run(tok);
                // Changed whitespace runs stay unshaded, so only word tokens are highlighted.
                if (changed[i] && !string.IsNullOrWhiteSpace(tok))
                    run.Background = _diffBrush;
                para.Inlines.Add(run);
            }

            OutputBox.Document.Blocks.Add(para);
        }

        /// <summary>텍스트를 단어 단위로 토큰화 (공백도 토큰으로 보존)</summary>
        private static System.Collections.Generic.List<string> Tokenize(string text)
        {
            var tokens = new System.Collections.Generic.List<string>();
            int i = 0;
            while (i < text.Length)
            {
                // Each token is a maximal run of all-whitespace or all-non-whitespace characters,
                // e.g. "a  bc" gives "a", "  ", "bc"; joining the tokens rebuilds the text
                // exactly, and an empty string gives no tokens.
                bool isWs = char.IsWhiteSpace(text[i]);
                int start = i;
                while (i < text.Length && char.IsWhiteSpace(text[i]) == isWs) i++;
                tokens.Add(text.Substring(start, i - start));
            }
            return tokens;
        }

        /// <summary>
        /// 토큰 배열을 LCS로 비교해 corr 기준으로 "변경된 토큰" 인덱스를 찾음
        /// (해당 인덱스에서 orig와 일치하지 않음 = 교정으로 바뀐 부분)
        /// </summary>
        private static bool[] FindChangedTokens(
            System.Collections.Generic.List<string> orig,
            System.Collections.Generic.List<string> corr)
        {
            int m = orig.Count, n = corr.Count;
            // LCS 길이 DP
            var dp = new int[m + 1, n + 1];
            // dp[i, j] holds the LCS length of the first i original tokens and the first j
            // corrected tokens; time and memory grow with m times n.
            for (int i = 1; i <= m; i++)
                for (int j = 1; j <= n; j++)
                    dp[i, j] = orig[i - 1] == corr[j - 1]
                        ? dp[i - 1, j - 1] + 1
                        : Math.Max(dp[i - 1, j], dp[i, j - 1]);

            var changed = new bool[n];
            // Walks back from the bottom-right cell; equal tokens are kept and advance both sides.
            int oi = m, oj = n;
            while (oi > 0 || oj > 0)
            {
                if (oi > 0 && oj > 0 && orig[oi - 1] == corr[oj - 1])
                { oi--; oj--; }
                else if (oj > 0 && (oi == 0 || dp[oi, oj - 1] >= dp[oi - 1, oj]))
                { changed[oj - 1] = true; oj--; }
                else
                { oi--; }
            }
            return changed;
        }

        private void PasteBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Non-text clipboard content is ignored, and any clipboard exception is swallowed,
                // leaving the input unchanged.
                if (Clipboard.ContainsText())
                {
                    InputBox.Text = Clipboard.GetText();
                    InputBox.CaretIndex = InputBox.Text.Length;
                    InputBox.Focus();
                    StatusText.Text = "";
                    UpdateInputInfo();
                }
            }
            catch { }
        }

        private void CopyBtn_Click(object sender, RoutedEventArgs e)
        {
            var output = GetOutputText(OutputBox);
            // Copying empty or whitespace-only output does nothing and leaves the status as it
            // was.
            if (string.IsNullOrWhiteSpace(output)) return;
            try
            {
                Clipboard.SetText(output);
                StatusText.Text = "복사됨";
            }
            catch { }
        }

        private void ClearBtn_Click(object sender, RoutedEventArgs e)
        {
            InputBox.Clear();
            OutputBox.Document.Blocks.Clear();
            SummaryText.Text = "";
            StatusText.Text = "";
            UpdateInputInfo();
            InputBox.Focus();
        }

        private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateInputInfo();
        }

        private void UpdateInputInfo()
        {
            var text = InputBox.Text ?? "";
            if (string.IsNullOrEmpty(text))
            {
                InputInfoText.Text = "";
                return;
            }
            // Counts '\n' plus one, so "a\r\nb" is 2 lines and a trailing newline adds a line.
            int lines = text.Count(c => c == '\n') + 1;
            // N0 groups thousands by the current culture, e.g. 1234 shows as "1,234" under an
            // English culture.
            InputInfoText.Text = $"{text.Length:N0}자 · {lines:N0}줄";
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
