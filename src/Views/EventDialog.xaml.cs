/*
 * A WPF window for adding or editing a scheduled item: title, optional content, start and end
 * dates sharing one time of day, folder (project), group, and reminder flags. The constructor
 * fills the controls from an existing Event or from defaults. Change handlers keep the bell
 * toggle, the reminder-options panel, the character counter and the placeholders in step as the
 * user edits, while the time combo's edit box accepts only digits and is reshaped into HH:MM. OK
 * validates the input and copies it into the public Result fields, then sets DialogResult, so
 * callers read those fields only after a true result. Delete also closes with true but first sets
 * ResultDeleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Views
{
    public partial class EventDialog : Window
    {
        /// <summary>
        /// OkBtn_Click fills these only after validation passes; until then they keep these
        /// defaults.
        /// </summary>
        public string ResultTitle = "";
        public string? ResultContent = null;
        /// <summary>
        /// Both ends get the same time of day, so only the dates differ between them.
        /// </summary>
        public DateTime ResultStart, ResultEnd;
        public Project? ResultProject = null;
        public Group? ResultGroup = null;
        public bool ResultNotify = true;
        public bool ResultNotifyOnStart = true;
        /// <summary>매일 팝업 (업무용)</summary>
        public bool ResultNotifyDaily;
        /// <summary>종료 팝업</summary>
        public bool ResultNotifyOnEnd;
        /// <summary>
        /// When true, DialogResult is also true, so callers must check this flag before using the
        /// other results.
        /// </summary>
        public bool ResultDeleted = false;
        /// <summary>
        /// OkBtn_Click leaves the repeat fields alone: the constructor copies them from an existing
        /// event, and otherwise only SetRepeatResult changes them.
        /// </summary>
        public string ResultRepeatType = "";
        public int    ResultRepeatDays, ResultRepeatDayOfMonth = 1;

        /// <summary>
        /// Used as the start date when the start picker has no selection at OK time.
        /// </summary>
        private readonly DateTime _defaultDate;
        /// <summary>
        /// Mirrors NotifyBellToggle, and is forced to false whenever the time checkbox is off.
        /// </summary>
        private bool _notifyOn = true;     // true=🔔, false=🔕

        /// <param name="existing">null=추가, non-null=수정</param>
        public EventDialog(IEnumerable<Project> projects, DateTime defaultDate,
                           Event? existing = null, Project? defaultProject = null,
                           string? preTitle = null, string? preContent = null,
                           IEnumerable<Group>? groups = null)
        {
            InitializeComponent();
            _defaultDate = defaultDate.Date;

            // ── 폴더 목록 (안 = 제목 없는 기본 항목) ──
            var list = projects.ToList();
            // The empty-Id entry at index 0 means "no folder"; OkBtn_Click turns any empty-Id
            // selection back into null.
            var none = new Project { Id = "", Name = "" };
            list.Insert(0, none);
            FolderCombo.ItemsSource = list;

            // ── 단톡방 목록 (함께 = 제목 없는 기본 항목) ──
            var groupList = groups != null
                ? groups.ToList()
                : new List<Group>();
            // If the edited event's group is missing from the supplied list, an entry is built
            // from the event's stored Id and name so it can still appear selected.
            if (existing != null && existing.IsGroupEvent
                && groupList.All(g => g.Id != existing.GroupId))
            {
                groupList.Insert(0, new Group { Id = existing.GroupId, Name = existing.GroupName });
            }
            var noneGroup = new Group { Id = "", Name = "" };
            // The blank entry is inserted last, so it always sits at index 0, ahead of any entry
            // added above.
            groupList.Insert(0, noneGroup);
            GroupCombo.ItemsSource = groupList;
            GroupCombo.SelectedItem = existing != null
                ? groupList.FirstOrDefault(g => g.Id == existing.GroupId) ?? noneGroup
                : noneGroup;
            // Only the blank entry means there is nothing to choose, so the combo is disabled.
            GroupCombo.IsEnabled = groupList.Count > 1;

            // ── 제목 / 기본값 ──
            TitleText.Text = existing != null ? "일정 수정" : "일정 추가";
            string timeText;
            if (existing != null)
            {
                TitleBox.Text         = existing.Title;
                ContentBox.Text       = existing.Content ?? "";
                StartDatePick.SelectedDate = existing.StartAt.Date;
                EndDatePick.SelectedDate   = existing.EndAt.Date;
                timeText              = existing.StartAt.ToString("HH:mm");
                // If the stored project is no longer in the list, the blank folder is selected.
                FolderCombo.SelectedItem = list.FirstOrDefault(p => p.Id == existing.ProjectId) ?? none;
                // A start exactly at midnight is read as "no time", so an event saved at 00:00
                // reopens with the time checkbox cleared.
                UseTimeCheck.IsChecked = existing.StartAt.TimeOfDay != TimeSpan.Zero;
                _notifyOn = existing.Notify;
                NotifyOnStartCheck.IsChecked = existing.NotifyOnStart;
                NotifyDailyCheck.IsChecked   = existing.NotifyDaily;
                NotifyOnEndCheck.IsChecked   = existing.NotifyOnEnd;
                DeleteBtn.Visibility           = Visibility.Visible;
                ResultRepeatType               = existing.RepeatType;
                ResultRepeatDays               = existing.RepeatDays;
                ResultRepeatDayOfMonth         = existing.RepeatDayOfMonth;
            }
            else
            {
                StartDatePick.SelectedDate = defaultDate.Date;
                EndDatePick.SelectedDate   = defaultDate.Date;
                timeText = "09:00";
                FolderCombo.SelectedItem   = defaultProject ?? none;
                if (preTitle   != null) TitleBox.Text   = preTitle;
                if (preContent != null) ContentBox.Text = preContent;
                _notifyOn = true;
                NotifyOnStartCheck.IsChecked = true;
                NotifyDailyCheck.IsChecked   = false;
                NotifyOnEndCheck.IsChecked   = false;
            }

            NotifyBellToggle.IsChecked = _notifyOn;
            // Without a specific time, the reminder is switched off whatever the stored Notify
            // value was.
            if (UseTimeCheck.IsChecked != true)
            {
                _notifyOn = false;
                NotifyBellToggle.IsChecked = false;
            }

            // ── 시간 콤보 (30분 간격) ──
            var times = new List<string>();
            // This builds 48 entries, 00:00 through 23:30.
            for (int h = 0; h < 24; h++)
                for (int m = 0; m < 60; m += 30)
                    times.Add($"{h:D2}:{m:D2}");
            // A stored time off the half-hour grid, such as 09:15, is put at the top so it can
            // still be selected.
            if (!times.Contains(timeText)) times.Insert(0, timeText);
            TimeCombo.ItemsSource = times;
            TimeCombo.SelectedItem = timeText;

            UpdateNotifyOptionsVisibility();
            UpdateContentCounter();
            UpdatePlaceholders();

            // The editable TextBox exists only after the combo's template is applied, so hooking
            // it up waits for Loaded.
            TimeCombo.Loaded += TimeCombo_SetupInput;
            Loaded += (_, _) => TitleBox.Focus();
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
            };
        }

        // ── 버튼 ──
        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // With a blank title, the hint is shown and the dialog stays open.
            if (string.IsNullOrWhiteSpace(TitleBox.Text))
            {
                TitleHint.Visibility = Visibility.Visible;
                TitleBox.Focus();
                return;
            }

            var proj      = FolderCombo.SelectedItem as Project;
            DateTime start = StartDatePick.SelectedDate ?? _defaultDate;
            // A missing end date falls back to the start date, so the range check below passes.
            DateTime end   = EndDatePick.SelectedDate   ?? start;
            // The time comes from the selected item or the typed text; text that cannot be parsed
            // becomes 23:59, and an unchecked time checkbox gives midnight.
            TimeSpan time  = UseTimeCheck.IsChecked == true
                ? ParseTimeOrFallback(TimeCombo.SelectedItem as string ?? TimeCombo.Text)
                : TimeSpan.Zero;

            // Equal dates are allowed; only an end before the start is rejected.
            if (end.Date < start.Date)
            {
                ShowError("종료일은 시작일보다 빠를 수 없습니다.");
                EndDatePick.Focus();
                return;
            }

            ResultTitle     = TitleBox.Text.Trim();
            ResultContent   = string.IsNullOrWhiteSpace(ContentBox.Text) ? null : ContentBox.Text.Trim();
            // For example, start day D, end day D+2 and time 14:30 give D 14:30 and D+2 14:30.
            ResultStart     = start.Date + time;
            ResultEnd       = end.Date   + time;
            ResultProject   = proj != null && !string.IsNullOrEmpty(proj.Id) ? proj : null;
            var selectedGroup = GroupCombo.SelectedItem as Group;
            ResultGroup     = selectedGroup != null && !string.IsNullOrEmpty(selectedGroup.Id) ? selectedGroup : null;
            // No time means no reminder, even if the bell was left on.
            ResultNotify    = _notifyOn && UseTimeCheck.IsChecked == true;
            ResultNotifyOnStart = NotifyOnStartCheck.IsChecked == true;
            ResultNotifyDaily   = NotifyDailyCheck.IsChecked   == true;
            ResultNotifyOnEnd   = NotifyOnEndCheck.IsChecked   == true;

            // For example, bell on with all three boxes cleared yields a start popup only.
            if (ResultNotify && !ResultNotifyOnStart && !ResultNotifyDaily && !ResultNotifyOnEnd)
                ResultNotifyOnStart = true;   // fallback: 최소 하나는 있어야 알림 의미 있음

            DialogResult    = true;
        }

        /// <summary>시간 콤보 Loaded 시 편집 TextBox를 찾아 입력 제한 핸들러 부착</summary>
        private void TimeCombo_SetupInput(object sender, RoutedEventArgs e)
        {
            // If the template has no part with this name, the time box gets no input limits.
            if (TimeCombo.Template.FindName("PART_EditableTextBox", TimeCombo) is not TextBox tb) return;
            tb.PreviewTextInput += TimeTextBox_PreviewTextInput;
            tb.TextChanged      += TimeTextBox_AutoFormat;
            DataObject.AddPastingHandler(tb, TimeTextBox_Pasting);
        }

        // ── 숫자만 허용 ──
        private void TimeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e) =>
            e.Handled = !e.Text.All(char.IsDigit);

        /// <summary>입력할 때마다 숫자만 추려 HH:MM 형식으로 자동 보정
        /// 1 → 1 / 12 → 12 / 123 → 12:3 / 1234 → 12:34</summary>
        private bool _timeFormatting;
        /// <summary>
        /// _timeFormatting blocks re-entry, because assigning tb.Text inside this handler raises
        /// TextChanged again. For example, text "12:345" gives digits "12345", which are cut to
        /// "1234" and shown as "12:34".
        /// </summary>
        private void TimeTextBox_AutoFormat(object sender, TextChangedEventArgs e)
        {
            if (_timeFormatting || sender is not TextBox tb) return;

            string digits = new string(tb.Text.Where(char.IsDigit).ToArray());
            if (digits.Length > 4) digits = digits[..4];

            string formatted = digits.Length <= 2
                ? digits
                : digits[..2] + ":" + digits[2..];

            // Returning here when nothing changes avoids a needless rewrite and caret jump.
            if (formatted == tb.Text) return;

            _timeFormatting = true;
            tb.Text        = formatted;
            // Replacing the text would otherwise leave the caret at the start.
            tb.CaretIndex  = formatted.Length;
            _timeFormatting = false;
        }

        // ── 붙여넣기: 숫자만 남기고 나머지 제거 ──
        private void TimeTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text clipboard content is refused outright.
            if (!e.DataObject.GetDataPresent(typeof(string))) { e.CancelCommand(); return; }

            string raw    = e.DataObject.GetData(typeof(string)) as string ?? "";
            string digits = new string(raw.Where(char.IsDigit).ToArray());

            if (digits.Length == 0) { e.CancelCommand(); return; }

            // 숫자만 남은 문자열로 교체
            var newData = new DataObject();
            // Only the digits are pasted; AutoFormat then adds the colon when the text changes.
            newData.SetData(DataFormats.UnicodeText, digits);
            e.DataObject = newData;
        }

        // ── 포커스 벗어날 때 최종 정리 ──
        private void TimeCombo_LostFocus(object sender, RoutedEventArgs e)
        {
            string? raw = TimeCombo.Text?.Trim();
            // Empty text is left as is; anything else is normalized to HH:MM, and unparsable input
            // becomes 23:59, matching ParseTimeOrFallback.
            if (string.IsNullOrEmpty(raw)) return;

            var (parsed, ok) = TryParseTime(raw);
            TimeCombo.Text = ok ? $"{parsed.Hours:D2}:{parsed.Minutes:D2}" : "23:59";
        }

        // "9" → 09:00  "09" → 09:00  "930" → 09:30  "0930" → 09:30
        private static (TimeSpan time, bool ok) TryParseTime(string text)
        {
            // TimeSpan.TryParse reads a bare number as days. So "9" parses to nine days, fails the
            // one-day limit, and falls through to the digit path, giving 09:00. "0" is zero days
            // and is accepted as 00:00. Any seconds in "12:34:56" are dropped.
            text = text.Trim();

            // 표준 TimeSpan 파싱 (09:30)
            if (TimeSpan.TryParse(text, out var ts) && ts >= TimeSpan.Zero && ts < TimeSpan.FromDays(1))
                return (new TimeSpan(ts.Hours, ts.Minutes, 0), true);

            // 숫자만 추출
            string digits = new string(text.Where(char.IsDigit).ToArray());
            // One or two digits are an hour alone; "24" fails here and returns false below.
            if (digits.Length is 1 or 2 && int.TryParse(digits, out int h1) && h1 < 24)
                return (new TimeSpan(h1, 0, 0), true);

            if (digits.Length is 3 or 4)
            {
                // The last two digits are minutes and the rest are hours: "930" gives 9 and 30,
                // while "2460" fails both checks.
                int h = int.Parse(digits[..^2]), m = int.Parse(digits[^2..]);
                if (h < 24 && m < 60) return (new TimeSpan(h, m, 0), true);
            }

            // Callers choose the fallback for a failed parse.
            return (TimeSpan.Zero, false);
        }

        private static TimeSpan ParseTimeOrFallback(string text)
        {
            var (time, ok) = TryParseTime(text ?? "");
            // Null becomes empty text, which fails to parse and so yields 23:59.
            return ok ? time : new TimeSpan(23, 59, 0);   // 기본 23:59
        }

        private void ShowError(string msg)
        {
            ErrorText.Text       = msg;
            // The next edit to the title hides the error again.
            ErrorText.Visibility = Visibility.Visible;
        }

        private void TitleBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The null checks cover this handler firing during InitializeComponent, before the
            // named elements are assigned.
            if (TitleHint != null && !string.IsNullOrWhiteSpace(TitleBox.Text))
                TitleHint.Visibility = Visibility.Collapsed;
            if (ErrorText != null)
                ErrorText.Visibility = Visibility.Collapsed;
            UpdatePlaceholders();
        }

        /// <summary>시작일과 종료일이 같으면 팝업 옵션 숨김</summary>
        private void UpdateNotifyOptionsVisibility()
        {
            if (NotifyOptionsPanel == null) return;
            var start = StartDatePick.SelectedDate;
            var end   = EndDatePick.SelectedDate;
            // When the options are hidden, for example on a single-day event, their checkbox
            // values are still copied into the results at OK.
            bool sameDay = start.HasValue && end.HasValue && start.Value.Date == end.Value.Date;
            NotifyOptionsPanel.Visibility = _notifyOn && UseTimeCheck?.IsChecked == true && !sameDay
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void DatePick_SelectedDateChanged(object? sender, SelectionChangedEventArgs e) =>
            UpdateNotifyOptionsVisibility();

        private void ContentBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateContentCounter();
            UpdatePlaceholders();
        }

        private void UpdateContentCounter()
        {
            if (ContentCounter == null || ContentBox == null) return;
            // This only shows the length out of 100; nothing here enforces the limit.
            ContentCounter.Text = $"{ContentBox.Text.Length}/100";
        }

        private void UpdatePlaceholders()
        {
            if (TitlePlaceholder != null)
                TitlePlaceholder.Visibility = string.IsNullOrWhiteSpace(TitleBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            if (ContentPlaceholder != null)
                ContentPlaceholder.Visibility = string.IsNullOrWhiteSpace(ContentBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Overwrites all three repeat fields; OkBtn_Click never resets them.
        /// </summary>
        public void SetRepeatResult(string repeatType, int repeatDays, int repeatDayOfMonth)
        {
            ResultRepeatType       = repeatType;
            ResultRepeatDays       = repeatDays;
            ResultRepeatDayOfMonth = repeatDayOfMonth;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e) =>
            DialogResult = false;

        private void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            // If the user declines, the dialog stays open and nothing changes.
            if (!ConfirmDialog.Show("일정 삭제", "이 일정을 삭제할까요?", "삭제",
                                    "IconTrash2", true, null, false))
                return;
            ResultDeleted = true;
            DialogResult  = true;
        }

        private void Header_DragMove(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        /// <summary>리마인드(🔔) 토글 이벤트 핸들러</summary>
        private void NotifyBellToggle_Click(object sender, RoutedEventArgs e)
        {
            // Only the flag and the panel change; the three option checkboxes keep their state.
            _notifyOn = NotifyBellToggle.IsChecked == true;
            UpdateNotifyOptionsVisibility();
        }

        /// <summary>시간 지정 체크박스 변경 시 리마인드 토글 연동</summary>
        private void UseTimeCheck_Changed(object? sender, RoutedEventArgs? e)
        {
            bool useTime = UseTimeCheck.IsChecked == true;
            // Checking the time checkbox turns the bell on and unchecking turns it off, overriding
            // any earlier bell choice.
            _notifyOn = useTime;
            if (NotifyBellToggle != null)
                NotifyBellToggle.IsChecked = useTime;
            UpdateNotifyOptionsVisibility();
        }
    }
}
