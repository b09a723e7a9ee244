/*
 * A modal window that creates or edits a folder shortcut from a name and a folder path. The static
 * entry points build the dialog and show it modally. Only when it closes with a true result do
 * they return a new FolderShortcut with the trimmed texts and either the existing Id or a fresh
 * GUID. The path is checked on each text change, on focus loss, after browsing and on OK, and OK
 * is refused until the path names an existing folder; the name is not checked. ValidatePath and
 * the focus handlers together set the help text and the frame colours.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using FormsDialogResult = System.Windows.Forms.DialogResult;
using FormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WinMedia = System.Windows.Media;
using WpfPath = System.IO.Path;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Views;

public partial class FolderShortcutDialog : Window
{
    private readonly string _shortcutId;
    /// <summary>
    /// Result of the last validation; the focus handler reads it so that a bad path keeps its
    /// danger border while focused.
    /// </summary>
    private bool _pathHasError;

    private FolderShortcutDialog(string title, FolderShortcut? existing = null)
    {
        InitializeComponent();
        // Escape is handled in the preview phase, so it cancels even while a text box has focus.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            DialogResult = false;
            e.Handled = true;
        };

        TitleText.Text = title;
        // Editing keeps the original Id, so the returned object carries the identity of the edited
        // one; a new shortcut gets a fresh GUID.
        _shortcutId = existing?.Id ?? Guid.NewGuid().ToString();
        NameBox.Text = existing?.Name ?? "";
        PathBox.Text = existing?.Path ?? "";

        Loaded += (_, _) =>
        {
            NameBox.Focus();
            // On open, an empty path shows no message, but a prefilled path that is invalid is
            // flagged at once.
            ValidatePath(showEmptyMessage: false);
        };
    }

    // ── 정적 진입점 ─────────────────────────────────────────────────

    public static FolderShortcut? ShowCreate(Window? owner = null)
        => ShowInternal("폴더 바로가기 추가", owner);

    public static FolderShortcut? ShowEdit(FolderShortcut existing, Window? owner = null)
        => ShowInternal("폴더 바로가기 수정", owner, existing);

    private static FolderShortcut? ShowInternal(string title, Window? owner, FolderShortcut? existing = null)
    {
        var dlg = new FolderShortcutDialog(title, existing);
        dlg.Owner = owner ?? Application.Current.MainWindow;
        var ok = dlg.ShowDialog();
        if (ok != true) return null;

        // A new object is built even when editing; the existing one passed in is left unchanged.
        return new FolderShortcut
        {
            Id = dlg._shortcutId,
            Name = dlg.NameBox.Text.Trim(),
            Path = dlg.PathBox.Text.Trim(),
        };
    }

    // ── 이벤트 ─────────────────────────────────────────────────────

    private void Header_DragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void BrowseBtn_Click(object sender, RoutedEventArgs e)
    {
        using var dlg = new FormsFolderBrowserDialog();
        dlg.Description = "바로가기 폴더를 선택하세요.";
        dlg.UseDescriptionForTitle = true;
        dlg.ShowNewFolderButton = true;

        // The browser starts at the current path only when that folder exists.
        if (Directory.Exists(PathBox.Text))
            dlg.SelectedPath = PathBox.Text;

        if (dlg.ShowDialog() == FormsDialogResult.OK)
        {
            PathBox.Text = dlg.SelectedPath;
            ValidatePath(showEmptyMessage: true);
        }
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        // Unlike validation while typing, an empty path counts as an error here.
        if (!ValidatePath(showEmptyMessage: true))
        {
            PathBox.Focus();
            PathBox.SelectAll();
            return;
        }

        DialogResult = true;
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void InputBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (ReferenceEquals(sender, PathBox))
        {
            PathFrame.BorderBrush = FindResource(_pathHasError ? "DangerBrush" : "PrimaryBrush") as WinMedia.Brush;
            return;
        }

        if (ReferenceEquals(sender, NameBox))
            NameFrame.BorderBrush = FindResource("PrimaryBrush") as WinMedia.Brush;
    }

    private void InputBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (ReferenceEquals(sender, PathBox))
        {
            ValidatePath(showEmptyMessage: false);
            return;
        }

        if (ReferenceEquals(sender, NameBox))
            NameFrame.BorderBrush = FindResource("LineBrush") as WinMedia.Brush;
    }

    private void PathBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => ValidatePath(showEmptyMessage: false);

    private bool ValidatePath(bool showEmptyMessage)
    {
        string path = PathBox.Text.Trim();
        string? error = null;

        if (string.IsNullOrWhiteSpace(path))
        {
            if (showEmptyMessage) error = "폴더 경로를 입력해주세요.";
        }
        else
        {
            // GetFullPath is used only as a format check and its result is discarded; the file and
            // folder checks below use the trimmed text.
            try { WpfPath.GetFullPath(path); }
            catch { error = "올바른 경로 형식이 아닙니다."; }

            if (error == null)
            {
                // A path that names a file gets its own message instead of the missing-folder one.
                if (File.Exists(path)) error = "폴더가 아닌 파일 경로입니다.";
                else if (!Directory.Exists(path)) error = "존재하는 폴더 경로를 입력해주세요.";
            }
        }

        _pathHasError = !string.IsNullOrEmpty(error);
        PathHelpText.Text = error ?? "";
        PathHelpText.Visibility = _pathHasError ? Visibility.Visible : Visibility.Collapsed;

        if (_pathHasError)
        {
            PathFrame.BorderBrush = FindResource("DangerBrush") as WinMedia.Brush;
        }
        else
        {
            // With no error, the frame follows the focus: the primary colour while focused, the
            // line colour otherwise.
            bool focused = PathBox.IsKeyboardFocusWithin;
            PathFrame.BorderBrush = FindResource(focused ? "PrimaryBrush" : "LineBrush") as WinMedia.Brush;
        }

        return !_pathHasError;
    }
}
