/*
 * A modal dialog that collects a snippet shortcut and its content, either to create a new snippet
 * or to edit an existing one. ShowCreate and ShowEdit both go through ShowInternal, which builds
 * the window, sets its owner, shows it and returns the normalized pair, or null if the dialog is
 * not confirmed. While the dialog is open, the text, focus and OK handlers all call
 * ValidateShortcut. That method sets _shortcutHasError, the help text and the shortcut border, and
 * the focus handler later reads the flag to keep an error border. OK closes with a true result
 * only when the shortcut validates, with the empty message enabled, and the content is not blank.
 */
using System.Windows;
using System.Windows.Input;
using TalkRemind_WPF.Services;
using Brush = System.Windows.Media.Brush;

namespace TalkRemind_WPF.Views
{
    /// <summary>
    /// 스니펫 추가/수정 폼 다이얼로그.
    /// 단축어는 앞의 /를 뺀 이름으로 받는다.
    /// </summary>
    public partial class SnippetDialog : Window
    {
        /// <summary>
        /// Id of the snippet being edited, handed to the availability check so that its own current
        /// shortcut is not reported as a duplicate; it is null when creating a new snippet.
        /// </summary>
        private readonly string? _exceptId;
        /// <summary>
        /// Result of the last ValidateShortcut run; GotFocus reads it so that focusing an invalid
        /// shortcut keeps the danger border.
        /// </summary>
        private bool _shortcutHasError;

        private SnippetDialog(string title, SnippetItem? existing = null)
        {
            InitializeComponent();
            // Escape is handled in the preview (tunneling) phase, so it cancels the dialog before
            // the focused text box sees the key.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
            };

            TitleText.Text   = title;
            _exceptId        = existing?.Id;
            ShortcutBox.Text = existing?.Shortcut ?? "";
            ContentBox.Text  = existing?.Content ?? "";

            // Runs after the initial text is in place, so the placeholders match it; validating
            // with false means an empty shortcut shows no error when the dialog opens.
            Loaded += (_, _) =>
            {
                ShortcutPlaceholder.Visibility = string.IsNullOrEmpty(ShortcutBox.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
                ContentPlaceholder.Visibility = string.IsNullOrEmpty(ContentBox.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
                ShortcutBox.Focus();
                ValidateShortcut(false);
            };
        }

        /// <summary>단축어/내용을 입력받는다. owner는 중앙 배치용. 취소 시 null.</summary>
        public static (string shortcut, string content)? ShowCreate(Window? owner = null)
            => ShowInternal("스니펫 추가", owner);

        public static (string shortcut, string content)? ShowEdit(SnippetItem existing, Window? owner = null)
            => ShowInternal("스니펫 수정", owner, existing);

        private static (string shortcut, string content)? ShowInternal(string title, Window? owner,
                                                                        SnippetItem? existing = null)
        {
            var dlg = new SnippetDialog(title, existing)
            {
                Owner = owner ?? System.Windows.Application.Current.MainWindow
            };
            // Any result other than true, whether from Cancel, Escape or closing the window,
            // returns null.
            if (dlg.ShowDialog() != true) return null;

            // 앞뒤 공백과 앞쪽 / 를 떼고 돌려준다(대/소문자 보존)
            string key = NormalizeShortcut(dlg.ShortcutBox.Text);
            // The content is returned exactly as typed, without the trimming applied to the
            // shortcut.
            return (key, dlg.ContentBox.Text);
        }

        /// <summary>앞뒤 공백과 앞쪽 슬래시 제거 (대/소문자는 보존)</summary>
        private static string NormalizeShortcut(string raw) => raw.Trim().TrimStart('/');

        private void Header_DragMove(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // Passing true makes an empty shortcut fail here with a message, while live checks
            // leave an empty shortcut valid.
            if (!ValidateShortcut(true))
            {
                ShortcutBox.Focus();
                ShortcutBox.SelectAll();
                return;
            }
            // Blank content only turns the border red; no help text is shown for it.
            if (string.IsNullOrWhiteSpace(ContentBox.Text))
            {
                ContentFrame.BorderBrush = (Brush)FindResource("DangerBrush");
                ContentBox.Focus();
                return;
            }
            DialogResult = true;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void ShortcutBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ShortcutPlaceholder.Visibility = string.IsNullOrEmpty(ShortcutBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            ValidateShortcut(false);
        }

        private void ContentBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ContentPlaceholder.Visibility = string.IsNullOrEmpty(ContentBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            // The danger border is cleared only once the content becomes non-blank.
            if (!string.IsNullOrWhiteSpace(ContentBox.Text))
                ContentFrame.BorderBrush = (Brush)FindResource(
                    ContentBox.IsKeyboardFocusWithin ? "PrimaryBrush" : "LineBrush");
        }

        private void InputBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // One handler serves both boxes, and the sender picks which frame to recolor.
            if (ReferenceEquals(sender, ShortcutBox))
                ShortcutFrame.BorderBrush = (Brush)FindResource(
                    _shortcutHasError ? "DangerBrush" : "PrimaryBrush");
            else if (ReferenceEquals(sender, ContentBox))
                ContentFrame.BorderBrush = (Brush)FindResource("PrimaryBrush");
        }

        private void InputBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Validation also resets the border, and because focus has left the box, it picks the
            // line brush.
            if (ReferenceEquals(sender, ShortcutBox)) ValidateShortcut(false);
            else if (ReferenceEquals(sender, ContentBox))
                ContentFrame.BorderBrush = (Brush)FindResource("LineBrush");
        }

        /// <summary>단축어 실시간 검증. 정상이면 도움말을 숨기고 true.</summary>
        private bool ValidateShortcut(bool showEmptyMessage)
        {
            // For example, " /hi " becomes "hi", and "//hi" also becomes "hi", because TrimStart
            // removes every leading slash.
            string key = NormalizeShortcut(ShortcutBox.Text);
            string? error = null;

            // When showEmptyMessage is false, an empty key leaves error null and the method
            // returns true.
            if (string.IsNullOrWhiteSpace(key))
            {
                if (showEmptyMessage) error = "단축어를 입력해주세요.";
            }
            else if (!System.Text.RegularExpressions.Regex.IsMatch(key, @"^\S+$"))
            {
                // The key is already trimmed, so this catches inner whitespace; for example, "/ a"
                // normalizes to " a" and fails here.
                error = "단축어에는 공백을 쓸 수 없습니다.";
            }
            else if (!SnippetService.IsShortcutAvailable(key, _exceptId))
            {
                error = $"'/{key}' 단축어가 이미 있습니다.";
            }

            _shortcutHasError = !string.IsNullOrEmpty(error);
            ShortcutHelpText.Text       = error ?? "";
            ShortcutHelpText.Visibility = _shortcutHasError ? Visibility.Visible : Visibility.Collapsed;
            // Border priority is error first, then focus, then the idle line brush.
            ShortcutFrame.BorderBrush   = (Brush)FindResource(
                _shortcutHasError ? "DangerBrush"
                : ShortcutBox.IsKeyboardFocusWithin ? "PrimaryBrush" : "LineBrush");
            return !_shortcutHasError;
        }
    }
}
