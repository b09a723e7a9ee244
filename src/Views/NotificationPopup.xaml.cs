/*
 * Builds a reminder popup from a title, optional content, start time and project label, making
 * each optional row visible only when its value is given. The project icon is found as a Geometry
 * resource by key and stroked with a hex colour, and a colour that is missing or fails to convert
 * hides the icon instead of throwing. Every button closes the popup with animation, and Open and
 * Snooze first invoke their callbacks.
 */
using System.Windows;
using System.Windows.Media;

namespace TalkRemind_WPF.Views;

public partial class NotificationPopup : PopupWindowBase
{
    // ── 콜백 ─────────────────────────────────
    public Action? SnoozeRequested;
    /// <summary>
    /// Both callbacks are optional; the null-conditional invoke skips them when the owner leaves
    /// them unset.
    /// </summary>
    public Action? OpenRequested;

    public NotificationPopup(string project, string title, string content,
                             string? projectIcon = null, string? projectColor = null,
                             DateTime? startAt = null)
    {
        InitializeComponent();

        TitleText.Text = title;

        if (startAt is { } st)
        {
            var use12 = Services.SettingsService.LoadUse12Hour();
            // 12-hour mode formats with the ko-KR culture so tt yields the Korean AM/PM marker
            // before the hour, e.g. 14:05 shows as the afternoon marker then 2:05; otherwise it
            // shows 14:05.
            TimeText.Text = use12
                ? st.ToString("tt h:mm", new System.Globalization.CultureInfo("ko-KR"))
                : st.ToString("HH:mm");
            TimeText.Visibility = Visibility.Visible;
        }

        if (!string.IsNullOrEmpty(content))
        {
            ContentText.Text       = content;
            ContentText.Visibility = Visibility.Visible;
        }

        if (!string.IsNullOrEmpty(project))
        {
            ProjectText.Text = project;

            // 프로젝트 아이콘 (Path) 설정
            if (!string.IsNullOrEmpty(projectIcon))
            {
                try
                {
                    // An unknown key gives null, leaving the icon path as the markup set it.
                    var geo = Application.Current.TryFindResource(projectIcon) as Geometry;
                    if (geo != null)
                    {
                        ProjectIconPath.Data = geo;
                        ProjectIconPath.Visibility = Visibility.Visible;
                    }
                }
                catch { }
            }

            // 프로젝트 색상 → Stroke 적용
            if (!string.IsNullOrEmpty(projectColor))
            {
                try
                {
                    var conv = new Converters.HexColorToBrushConverter();
                    // A result that is not a Brush hides the icon.
                    var brush = conv.Convert(projectColor, typeof(Brush), null, null) as Brush;
                    if (brush != null)
                        ProjectIconPath.Stroke = brush;
                    else
                        ProjectIconPath.Visibility = Visibility.Collapsed;
                }
                catch
                {
                    ProjectIconPath.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // Without a colour the icon stays hidden even when a geometry was found.
                ProjectIconPath.Visibility = Visibility.Collapsed;
            }

            ProjectRow.Visibility = Visibility.Visible;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)   => CloseWithAnimation();

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // The callback runs before the close animation starts.
        OpenRequested?.Invoke();
        CloseWithAnimation();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) => CloseWithAnimation();

    private void Snooze_Click(object sender, RoutedEventArgs e)
    {
        SnoozeRequested?.Invoke();
        CloseWithAnimation();
    }
}
