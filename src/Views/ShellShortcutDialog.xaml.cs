/*
 * Modal dialog for creating or editing a shell shortcut. ShowCreate and ShowEdit both go through
 * ShowInternal. ShowInternal builds the dialog and runs it modally, and only when it closes with
 * DialogResult true does it assemble a new ShellShortcut from the text boxes, check boxes and
 * stored preset id. The icon picker is rebuilt from scratch on every click: the click handler
 * writes _selectedIconPresetId and calls BuildIconPresetTiles, so tile highlighting always comes
 * from that field. OkBtn_Click checks the name, then name uniqueness against saved shortcuts, then
 * the command, before it lets the dialog close.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views;

public partial class ShellShortcutDialog : Window
{
    /// <summary>수정 대상 Shell 바로가기의 Id. 신규 생성이면 새 Guid.</summary>
    private readonly string? _shortcutId;

    /// <summary>현재 선택된 아이콘 프리셋 Id. Null 또는 "" 은 "없음".</summary>
    private string? _selectedIconPresetId = "";

    /// <summary>Shell 바로가기를 추가하거나 수정하는 다이얼로그.</summary>
    private ShellShortcutDialog(string title, ShellShortcut? existing = null)
    {
        InitializeComponent();
        // Escape closes the dialog with a false result and is marked handled so the focused
        // control does not also process it.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; } };
        TitleText.Text = title;
        // The Id is fixed here, so an edit keeps the existing shortcut's Id, which lets the
        // duplicate check in OkBtn_Click skip the shortcut being edited; a new shortcut gets a
        // fresh Guid string.
        _shortcutId = existing?.Id ?? Guid.NewGuid().ToString();
        _selectedIconPresetId = ShellShortcutIconCatalog.NormalizePresetId(existing?.IconPresetId);
        NameBox.Text = existing?.Name ?? "";
        CommandBox.Text = existing?.Command ?? "";
        RunSilentCheck.IsChecked = existing?.RunSilent ?? false;
        RunAsAdminCheck.IsChecked = existing?.RunAsAdmin ?? false;

        var isEdit = existing != null;
        // Tiles are built and focus is set once the window has loaded: editing starts in the
        // command box, while creating starts in the name box with its text selected.
        Loaded += (_, _) =>
        {
            BuildIconPresetTiles();
            if (isEdit)
            {
                CommandBox.Focus();
            }
            else
            {
                NameBox.Focus();
                NameBox.SelectAll();
            }
        };
    }

    /// <summary>Shell 바로가기 추가 다이얼로그를 띄우고 사용자 입력을 안전한 모델로 반환한다.</summary>
    public static ShellShortcut? ShowCreate(Window? owner = null)
    {
        return ShowInternal("Shell 명령어 추가", owner);
    }

    /// <summary>Shell 바로가기 수정 다이얼로그를 띄우고 사용자 입력을 안전한 모델로 반환한다.</summary>
    public static ShellShortcut? ShowEdit(ShellShortcut existing, Window? owner = null)
    {
        return ShowInternal("Shell 명령어 수정", owner, existing);
    }

    /// <summary>공용 모달 처리 로직. existing 이 null 이면 신규 추가, 아니면 수정.</summary>
    private static ShellShortcut? ShowInternal(string title, Window? owner, ShellShortcut? existing = null)
    {
        var dialog = new ShellShortcutDialog(title, existing)
        {
            Owner = owner ?? Application.Current.MainWindow
        };

        // Cancel, Escape or closing the window yields null and builds nothing.
        if (dialog.ShowDialog() != true) return null;

        // The result is always a new object, not the instance passed to ShowEdit; the name is
        // trimmed and the command normalized.
        return new ShellShortcut
        {
            Id = dialog._shortcutId!,
            Name = dialog.NameBox.Text.Trim(),
            Command = NormalizeCommand(dialog.CommandBox.Text),
            IconPresetId = dialog._selectedIconPresetId,
            RunSilent = dialog.RunSilentCheck.IsChecked == true,
            RunAsAdmin = dialog.RunAsAdminCheck.IsChecked == true
        };
    }

    /// <summary>프리셋 타일을 그려서 IconPresetPanel 에 채운다.</summary>
    private void BuildIconPresetTiles()
    {
        IconPresetPanel.Children.Clear();
        // Pairs of (id, label), with the empty-id "없음" tile first and then each catalog preset in
        // catalog order.
        var tiles = new[] { ("", "없음") }
            .Concat(ShellShortcutIconCatalog.Presets.Select(p => (p.Id, p.Label)))
            .ToArray();
        // Only the last tile gets no right margin, so the 6 px gaps fall between tiles; with 3
        // presets there are 4 tiles and index 3 is last.
        for (var i = 0; i < tiles.Length; i++)
        {
            IconPresetPanel.Children.Add(MakeIconPresetTile(tiles[i].Item1, tiles[i].Item2, i == tiles.Length - 1));
        }
    }

    /// <summary>프리셋 타일 하나를 만든다. presetId 가 "" 면 "없음" 타일.</summary>
    private Border MakeIconPresetTile(string presetId, string label, bool isLast = false)
    {
        // The selection is compared case-insensitively against this tile's id, both here and in
        // the hover handlers.
        var selected = string.Equals(_selectedIconPresetId, presetId, StringComparison.OrdinalIgnoreCase);
        // Brushes are looked up on every rebuild; FindResource throws if a key is not defined.
        var primary = BrushOf("PrimaryBrush");
        var primarySoft = BrushOf("PrimarySoftBrush");
        var border = BrushOf("LineBrush");
        var panel = BrushOf("PanelBrush");
        var panelSoft = BrushOf("PanelSoftBrush");
        var text = BrushOf("TextBrush");
        var textMuted = BrushOf("TextMutedBrush");
        var border0 = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1.5),
            BorderBrush = selected ? primary : border,
            Background = selected ? primarySoft : panel,
            Margin = new Thickness(0, 0, isLast ? 0 : 6, 0),
            Padding = new Thickness(6, 8, 6, 8),
            Cursor = Cursors.Hand
        };
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The "dark" and "midnight" themes ask the catalog for the dark-background variant of the
        // icon.
        var isDarkish = SettingsService.Current.Theme is "dark" or "midnight";
        var icon = ShellShortcutIconCatalog.GetImageSource(presetId, isDarkish);
        // When the catalog returns no image, a 22x22 rounded square is drawn instead, filled with
        // the primary brush when the tile is selected.
        if (icon != null)
        {
            var img = new System.Windows.Controls.Image
            {
                Source = icon,
                Width = 22,
                Height = 22,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // High-quality scaling keeps the bitmap readable when it is shrunk to 22 px.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
            stack.Children.Add(img);
        }
        else
        {
            stack.Children.Add(new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(6),
                Background = selected ? primary : panelSoft,
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }

        stack.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = string.IsNullOrEmpty(presetId) ? textMuted : text,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        border0.Child = stack;

        // A click stores the id and rebuilds every tile, so this border is replaced by a fresh one
        // styled from the new selection.
        border0.MouseLeftButtonDown += (_, _) =>
        {
            _selectedIconPresetId = presetId;
            BuildIconPresetTiles();
        };

        // Hover only changes unselected tiles, so the selected tile keeps its primarySoft
        // background; MouseLeave restores the normal panel brush.
        border0.MouseEnter += (_, _) =>
        {
            if (!string.Equals(_selectedIconPresetId, presetId, StringComparison.OrdinalIgnoreCase))
            {
                border0.Background = panelSoft;
            }
        };

        border0.MouseLeave += (_, _) =>
        {
            if (!string.Equals(_selectedIconPresetId, presetId, StringComparison.OrdinalIgnoreCase))
            {
                border0.Background = panel;
            }
        };

        return border0;
    }

    /// <summary>리소스 키로 Brush 등을 꺼내 준다. (Window 에서 리소스를 찾는다.)</summary>
    private Brush BrushOf(string key) => (Brush)FindResource(key);

    /// <summary>
    /// Converts CRLF to LF and trims outer whitespace, so "dir\r\n" becomes "dir"; a lone "\r"
    /// inside the text is left as is.
    /// </summary>
    private static string NormalizeCommand(string value)
    {
        return value.Replace("\r\n", "\n").Trim();
    }

    private void Header_DragMove(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a left-button press starts DragMove, which requires the left button to be down.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        // A blank name shows an alert and keeps the dialog open.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            ConfirmDialog.Alert("Shell 명령어", "바로가기 이름을 입력해주세요.", "확인", "IconTriangleAlert");
            NameBox.Focus();
            return;
        }

        var name = NameBox.Text.Trim();
        // Saved shortcuts are reloaded on each OK press. A name clashes only with a shortcut whose
        // Id differs, compared case-insensitively, so "Build" is rejected if another entry is
        // named "build", while saving an edit without renaming passes.
        var duplicate = SettingsService.LoadShellShortcuts()
            .Any(s => !string.Equals(s.Id, _shortcutId, StringComparison.OrdinalIgnoreCase)
                      && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        if (duplicate)
        {
            ShakeWindow();
            NameBox.Focus();
            NameBox.SelectAll();
            NameErrorText.Text = "이미 존재하는 이름입니다";
            NameErrorText.Visibility = Visibility.Visible;
            // The red border stays until the name box regains focus or the check passes.
            NameFrame.BorderBrush = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
            return;
        }
        // Clears any error left by an earlier duplicate attempt.
        NameErrorText.Visibility = Visibility.Collapsed;
        NameFrame.BorderBrush = (Brush)FindResource("LineBrush");

        // The command is checked after the name, and a whitespace-only command is rejected.
        if (string.IsNullOrWhiteSpace(CommandBox.Text))
        {
            ConfirmDialog.Alert("Shell 명령어", "실행할 명령을 입력해주세요.", "확인", "IconTriangleAlert");
            CommandBox.Focus();
            return;
        }

        // Setting DialogResult closes the modal window and makes ShowDialog return true to
        // ShowInternal.
        DialogResult = true;
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void InputBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender == NameBox)
        {
            // Focusing the name box hides any duplicate-name message.
            NameErrorText.Visibility = Visibility.Collapsed;
            NameFrame.BorderBrush = (Brush)FindResource("PrimaryBrush");
        }
        else if (sender == CommandBox)
        {
            CommandFrame.BorderBrush = (Brush)FindResource("PrimaryBrush");
        }
    }

    private void InputBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender == NameBox)
        {
            NameFrame.BorderBrush = (Brush)FindResource("LineBrush");
        }
        else if (sender == CommandBox)
        {
            CommandFrame.BorderBrush = (Brush)FindResource("LineBrush");
        }
    }

    private void ShakeWindow()
    {
        // Does nothing unless the window's RenderTransform is a TranslateTransform.
        if (RenderTransform is not System.Windows.Media.TranslateTransform transform) return;
        var storyboard = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(500) };
        // Eight offsets are spread evenly over 500 ms at key times i/7, about 71 ms apart, and end
        // at 0 so the window returns to its place.
        double[] offsets = { 0, -8, 8, -6, 6, -3, 3, 0 };
        for (var i = 0; i < offsets.Length; i++)
        {
            storyboard.KeyFrames.Add(new EasingDoubleKeyFrame(
                offsets[i],
                KeyTime.FromPercent((double)i / (offsets.Length - 1))));
        }
        // Starting a new animation on X replaces any shake still running.
        transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, storyboard);
    }

}
