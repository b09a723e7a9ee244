/*
 * Holds one calendar event and derives the flags and strings that a card or list row binds to from
 * its start, end and repeat settings. The setters for title, times, notify flag and editor name
 * raise PropertyChanged for themselves and for the computed properties that read them, so bound
 * views refresh on their own. IsActiveOn decides whether the event shows on a given day, and
 * NextOccurrence steps forward one day at a time through it. Weekly repeats use a seven-bit day
 * mask with Sunday as bit 0. Monthly repeats clamp the day to the length of the month.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalkRemind_WPF.Models
{
    public class Event : INotifyPropertyChanged
    {
        public string Id        { get; set; } = "";
        public string ProjectId { get; set; } = "";
        public string GroupId   { get; set; } = "";
        /// <summary>
        /// A group event is any event with a non-empty GroupId; GroupColor and GroupName play no
        /// part in this test.
        /// </summary>
        public bool   IsGroupEvent => !string.IsNullOrEmpty(GroupId);
        public string? GroupColor { get; set; }
        public string GroupName   { get; set; } = "";
        public string UpdatedBy        { get; set; } = "";
        private string _lastEditorName = "";
        public string LastEditorName
        {
            get => _lastEditorName;
            // ProjectName and GroupName are plain auto-properties, so this is the only setter that
            // re-announces HasHeaderRow.
            set { _lastEditorName = value; OnPropertyChanged(nameof(LastEditorName)); OnPropertyChanged(nameof(HasHeaderRow)); }
        }
        public bool HasHeaderRow => !string.IsNullOrEmpty(ProjectName) || !string.IsNullOrEmpty(GroupName) || !string.IsNullOrEmpty(LastEditorName);
        private string      _title     = "";
        public  string      Title      { get => _title;      set { _title = value;     OnPropertyChanged(nameof(Title)); } }
        public  string?     Content    { get; set; }
        private DateTime    _startAt;
        private DateTime    _endAt;
        /// <summary>
        /// Every display property that reads StartAt is re-announced here; EndAt below skips
        /// TimeDisplay and DateKey because those read only StartAt.
        /// </summary>
        public  DateTime    StartAt    { get => _startAt;    set { _startAt = value;   OnPropertyChanged(nameof(StartAt)); OnPropertyChanged(nameof(TimeDisplay)); OnPropertyChanged(nameof(DateKey)); OnPropertyChanged(nameof(DateRangeDisplay)); OnPropertyChanged(nameof(ScheduleDisplay)); OnPropertyChanged(nameof(ListDateTimeDisplay)); } }
        public  DateTime    EndAt      { get => _endAt;      set { _endAt = value;     OnPropertyChanged(nameof(EndAt));   OnPropertyChanged(nameof(DateRangeDisplay)); OnPropertyChanged(nameof(ScheduleDisplay)); OnPropertyChanged(nameof(ListDateTimeDisplay)); } }

        private bool       _notify   = true;
        public  bool       Notify    { get => _notify;   set { _notify = value;  OnPropertyChanged(nameof(Notify)); } }
        public  bool       NotifyOnStart { get; set; } = true;
        public  bool       NotifyDaily   { get; set; } = false;
        public  bool       NotifyOnEnd   { get; set; } = false;

        // 반복
        public  string     RepeatType { get; set; }              // "none" | "daily" | "weekly" | "monthly"
        public  int        RepeatDays { get; set; } = 0;         // 비트 0~6 (Sun~Sat), weekly 전용
        public  int        RepeatDayOfMonth { get; set; } = 1;   // 1~31, monthly 전용
        /// <summary>
        /// Only weekly and monthly count as repeating, so "daily" follows the same start-to-end
        /// range logic as "none" everywhere in this class.
        /// </summary>
        public  bool       IsRepeating => RepeatType == "weekly" || RepeatType == "monthly";
        public  string     ProjectName { get; set; } = "";
        public  string?    ProjectIcon { get; set; }
        public  string?    ProjectColor { get; set; }

        // 화면 표시용 (모두 계산 속성 — DB 저장 없음)
        public  bool       HasTime      => StartAt.TimeOfDay != TimeSpan.Zero;
        /// <summary>
        /// A start at exactly midnight counts as having no time, so an event starting at 00:00 gets
        /// an empty TimeDisplay.
        /// </summary>
        public  string     TimeDisplay  => HasTime ? StartAt.ToString("HH:mm") : "";
        public  string     DateKey      => StartAt.ToString("yyyy-MM-dd");
        /// <summary>
        /// A repeating event shows its repeat label instead of dates, a same-day event shows one
        /// date, and a multi-day event shows both ends.
        /// </summary>
        public  string     DateRangeDisplay => IsRepeating ? RepeatDisplay
            : (StartAt.Date == EndAt.Date ? StartAt.ToString("M월 d일") : $"{StartAt:M월 d일} ~ {EndAt:M월 d일}");

        // 카테고리-제목 간격 (MultiDay 이벤트에서 카드 상단에 표시)
        public  bool       IsMultiDay   => StartAt.Date != EndAt.Date;
        /// <summary>
        /// Month and day are not padded, so a span from the 30th of month 3 to the 2nd of month 4
        /// reads "3/30 ~ 4/2".
        /// </summary>
        public  string     SpanDateDisplay => $"{StartAt.Month}/{StartAt.Day} ~ {EndAt.Month}/{EndAt.Day}";

        // 제목-내용 간격 (하루 이벤트)
        public  string     StartTimeDisplay => HasTime ? StartAt.ToString("HH:mm") : "";

        // 구분선 표시 여부
        public  bool       ShowDateTimeSep => IsMultiDay && HasTime;
        /// <summary>
        /// The content separator is drawn only when there is content and something above it, either
        /// a date span or a time.
        /// </summary>
        public  bool       ShowContentSep  => !string.IsNullOrEmpty(Content) && (IsMultiDay || HasTime);

        // 카드 하단 영역 전체 표시 여부
        public  bool       HasCardFooter => IsMultiDay || HasTime || !string.IsNullOrEmpty(Content);

        // 컴팩트 카드용 — 날짜 + 시간 한 줄
        public  string     ScheduleDisplay
        {
            get
            {
                // For a single-day event this falls through to TimeDisplay, which is empty when
                // the event has no time.
                if (IsRepeating)
                    return HasTime ? $"{RepeatDisplay}  {StartAt:HH:mm}" : RepeatDisplay;

                if (StartAt.Date != EndAt.Date)
                {
                    if (!HasTime) return $"{StartAt.Month}/{StartAt.Day} ~ {EndAt.Month}/{EndAt.Day}";
                    return $"{StartAt.Month}/{StartAt.Day} ~ {EndAt.Month}/{EndAt.Day}  {StartAt:HH:mm}";
                }
                return TimeDisplay;
            }
        }

        /// <summary>캘린더 리스트 우측 날짜/반복 + 시간 (이모지 없이)</summary>
        public  string     ListDateTimeDisplay
        {
            get
            {
                if (IsRepeating)
                    return HasTime ? $"{RepeatDisplay}  {StartAt:HH:mm}" : RepeatDisplay;

                if (StartAt.Date != EndAt.Date)
                {
                    if (!HasTime) return $"{StartAt.Month}/{StartAt.Day} ~ {EndAt.Month}/{EndAt.Day}";
                    return $"{StartAt.Month}/{StartAt.Day} ~ {EndAt.Month}/{EndAt.Day}  {StartAt:HH:mm}";
                }
                // This matches ScheduleDisplay except for single-day events, which still get a
                // date; the quoted slash stays literal instead of becoming the culture's date
                // separator, giving "3/5  14:30".
                if (!HasTime) return StartAt.ToString("M'/'d");
                return StartAt.ToString("M'/'d  HH:mm");
            }
        }

        /// <summary>특정 날짜에 이 이벤트가 표시되어야 하는지</summary>
        public bool IsActiveOn(DateTime date)
        {
            var d = date.Date;
            if (RepeatType == "weekly")
                return (d >= StartAt.Date) && (RepeatDays & (1 << (int)d.DayOfWeek)) != 0;

            if (RepeatType == "monthly")
            {
                if (d < StartAt.Date) return false;
                // Clamping keeps late days reachable: a RepeatDayOfMonth of 31 fires on the 30th
                // in a 30-day month and on the 28th in a non-leap February.
                int dom = Math.Min(RepeatDayOfMonth, DateTime.DaysInMonth(d.Year, d.Month));
                return d.Day == dom;
            }

            // daily / none: 시작~종료 범위
            return d >= StartAt.Date && d <= EndAt.Date;
        }

        /// <summary>오늘 이후 이 이벤트의 다음 표시 날짜</summary>
        public DateTime? NextOccurrence(DateTime from)
        {
            // The search never starts before the event's own start date.
            var start = from.Date < StartAt.Date ? StartAt.Date : from.Date;
            if (!IsRepeating)
                return start <= EndAt.Date ? start : null;

            // The scan covers 366 days, so a full leap year is searched; a weekly mask with no
            // bits set matches nothing, and the method returns null.
            for (int i = 0; i < 366; i++)
            {
                var d = start.AddDays(i);
                if (IsActiveOn(d)) return d;
            }
            return null;
        }

        private static readonly string[] DayNamesKo = { "일", "월", "화", "수", "목", "금", "토" };
        public string RepeatDisplay
        {
            get
            {
                if (RepeatType == "weekly")
                {
                    // With all seven day bits set, the every-day label is returned instead of a
                    // list of days; bits above 6 are masked off.
                    if ((RepeatDays & 0b1111111) == 0b1111111) return "매일";
                    // Days are listed from Sunday to Saturday and joined with a middle dot, so
                    // mask 34 yields Monday then Friday.
                    var days = Enumerable.Range(0, 7)
                        .Where(i => (RepeatDays & (1 << i)) != 0)
                        .Select(i => DayNamesKo[i]);
                    return "매주 " + string.Join("·", days);
                }
                if (RepeatType == "monthly")
                    return $"매월 {RepeatDayOfMonth}일";
                return "";
            }
        }

        /// <summary>
        /// Counts calendar days inclusively, so a same-day event lasts 1; an EndAt earlier than
        /// StartAt is also held at 1.
        /// </summary>
        public int DurationDays => Math.Max(1, (EndAt.Date - StartAt.Date).Days + 1);

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Setters pass explicit names for the derived properties, and the caller-name default
        /// covers only a call made without an argument.
        /// </summary>
        void OnPropertyChanged([CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
