using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Views;

/// <summary>
/// 반복 일정의 생성/수정/삭제를 담당하는 모달 다이얼로그.
/// 요일(weekly) 또는 날짜(monthly) 조건 + 시작 날짜 + 시간 + 폴더 + 제목.
/// 결과는 ResultXxx 필드 또는 ResultDeleted로 반환한다.
/// </summary>
public partial class RepeatEventEditDialog : Window
{
    private readonly DateTime _defaultDate;
    private readonly ToggleButton[] _dayChips;   // 인덱스 0=일 … 6=토

    public string ResultTitle = "";
    public string? ResultContent;
    public DateTime ResultStart;                 // 기준 날짜(시작 날짜) + 시간
    public Project? ResultProject;
    public string ResultRepeatType = "weekly";   // "weekly" | "monthly"
    public int ResultRepeatDays;                 // weekly 비트마스크
    public int ResultRepeatDayOfMonth = 1;       // monthly일(1~31)
    public bool ResultDeleted;

    public RepeatEventEditDialog(
        IEnumerable<Project> projects,
        DateTime defaultDate,
        Event? existing = null)
    {
        InitializeComponent();

        _defaultDate = defaultDate.Date;
        // The chip order must match DayOfWeek (Sunday = 0) and the bit positions of RepeatDays,
        // because the constructor indexes chips by (int)DayOfWeek and both mask loops use bit i
        // for chip i.
        _dayChips = new[] { DayChip0, DayChip1, DayChip2, DayChip3, DayChip4, DayChip5, DayChip6 };

        // 월간 날짜 선택지 1~31
        MonthDayCombo.ItemsSource = Enumerable.Range(1, 31)
            .Select(d => $"매월 {d}일").ToList();

        // 폴더 콤보 — 빈 항목(폴더 없음) + 사용자 폴더
        var folders = projects.ToList();
        // An empty Id marks "no folder". It is kept first in the list and is turned back into null
        // when saving.
        var noFolder = new Project { Id = "", Name = "" };
        folders.Insert(0, noFolder);
        FolderCombo.ItemsSource = folders;

        string curTime;
        if (existing != null)
        {
            TitleText.Text = "반복 일정 수정";
            TitleBox.Text = existing.Title;
            ContentBox.Text = existing.Content ?? "";
            StartDatePick.SelectedDate = existing.StartAt.Date;
            curTime = existing.StartAt.ToString("HH:mm");
            // Falls back to "no folder" when the stored ProjectId is not among the given projects.
            FolderCombo.SelectedItem = folders.FirstOrDefault(p => p.Id == existing.ProjectId) ?? noFolder;
            // A stored time of exactly 00:00 reopens with the time unchecked, since saving without
            // a time also stores midnight.
            UseTimeCheck.IsChecked = existing.StartAt.TimeOfDay != TimeSpan.Zero;
            DeleteBtn.Visibility = Visibility.Visible;

            if (existing.RepeatType == "monthly")
            {
                MonthlyBtn.IsChecked = true;
                // Out-of-range stored days are clamped. For example, 0 selects "매월 1일" and 40
                // selects "매월 31일".
                MonthDayCombo.SelectedIndex = Math.Clamp(existing.RepeatDayOfMonth, 1, 31) - 1;
            }
            else
            {
                // weekly: 요일 칩 상태 초기화
                MonthDayCombo.SelectedIndex = defaultDate.Day - 1;
                for (int i = 0; i < 7; i++)
                    _dayChips[i].IsChecked = (existing.RepeatDays & (1 << i)) != 0;
            }
            // existing.RepeatType 이 없으면 XAML 기본값(주간 체크) 유지
        }
        else
        {
            StartDatePick.SelectedDate = defaultDate.Date;
            MonthDayCombo.SelectedIndex = defaultDate.Day - 1;
            curTime = "09:00";
            FolderCombo.SelectedItem = noFolder;
            // 해당 날짜의 요일을 기본 선택
            _dayChips[(int)defaultDate.DayOfWeek].IsChecked = true;
        }

        // 30분 단위 시간 슬롯 — 기존 값(예: 10:15)이 슬롯에 없으면 맨 앞에 추가
        var times = new List<string>();
        for (var h = 0; h < 24; h++)
            for (var m = 0; m < 60; m += 30)
                times.Add($"{h:D2}:{m:D2}");
        // SelectedItem can only select an existing item, so an off-slot time like "10:15" must be
        // in the list.
        if (!times.Contains(curTime)) times.Insert(0, curTime);
        TimeCombo.ItemsSource = times;
        TimeCombo.SelectedItem = curTime;

        UpdatePlaceholders();
        UpdateContentCounter();

        // 시간 콤보에 키보드 입력 핸들러 연결 (로드 후 1회)
        TimeCombo.Loaded += TimeCombo_SetupInput;

        Loaded += (_, _) => TitleBox.Focus();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
        };
    }

    // ── 저장 ───────────────────────────────────────────────
    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TitleBox.Text))
        {
            TitleHint.Visibility = Visibility.Visible;
            TitleBox.Focus();
            return;
        }

        // 반복 조건 수집
        if (WeeklyBtn.IsChecked == true)
        {
            var mask = 0;
            // Bit i is set for chip i. For example, Sunday + Monday + Saturday gives 1 | 2 | 64 =
            // 67.
            for (int i = 0; i < 7; i++)
                if (_dayChips[i].IsChecked == true) mask |= 1 << i;

            // A weekly result never has an empty mask.
            if (mask == 0)
            {
                ErrorText.Text = "반복할 요일을 선택해주세요.";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }
            ResultRepeatType = "weekly";
            ResultRepeatDays = mask;
        }
        else
        {
            ResultRepeatType = "monthly";
            // SelectedIndex 기반으로 읽어 DisplayMemberPath 타이밍 문제를 방지
            ResultRepeatDayOfMonth = Math.Max(0, MonthDayCombo.SelectedIndex) + 1;
        }

        var folder = FolderCombo.SelectedItem as Project;
        var date = StartDatePick.SelectedDate ?? _defaultDate;
        var time = UseTimeCheck.IsChecked == true
            ? ParseTimeOrFallback((TimeCombo.SelectedItem as string) ?? TimeCombo.Text)
            : TimeSpan.Zero;

        ResultTitle = TitleBox.Text.Trim();
        ResultContent = string.IsNullOrWhiteSpace(ContentBox.Text) ? null : ContentBox.Text.Trim();
        // Any time part from the picker is discarded. Only the chosen time is added.
        ResultStart = date.Date + time;
        ResultProject = folder != null && !string.IsNullOrEmpty(folder.Id) ? folder : null;
        DialogResult = true;
    }

    // ── 삭제 ───────────────────────────────────────────────
    private void DeleteBtn_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDialog.Show("반복 일정 삭제", "이 반복 일정을 삭제할까요?", "삭제", "IconTrash2"))
            return;
        ResultDeleted = true;
        DialogResult = true;
    }

    // ── 반복 모드 전환 ─────────────────────────────────────
    private void RepeatMode_Changed(object sender, RoutedEventArgs e)
    {
        // WeeklyBtn is checked in XAML, so this handler runs during InitializeComponent before
        // WeekdayPanel and MonthDayCombo are assigned.
        if (WeekdayPanel == null || MonthDayCombo == null) return; // 초기화 전 방어
        bool isWeekly = WeeklyBtn.IsChecked == true;
        WeekdayPanel.Visibility = isWeekly ? Visibility.Visible : Visibility.Collapsed;
        MonthDayCombo.Visibility = isWeekly ? Visibility.Collapsed : Visibility.Visible;
    }

    // ── placeholder / 글자 수 ──────────────────────────────
    private void TitleBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (TitleHint != null && !string.IsNullOrWhiteSpace(TitleBox.Text))
            TitleHint.Visibility = Visibility.Collapsed;
        if (ErrorText != null) ErrorText.Visibility = Visibility.Collapsed;
        UpdatePlaceholders();
    }

    private void ContentBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateContentCounter();
        UpdatePlaceholders();
    }

    private void UpdateContentCounter()
    {
        if (ContentCounter == null || ContentBox == null) return;
        ContentCounter.Text = $"{ContentBox.Text.Length}/100";
    }

    private void UpdatePlaceholders()
    {
        if (TitlePlaceholder != null)
            TitlePlaceholder.Visibility = string.IsNullOrWhiteSpace(TitleBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        if (ContentPlaceholder != null)
            ContentPlaceholder.Visibility = string.IsNullOrWhiteSpace(ContentBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── 시간 콤보 입력 지원 ────────────────────────────────
    // • 숫자만 입력 가능 (붙여넣기도 숫자만 남김)
    // • 2자리 초과 입력 시 자동으로 HH:mm 형식 변환 (예: 1/0/1/5 → 10:15)
    // • 포커스 잃으면 검증·보정 (00:00 ~ 23:59)
    private bool _timeFormatting;

    private void TimeCombo_SetupInput(object sender, RoutedEventArgs e)
    {
        // The editable text box exists only once the template is applied, which is why this runs
        // on Loaded.
        if (TimeCombo.Template.FindName("PART_EditableTextBox", TimeCombo) is not TextBox tb)
            return;

        // 숫자가 아닌 글자는 입력을 막음 — 더 이상 글자가 들어오지 않음
        tb.PreviewTextInput += (_, ev) =>
        {
            // PreviewTextInput does not see pastes, so those are filtered in the pasting handler
            // below.
            ev.Handled = !ev.Text.All(char.IsDigit);
        };

        // TextChanged에서 4자리 입력 시 HH:mm 형식으로 자동 변환
        tb.TextChanged += TimeTextBox_AutoFormat;

        // Ctrl+V은 숫자만 남겨서 붙여넣기 (형식 변환은 TextChanged가 담당)
        DataObject.AddPastingHandler(tb, (_, ev) =>
        {
            if (!ev.DataObject.GetDataPresent(typeof(string)))
            {
                ev.CancelCommand();
                return;
            }
            var paste = new string(((ev.DataObject.GetData(typeof(string)) as string) ?? "")
                .Where(char.IsDigit).ToArray());
            if (paste.Length == 0)
            {
                ev.CancelCommand();
                return;
            }
            // The paste data is replaced so that only the digits are inserted. Formatting happens
            // in TextChanged.
            var newObj = new DataObject();
            newObj.SetData(DataFormats.UnicodeText, paste);
            ev.DataObject = newObj;
        });
    }

    // 숫자 2자리 초과 시 콜론(:) 자동 삽입
    // "1"→"1"  "10"→"10"  "101"→"10:1"  "1015"→"10:15"
    private void TimeTextBox_AutoFormat(object sender, TextChangedEventArgs e)
    {
        // Setting tb.Text below raises TextChanged again, and this flag stops that nested call.
        if (_timeFormatting ||
            sender is not TextBox tb) return;

        var digits = new string(tb.Text.Where(char.IsDigit).ToArray());
        // Extra digits are dropped, so "10155" becomes "10:15".
        if (digits.Length > 4) digits = digits[..4];

        var formatted = digits.Length <= 2
            ? digits
            : digits[..2] + ":" + digits[2..];

        // Already-formatted text is left alone, so the caret is not moved while typing.
        if (formatted == tb.Text) return;

        _timeFormatting = true;
        tb.Text = formatted;
        tb.CaretIndex = formatted.Length;   // 커서를 맨 끝으로 이동
        _timeFormatting = false;
    }

    // 포커스 잃으면 검증·보정 —
    // 정상적으로 파싱되는 텍스트는 HH:mm 형식으로 정리하고,
    // 입력 불완전/잘못된 숫자(분 60 이상 등)는 "23:59"(그 날 끝)로 대체 (엉뚱한 시간 저장 방지)
    private void TimeCombo_LostFocus(object sender, RoutedEventArgs e)
    {
        var t = TimeCombo.Text?.Trim();
        if (string.IsNullOrEmpty(t)) return;

        var (val, ok) = TryParseTime(t);
        TimeCombo.Text = ok
            ? $"{val.Hours:D2}:{val.Minutes:D2}"
            : "23:59";
    }

    // 정상 형식("10:15", "7:30")이나 3~4자리("930", "1015"), 1~2자리("10"→"10:00")를 받아 (TimeSpan, 성공여부) 반환
    private static (TimeSpan val, bool ok) TryParseTime(string text)
    {
        text = text.Trim();

        // 정식 형식이 이미 있을 수 있음
        if (TimeSpan.TryParse(text, out var formal) &&
            formal >= TimeSpan.Zero && formal < TimeSpan.FromDays(1))
            return (new TimeSpan(formal.Hours, formal.Minutes, 0), true);

        // 숫자만 남겨서 재시도
        var digits = new string(text.Where(char.IsDigit).ToArray());

        // 10 → "10" (1~2자리: 정각으로 처리)
        if (digits.Length is 1 or 2 &&
            int.TryParse(digits, out var h2) && h2 < 24)
            return (new TimeSpan(h2, 0, 0), true);

        // 930 → "9:30"  /  1015 → "10:15"
        if (digits.Length is 3 or 4)
        {
            // The last two digits are minutes and the rest is the hour, so "930" gives 9:30.
            // "1075" fails because the minutes are 60 or more.
            int h = int.Parse(digits[..^2]);
            int m = int.Parse(digits[^2..]);
            if (h < 24 && m < 60)
                return (new TimeSpan(h, m, 0), true);
        }

        return (TimeSpan.Zero, false); // 잘못/불완전한 입력
    }

    // 저장 시 최종 시간 — 입력이 불완전하면 기본값 23:59
    // Save 직전 LostFocus를 거쳐야 정상이지만, 이중 방어(Enter 제출 등)용
    private static TimeSpan ParseTimeOrFallback(string text)
    {
        var (val, ok) = TryParseTime(text ?? "");
        // Only reached when a time is in use. Unparseable text saves as 23:59.
        return ok ? val : new TimeSpan(23, 59, 0);
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;

    private void Header_DragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }
}
