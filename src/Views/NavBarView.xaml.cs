/*
 * Code-behind for the navigation bar, handling theme choice and logout. The theme button builds a
 * fresh context menu each time it is clicked. The menu lists three fixed themes with color
 * swatches, puts a check mark on the theme read from theme.txt in the roaming application data
 * folder, and passes the chosen id to App.SetTheme. The user button asks for confirmation, awaits
 * the view model's logout, shows the auth screen and then closes the hosting MainWindow.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views;

public partial class NavBarView : UserControl
{
    /// <summary>
    /// A direct cast, so any DataContext that is not a MainViewModel throws when logout runs.
    /// </summary>
    private MainViewModel Vm => (MainViewModel)DataContext;

    public NavBarView()
    {
        InitializeComponent();
    }

    private void ThemeBtn_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        // Each entry holds a theme id, a display label and a swatch hex color. The id is what
        // SetTheme receives and what is compared with the saved theme.
        var themes = new[]
        {
            ("minimal", "기본 (Minimal)", "#2563eb"),
            ("soft",    "소프트 (Soft)",  "#5c8c4a"),
            ("dark",    "다크 (Dark)",    "#8b7cf8")
        };

        // Read each time the menu opens, so the check mark follows the saved file.
        var current = LoadCurrentTheme();
        foreach (var (id, label, color) in themes)
        {
            var item = new MenuItem();
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            panel.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 12, Height = 12,
                Fill = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color)),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            panel.Children.Add(new TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            if (id == current)
                panel.Children.Add(new TextBlock
                {
                    Text = " ✓",
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color)),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
            item.Header = panel;
            var themeId = id;
            item.Click += (_, _) => ((App)Application.Current).SetTheme(themeId);
            menu.Items.Add(item);
        }

        // Opens to the right of the theme button.
        menu.PlacementTarget = ThemeBtn;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
        menu.IsOpen = true;
    }

    private async void UserBtn_Click(object sender, RoutedEventArgs e)
    {
        var confirmed = ConfirmDialog.Show("로그아웃", "로그아웃하시겠습니까?", "로그아웃", "IconLogOut");
        if (!confirmed) return;

        // Logout finishes before the auth screen appears, and the main window closes last.
        await Vm.LogoutAsync();
        ((App)Application.Current).ShowAuth();

        // Closes the window only when this bar is hosted in a MainWindow.
        if (Window.GetWindow(this) is MainWindow mw)
            mw.CloseForLogout();
    }

    private static string LoadCurrentTheme()
    {
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Tellator", "theme.txt");
            // The text is trimmed so a trailing newline still matches a theme id.
            if (File.Exists(path)) return File.ReadAllText(path).Trim();
        }
        catch { }
        // A missing file or any read error falls back to "minimal".
        return "minimal";
    }
}
