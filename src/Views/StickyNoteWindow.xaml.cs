/*
 * Shows one sticky note as its own window and keeps it and the shared StickyNote in step both
 * ways. User edits, wheel zooms and moves write to the note and queue delayed saves on
 * StickyNoteService. Changes raised by the note from elsewhere are queued to the UI thread and
 * copied into the controls. The _syncing flag stops text set from code from being saved again as a
 * fresh edit.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views;

/// <summary>
/// 바탕화면에 떠 있는 스티키 메모 한 장. 제목·본문 편집은 StickyNoteService의 지연 저장으로,
/// 위치·크기·글꼴 크기는 이 PC 설정으로 저장된다. 메모 말풍선을 끌어다 놓으면 본문에 덧붙는다(SetDropHighlight).
/// </summary>
public partial class StickyNoteWindow : Window
{
    /// <summary>
    /// The same note object can be edited by other views, so its PropertyChanged events drive
    /// OnNoteChanged.
    /// </summary>
    public StickyNote Note { get; }
    public StickyNoteService Service { get; }

    /// <summary>코드에서 텍스트를 채울 때 저장이 다시 걸리지 않도록.</summary>
    private bool _syncing;

    public StickyNoteWindow(StickyNote note, StickyNoteService service)
    {
        Note = note;
        Service = service;
        InitializeComponent();

        Left = note.FloatX;
        Top = note.FloatY;
        Width = note.FloatWidth;
        Height = note.FloatHeight;
        // 저장된 위치가 없으면(0,0) 화면 가운데에 띄운다.
        if (note.FloatX == 0 && note.FloatY == 0) WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The flag is raised while the text is filled in, so both TextChanged handlers return
        // early instead of saving the values just loaded.
        _syncing = true;
        TitleBox.Text = note.Title;
        ContentBox.Text = note.Content;
        _syncing = false;
        ContentBox.FontSize = note.FontSize;
        ApplyBackground();

        // The handler is kept in a local so Closed can remove the same delegate. Without that, the
        // note would keep a closed window alive and keep updating it.
        PropertyChangedEventHandler onNoteChanged = (_, e) => Dispatcher.BeginInvoke(() => OnNoteChanged(e.PropertyName));
        note.PropertyChanged += onNoteChanged;
        Closed += (_, _) => note.PropertyChanged -= onNoteChanged;

        // Both events go through SaveBounds, which ignores them until the window is loaded and
        // while it is maximized or minimized.
        LocationChanged += (_, _) => SaveBounds();
        SizeChanged += (_, _) => SaveBounds();
    }

    /// <summary>패널·다른 창·드롭에서 바뀐 값을 화면에 반영한다(편집 중인 상자는 같은 값이면 건드리지 않음).</summary>
    private void OnNoteChanged(string? property)
    {
        _syncing = true;
        switch (property)
        {
            // The when guard skips an equal value, such as the echo of this window's own edit, so
            // the caret and selection in a box being typed in are not reset.
            case nameof(StickyNote.Title) when TitleBox.Text != Note.Title:
                TitleBox.Text = Note.Title;
                break;
            case nameof(StickyNote.Content) when ContentBox.Text != Note.Content:
                ContentBox.Text = Note.Content;
                break;
            case nameof(StickyNote.FontSize):
                ContentBox.FontSize = Note.FontSize;
                break;
            case nameof(StickyNote.BgColor):
                ApplyBackground();
                break;
        }
        _syncing = false;
    }

    private void ApplyBackground()
    {
        var color = Note.BgColor switch
        {
            "yellow" => "#FFFDE7",
            "orange" => "#FFF3E0",
            "pink" => "#FCE4EC",
            "green" => "#E8F5E9",
            "blue" => "#E3F2FD",
            "purple" => "#EDE7F6",
            _ => null,
        };
        // A resource reference keeps following theme changes, which a fixed brush would not. An
        // unknown or null colour name falls to this theme branch.
        if (color != null) RootBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        else RootBorder.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
        // 색 배경은 밝으므로 본문은 어두운 글자, 기본 배경은 테마 글자색.
        if (color != null) ContentBox.Foreground = Brushes.Black;
        else ContentBox.SetResourceReference(ForegroundProperty, "TextBrush");
    }

    /// <summary>말풍선을 이 창 위로 끌고 있을 때 테두리를 강조한다.</summary>
    public void SetDropHighlight(bool on)
    {
        if (on) RootBorder.SetResourceReference(Border.BorderBrushProperty, "PrimaryBrush");
        else RootBorder.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
    }

    private void SaveBounds()
    {
        // Setting Left and Top in the constructor already fires these events, and the IsLoaded
        // check drops them. Maximized or minimized sizes are never saved as the note's normal
        // bounds.
        if (!IsLoaded || WindowState != WindowState.Normal) return;
        Service.ScheduleBoundsSave(Note, Left, Top, ActualWidth, ActualHeight);
    }

    private void TitleBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing) return;
        // The note changes first, so other views see the edit at once. The echo of this change is
        // then skipped by the when guard in OnNoteChanged.
        Note.Title = TitleBox.Text;
        Service.ScheduleTitleSave(Note, TitleBox.Text);
    }

    private void ContentBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing) return;
        Note.Content = ContentBox.Text;
        Service.ScheduleContentSave(Note, ContentBox.Text);
    }

    /// <summary>Ctrl+휠로 글꼴 크기 조절.</summary>
    private void ContentBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        e.Handled = true;
        // Each wheel notch moves exactly 1 pt, whatever the size of Delta. For example, 72
        // scrolled up stays 72 and 8 scrolled down stays 8. The note's change event then applies
        // the new size to ContentBox.
        Note.FontSize = Math.Clamp(Note.FontSize + (e.Delta > 0 ? 1 : -1), 8, 72);
        Service.ScheduleFontSizeSave(Note, Note.FontSize);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A press that starts inside the title TextBox is left for editing. A press anywhere else
        // on the header drags the window.
        if (e.ChangedButton == MouseButton.Left && e.OriginalSource is not TextBox) DragMove();
    }

    /// <summary>닫기 = 바탕화면 고정 해제(메모 자체는 패널에 남는다).</summary>
    private async void Close_Click(object sender, RoutedEventArgs e) => await Service.SetFloatingAsync(Note, false);
}
