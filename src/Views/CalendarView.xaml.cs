/*
 * Code-behind for a month calendar with an event list beside it, driving a CalendarViewModel and a
 * Supabase-backed event store on the App. The month grid slides between months using bitmap
 * snapshots, and the side list is a grouped, sorted, filtered view over Vm.AllEvents that is
 * refreshed whenever search text, period preset or selected date changes. Event chips support
 * click-to-edit, double-click, a bell toggle and drag-and-drop onto day cells; every add, edit,
 * move or delete writes through app.Supabase and then calls ReloadAsync, which fetches, decorates
 * and pushes a fresh snapshot into the view model. Remote change notifications are debounced by a
 * timer into the same reload, and a free-text quick-schedule box parses input into one or more
 * events.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views;

public partial class CalendarView : UserControl
{
    /// <summary>
    /// View model used as the DataContext; the side list is built over its AllEvents collection,
    /// and most handlers read or set its SelectedDate, DisplayMonth and PeriodPreset.
    /// </summary>
    public CalendarViewModel Vm { get; } = new();
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Grouped by DateKey and sorted ascending by StartAt; OnAllEventsFilter decides membership, so
    /// any change to the inputs that filter reads needs View.Refresh() to take effect.
    /// </summary>
    private readonly System.Windows.Data.CollectionViewSource _allEventsView = new();
    /// <summary>
    /// Search text the filter actually reads; it is assigned before each refresh so the filter sees
    /// the new query.
    /// </summary>
    private string _liveSearch = "";

    /// <summary>
    /// Font scale value that picks the title icon's vertical nudge in UpdateTitleIconTransform.
    /// </summary>
    private int _hdrScale;

    /// <summary>
    /// Translation applied to MonthsMover while a month slide runs, and removed again when the
    /// slide finishes.
    /// </summary>
    private readonly TranslateTransform _moverT = new();
    /// <summary>
    /// Starting offset of the incoming month snapshot: one full width to the side of the outgoing
    /// one.
    /// </summary>
    private readonly TranslateTransform _snapInT = new();
    private static readonly CubicEase _easeIn = new() { EasingMode = EasingMode.EaseIn };
    private static readonly CubicEase _easeInOut = new() { EasingMode = EasingMode.EaseInOut };
    private static readonly QuarticEase _easeOut = new() { EasingMode = EasingMode.EaseOut };
    /// <summary>
    /// Token for the latest month slide; a Completed handler compares its captured value with this
    /// so that a slide interrupted by a newer one does not tear down the newer slide's visuals.
    /// </summary>
    private int _monthAnimSeq;
    /// <summary>
    /// Year the month picker is browsing; it moves with the year arrows independently of
    /// Vm.DisplayMonth until a month is picked.
    /// </summary>
    private int _pickerYear;

    /// <summary>
    /// Chip pressed with the left button that may become a drag; set on mouse down, cleared on
    /// double-click or once a drag starts.
    /// </summary>
    private TalkRemind_WPF.Models.Event? _dragEvent;
    private System.Windows.Point _dragStartPoint;
    /// <summary>
    /// True after a drag starts, so the click that follows the drag does not open the editor (see
    /// EventCard_Click).
    /// </summary>
    private bool _dragStarted;
    /// <summary>
    /// The single day cell currently highlighted as a drop target, so the highlight can be moved or
    /// removed when the pointer changes cell or the drop ends.
    /// </summary>
    private TalkRemind_WPF.ViewModels.CalendarCell? _dropTargetCell;

    public CalendarView()
    {
        InitializeComponent();
        // Bindings in the XAML resolve against Vm from here on.
        DataContext = Vm;
        PreviewKeyDown += CalendarView_PreviewKeyDown;
        // On a font scale change the icon nudge is updated at once, while the per-day event limits
        // are recomputed on a later dispatcher turn, when the new text size has gone through
        // layout.
        App.FontScaleChanged += scale =>
        {
            _hdrScale = scale;
            UpdateTitleIconTransform();
            Dispatcher.BeginInvoke(new Action(UpdateDayEventLimits));
        };
        Loaded += (_, _) =>
        {
            // The stored font scale is read on load because FontScaleChanged fires only for later
            // changes.
            _hdrScale = TalkRemind_WPF.Services.SettingsService.LoadFontScale();
            UpdateTitleIconTransform();
            RestoreCalendarListSplitter();
            // Both size updates are posted to the dispatcher so they read ActualWidth/ActualHeight
            // after the first layout rather than zeros.
            Dispatcher.BeginInvoke(new Action(UpdateCalendarBodyScrollSize));
            Dispatcher.BeginInvoke(new Action(UpdateDayEventLimits));
        };
        _allEventsView.Source = Vm.AllEvents;
        _allEventsView.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("DateKey"));
        _allEventsView.SortDescriptions.Add(new System.ComponentModel.SortDescription("StartAt", System.ComponentModel.ListSortDirection.Ascending));
        _allEventsView.Filter += OnAllEventsFilter;
        AllEventsList.ItemsSource = _allEventsView.View;

        // Clamped to 0..4 because there are exactly five period buttons and UpdatePeriodIndicator
        // indexes them by this value.
        Vm.PeriodPreset = Math.Clamp(TalkRemind_WPF.Services.SettingsService.LoadCalendarPeriodPreset(), 0, 4);
        // Any of these three properties changes the filter's result, so the list is refreshed and
        // the empty-state overlay is recomputed; only a preset change also moves the sliding
        // indicator and recolours the labels.
        Vm.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(CalendarViewModel.SearchText)
                or nameof(CalendarViewModel.PeriodPreset)
                or nameof(CalendarViewModel.SelectedDate))
            {
                _allEventsView.View?.Refresh();
                UpdateEmptyState();
                if (args.PropertyName == nameof(CalendarViewModel.PeriodPreset))
                {
                    UpdatePeriodIndicator(animate: true);
                    UpdatePeriodTextColors();
                }
            }
        };
    }

    private void UpdateTitleIconTransform()
    {
        // Scale 1 moves the icon up half a unit, every other scale a full unit.
        var yAdj = _hdrScale == 1 ? -0.5 : -1.0;
        HdrTitleIcon.RenderTransform = new TranslateTransform(0, yAdj);
    }

    /// <summary>
    /// Applies a saved list-column share to the two star columns: a saved 0.3 gives the month
    /// column 0.7* and the list 0.3*. A nonpositive value leaves the XAML widths, and out-of-range
    /// values are clamped to 0.25..0.6.
    /// </summary>
    private void RestoreCalendarListSplitter()
    {
        var r = TalkRemind_WPF.Services.SettingsService.LoadCalendarListRatio();
        if (r <= 0) return;
        r = Math.Clamp(r, 0.25, 0.6);
        MonthColDef.Width = new System.Windows.GridLength(1 - r, System.Windows.GridUnitType.Star);
        ListColDef.Width = new System.Windows.GridLength(r, System.Windows.GridUnitType.Star);
    }

    /// <summary>
    /// Stores the list column's share of the combined actual width, e.g. 300 of 1000 DIPs saves
    /// 0.3; a zero total (not yet laid out) saves nothing.
    /// </summary>
    private void CalendarListSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        var total = MonthColDef.ActualWidth + ListColDef.ActualWidth;
        if (total <= 0) return;
        TalkRemind_WPF.Services.SettingsService.SaveCalendarListRatio(ListColDef.ActualWidth / total);
    }

    private void PrevMonth_Click(object sender, RoutedEventArgs e)
        => ChangeMonthAnimated(-1, Vm.PrevMonth);
    private void NextMonth_Click(object sender, RoutedEventArgs e)
        => ChangeMonthAnimated(+1, Vm.NextMonth);
    private void GoToday_Click(object sender, RoutedEventArgs e) => Vm.GoToday();
    private void CloseCalendar_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Slides from the current month to the one produced by change(): the live grid is rendered to
    /// a bitmap, change() runs and the grid is re-laid out and rendered again, then both images are
    /// shown while the live row is hidden and MonthsMover's translation animates. dir is +1 for
    /// forward and -1 for back. With dir = +1 and w = 600 the incoming image starts at X = 600 and
    /// the mover runs from 0 to -600 over 170 ms. If the row has no size yet, change() runs without
    /// any animation.
    /// </summary>
    private void ChangeMonthAnimated(int dir, Action change)
    {
        var w = MonthsRow.ActualWidth;
        var h = MonthsRow.ActualHeight;
        if (w < 1 || h < 1)
        {
            change();
            return;
        }

        // Claims a new sequence number and resets any running slide, so a click during an
        // animation starts cleanly from the current position.
        var seq = ++_monthAnimSeq;
        // Passing null removes the running animation; otherwise its held value would override the
        // local X = 0.
        _moverT.BeginAnimation(TranslateTransform.XProperty, null);
        _moverT.X = 0;
        MonthsMover.RenderTransform = null;
        MonthsRow.Visibility = System.Windows.Visibility.Visible;

        var dpi = VisualTreeHelper.GetDpi(this);
        RenderTargetBitmap? oldBmp = SnapshotMonth(w, h, dpi);
        change();
        // Forces layout so the second snapshot shows the new month rather than the old one.
        MonthsRow.UpdateLayout();
        RenderTargetBitmap? newBmp = SnapshotMonth(w, h, dpi);

        MonthSnapshot.Source = oldBmp;
        MonthSnapshot.Width = w;
        MonthSnapshot.Height = h;
        MonthSnapshot.Visibility = System.Windows.Visibility.Visible;

        _snapInT.X = dir * w;
        MonthSnapshotIn.RenderTransform = _snapInT;
        MonthSnapshotIn.Source = newBmp;
        MonthSnapshotIn.Width = w;
        MonthSnapshotIn.Height = h;
        MonthSnapshotIn.Visibility = System.Windows.Visibility.Visible;

        // Hidden rather than Collapsed so the row keeps its size in the layout while only the
        // snapshots are visible.
        MonthsRow.Visibility = System.Windows.Visibility.Hidden;
        MonthsMover.RenderTransform = _moverT;
        var anim = new DoubleAnimation(0, -dir * w, new Duration(TimeSpan.FromMilliseconds(170)))
        {
            EasingFunction = _easeOut,
        };
        // Restores the live grid and releases both bitmaps; skipped when a newer slide has
        // started, because those elements now belong to it.
        anim.Completed += (_, _) =>
        {
            if (seq != _monthAnimSeq) return;
            MonthsRow.Visibility = System.Windows.Visibility.Visible;
            _moverT.BeginAnimation(TranslateTransform.XProperty, null);
            _moverT.X = 0;
            MonthsMover.RenderTransform = null;
            MonthSnapshot.Visibility = System.Windows.Visibility.Collapsed;
            MonthSnapshot.Source = null;
            MonthSnapshotIn.Visibility = System.Windows.Visibility.Collapsed;
            MonthSnapshotIn.Source = null;
        };
        _moverT.BeginAnimation(TranslateTransform.XProperty, anim);
    }

    /// <summary>
    /// Renders MonthsRow at the device DPI: the pixel size is the DIP size times the scale, e.g.
    /// 600 DIPs at scale 1.5 gives 900 pixels, and passing the matching PixelsPerInch makes the
    /// image display at 600 DIPs again.
    /// </summary>
    private RenderTargetBitmap? SnapshotMonth(double w, double h, DpiScale dpi)
    {
        var rtb = new RenderTargetBitmap(
            (int)Math.Ceiling(w * dpi.DpiScaleX),
            (int)Math.Ceiling(h * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY,
            PixelFormats.Pbgra32);
        rtb.Render(MonthsRow);
        return rtb;
    }

    private void MonthTitleBtn_Click(object sender, RoutedEventArgs e)
    {
        // The picker opens on the displayed month's year; the offset is reset here and recomputed
        // once the popup has measured itself.
        _pickerYear = Vm.DisplayMonth.Year;
        UpdatePickerDisplay();
        MonthPickerPopup.HorizontalOffset = 0;
        MonthPickerPopup.IsOpen = true;
    }

    /// <summary>
    /// Centres the popup under the title button: with a 120-wide button and a 280-wide popup the
    /// offset is -80. UpdateLayout comes first so the popup's ActualWidth is its real width.
    /// </summary>
    private void MonthPickerPopup_Opened(object? sender, EventArgs e)
    {
        if (MonthPickerPopup.Child is not FrameworkElement popup) return;
        popup.UpdateLayout();
        MonthPickerPopup.HorizontalOffset = (MonthTitleBtn.ActualWidth - popup.ActualWidth) / 2;
    }

    private void PickerPrevYear_Click(object sender, RoutedEventArgs e)
    {
        _pickerYear--;
        UpdatePickerDisplay();
    }

    private void PickerNextYear_Click(object sender, RoutedEventArgs e)
    {
        _pickerYear++;
        UpdatePickerDisplay();
    }

    /// <summary>
    /// Month buttons are matched to months by child index (index 0 is month 1), so the grid's
    /// children must stay in calendar order; a non-button child is skipped but still uses up an
    /// index. Only the displayed month in the displayed year gets the highlight.
    /// </summary>
    private void UpdatePickerDisplay()
    {
        PickerYearText.Text = $"{_pickerYear}년";
        for (int i = 0; i < PickerMonthGrid.Children.Count; i++)
        {
            if (PickerMonthGrid.Children[i] is not Button btn) continue;
            int m = i + 1;
            bool selected = _pickerYear == Vm.DisplayMonth.Year && m == Vm.DisplayMonth.Month;
            if (selected)
            {
                // A resource reference rather than a fixed brush, so the highlight follows theme
                // changes.
                btn.SetResourceReference(Control.BackgroundProperty, "PrimaryBrush");
                btn.Foreground = Brushes.White;
            }
            else
            {
                btn.Background = Brushes.Transparent;
                btn.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            }
        }
    }

    /// <summary>
    /// The month number comes from the button's Tag; picking the month already shown just closes
    /// the popup, any other pick slides forward or back depending on whether it is later or earlier
    /// than DisplayMonth.
    /// </summary>
    private void PickerMonth_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        int m = Convert.ToInt32(b.Tag);
        var current = Vm.DisplayMonth;
        var next = new DateTime(_pickerYear, m, 1);
        if (next == current)
        {
            MonthPickerPopup.IsOpen = false;
            return;
        }
        ChangeMonthAnimated(next > current ? 1 : -1, () => Vm.DisplayMonth = next);
        MonthPickerPopup.IsOpen = false;
    }

    private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Every resize forces a single visible month and a one-column event list.
        Vm.VisibleMonthCount = 1;
        Vm.ShowEventsTwoColumn = false;
        Dispatcher.BeginInvoke(new Action(UpdateCalendarBodyScrollSize));
        Dispatcher.BeginInvoke(new Action(UpdateDayEventLimits));
    }

    private void CalendarBodyScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        => Dispatcher.BeginInvoke(new Action(UpdateCalendarBodyScrollSize));

    /// <summary>
    /// Keeps the layout grid at least wide enough for the list column's minimum plus the splitter,
    /// and returns width and height to automatic sizing; does nothing while the scroll viewer has
    /// no size.
    /// </summary>
    private void UpdateCalendarBodyScrollSize()
    {
        var availW = CalendarBodyScrollViewer.ActualWidth;
        var availH = CalendarBodyScrollViewer.ActualHeight;
        if (availW <= 0 || availH <= 0) return;

        var listW = ListColDef.MinWidth + CalendarListSplitter.ActualWidth;
        CalendarLayoutGrid.MinWidth = listW;
        CalendarLayoutGrid.MinHeight = 0;
        CalendarLayoutGrid.Width = double.NaN;
        CalendarLayoutGrid.Height = double.NaN;
    }

    private void UpdateDayEventLimits()
    {
        // Falls back to the whole panel's height when the month row has not been measured yet.
        var h = MonthsRow.ActualHeight > 0 ? MonthsRow.ActualHeight : CalendarPanel.ActualHeight;
        Vm.UpdateDayEventLimits(h);
    }

    private void DayCell_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is CalendarCell c)
            Vm.SelectedDate = c.Date;
    }

    private async void DayCell_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The cell Button carries its CalendarCell in Tag; a double-click on empty cell area
        // selects that date and opens the add dialog for it.
        if (sender is not Button b || b.Tag is not CalendarCell c) return;
        // A double-click on an event chip opens that event's editor instead (EventCard_MouseDown).
        if (e.OriginalSource is FrameworkElement { DataContext: TalkRemind_WPF.Models.Event }) return;
        e.Handled = true;
        Vm.SelectedDate = c.Date;
        await ShowAddEventDialogAsync(c.Date);
    }

    /// <summary>
    /// The rounded clip is rebuilt on every size change because a RectangleGeometry does not follow
    /// the element's size.
    /// </summary>
    private void EventCardBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is Border b)
            b.Clip = new RectangleGeometry(new Rect(0, 0, b.ActualWidth, b.ActualHeight), 10, 10);
    }

    /// <summary>
    /// Left press on a chip either opens the editor (second click of a double-click) or records the
    /// chip and position as a possible drag start.
    /// </summary>
    private void EventCard_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;

        if (sender is FrameworkElement fe && fe.Tag is TalkRemind_WPF.Models.Event ev)
        {
            if (e.ClickCount == 2)
            {
                // Clearing the drag candidate keeps the second press of a double-click from
                // turning into a drag.
                _dragEvent = null;
                e.Handled = true;
                OpenEditDialogAsync(ev);
                return;
            }
            _dragEvent = ev;
            _dragStartPoint = e.GetPosition(null);
            _dragStarted = false;
            // Handled so the day cell's Button does not capture the mouse, which would keep
            // MouseMove from reaching the chip and the drag from starting.
            e.Handled = true;
        }
    }

    /// <summary>
    /// A drag starts only after the pointer moves 4 DIPs or more on either axis from the press
    /// point, measured in window coordinates; smaller jitter stays a click.
    /// </summary>
    private void EventCard_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragEvent == null || e.LeftButton != MouseButtonState.Pressed)
            return;

        var diff = e.GetPosition(null) - _dragStartPoint;
        if (Math.Abs(diff.X) < 4 &&
            Math.Abs(diff.Y) < 4)
            return;

        _dragStarted = true;
        var data = new DataObject("EventCard", _dragEvent);
        if (sender is FrameworkElement fe)
            DragHelper.DoDrag(fe, data, DragDropEffects.Move);
        // Cleared so further MouseMove events in the same press do not start a second drag.
        _dragEvent = null;
    }

    /// <summary>
    /// Only "EventCard" payloads are accepted. The entered cell becomes the sole highlighted
    /// target, and any previously highlighted cell is switched off first.
    /// </summary>
    private void DayCell_DragEnter(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent("EventCard"))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        e.Effects = DragDropEffects.Move;
        if (sender is Button btn && btn.Tag is TalkRemind_WPF.ViewModels.CalendarCell cell)
        {
            if (_dropTargetCell != null && _dropTargetCell != cell)
                _dropTargetCell.IsDropTarget = false;
            _dropTargetCell = cell;
            if (!cell.IsDropTarget) cell.IsDropTarget = true;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Sets the effect again on every move and moves the highlight if the pointer reached a
    /// different cell without a DragEnter for it.
    /// </summary>
    private void DayCell_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent("EventCard") ? DragDropEffects.Move : DragDropEffects.None;
        if (e.Effects == DragDropEffects.Move && sender is Button btn && btn.Tag is TalkRemind_WPF.ViewModels.CalendarCell cell)
        {
            if (_dropTargetCell != cell)
            {
                if (_dropTargetCell != null)
                    _dropTargetCell.IsDropTarget = false;
                _dropTargetCell = cell;
                if (!cell.IsDropTarget)
                    cell.IsDropTarget = true;
            }
        }
        e.Handled = true;
    }

    /// <summary>
    /// DragLeave also fires when the pointer passes onto a child element inside the cell, so the
    /// highlight is removed only when the position is actually outside the button's bounds.
    /// </summary>
    private void DayCell_DragLeave(object sender, DragEventArgs e)
    {
        if (sender is Button btn && btn.Tag is TalkRemind_WPF.ViewModels.CalendarCell cell)
        {
            var pos = e.GetPosition(btn);
            if (pos.X < 0 || pos.Y < 0 || pos.X > btn.ActualWidth || pos.Y > btn.ActualHeight)
            {
                if (_dropTargetCell == cell)
                {
                    cell.IsDropTarget = false;
                    _dropTargetCell = null;
                }
            }
        }
    }

    /// <summary>
    /// The highlight is cleared before any checks so it never outlives the drag. Dropping on the
    /// event's own start date does nothing.
    /// </summary>
    private async void DayCell_Drop(object sender, DragEventArgs e)
    {
        if (_dropTargetCell is not null)
        {
            _dropTargetCell.IsDropTarget = false;
            _dropTargetCell = null;
        }
        if (!e.Data.GetDataPresent("EventCard")) return;

        var ev = e.Data.GetData("EventCard") as TalkRemind_WPF.Models.Event;
        if (ev is null) return;

        if (sender is not Button btn || btn.Tag is not CalendarCell cell) return;

        var targetDate = cell.Date;
        if (targetDate == ev.StartAt.Date) return;

        // Keeps the time of day and the day span: if DurationDays is 3 and the event runs 09:00 on
        // the 10th to 18:00 on the 12th, a drop on the 20th gives 09:00 on the 20th to 18:00 on
        // the 22nd.
        var newStart = targetDate.Date + ev.StartAt.TimeOfDay;
        var newEnd = targetDate.Date.AddDays(ev.DurationDays - 1) + ev.EndAt.TimeOfDay;

        var app = (App)Application.Current;
        // Every field except the dates is written back unchanged from the dragged event.
        await app.Supabase.UpdateEventAsync(ev.Id, ev.Title, ev.Content, newStart, newEnd, ev.ProjectId, ev.Notify, ev.NotifyOnStart, ev.NotifyDaily, ev.NotifyOnEnd, ev.RepeatType, ev.RepeatDays, ev.RepeatDayOfMonth, ev.GroupId);
        Vm.SelectedDate = targetDate;
        await ReloadAsync();
    }

    private async void AddEventForToday_Click(object sender, RoutedEventArgs e)
        => await ShowAddEventDialogAsync(DateTime.Today);

    private async void AddEvent_Click(object sender, RoutedEventArgs e)
        => await ShowAddEventDialogAsync(Vm.SelectedDate);

    /// <summary>
    /// Lists only repeating events from a fresh load; the dialog receives a callback so it can
    /// trigger a calendar reload itself.
    /// </summary>
    private async void OpenRepeatEvents_Click(object sender, RoutedEventArgs e)
    {
        var app = (App)Application.Current;
        var all = await app.Supabase.LoadEventsAsync();
        var repeatEvents = all.Where(ev => ev.IsRepeating).ToList();
        var projects = await LoadColoredProjectsAsync(app);
        var dialog = new RepeatEventDialog(repeatEvents, projects, async () => await ReloadAsync());
        dialog.Owner = Window.GetWindow(this);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Projects and groups are loaded before the dialog opens; only a confirmed dialog creates an
    /// event, and a dialog without a project or group passes null ids.
    /// </summary>
    private async Task ShowAddEventDialogAsync(DateTime date)
    {
        var app = (App)Application.Current;
        var projects = await LoadColoredProjectsAsync(app);
        var groups = await LoadGroupsSafeAsync(app);
        var dialog = new EventDialog(projects, date, groups: groups) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            await app.Supabase.AddEventAsync(dialog.ResultProject?.Id, dialog.ResultTitle,
                dialog.ResultContent, dialog.ResultStart, dialog.ResultEnd, dialog.ResultNotify, dialog.ResultNotifyOnStart,
                dialog.ResultNotifyDaily, dialog.ResultNotifyOnEnd, dialog.ResultRepeatType, dialog.ResultRepeatDays,
                dialog.ResultRepeatDayOfMonth, dialog.ResultGroup?.Id);
            await ReloadAsync();
        }
    }

    /// <summary>
    /// Public entry for adding an event with a prefilled date, title and content. The default
    /// project is looked up by Id in the freshly loaded list, so the dialog receives an instance
    /// from the same list it displays; an unknown Id leaves no project selected.
    /// </summary>
    public async Task AddEventFromExternalAsync(DateTime date, string title, string content, TalkRemind_WPF.Models.Project? defaultProject = null)
    {
        var app = (App)Application.Current;
        var projects = await LoadColoredProjectsAsync(app);
        Vm.SelectedDate = date;
        var selected = defaultProject is null ? null
            : projects.FirstOrDefault(x => x.Id == defaultProject.Id);
        var groups = await LoadGroupsSafeAsync(app);
        var dialog = new EventDialog(projects, date, null, selected, title, content, groups)
        { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            await app.Supabase.AddEventAsync(dialog.ResultProject?.Id, dialog.ResultTitle,
                dialog.ResultContent, dialog.ResultStart, dialog.ResultEnd, dialog.ResultNotify, dialog.ResultNotifyOnStart,
                dialog.ResultNotifyDaily, dialog.ResultNotifyOnEnd, dialog.ResultRepeatType, dialog.ResultRepeatDays,
                dialog.ResultRepeatDayOfMonth, dialog.ResultGroup?.Id);
            await ReloadAsync();
        }
    }

    /// <summary>
    /// Opens the editor on a chip click unless that click ended a drag, in which case the flag is
    /// consumed and nothing opens.
    /// </summary>
    private async void EventCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (_dragStarted)
        {
            _dragStarted = false;
            return;
        }
        if (sender is not FrameworkElement fe || fe.Tag is not TalkRemind_WPF.Models.Event ev)
            return;

        var app = (App)Application.Current;
        var projects = await LoadColoredProjectsAsync(app);
        var groups = await LoadGroupsSafeAsync(app);
        var dialog = new EventDialog(projects, ev.StartAt.Date, ev, groups: groups)
        { Owner = Window.GetWindow(this) };

        if (dialog.ShowDialog() == true)
        {
            // A confirmed dialog either deletes or updates, and both paths reload afterwards.
            if (dialog.ResultDeleted)
            {
                await app.Supabase.DeleteEventAsync(ev.Id);
            }
            else
            {
                await app.Supabase.UpdateEventAsync(ev.Id, dialog.ResultTitle, dialog.ResultContent,
                    dialog.ResultStart, dialog.ResultEnd, dialog.ResultProject?.Id, dialog.ResultNotify, dialog.ResultNotifyOnStart,
                    dialog.ResultNotifyDaily, dialog.ResultNotifyOnEnd, dialog.ResultRepeatType, dialog.ResultRepeatDays,
                    dialog.ResultRepeatDayOfMonth, dialog.ResultGroup?.Id);
            }
            await ReloadAsync();
        }
    }

    /// <summary>
    /// Context-menu delete asks for confirmation first; cancelling leaves the event untouched.
    /// </summary>
    private async void DeleteEvent_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || mi.Tag is not TalkRemind_WPF.Models.Event ev) return;
        if (!ConfirmDialog.Show("일정 삭제", "이 일정을 삭제할까요?", "삭제", "IconTrash2", danger: true)) return;
        await ((App)Application.Current).Supabase.DeleteEventAsync(ev.Id);
        await ReloadAsync();
    }

    private async void EditEvent_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || mi.Tag is not TalkRemind_WPF.Models.Event ev) return;
        await OpenEditDialogAsync(ev);
    }

    /// <summary>
    /// Shared editor path for the double-click and context-menu edit; ResultDeleted chooses between
    /// delete and update.
    /// </summary>
    private async Task OpenEditDialogAsync(TalkRemind_WPF.Models.Event ev)
    {
        var app = (App)Application.Current;
        var projects = await LoadColoredProjectsAsync(app);
        var groups = await LoadGroupsSafeAsync(app);
        var dialog = new EventDialog(projects, ev.StartAt.Date, ev, groups: groups)
        { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            if (dialog.ResultDeleted)
            {
                await app.Supabase.DeleteEventAsync(ev.Id);
            }
            else
            {
                await app.Supabase.UpdateEventAsync(ev.Id, dialog.ResultTitle, dialog.ResultContent,
                    dialog.ResultStart, dialog.ResultEnd, dialog.ResultProject?.Id, dialog.ResultNotify,
                    dialog.ResultNotifyOnStart, dialog.ResultNotifyDaily, dialog.ResultNotifyOnEnd,
                    dialog.ResultRepeatType, dialog.ResultRepeatDays, dialog.ResultRepeatDayOfMonth, dialog.ResultGroup?.Id);
            }
            await ReloadAsync();
        }
    }

    /// <summary>
    /// Toggles the bell on the event object in place and saves it without a reload. Turning
    /// notification on with no trigger selected enables the start trigger, so an enabled bell
    /// always has at least one trigger.
    /// </summary>
    private async void EventCard_BellClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not TalkRemind_WPF.Models.Event ev) return;
        ev.Notify = !ev.Notify;
        if (ev.Notify && !ev.NotifyOnStart && !ev.NotifyDaily && !ev.NotifyOnEnd)
            ev.NotifyOnStart = true;
        await ((App)Application.Current).Supabase.UpdateEventAsync(
            ev.Id, ev.Title, ev.Content, ev.StartAt, ev.EndAt,
            ev.ProjectId, ev.Notify, ev.NotifyOnStart, ev.NotifyDaily, ev.NotifyOnEnd,
            ev.RepeatType, ev.RepeatDays, ev.RepeatDayOfMonth, ev.GroupId);
    }

    /// <summary>
    /// The list refresh here also covers keystrokes that do not change Vm.SearchText.
    /// </summary>
    private void EventSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        _liveSearch = EventSearchBox.Text;
        Vm.SearchText = _liveSearch;
        _allEventsView.View?.Refresh();
        UpdateEmptyState();
    }

    private void FocusSearchBar()
    {
        EventSearchBox.Focus();
        EventSearchBox.SelectAll();
    }

    private void ClearSearchBar()
    {
        EventSearchBox.Text = "";
        _liveSearch = "";
        Vm.SearchText = "";
        _allEventsView.View?.Refresh();
        UpdateEmptyState();
    }

    /// <summary>
    /// Escape inside the search box clears the query and is marked handled.
    /// </summary>
    private void EventSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            ClearSearchBar();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Runs in the tunnelling phase, so Ctrl+F focuses search from anywhere in the view; Escape is
    /// taken only while there is search text, otherwise it passes on to other handlers.
    /// </summary>
    private void CalendarView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            FocusSearchBar();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && !string.IsNullOrEmpty(EventSearchBox.Text))
        {
            ClearSearchBar();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The preset index comes from the button's Tag. Setting Vm.PeriodPreset fires the
    /// PropertyChanged handler that refreshes the list and moves the indicator; the value is then
    /// persisted locally and pushed to the settings row.
    /// </summary>
    private void PeriodBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        if (!int.TryParse(b.Tag?.ToString(), out int preset)) return;
        Vm.PeriodPreset = preset;
        TalkRemind_WPF.Services.SettingsService.SaveCalendarPeriodPreset(preset);
        TriggerSettingsDbSync();
    }

    /// <summary>
    /// The remote save is started and not awaited; the catch only covers exceptions thrown while
    /// building the row or starting the call.
    /// </summary>
    private static void TriggerSettingsDbSync()
    {
        try
        {
            var db = TalkRemind_WPF.Services.SettingsService.ToDbRow(TalkRemind_WPF.Services.SettingsService.Current.Theme);
            _ = ((App)System.Windows.Application.Current).Supabase.SaveUserSettingsAsync(db);
        }
        catch { }
    }

    /// <summary>
    /// Re-places the indicator without animation when the bar resizes, since its stored left and
    /// width are absolute values.
    /// </summary>
    private void PeriodBarGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdatePeriodIndicator(animate: false);
        UpdatePeriodTextColors();
    }

    /// <summary>
    /// Moves the sliding highlight under the active preset's button, using the button's left edge
    /// relative to PeriodBarGrid and its width. Nothing happens while that button has no width.
    /// </summary>
    private void UpdatePeriodIndicator(bool animate)
    {
        var buttons = new[] { PeriodFilterBtn0, PeriodFilterBtn1, PeriodFilterBtn2, PeriodFilterBtn3, PeriodFilterBtn4 };
        int idx = Math.Clamp(Vm.PeriodPreset, 0, buttons.Length - 1);
        var btn = buttons[idx];
        if (btn.ActualWidth <= 0) return;

        var offset = btn.TransformToAncestor(PeriodBarGrid).Transform(new System.Windows.Point(0, 0));
        var targetLeft = offset.X;
        var targetWidth = btn.ActualWidth;
        var duration = new Duration(TimeSpan.FromMilliseconds(260));
        var ease = new QuinticEase { EasingMode = EasingMode.EaseOut };

        if (animate)
        {
            PeriodSlidingIndicator.BeginAnimation(FrameworkElement.WidthProperty,
                new DoubleAnimation(targetWidth, duration) { EasingFunction = ease });
            PeriodIndicatorTranslate.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(targetLeft, duration) { EasingFunction = ease });
        }
        else
        {
            // Animations are removed first so the local Width and X values are not masked by a
            // held animated value.
            PeriodSlidingIndicator.BeginAnimation(FrameworkElement.WidthProperty, null);
            PeriodSlidingIndicator.Width = targetWidth;
            PeriodIndicatorTranslate.BeginAnimation(TranslateTransform.XProperty, null);
            PeriodIndicatorTranslate.X = targetLeft;
        }
    }

    private void UpdatePeriodTextColors()
    {
        int active = Vm.PeriodPreset;
        SetPeriodColor(PeriodText0, active == 0);
        SetPeriodColor(PeriodText1, active == 1);
        SetPeriodColor(PeriodText2, active == 2);
        SetPeriodColor(PeriodText3, active == 3);
        SetPeriodColor(PeriodText4, active == 4);
    }

    private static void SetPeriodColor(System.Windows.Controls.TextBlock tb, bool active)
    {
        tb.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            active ? "PrimaryBrush" : "TextMutedBrush");
        tb.FontWeight = active ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
    }

    /// <summary>
    /// Filter steps run in order: non-events are rejected, then the search query (trimmed and
    /// lower-cased) must appear in the title, content or project name, then the period preset
    /// decides.
    /// </summary>
    private void OnAllEventsFilter(object sender, System.Windows.Data.FilterEventArgs e)
    {
        if (e.Item is not TalkRemind_WPF.Models.Event ev)
        { e.Accepted = false; return; }

        var q = _liveSearch;
        if (!string.IsNullOrWhiteSpace(q))
        {
            bool match = (ev.Title?.ToLower().Contains(q.Trim().ToLower()) ?? false)
                      || (ev.Content?.ToLower().Contains(q.Trim().ToLower()) ?? false)
                      || (ev.ProjectName?.ToLower().Contains(q.Trim().ToLower()) ?? false);
            if (!match) { e.Accepted = false; return; }
        }

        var today = DateTime.Today;
        // Except for preset 0, non-repeating events that ended before today are dropped whatever
        // the period.
        if (Vm.PeriodPreset != 0 && !ev.IsRepeating && ev.EndAt.Date < today)
        { e.Accepted = false; return; }

        switch (Vm.PeriodPreset)
        {
            case 0:
                // Preset 0 follows the selected date; preset 1 shows events active today.
                e.Accepted = ev.IsActiveOn(Vm.SelectedDate);
                break;
            case 1:
                e.Accepted = ev.IsActiveOn(today);
                break;
            case 2:
                // Days back to Monday: Sunday (0) gives 6, Monday (1) gives 0, Wednesday (3) gives
                // 2. The week is [Monday, Monday + 7).
                var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                var weekEnd = monday.AddDays(7);
                // A repeating event only needs to have started before the range ends; a one-off
                // must overlap it.
                e.Accepted = ev.IsRepeating ? ev.StartAt.Date < weekEnd
                    : ev.StartAt.Date < weekEnd && ev.EndAt.Date >= monday;
                break;
            case 3:
                // The month range is [first of this month, first of next month), with the same
                // overlap rule as the week.
                var monthStart = new DateTime(today.Year, today.Month, 1);
                var monthEnd = monthStart.AddMonths(1);
                e.Accepted = ev.IsRepeating ? ev.StartAt.Date < monthEnd
                    : ev.StartAt.Date < monthEnd && ev.EndAt.Date >= monthStart;
                break;
            // Preset 4 and any other value accept everything that passed the earlier checks.
            default:
                e.Accepted = true;
                break;
        }
    }

    /// <summary>
    /// Shows the empty-state overlay when the filtered view has no items; the null check covers the
    /// element not being available yet.
    /// </summary>
    private void UpdateEmptyState()
    {
        if (EmptyState is null) return;
        EmptyState.Visibility = _allEventsView.View?.Cast<object>().Any() == true
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// The Tag holds the date as "yyyy-MM-dd" text; a Tag that is missing or does not parse leaves
    /// the click with no effect.
    /// </summary>
    private async void AddEventForDate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string ds) return;
        if (!DateTime.TryParseExact(ds, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out DateTime date)) return;
        var app = (App)Application.Current;
        var projects = await LoadColoredProjectsAsync(app);
        var groups = await LoadGroupsSafeAsync(app);
        var dialog = new EventDialog(projects, date, groups: groups) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            await app.Supabase.AddEventAsync(dialog.ResultProject?.Id, dialog.ResultTitle,
                dialog.ResultContent, dialog.ResultStart, dialog.ResultEnd, dialog.ResultNotify, dialog.ResultNotifyOnStart,
                dialog.ResultNotifyDaily, dialog.ResultNotifyOnEnd, dialog.ResultRepeatType, dialog.ResultRepeatDays,
                dialog.ResultRepeatDayOfMonth, dialog.ResultGroup?.Id);
            await ReloadAsync();
        }
    }

    /// <summary>
    /// Starts the events, KR public-holiday, project and group loads together and waits for all
    /// four, then copies group and project names, colours and icons onto each event (a project
    /// without an icon gets "IconBox"). It does not touch the view model, so a caller can fetch
    /// first and apply later with ApplyEvents.
    /// </summary>
    public async Task<CalendarSnapshot> FetchEventsAsync()
    {
        var app = (App)Application.Current;
        var eventsTask = app.Supabase.LoadEventsAsync();
        var holidaysTask = app.Supabase.LoadPublicHolidaysAsync("KR");
        var projectsTask = LoadColoredProjectsAsync(app);
        var groupsTask = LoadGroupsSafeAsync(app);
        await Task.WhenAll(eventsTask, holidaysTask, projectsTask, groupsTask);
        var events = eventsTask.Result;
        var projects = projectsTask.Result;
        var groups = groupsTask.Result;

        foreach (var ev in events)
        {
            var group = groups.FirstOrDefault(x => x.Id == ev.GroupId);
            if (group != null)
            {
                ev.GroupName = group.Name;
                ev.GroupColor = group.Color;
            }
            var p = projects.FirstOrDefault(x => x.Id == ev.ProjectId);
            if (p != null)
            {
                ev.ProjectName = p.Name;
                ev.ProjectIcon = string.IsNullOrEmpty(p.Icon) ? "IconBox" : p.Icon;
                ev.ProjectColor = p.Color;
            }
        }
        await FillLastEditorNamesAsync(app, events);
        return new CalendarSnapshot(events, holidaysTask.Result);
    }

    /// <summary>
    /// Resolves the last editor's display name for group events that record an UpdatedBy user.
    /// Members are loaded once per distinct group; if a user appears in several groups the last
    /// loaded name wins, and a group whose member load throws simply contributes no names.
    /// </summary>
    private static async Task FillLastEditorNamesAsync(App app, List<TalkRemind_WPF.Models.Event> events)
    {
        var targets = events.Where(e => e.IsGroupEvent && !string.IsNullOrEmpty(e.UpdatedBy)).ToList();
        if (targets.Count == 0) return;

        var groupIds = targets.Select(e => e.GroupId).Distinct().ToList();
        var names = new Dictionary<string, string?>();
        foreach (var gid in groupIds)
        {
            try
            {
                foreach (var m in await app.Supabase.LoadGroupMembersAsync(gid))
                    names[m.UserId] = m.UserName;
            }
            catch { }
        }
        foreach (var e in targets)
            if (e.UpdatedBy is not null && names.TryGetValue(e.UpdatedBy, out var n))
                e.LastEditorName = n;
    }

    public void ApplyEvents(CalendarSnapshot snapshot)
    {
        Vm.SetCalendarData(snapshot.Events, snapshot.Holidays);
        UpdateEmptyState();
    }

    /// <summary>
    /// The single refresh path used after every write: fetch a snapshot, then apply it.
    /// </summary>
    public async Task ReloadAsync()
        => ApplyEvents(await FetchEventsAsync());

    /// <summary>
    /// Debounce timer that turns bursts of remote change notifications into one reload.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _liveReloadTimer;

    /// <summary>
    /// The timer is created once and reused across start/stop cycles. A failed subscription is
    /// swallowed, which leaves the calendar without live updates but still usable.
    /// </summary>
    public async Task StartLiveUpdatesAsync()
    {
        _liveReloadTimer ??= CreateLiveReloadTimer();

        var app = (App)Application.Current;
        try
        {
            await app.Supabase.SubscribeEventChangesAsync(OnRemoteEventChanged);
        }
        catch { }
    }

    /// <summary>
    /// Stopping the timer drops any reload still pending from a notification.
    /// </summary>
    public async Task StopLiveUpdatesAsync()
    {
        _liveReloadTimer?.Stop();
        var app = (App)Application.Current;
        try { await app.Supabase.UnsubscribeEventChangesAsync(); } catch { }
    }

    private System.Windows.Threading.DispatcherTimer CreateLiveReloadTimer()
    {
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(700),
        };
        // Each tick stops the timer first, so one burst yields exactly one reload; reload errors
        // are swallowed so a failed fetch does not escape the tick.
        timer.Tick += async (_, _) =>
        {
            timer.Stop();
            try { await ReloadAsync(); } catch { }
        };
        return timer;
    }

    /// <summary>
    /// Each notification restarts the 700 ms countdown on the UI dispatcher: five changes 100 ms
    /// apart produce a single reload 700 ms after the last one.
    /// </summary>
    private void OnRemoteEventChanged()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _liveReloadTimer?.Stop();
            _liveReloadTimer?.Start();
        }));
    }

    private static async Task<List<TalkRemind_WPF.Models.Project>> LoadColoredProjectsAsync(App app)
    {
        var all = await app.Supabase.LoadProjectsAsync();
        // Projects whose name is exactly that string are excluded from every list this view passes
        // to dialogs and from event decoration.
        return all.Where(p => p.Name != "__tellator_storage__").ToList();
    }

    private static async Task<List<TalkRemind_WPF.Models.Group>> LoadGroupsSafeAsync(App app)
    {
        // Any failure yields an empty list, so dialogs still open and events are simply shown
        // without group details.
        try { return await app.Supabase.LoadMyGroupsAsync(); }
        catch { return new List<TalkRemind_WPF.Models.Group>(); }
    }

    private async void GroupBtn_Click(object sender, RoutedEventArgs e)
    {
        // Reloads only when the group dialog reports a change.
        var result = GroupDialog.ShowDialogFor(Window.GetWindow(this));
        if (result.Changed)
            await ReloadAsync();
    }

    // ─── 빠른 일정 관리 ────────────────────────────────────────────────────

    private void QuickScheduleBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The send button is shown only while the box holds non-whitespace text.
        var hasText = !string.IsNullOrWhiteSpace(QuickScheduleBox.Text);
        QuickScheduleBtn.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
    }

    private void QuickScheduleBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(QuickScheduleBox.Text))
        {
            e.Handled = true;
            // The parse task is not awaited here; its errors are reported inside
            // ParseAndCreateEventAsync.
            _ = ParseAndCreateEventAsync(QuickScheduleBox.Text.Trim());
        }
    }

    private async void QuickScheduleBtn_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(QuickScheduleBox.Text))
            await ParseAndCreateEventAsync(QuickScheduleBox.Text.Trim());
    }

    /// <summary>
    /// Guards against a second parse starting while one is running, e.g. Enter followed by a click;
    /// it is reset in the finally block.
    /// </summary>
    private bool _isParsingSchedule;

    /// <summary>
    /// Sends the text to the parse service, then either creates events directly when the result's
    /// confidence is "high" or opens a prefilled dialog for confirmation. A missing or malformed
    /// date falls back to today.
    /// </summary>
    private async Task ParseAndCreateEventAsync(string text)
    {
        if (_isParsingSchedule) return;
        _isParsingSchedule = true;

        try
        {
            var result = await ScheduleParseService.ParseAsync(text);

            DateTime targetDate = ParseDateSafe(result.Date, DateTime.Today);

            var app = (App)Application.Current;
            var projects = await LoadColoredProjectsAsync(app);

            TimeSpan? startTime = null;
            if (result.HasTime && result.Time != null && TimeSpan.TryParse(result.Time, out var ts))
                startTime = ts;

            // Timed results last at least 30 minutes: a 14:00 start with DurationMinutes 15 ends
            // at 14:30. An untimed result starts and ends at midnight of the target date.
            DateTime start = startTime != null ? targetDate.Date + startTime.Value : targetDate.Date;
            var endSpan = result.HasTime ? start.AddMinutes(Math.Max(result.DurationMinutes, 30)) : targetDate.Date;

            if (result.Confidence == "high")
            {
                var supabase = ((App)Application.Current).Supabase;
                string? repeatType = null;
                int repeatDays = 0, repeatDayOfMonth = 1;
                if (result.Repeat != null)
                {
                    repeatType = result.Repeat.Type;
                    if (result.Repeat.Type == "weekly" && result.Repeat.Days != null)
                        repeatDays = result.Repeat.Days.Aggregate(0, (acc, d) => acc | (1 << d));
                    if (result.Repeat.Type == "monthly" && result.Repeat.DayOfMonth.HasValue)
                        repeatDayOfMonth = result.Repeat.DayOfMonth.Value;
                }
                // A repeating event whose start is in the past is moved to today, with its end
                // moved by the same amount so its length is kept.
                if (!string.IsNullOrEmpty(repeatType) && start < DateTime.Today)
                {
                    endSpan += DateTime.Today - start;
                    start = DateTime.Today;
                }

                // 여러 날 일정: 각 날짜별로 생성
                if (result.Dates is { Length: > 1 })
                {
                    // With more than one date, one non-repeating event is created per date that
                    // parses, each with the same length as the single-date result; dates that do
                    // not parse are skipped.
                    var origDuration = endSpan - start;
                    foreach (var ds in result.Dates)
                    {
                        if (!DateTime.TryParse(ds, out var d)) continue;
                        var dt = d.Date + (startTime ?? TimeSpan.Zero);
                        var dtEnd = result.HasTime ? dt + origDuration : d.Date;
                        // Notification is enabled only when a time was parsed, with the start
                        // trigger on.
                        await supabase.AddEventAsync(null, result.Title, null, dt, dtEnd, result.HasTime, true, false, false, null, 0, 1);
                    }
                }
                else
                {
                    await supabase.AddEventAsync(null, result.Title, null, start, endSpan, result.HasTime, true, false, false,
                        repeatType, repeatDays, repeatDayOfMonth);
                }
                QuickScheduleBox.Text = "";
                await ReloadAsync();
                return;
            }

            // 사용자 확인 필요한 경우
            var groups = await LoadGroupsSafeAsync(app);
            var dialog = new EventDialog(projects, targetDate, preTitle: result.Title, groups: groups)
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() == true)
            {
                await app.Supabase.AddEventAsync(dialog.ResultProject?.Id, dialog.ResultTitle,
                    dialog.ResultContent, dialog.ResultStart, dialog.ResultEnd, dialog.ResultNotify, dialog.ResultNotifyOnStart,
                    dialog.ResultNotifyDaily, dialog.ResultNotifyOnEnd, dialog.ResultRepeatType, dialog.ResultRepeatDays,
                    dialog.ResultRepeatDayOfMonth, dialog.ResultGroup?.Id);
                await ReloadAsync();
            }
            QuickScheduleBox.Text = "";
        }
        catch (ScheduleParseException ex)
        {
            ConfirmDialog.Alert("일정 생성", ex.Message, "확인", "IconTriangleAlert");
        }
        catch (Exception ex)
        {
            ConfirmDialog.Alert("오류", "일정 생성 중 오류: " + ex.Message, "확인", "IconTriangleAlert");
        }
        finally
        {
            _isParsingSchedule = false;
        }
    }

    /// <summary>
    /// Accepts only "yyyy-MM-dd" under the invariant culture; null or any other format returns the
    /// fallback.
    /// </summary>
    private static DateTime ParseDateSafe(string? dateStr, DateTime fallback)
    {
        if (DateTime.TryParseExact(dateStr, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
            return d;
        return fallback;
    }
}
