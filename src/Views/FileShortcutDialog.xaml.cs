/*
 * A modal dialog that collects a name and a file path for a FileShortcut. ShowCreate and ShowEdit
 * both go through ShowInternal, which shows the dialog and, only when OK succeeds, returns a new
 * FileShortcut built from the trimmed box text. The Id is the edited item's Id or a fresh GUID.
 * ValidatePath is the single check for the path and runs at two levels. Load, typing and leaving
 * the box run a light format-only check; Browse and OK add the empty and existence checks. Its
 * result is kept in _pathHasError, which the focus handler reads to pick the border colour.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TalkRemind_WPF.Models;

using Brush = System.Windows.Media.Brush;
using CornerRadius = System.Windows.CornerRadius;
using MessageBox = System.Windows.MessageBox;

namespace TalkRemind_WPF.Views
{
    /// <summary>파일 바로가기 생성/수정 다이얼로그.</summary>
    public partial class FileShortcutDialog : Window
    {
        /// <summary>
        /// Kept from the edited shortcut so the returned object carries the same Id; a new GUID
        /// string when creating.
        /// </summary>
        private readonly string _shortcutId;
        /// <summary>
        /// Outcome of the last ValidatePath call; InputBox_GotFocus reads it so that focusing an
        /// invalid path keeps the danger border instead of switching to the primary one.
        /// </summary>
        private bool _pathHasError;

        private FileShortcutDialog(string title, FileShortcut? existing = null)
        {
            InitializeComponent();
            // PreviewKeyDown sees Escape before the focused text box does, so Escape always
            // cancels the dialog.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
            };

            TitleText.Text = title;
            _shortcutId    = existing?.Id ?? Guid.NewGuid().ToString();
            NameBox.Text   = existing?.Name ?? "";
            PathBox.Text   = existing?.Path ?? "";

            // On load the placeholders are matched to any prefilled text, and the path text is
            // selected so typing replaces it. A silent check then runs, so a new, empty dialog
            // opens without an error message.
            Loaded += (_, _) =>
            {
                NamePlaceholder.Visibility = string.IsNullOrEmpty(NameBox.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
                PathPlaceholder.Visibility = string.IsNullOrEmpty(PathBox.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
                PathBox.Focus();
                PathBox.SelectAll();
                ValidatePath(showEmptyMessage: false, checkExistence: false);
            };
        }

        public static FileShortcut? ShowCreate(Window? owner = null)
            => ShowInternal("바로가기 추가", owner);

        public static FileShortcut? ShowEdit(FileShortcut existing, Window? owner = null)
            => ShowInternal("바로가기 수정", owner, existing);

        private static FileShortcut? ShowInternal(string title, Window? owner,
            FileShortcut? existing = null)
        {
            var win = new FileShortcutDialog(title, existing);
            // Without an explicit owner the application's main window is used.
            win.Owner = owner ?? System.Windows.Application.Current.MainWindow;
            // Cancel, Escape or closing the window all give a result other than true, so the
            // caller gets null.
            if (win.ShowDialog() != true) return null;
            // A new object is returned rather than the existing one being changed. The name is not
            // validated and may be empty.
            return new FileShortcut
            {
                Id   = win._shortcutId,
                Name = win.NameBox.Text.Trim(),
                Path = win.PathBox.Text.Trim()
            };
        }

        // ── 창 드래그 ─────────────────────────────────────────────────────────────

        private void Header_DragMove(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        // ── 파일 찾아보기 ─────────────────────────────────────────────────────────

        private void BrowseBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title           = "바로가기 파일을 선택하세요.",
                CheckFileExists = true,
                CheckPathExists = true
            };

            // The picker is seeded only when the current text names an existing file, so partial
            // or invalid text is never passed in as FileName.
            if (File.Exists(PathBox.Text))
                dlg.FileName = PathBox.Text;

            if (dlg.ShowDialog(this) == true)
            {
                PathBox.Text = dlg.FileName;
                // Runs the full check after a pick, which also clears any error left over from
                // earlier typing.
                ValidatePath(showEmptyMessage: true, checkExistence: true);
            }
        }

        // ── 확인 / 취소 ──────────────────────────────────────────────────────────

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // OK is the only way to close with true, and it needs a path that is non-empty,
            // well-formed and names an existing file. On failure, focus and selection return to
            // the path box for correction.
            if (!ValidatePath(showEmptyMessage: true, checkExistence: true))
            {
                PathBox.Focus();
                PathBox.SelectAll();
                return;
            }

            DialogResult = true;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        // ── 입력 필드 포커스/플레이스홀더 ────────────────────────────────────────

        private void NameBox_GotFocus(object sender, RoutedEventArgs e)
            => NameFrame.BorderBrush = (Brush)FindResource("PrimaryBrush");

        private void NameBox_LostFocus(object sender, RoutedEventArgs e)
            => NameFrame.BorderBrush = (Brush)FindResource("LineBrush");

        private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
            => NamePlaceholder.Visibility = string.IsNullOrEmpty(NameBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Shared focus handler that acts only for PathBox.
        /// </summary>
        private void InputBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender == PathBox)
                PathFrame.BorderBrush = (Brush)FindResource(_pathHasError ? "DangerBrush" : "PrimaryBrush");
        }

        private void InputBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the box re-checks the format only, so a path that does not exist yet is not
            // flagged until OK.
            if (sender == PathBox) ValidatePath(showEmptyMessage: false, checkExistence: false);
        }

        private void PathBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            PathPlaceholder.Visibility = string.IsNullOrEmpty(PathBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            // Each keystroke runs only the format check, so half-typed paths never show "not
            // found" while editing.
            ValidatePath(showEmptyMessage: false, checkExistence: false);
        }

        /// <summary>
        /// Returns true when no message was produced. An empty path is an error only when
        /// showEmptyMessage is set, and it otherwise counts as valid. A non-empty path fails if
        /// Path.GetFullPath throws. With checkExistence, a folder fails, and so does a missing
        /// file. For example, an existing folder path passes while typing but fails on OK.
        /// </summary>
        private bool ValidatePath(bool showEmptyMessage, bool checkExistence)
        {
            var path = PathBox.Text.Trim();
            string? message = null;

            if (string.IsNullOrWhiteSpace(path))
            {
                if (showEmptyMessage)
                    message = "파일 경로를 입력해주세요.";
            }
            else
            {
                try
                {
                    // The resolved path is discarded; only whether resolution throws matters.
                    _ = Path.GetFullPath(path);
                }
                catch
                {
                    message = "올바른 경로 형식이 아닙니다.";
                }

                if (message == null && checkExistence)
                {
                    if (Directory.Exists(path))
                        message = "파일이 아닌 폴더 경로입니다.";
                    else if (!File.Exists(path))
                        message = "경로의 파일을 찾을 수 없습니다.";
                }
            }

            _pathHasError = !string.IsNullOrEmpty(message);
            PathHelpText.Text = message ?? "";
            PathHelpText.Visibility = _pathHasError ? Visibility.Visible : Visibility.Collapsed;

            if (_pathHasError)
            {
                PathFrame.BorderBrush = (Brush)FindResource("DangerBrush");
            }
            else
            {
                // With no error, the border reflects focus: primary while the box holds keyboard
                // focus, line colour otherwise.
                PathFrame.BorderBrush = (Brush)FindResource(
                    PathBox.IsKeyboardFocusWithin ? "PrimaryBrush" : "LineBrush");
            }

            return !_pathHasError;
        }
    }
}
