/*
 * Builds the month-grid model for a WPF calendar. CalendarViewModel holds the full event list and
 * a map of holiday names. Rebuild lays out one or two MonthData pages, each with 42 reused
 * CalendarCell objects covering six weeks from the Sunday on or before the first of the month.
 * Multi-day non-repeating events are placed greedily into two bar slots per cell. Repeating and
 * single-day events become chips, capped by a capacity derived from the grid height, and any
 * extras are counted as hidden. A selected-date change first tries to flip IsSelected on cells
 * already on screen; the side lists and the today count are refreshed separately, and the count
 * also refreshes on a one-minute timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.ViewModels;

/// <summary>
/// One day slot in the grid. FillCells reuses the same instances across rebuilds and overwrites the
/// per-day properties. Each setter therefore also announces the computed properties that read its
/// field.
/// </summary>
public class CalendarCell : INotifyPropertyChanged
{
    // ── private fields ────────────────────────────────────────────
    private DateTime _date;
    private bool _isCurrentMonth;
    private bool _isToday;
    private bool _isSelected;
    private string _holidayText = "";
    private List<string> _dotColors = new();
    private List<CellEvent> _dayEvents = new();
    private List<Event> _events = new();
    private int _hiddenDayEventCount;
    private string _hiddenDayEventTooltip = "";
    /// <summary>
    /// Bar0, Bar1, HasBars and HasEvents index this array at 0 and 1 directly, so any replacement
    /// array must have at least two entries.
    /// </summary>
    private SpanBar?[] _spanBars = new SpanBar?[2];
    private bool _isDropTarget;

    // ── public scalar props ───────────────────────────────────────
    public DateTime Date
    {
        get => _date;
        // DayText and the weekend flags are computed from the date, so they are announced here
        // too. The equality check skips notifications when a rebuild puts the same date back into
        // the same cell.
        set { if (_date == value) return; _date = value;
              OnChanged(); OnChanged(nameof(DayText));
              OnChanged(nameof(IsWeekend)); OnChanged(nameof(IsSaturday)); OnChanged(nameof(IsSunday)); }
    }
    public string DayText => _date.Day.ToString();
    public bool IsCurrentMonth
    {
        get => _isCurrentMonth;
        set { if (_isCurrentMonth == value) return; _isCurrentMonth = value; OnChanged(); }
    }
    public bool IsToday
    {
        get => _isToday;
        set { if (_isToday == value) return; _isToday = value; OnChanged(); }
    }
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected == value) return; _isSelected = value; OnChanged(); }
    }
    /// <summary>
    /// These grid-edge flags are set only when FillCells creates the cells, from the cell index.
    /// They raise no notifications because a cell's position never changes afterwards.
    /// </summary>
    public bool IsLastColumn { get; set; }
    public bool IsLastRow { get; set; }
    public bool IsFirstColumn { get; set; }
    public bool IsFirstRow { get; set; }

    public bool IsWeekend => _date.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;
    public bool IsSaturday => _date.DayOfWeek == DayOfWeek.Saturday;
    public bool IsSunday   => _date.DayOfWeek == DayOfWeek.Sunday;

    public string HolidayText
    {
        get => _holidayText;
        set { if (_holidayText == value) return; _holidayText = value;
              OnChanged(); OnChanged(nameof(HasHoliday)); }
    }
    public bool HasHoliday => !string.IsNullOrWhiteSpace(_holidayText);

    public List<string> DotColors
    {
        get => _dotColors;
        // There is no equality check because FillCells hands over a new list on every rebuild.
        // HasEvents is re-announced here because it reads the dot count.
        set { _dotColors = value; OnChanged(); OnChanged(nameof(HasEvents)); }
    }
    public List<CellEvent> DayEvents
    {
        get => _dayEvents;
        set { _dayEvents = value; OnChanged(); }
    }
    /// <summary>The shown day events themselves; the chips carry them in Tag for drag and menu.</summary>
    public List<Event> Events
    {
        get => _events;
        set { _events = value; OnChanged(); }
    }

    public int HiddenDayEventCount
    {
        get => _hiddenDayEventCount;
        set { if (_hiddenDayEventCount == value) return; _hiddenDayEventCount = value;
              OnChanged(); OnChanged(nameof(HiddenDayEventText)); OnChanged(nameof(HasHiddenDayEvents)); }
    }

    /// <summary>
    /// Empty at zero, so the overflow line shows nothing. Any positive count is formatted into the
    /// Korean overflow label.
    /// </summary>
    public string HiddenDayEventText => _hiddenDayEventCount > 0
        ? $"외 {_hiddenDayEventCount}개의 일정"
        : "";

    public bool HasHiddenDayEvents => _hiddenDayEventCount > 0;

    public string HiddenDayEventTooltip
    {
        get => _hiddenDayEventTooltip;
        set { if (_hiddenDayEventTooltip == value) return; _hiddenDayEventTooltip = value;
              OnChanged(); }
    }

    /// <summary>길이 2 배열: index 0 = 상단/첫 바, 1 = 하단/둘째 바</summary>
    public SpanBar?[] SpanBars
    {
        get => _spanBars;
        // A new array re-announces every accessor that reads it.
        set { _spanBars = value; OnChanged(); OnChanged(nameof(Bar0)); OnChanged(nameof(Bar1));
              OnChanged(nameof(HasBars)); OnChanged(nameof(HasEvents)); }
    }
    public SpanBar? Bar0  => _spanBars[0];
    public SpanBar? Bar1  => _spanBars[1];

    /// <summary>
    /// HasEvents is true for either dots or bars, while HasBars is true only for bars.
    /// </summary>
    public bool HasEvents => _dotColors.Count > 0 || _spanBars[0] is not null || _spanBars[1] is not null;
    public bool HasBars   => _spanBars[0] is not null || _spanBars[1] is not null;

    public bool IsDropTarget
    {
        get => _isDropTarget;
        set { if (_isDropTarget == value) return; _isDropTarget = value; OnChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

/// <summary>
/// One visible month page. The Month setter truncates any date to the first of its month, so Title
/// and the grid start depend only on year and month.
/// </summary>
public class MonthData : INotifyPropertyChanged
{
    private static readonly CultureInfo KoKr = new("ko-KR");
    private DateTime _month;

    public DateTime Month
    {
        get => _month;
        set { _month = new DateTime(value.Year, value.Month, 1); OnChanged(); OnChanged(nameof(Title)); }
    }
    public string Title => _month.ToString("yyyy년 M월", KoKr);
    public ObservableCollection<CalendarCell> Cells { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

public class CalendarViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Height of one chip row, in the same units as the grid height passed to UpdateDayEventLimits.
    /// </summary>
    private const double DayEventRowHeight = 18;

    private int _todayEventCount;
    private bool _isListMode;
    private int _periodPreset;
    private bool _showEventsTwoColumn;

    /// <summary>
    /// Single source for the grid, the side lists and the today count. SetEvents and
    /// SetCalendarData replace it wholesale.
    /// </summary>
    private List<TalkRemind_WPF.Models.Event> _all = [];
    /// <summary>
    /// Keyed by date at midnight; each value is that day's holiday names joined into one label.
    /// </summary>
    private IReadOnlyDictionary<DateTime, string> _holidays = new Dictionary<DateTime, string>();
    public ObservableCollection<MonthData> Months { get; } = new();
    public ObservableCollection<Event> SelectedDateEvents { get; } = new();
    public ObservableCollection<Event> UpcomingEvents { get; } = new();
    public ObservableCollection<Event> AllEvents { get; } = new();

    private static readonly CultureInfo KoKr = new("ko-KR");

    private string _searchText = "";
    private DateTime _displayMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private int _visibleMonthCount = 1;
    /// <summary>
    /// Chip capacities used before the first UpdateDayEventLimits call. A day that has a span bar
    /// gets one row fewer.
    /// </summary>
    private int _dayEventCapacityWithoutBars = 4;
    private int _dayEventCapacityWithBars = 3;
    private DateTime _selectedDate = DateTime.Today;

    public CalendarViewModel()
    {
        // Ticks every minute so that TodayEventCount drops events whose time has passed, even when
        // no data changes.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        timer.Tick += (_, __) => RefreshTodayCount();
        timer.Start();
    }

    public int TodayEventCount
    {
        get => _todayEventCount;
        private set { _todayEventCount = value; OnChanged(); }
    }

    public bool IsListMode
    {
        get => _isListMode;
        set { _isListMode = value; OnChanged(); }
    }

    public string SearchText
    {
        get => _searchText;
        set { _searchText = value; OnChanged(); }
    }

    public int PeriodPreset
    {
        get => _periodPreset;
        // Values outside 0–4 are stored as the nearest bound; for example, 7 is stored as 4.
        set { _periodPreset = Math.Clamp(value, 0, 4); OnChanged(); }
    }

    // ── public vars ───────────────────────────────────────────────
    public DateTime DisplayMonth
    {
        get => _displayMonth;
        // There is no equality check, so every assignment rebuilds. The value is not normalized
        // here; MonthData.Month truncates it to the first of the month during Rebuild.
        set { _displayMonth = value; OnChanged(); OnChanged(nameof(MonthTitle)); Rebuild(); }
    }
    public string MonthTitle
    {
        get
        {
            // With two months shown, the end month is written as just its month number when both
            // months share a year. A December start spills into the next year, so both ends then
            // use the full year-and-month form.
            if (_visibleMonthCount <= 1) return _displayMonth.ToString("yyyy년 M월", KoKr);
            var end = _displayMonth.AddMonths(_visibleMonthCount - 1);
            return end.Year == _displayMonth.Year
                ? $"{_displayMonth.ToString("yyyy년 M월", KoKr)} – {end.Month}월"
                : _displayMonth.ToString("yyyy년 M월", KoKr) + " – " + end.ToString("yyyy년 M월", KoKr);
        }
    }

    public int VisibleMonthCount
    {
        get => _visibleMonthCount;
        set
        {
            // Only one or two months can be shown, so 3 is stored as 2. An unchanged clamped value
            // skips the rebuild.
            var clamped = Math.Clamp(value, 1, 2);
            if (_visibleMonthCount == clamped) return;
            _visibleMonthCount = clamped;
            OnChanged();
            OnChanged(nameof(MonthTitle));
            Rebuild();
        }
    }

    public bool ShowEventsTwoColumn
    {
        get => _showEventsTwoColumn;
        set
        {
            if (_showEventsTwoColumn == value) return;
            _showEventsTwoColumn = value;
            OnChanged();
        }
    }

    /// <summary>
    /// Subtracts 32 from the grid height and splits the rest into six week rows. It then fits
    /// 18-unit chip rows into what remains after a further 34, or 25 more than that when bars
    /// exist. For example, 620 gives rows of 98 and capacities of 3 without bars and 2 with bars.
    /// Non-positive heights are ignored, and an unchanged pair skips the rebuild.
    /// </summary>
    public void UpdateDayEventLimits(double monthGridHeight)
    {
        if (monthGridHeight <= 0) return;

        var rowHeight = Math.Max(0, (monthGridHeight - 32) / 6);
        var capacityWithoutBars = CalculateDayEventCapacity(rowHeight - 34, DayEventRowHeight);
        var capacityWithBars = CalculateDayEventCapacity(rowHeight - 34 - 25, DayEventRowHeight);

        if (_dayEventCapacityWithoutBars == capacityWithoutBars &&
            _dayEventCapacityWithBars == capacityWithBars) return;

        _dayEventCapacityWithoutBars = capacityWithoutBars;
        _dayEventCapacityWithBars = capacityWithBars;
        Rebuild();
    }

    /// <summary>
    /// Never below 1, even when the available height is zero or negative.
    /// </summary>
    private static int CalculateDayEventCapacity(double availableHeight, double rowHeight)
        => Math.Max(1, (int)Math.Floor(availableHeight / rowHeight));

    public DateTime SelectedDate
    {
        get => _selectedDate;
        set
        {
            // The time of day is dropped so that comparisons against cell dates, which are at
            // midnight, match.
            var normalized = value.Date;
            if (_selectedDate == normalized) return;
            var previousDate = _selectedDate;
            _selectedDate = normalized;
            OnChanged();
            OnChanged(nameof(SelectedDateTitle));
            OnChanged(nameof(SelectedDateFilterTitle));
            // When the new date's cell is on screen, only the IsSelected flags change. Otherwise
            // the whole grid is rebuilt, which re-derives IsSelected for every cell from
            // _selectedDate.
            if (!TryUpdateVisibleSelection(previousDate, normalized)) Rebuild();
            RefreshSelectedAndUpcoming();
        }
    }

    public string SelectedDateFilterTitle => "선택일";

    public string SelectedDateTitle
    {
        get
        {
            var prefix = _selectedDate == DateTime.Today ? "오늘 · " : "";
            return prefix + _selectedDate.ToString("M월 d일 (ddd)", KoKr);
        }
    }

    /// <summary>
    /// Keeps the current holiday map and recomputes every derived view from the new list.
    /// </summary>
    public void SetEvents(IEnumerable<TalkRemind_WPF.Models.Event> events)
    {
        _all = events.ToList();
        Rebuild();
        RefreshSelectedAndUpcoming();
        RefreshAllEvents();
        RefreshTodayCount();
    }

    public void SetCalendarData(IEnumerable<TalkRemind_WPF.Models.Event> events, IEnumerable<PublicHoliday> holidays)
    {
        _all = events.ToList();
        // Holidays that share a date are merged into one label. Time parts are dropped from the
        // key, and names are sorted with a case-sensitive Korean-culture comparer before joining.
        _holidays = holidays.GroupBy(holiday => holiday.Date.Date)
            .ToDictionary(group => group.Key, group => string.Join(" · ",
                group.OrderBy(holiday => holiday.Name, StringComparer.Create(KoKr, false))
                    .Select(holiday => holiday.Name)));
        Rebuild();
        RefreshSelectedAndUpcoming();
        RefreshAllEvents();
        RefreshTodayCount();
    }

    private void RefreshTodayCount()
    {
        var now = DateTime.Now;
        var today = DateTime.Today;
        // Counts events active today that are not yet over. A repeating event counts until its
        // start time of day passes, so at 14:00 a 09:00 daily event is excluded. A one-off event
        // counts until its EndAt.
        TodayEventCount = _all.Count(e =>
            e.IsActiveOn(today) &&
            (e.IsRepeating ? now.TimeOfDay <= e.StartAt.TimeOfDay : now <= e.EndAt));
    }

    private void RefreshAllEvents()
    {
        AllEvents.Clear();
        // A full sorted copy ordered by start time, rebuilt on each data set.
        foreach (var e in _all.OrderBy(e => e.StartAt))
            AllEvents.Add(e);
    }

    public void PrevMonth() => DisplayMonth = _displayMonth.AddMonths(-1);
    public void NextMonth() => DisplayMonth = _displayMonth.AddMonths(1);
    public void GoToday()
    {
        // DisplayMonth is set first so the grid shows the current month. The SelectedDate change
        // can then find today's cell and only flip selection flags.
        DisplayMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        SelectedDate = DateTime.Today;
    }

    // ====== core builder ======
    private void Rebuild()
    {
        while (Months.Count > _visibleMonthCount) Months.RemoveAt(Months.Count - 1);
        while (Months.Count < _visibleMonthCount) Months.Add(new MonthData());

        // Existing MonthData objects are trimmed or padded to the visible count and then reused.
        // Page i shows DisplayMonth plus i months.
        for (int i = 0; i < Months.Count; i++)
        {
            var md = Months[i];
            md.Month = _displayMonth.AddMonths(i);
            FillCells(md);
        }
    }

    private void FillCells(MonthData md)
    {
        // The 42 cells are created once per MonthData and then reused. Edge flags come from the
        // index; for example, index 41 is both last row and last column.
        if (md.Cells.Count != 42)
        {
            md.Cells.Clear();
            for (int i = 0; i < 42; i++)
                md.Cells.Add(new CalendarCell
                {
                    IsLastColumn = i % 7 == 6,
                    IsLastRow    = i >= 35,
                    IsFirstColumn = i % 7 == 0,
                    IsFirstRow   = i < 7
                });
        }

        var first = md.Month;
        // DayOfWeek counts Sunday as 0, so a first that falls on a Wednesday (3) moves the start
        // back three days.
        var start = first.AddDays(-(int)first.DayOfWeek);

        // 스팬 이벤트: 길이 내림차순 정렬 후 최대 2개 슬롯 할당
        // 그리디: 각 슬롯에서 해당 셀에 겹치는 이벤트가 없으면 배정
        var orderedSpans = _all
            .Where(e => !e.IsRepeating && e.EndAt.Date > e.StartAt.Date)
            .OrderByDescending(e => (e.EndAt.Date - e.StartAt.Date).Days)
            .ToList();

        var slotMap = new Dictionary<string, int>(); // event Id 으로 슬롯(0 또는1) 결정
        // slotBusy[c, s] marks grid day c as taken in bar slot s.
        var slotBusy = new bool[42, 2];
        // Longer events are placed first. An event that fits neither slot gets no slotMap entry
        // and so no bar anywhere.
        foreach (var ev in orderedSpans)
        {
            for (int s = 0; s < 2; s++)
            {
                bool fits = true;
                for (int c = 0; c < 42; c++)
                {
                    // An event takes a slot only if that slot is free on every grid day it covers.
                    // This keeps a bar in the same row for its whole visible span.
                    if (ev.IsActiveOn(start.AddDays(c)) && slotBusy[c, s])
                    { fits = false; break; }
                }
                if (fits)
                {
                    slotMap[ev.Id] = s;
                    for (int c = 0; c < 42; c++)
                        if (ev.IsActiveOn(start.AddDays(c))) slotBusy[c, s] = true;
                    break;
                }
            }
        }

        for (int i = 0; i < 42; i++)
        {
            var cellDate = start.AddDays(i);

            // 스팬 바 계산
            var spanBars = new SpanBar?[2];
            // Bars break at week edges: a Sunday is drawn as a start and a Saturday as an end even
            // mid-event. An event ending on a Sunday therefore shows a Solo piece there.
            foreach (var ev in orderedSpans.Where(e => slotMap.ContainsKey(e.Id) && e.IsActiveOn(cellDate)))
            {
                int slot   = slotMap[ev.Id];
                bool isFirst = cellDate == ev.StartAt.Date || cellDate.DayOfWeek == DayOfWeek.Sunday;
                bool isLast  = cellDate == ev.EndAt.Date   || cellDate.DayOfWeek == DayOfWeek.Saturday;
                // Events with an empty project color fall back to a fixed hex color.
                var color = string.IsNullOrEmpty(ev.ProjectColor) ? "#94a3b8" : ev.ProjectColor;
                if (isFirst && isLast) spanBars[slot] = new SpanBar(color, BarEdge.Solo,  ev.Title);
                else if (isFirst)      spanBars[slot] = new SpanBar(color, BarEdge.Start, ev.Title);
                else if (isLast)       spanBars[slot] = new SpanBar(color, BarEdge.End,   ev.Title);
                else                   spanBars[slot] = new SpanBar(color, BarEdge.Mid,   ev.Title);
            }

            // 단일 이벤트 점(dot) 칸드 ─ 셀 당 최대 3종 색상
            var dayEvents = _all
                .Where(e => e.IsActiveOn(cellDate) && (e.IsRepeating || e.StartAt.Date == e.EndAt.Date))
                .OrderBy(e => e.StartAt.TimeOfDay)
                .ToList();
            // Dots show up to three distinct project colors, in start-time order.
            var dots = dayEvents
                .Select(e => e.ProjectColor)
                .Distinct()
                .Take(3)
                .ToList();
            var rowCapacity = spanBars[0] is not null || spanBars[1] is not null
                ? _dayEventCapacityWithBars
                : _dayEventCapacityWithoutBars;
            // When events exceed capacity, one row goes to the overflow line. Capacity 3 with 5
            // events shows 2 chips and hides 3, while exactly 3 events all show.
            var visibleEventCount = dayEvents.Count > rowCapacity
                ? Math.Max(0, rowCapacity - 1)
                : dayEvents.Count;
            var hiddenEventCount = Math.Max(0, dayEvents.Count - visibleEventCount);
            var dayEventItems = dayEvents
                .Take(visibleEventCount)
                .Select(e => new CellEvent(
                    string.IsNullOrEmpty(e.ProjectColor) ? "#94a3b8" : e.ProjectColor,
                    e.Title))
                .ToList();

            // Scalar setters only notify on change, while the list and array setters always
            // notify.
            var cell = md.Cells[i];
            cell.Date            = cellDate;
            cell.IsCurrentMonth  = cellDate.Month == first.Month;
            cell.IsToday         = cellDate == DateTime.Today;
            cell.IsSelected      = cellDate == _selectedDate;
            cell.HolidayText     = _holidays.TryGetValue(cellDate.Date, out var holiday) ? holiday : "";
            cell.DotColors       = dots;
            cell.DayEvents       = dayEventItems;
            // Holds the same visible subset as DayEvents, in the same order, so chip i and event i
            // match.
            cell.Events          = dayEvents.Take(visibleEventCount).ToList();
            cell.HiddenDayEventCount = hiddenEventCount;
            // Lists the titles of the hidden events, one per line.
            cell.HiddenDayEventTooltip = hiddenEventCount > 0
                ? string.Join(Environment.NewLine,
                    dayEvents.Skip(visibleEventCount).Select(e => e.Title))
                : "";
            cell.SpanBars        = spanBars;
        }
    }

    private void RefreshSelectedAndUpcoming()
    {
        SelectedDateEvents.Clear();
        // Unlike the chips, this list includes multi-day events active on the selected date.
        foreach (var ev in _all.Where(e => e.IsActiveOn(_selectedDate)).OrderBy(e => e.StartAt))
            SelectedDateEvents.Add(ev);

        UpcomingEvents.Clear();
        var now = DateTime.Now;
        // Keeps repeating events and one-offs that have not yet ended, ordered by next start. A
        // repeating event sorts at its next occurrence date, or today's date if there is none,
        // plus its start time. Only the first five are kept.
        var upcoming = _all
            .Where(e => e.IsRepeating || e.EndAt >= now)
            .OrderBy(e =>
            {
                if (!e.IsRepeating) return e.StartAt;
                var occrr = e.NextOccurrence(now) ?? now.Date;
                return occrr + e.StartAt.TimeOfDay;
            })
            .Take(5);
        foreach (var e in upcoming)
            UpcomingEvents.Add(e);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    /// <summary>
    /// Returns false when the new date has no visible cell, so the caller falls back to a full
    /// rebuild. The previous cell is cleared only if it is still on screen.
    /// </summary>
    private bool TryUpdateVisibleSelection(DateTime previousDate, DateTime nextDate)
    {
        CalendarCell? previousCell = null;
        CalendarCell? nextCell = null;

        foreach (var month in Months)
            foreach (var cell in month.Cells)
            {
                if (cell.Date == previousDate) previousCell = cell;
                if (cell.Date == nextDate) nextCell = cell;
            }

        if (nextCell == null) return false;

        if (previousCell != null) previousCell.IsSelected = false;
        nextCell.IsSelected = true;
        return true;
    }
}
