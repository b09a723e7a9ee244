/*
 * Shows a modal dialog to create or edit a URL shortcut and returns the result as a new
 * UrlShortcut, or null when cancelled. When editing, the existing Id is kept; a new item gets a
 * fresh GUID. The URL is checked on every edit, on focus loss and on OK. While typing, an empty
 * field shows no message, but OK requires it to be filled. Only absolute http or https URLs pass.
 * The URL frame's border colour follows the error state and the keyboard focus.
 */
using System.Windows;
using System.Windows.Controls;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Views;

public partial class UrlShortcutDialog : Window
{
    private readonly string _shortcutId;
    private bool _urlHasError;

    private UrlShortcutDialog(string title, UrlShortcut? existing = null)
    {
        InitializeComponent();
        PreviewKeyDown += (_, e) =>
        {
            // Escape cancels the dialog from any field, which makes ShowInternal return null.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
            }
        };
        TitleText.Text = title;
        _shortcutId = existing?.Id ?? Guid.NewGuid().ToString();
        NameBox.Text = existing?.Name ?? "";
        UrlBox.Text = existing?.Url ?? "";

        Loaded += (_, _) =>
        {
            NamePlaceholder.Visibility = string.IsNullOrEmpty(NameBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            UrlPlaceholder.Visibility = string.IsNullOrEmpty(UrlBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            UrlBox.Focus();
            // Validating on load means an edited shortcut whose stored URL is invalid shows its
            // error straight away.
            ValidateUrl();
        };
    }

    /// <summary>
    /// The title text is the only difference between the create and edit entry points; ShowCreate
    /// passes no existing item.
    /// </summary>
    public static UrlShortcut? ShowCreate(Window? owner = null)
        => ShowInternal("URL 추가", owner);

    public static UrlShortcut? ShowEdit(UrlShortcut existing, Window? owner = null)
        => ShowInternal("URL 수정", owner, existing);

    private static UrlShortcut? ShowInternal(string title, Window? owner, UrlShortcut? existing = null)
    {
        var dlg = new UrlShortcutDialog(title, existing)
        {
            Owner = owner ?? Application.Current.MainWindow
        };

        // A false or null result, from Cancel, Escape or closing the window, yields no shortcut.
        if (dlg.ShowDialog() != true)
            return null;

        // A new object is built rather than changing the one passed in. Name and URL are trimmed,
        // and the name may be empty because only the URL is validated.
        return new UrlShortcut
        {
            Id = dlg._shortcutId,
            Name = dlg.NameBox.Text.Trim(),
            Url = dlg.UrlBox.Text.Trim()
        };
    }

    private void Header_DragMove(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            DragMove();
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        // Here an empty URL also counts as an error. Failing keeps the dialog open and selects the
        // text so it can be retyped.
        if (!ValidateUrl(showEmptyMessage: true))
        {
            UrlBox.Focus();
            UrlBox.SelectAll();
            return;
        }
        DialogResult = true;
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        NamePlaceholder.Visibility = string.IsNullOrEmpty(NameBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UrlBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UrlPlaceholder.Visibility = string.IsNullOrEmpty(UrlBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        ValidateUrl();
    }

    private void InputBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender == UrlBox)
            UrlFrame.BorderBrush = (System.Windows.Media.Brush)FindResource(_urlHasError ? "DangerBrush" : "PrimaryBrush");
        else if (sender == NameBox)
            NameFrame.BorderBrush = (System.Windows.Media.Brush)FindResource("PrimaryBrush");
    }

    private void InputBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender == UrlBox)
            ValidateUrl();
        else if (sender == NameBox)
            NameFrame.BorderBrush = (System.Windows.Media.Brush)FindResource("LineBrush");
    }

    private bool ValidateUrl(bool showEmptyMessage = false)
    {
        string url = UrlBox.Text.Trim();
        string? error = null;

        if (string.IsNullOrWhiteSpace(url))
        {
            if (showEmptyMessage)
                error = "URL을 입력해주세요.";
        }
        else if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                 (uri.Scheme != "http" && uri.Scheme != "https"))
        {
            error = "http:// 또는 https:// 로 시작하는 URL을 입력해주세요.";
        }

        _urlHasError = !string.IsNullOrEmpty(error);
        UrlHelpText.Text = error ?? "";
        UrlHelpText.Visibility = _urlHasError ? Visibility.Visible : Visibility.Collapsed;
        UrlFrame.BorderBrush = (System.Windows.Media.Brush)FindResource(
            _urlHasError ? "DangerBrush" : UrlBox.IsKeyboardFocusWithin ? "PrimaryBrush" : "LineBrush");

        return !_urlHasError;
    }
}
