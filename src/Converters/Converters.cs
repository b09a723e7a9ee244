/*
 * Binding converters that turn a bound value, or an ordered array of bound values for the
 * multi-value converters, into something a template can show: a Visibility, Brush, Geometry,
 * Thickness, CornerRadius, size or label. None of the converters keeps instance state. Several
 * pass a message text to the parser classes in Behaviors to decide whether it is a code, table,
 * to-do or timer block. The timer converters compare a block's parsed duration with the active
 * timer's values to decide whether a bubble belongs to that timer. Multi-value converters read
 * their values by position, so the binding order in markup matters, and every ConvertBack is
 * one-way.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace TalkRemind_WPF.Converters
{
    /// <summary>
    /// Shows a badge only when both bound values agree: values[0] is an int count and values[1] is
    /// a bool preview flag.
    /// </summary>
    public class BadgeVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            // A missing value or one of another type, such as UnsetValue from an unresolved
            // binding, counts as 0, so the badge stays collapsed.
            var count = values.Length > 0 && values[0] is int i ? i : 0;
            // The preview flag must be a boxed true; a missing or non-bool value counts as false.
            var preview = values.Length > 1 && values[1] is bool b && b;
            return count > 0 && preview ? Visibility.Visible : Visibility.Collapsed;
        }
        public object[] ConvertBack(object value, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>double 값에서 파라미터("오프셋[|최대폭]")를 뺀 값을 반환 — 두 번째 값이 있으면 그 이하로 상한.</summary>
    public class SubtractConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            if (value is double d)
            {
                // The parameter has the form "offset" or "offset|max". For example, value 300 with
                // "40|200" gives 300 − 40 = 260, which is then capped to 200.
                var parts = (p?.ToString() ?? "").Split('|');
                // If the offset part does not parse, the value is returned unchanged.
                // double.TryParse here uses the current culture's number format.
                if (parts.Length > 0 && double.TryParse(parts[0], out var off))
                {
                    // The result is floored at 0, so an offset larger than the value gives 0
                    // rather than a negative size.
                    var result = Math.Max(0, d - off);
                    if (parts.Length > 1 && double.TryParse(parts[1], out var max))
                        result = Math.Min(result, max);
                    return result;
                }
            }
            // Non-double values and unparsable parameters pass through unchanged.
            return value;
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>
    /// Derives related sizes and a margin from one bound font size, with the parameter choosing
    /// which one. Each case applies a floor, and some also apply a ceiling, so very small font
    /// settings still give usable sizes.
    /// </summary>
    public class FontSizeScaleConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // UnsetValue tells the binding to fall back to the target's default when the source is
            // not a double.
            if (value is not double fs) return DependencyProperty.UnsetValue;
            // Most cases return a double, but "pinmargin" returns a Thickness, so that key must
            // only be bound to a Thickness property. Math.Round uses banker's rounding, so exact
            // .5 results round to the even neighbour.
            return (p as string) switch
            {
                // 입력창 최소 높이: 시인성을 위해 넉넉하게
                "min" => Math.Max(30.0, fs * 1.45 + 8),
                "max" => Math.Max(120.0, fs * 8),
                // 복사 코드 블록 폰트는 본문보다 1 낮게
                "code" => Math.Max(10.0, fs - 1),
                // 코드 블록 "복사" 라벨은 코드 폰트에 연동하되 더 작게
                "codelabel" => Math.Max(9.0, fs - 3),
                // 툴바 버튼 아이콘: 명목폰트에 연동하되 10~14로 제한
                "btnicon" => Math.Min(Math.Max(10.0, fs - 2), 14.0),
                // 알림 말풍선 아이콘 — 명목폰트(12)에서 −6 (=6px)
                "bubbleicon" => Math.Max(6.0, Math.Round(fs - 6.0)),
                // 빨간 핀 아이콘 배지: 위 여백은 폰트에 연동해 키우고, 우측 여백(5)은 유지.
                "pinmargin" => new Thickness(0, Math.Round(0.15 * fs + 3), 5, 0),
                // 툴바 버튼 라벨: 버튼 아이콘과 같은 범위(10~14)
                "btnlabel" => Math.Min(Math.Max(10.0, fs - 2), 14.0),
                // 타이머 블록 중앙 시계 — 명목폰트(12)에 연동: nominal 12 ⇒ 약 26px, 30 ⇒ 64px, 50 ⇒ 108px
                "timerdisp" => Math.Max(20.0, Math.Round(fs * 2.15)),
                // 타이머 블록 너비 — 시계 글씨가 넘치지 않도록 선형으로 키운다 (nominal 12 ⇒ 약 155px)
                "timerwidth" => Math.Max(150.0, Math.Round(fs * 12.9)),
                // 미리보기 제목·부제·아이콘
                "pvtitle" => Math.Max(11.0, fs - 1),
                "pvsub" => Math.Max(9.0, fs - 3),
                "pvicon" => Math.Max(12.0, fs),
                _ => Math.Max(36.0, Math.Round(fs * 1.45 + 15))
            };
        }
        /// <summary>
        /// Returning UnsetValue instead of throwing means a two-way binding simply writes nothing
        /// back to the source.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => DependencyProperty.UnsetValue;
    }

    /// <summary>아이콘 키 ⇒ Application.Resources 의 Geometry 리소스 — 키가 비어있으면 파라미터(폴백) 키로.</summary>
    public class IconKeyToGeometryConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            var key = value as string;
            // A null, empty or non-string value falls back to the resource key given as the
            // converter parameter.
            var resourceKey = (key != null && !string.IsNullOrEmpty(key)) ? key : (p as string);
            // With no key at all the converter returns null, which leaves the target without
            // geometry.
            if (resourceKey == null) return null;
            // TryFindResource returns null for a missing key. The "as" cast also gives null when
            // the resource exists but is not a Geometry.
            return Application.Current.TryFindResource(resourceKey) as System.Windows.Media.Geometry;
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>"yyyy-MM-dd" ⇒ "5월 12일 (월)" 또는 "2025년 5월 12일 (월)" (다른 해일 때)</summary>
    public class DateKeyToKoreanConverter : IValueConverter
    {
        /// <summary>
        /// A fixed ko-KR culture makes the "ddd" pattern produce a Korean weekday abbreviation
        /// whatever the user's culture is.
        /// </summary>
        private static readonly CultureInfo KoKr = new("ko-KR");
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // Only an exact "yyyy-MM-dd" key is accepted. The null provider means the current
            // culture's calendar is used for parsing.
            if (value is string s && DateTime.TryParseExact(s, "yyyy-MM-dd", null, DateTimeStyles.None, out var d))
            {
                // The year is dropped for dates in the current year and kept for any other year,
                // past or future, to avoid ambiguity.
                var fmt = d.Year == DateTime.Today.Year ? "M월 d일 (ddd)" : "yyyy년 M월 d일 (ddd)";
                return d.ToString(fmt, KoKr);
            }
            // Unparsable input is shown as its own text, and null is shown as an empty string.
            return value?.ToString() ?? "";
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>"#RRGGBB" 문자열을 색상 Brush로 변환 (불투명도 포함)</summary>
    public class HexColorToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            if (value is string hex && !string.IsNullOrEmpty(hex))
            {
                try
                {
                    // ColorConverter throws on text it cannot read, and the empty catch below
                    // turns that into the fallback brush.
                    var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                    var brush = new System.Windows.Media.SolidColorBrush(color);
                    // The opacity parameter is parsed with the invariant culture, so "0.5" works
                    // even where the comma is the decimal separator. An unparsable parameter
                    // leaves the opacity at 1.
                    if (p is string opStr && double.TryParse(opStr,
                            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var op))
                        brush.Opacity = op;
                    return brush;
                }
                catch { }
            }
            // 폴백: 흐린 텍스트 브러시
            return System.Windows.Application.Current.TryFindResource("TextMutedBrush");
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>세그먼트 포지션(Solo/Start/Middle/End) → 튜브 모양 CornerRadius.
    /// Solo = 네 모서리 모두 둥글게,
    /// Start/End = 바깥쪽만 둥글고 맞닿는 안쪽 모서리는 직각 (여러 개가 한 튜브처럼 이어짐).</summary>
    public class BarEdgeToCornerRadiusConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // Any value that is not a BarEdge gets square corners.
            if (!(value is TalkRemind_WPF.ViewModels.BarEdge edge)) return new System.Windows.CornerRadius(0);
            // CornerRadius takes its corners in the order topLeft, topRight, bottomRight,
            // bottomLeft. Start therefore rounds only the left corners and End only the right
            // corners, and the default arm squares all corners for any other edge value.
            var r = edge switch
            {
                TalkRemind_WPF.ViewModels.BarEdge.Solo   => new System.Windows.CornerRadius(3),
                TalkRemind_WPF.ViewModels.BarEdge.Start  => new System.Windows.CornerRadius(3, 0, 0, 3),
                TalkRemind_WPF.ViewModels.BarEdge.End    => new System.Windows.CornerRadius(0, 3, 3, 0),
                _ => new System.Windows.CornerRadius(0)
            };
            return r;
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>세그먼트 포지션 → 튜브가 서로 맞닿도록 Margin. 단독이면 좌우 6 패딩,
    /// 가운데는 틈이 보이지 않도록 좌우를 -4로 겹쳐 결합.</summary>
    public class BarEdgeToMarginConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // A non-BarEdge value gets no margin, which differs from the default arm below.
            if (!(value is TalkRemind_WPF.ViewModels.BarEdge edge)) return new System.Windows.Thickness(0);
            // Thickness is given as left, top, right, bottom. An adjacent Start/End pair overlaps
            // by 4 + 4 = 8 pixels, and any edge value outside the three named ones overlaps both
            // neighbours by 4.
            var m = edge switch
            {
                TalkRemind_WPF.ViewModels.BarEdge.Solo   => new System.Windows.Thickness(6, 0, 6, 0),
                TalkRemind_WPF.ViewModels.BarEdge.Start  => new System.Windows.Thickness(6, 0, -4, 0),
                TalkRemind_WPF.ViewModels.BarEdge.End    => new System.Windows.Thickness(-4, 0, 6, 0),
                _ => new System.Windows.Thickness(-4, 0, -4, 0)
            };
            return m;
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>"#RRGGBB" 코드 색을 튜브 배경 Brush로 변환 (튜브라 불투명 배경으로 사용).</summary>
    public class BarColorToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            if (value is string hex && !string.IsNullOrEmpty(hex))
            {
                try
                {
                    var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                    return new System.Windows.Media.SolidColorBrush(color);
                }
                catch { }
            }
            // Invalid or empty color text gives a Transparent brush, so the bar background
            // disappears rather than falling back to a theme color.
            return System.Windows.Media.Brushes.Transparent;
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class ShellShortcutIconPresetToImageSourceConverter : IValueConverter
    {
        /// <summary>
        /// The theme is read from the current settings on every conversion, so a theme change only
        /// affects conversions that run afterwards. A non-string value is passed on as null.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) =>
            Services.ShellShortcutIconCatalog.GetImageSource(value as string, Services.SettingsService.Current.Theme == "dark");
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>Redmine 상태명 ⇒ 배지 색 (완료/진행/대기 등 키워드 매칭). p="fg"|"bg".</summary>
    public class RedmineStatusToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // Lower-casing lets the English keywords match any casing. A null or non-string status
            // becomes empty and gets the neutral colors.
            var s = (value as string ?? "").ToLowerInvariant();
            (string fg, string bg) col =
                Has(s, "완료", "종료", "closed", "해결", "resolved", "done") ? ("#16a34a", "#ecfdf3") :
                Has(s, "진행", "작업", "progress", "doing") ? ("#2563eb", "#eff6ff") :
                Has(s, "대기", "신규", "접수", "할당", "new", "open", "todo") ? ("#b45309", "#fffbeb") :
                Has(s, "거부", "반려", "보류", "rejected", "hold", "취소") ? ("#ef4444", "#fff1f2") :
                ("#64748b", "#f1f5f9");
            // Any parameter other than "bg", including null, selects the foreground color.
            return new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                    (p as string) == "bg" ? col.bg : col.fg));
        }
        /// <summary>
        /// Matching is by substring, so a keyword also matches inside a longer word.
        /// </summary>
        private static bool Has(string s, params string[] keys) => keys.Any(s.Contains);
        public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class CodeBlockVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            var parsed = TalkRemind_WPF.Behaviors.CodeBlockParser.TryParse(value as string);
            // The "inverse" parameter is matched without regard to case and flips the result. Any
            // other parameter, or none, keeps the normal sense.
            var inverse = (p as string)?.Equals("inverse", StringComparison.OrdinalIgnoreCase) ?? false;
            var show = inverse ? !parsed.IsCode : parsed.IsCode;
            return show ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>코드 블록이지만 타이머 블록은 아닐 때 표시.
    /// p="inverse"면 코드·표·할일·타이머 블록이 모두 아닐 때(일반 텍스트) 표시.</summary>
    public class CodeBlockVisibilityMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            // Only the first bound value is read. Any further values can be used to trigger
            // re-evaluation when other sources change.
            var text = values.Length > 0 ? values[0] as string : null;
            var parsed = TalkRemind_WPF.Behaviors.CodeBlockParser.TryParse(text);
            var inverse = (p as string)?.Equals("inverse", StringComparison.OrdinalIgnoreCase) ?? false;
            // In inverse mode the text must fail all four parsers to count as plain text. In
            // normal mode, text that TimerBlockParser also recognizes is excluded, so it is not
            // shown through this code-block element.
            var show = inverse
                ? !parsed.IsCode && !TalkRemind_WPF.Behaviors.TableBlockParser.TryParse(text).IsTable
                    && !TalkRemind_WPF.Behaviors.TodoBlockParser.TryParse(text).IsTodo
                    && !TalkRemind_WPF.Behaviors.TimerBlockParser.TryParse(text).IsTimer
                : parsed.IsCode && !TalkRemind_WPF.Behaviors.TimerBlockParser.TryParse(text).IsTimer;
            return show ? Visibility.Visible : Visibility.Collapsed;
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>표 블록이면 표시.</summary>
    public class TableBlockVisibilityMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// Visible only when TableBlockParser recognizes the first bound value; a missing or
        /// non-string value is passed on as null.
        /// </summary>
        public object Convert(object[] values, Type t, object p, CultureInfo c) =>
            TalkRemind_WPF.Behaviors.TableBlockParser.TryParse(values.Length > 0 ? values[0] as string : null).IsTable
                ? Visibility.Visible : Visibility.Collapsed;
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    public class TodoBlockVisibilityMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object p, CultureInfo c) =>
            TalkRemind_WPF.Behaviors.TodoBlockParser.TryParse(values.Length > 0 ? values[0] as string : null).IsTodo
                ? Visibility.Visible : Visibility.Collapsed;
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>0부터 시작하는 인덱스 ⇒ "1." 형식의 번호. 정수가 아니면 빈 문자열.</summary>
    public class IndexToNumberConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c) =>
            value is int i ? $"{i + 1}." : "";
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>코드 블록이면 펜스를 뗀 본문, 아니면 원본 텍스트 그대로.</summary>
    public class CodeBlockBodyConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            var parsed = TalkRemind_WPF.Behaviors.CodeBlockParser.TryParse(value as string);
            // Non-code text is returned as it is, and null becomes an empty string.
            return parsed.IsCode ? parsed.Body : value as string ?? "";
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>코드 블록이면 헤더에 표시할 언어명, 아니면 빈 문자열.</summary>
    public class CodeBlockLanguageLabelConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            var parsed = TalkRemind_WPF.Behaviors.CodeBlockParser.TryParse(value as string);
            // The null-forgiving operator relies on the parser setting Language whenever IsCode is
            // true.
            return parsed.IsCode ? TalkRemind_WPF.Behaviors.CodeBlockParser.DisplayLabel(parsed.Language!) : "";
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>로컬 파일 경로 ⇒ WPF Image.Source. 파일이 없거나 디코드 실패면 UnsetValue.
    /// DecodePixelWidth=80로 썸네일 크기에 맞춰 디코드해 큰 사진을 그대로 메모리에 올리지 않도록 한다.</summary>
    public class LocalFileToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            var path = value as string;
            // The existence check covers the common case without paying for an exception.
            // UnsetValue lets the Image fall back to its default source.
            if (path == null || string.IsNullOrEmpty(path) || !File.Exists(path))
                return DependencyProperty.UnsetValue;
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                // Property changes on a BitmapImage only take effect between BeginInit and
                // EndInit.
                bmp.BeginInit();
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                // Only the width is set, so the decoder scales the height to keep the aspect
                // ratio.
                bmp.DecodePixelWidth = 80;
                // OnLoad reads the whole file during EndInit, so the file is not held open after
                // the converter returns.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                bmp.Freeze();
                return bmp;
            }
            catch { return DependencyProperty.UnsetValue; }
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>반복 뱃지 — "weekly" ⇒ "매주", "monthly" ⇒ "매월", 그 외 ⇒ 빈 문자열.</summary>
    public class RepeatTypeBadgeConverter : IValueConverter
    {
        /// <summary>
        /// The match is exact and case-sensitive, so "Weekly" or null give no badge.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) => (value as string) switch
        {
            "weekly"  => "매주",
            "monthly" => "매월",
            _ => "",
        };
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>할일 블록 입력줄의 삭제(X) 버튼 — 유일한 줄(개수 1)이면서 텍스트가 비어 있을 때만 숨김.
    /// 값: (입력 텍스트, 입력줄 개수).</summary>
    public class TodoDeleteBtnVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            // Null text is treated as empty.
            var text = values[0] as string ?? "";
            // A non-int count is treated as 1, the single-row case.
            var count = values[1] is int n ? n : 1;
            // Hidden rather than Collapsed keeps the button's space in the layout, so the row does
            // not shift when the button appears.
            return count == 1 && text.Length == 0 ? Visibility.Hidden : Visibility.Visible;
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>타이머 블록이면 표시.</summary>
    public class TimerBlockVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c) =>
            TalkRemind_WPF.Behaviors.TimerBlockParser.TryParse(value as string).IsTimer ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>타이머 블록이면 지속시간 표시 문자열, 아니면 빈 문자열.</summary>
    public class TimerBlockDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            var parsed = TalkRemind_WPF.Behaviors.TimerBlockParser.TryParse(value as string);
            // The label is built from the parsed duration. Non-timer text gives an empty string.
            return parsed.IsTimer ? TalkRemind_WPF.Behaviors.TimerBlockParser.DisplayText(parsed.Duration) : "";
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>타이머 블록 말풍선 중앙 시간 — 이 블록(같은 지속시간)이 진행 중이고 표시 문자열이 있으면 그 문자열,
    /// 아니면 전체 지속시간.
    /// 값(인덱스순): 타이머 블록 텍스트, 진행 중 표시 문자열, 진행 중 타이머의 지속시간(TimeSpan.Zero=없음).</summary>
    public class TimerBubbleTextMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            // The values are read by position without a length check, so the binding must supply
            // at least three.
            var parsed = TalkRemind_WPF.Behaviors.TimerBlockParser.TryParse(values[0] as string);
            if (!parsed.IsTimer) return "";
            var playback = values[1] as string ?? "";
            // A boxed TimeSpan unboxes into TimeSpan?, and anything else counts as Zero, meaning
            // no timer is active.
            var remaining = values[2] as TimeSpan? ?? TimeSpan.Zero;
            // A block counts as the active one when its duration equals the active timer's value.
            // For example, a 5-minute block shows the live playback text while a 5-minute timer is
            // active, and its own 5-minute label while a 10-minute one runs. Blocks with equal
            // durations all match.
            return remaining > TimeSpan.Zero && remaining == parsed.Duration && playback.Length > 0
                ? playback
                : TalkRemind_WPF.Behaviors.TimerBlockParser.DisplayText(parsed.Duration);
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>타이머 블록 말풍선 진행도 비율 — 같은 블록(같은 지속시간)이면 현재
    /// 비율, 아니면 0.</summary>
    public class TimerBubbleRatioMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            var parsed = TalkRemind_WPF.Behaviors.TimerBlockParser.TryParse(values[0] as string);
            if (!parsed.IsTimer) return 0.0;
            // A non-double ratio counts as 0.
            var ratio = values[1] as double? ?? 0;
            var remaining = values[2] as TimeSpan? ?? TimeSpan.Zero;
            // The ratio is returned as a double in every path, because a progress binding needs a
            // numeric result.
            return remaining > TimeSpan.Zero && remaining == parsed.Duration ? ratio : 0.0;
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>타이머 블록 말풍선의 안내문 vs 진행 오버레이 전환 —
    /// 같은 블록이고 실행 중일 때만 오버레이가 보인다. p="inverse"면 안내문 쪽.</summary>
    public class TimerBubbleActiveVisibilityMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            var parsed = TalkRemind_WPF.Behaviors.TimerBlockParser.TryParse(values[0] as string);
            // Plain equality is used, so unlike the code-block converters this parameter is
            // case-sensitive.
            var inverse = p as string == "inverse";
            // A non-timer text has no overlay, so the inverse side (the guidance text) stays
            // visible.
            if (!parsed.IsTimer) return inverse ? Visibility.Visible : Visibility.Collapsed;
            // Here the TimeSpan is the second value and the running flag the third, an order that
            // differs from the text and ratio converters.
            var remaining = values[1] as TimeSpan? ?? TimeSpan.Zero;
            // Running needs a boxed true as well as a matching duration. A merely equal duration
            // on a stopped timer keeps the guidance text visible.
            var running = values[2] is true && remaining == parsed.Duration;
            return (inverse ? !running : running) ? Visibility.Visible : Visibility.Collapsed;
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>말풍선 버튼 글씨 — 이 블록이 멈춘 채 남아 있으면 "재시작", 그 외엔 "시작".</summary>
    public class TimerBubbleStartTextMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            var parsed = TalkRemind_WPF.Behaviors.TimerBlockParser.TryParse(values[0] as string);
            if (!parsed.IsTimer) return "시작";
            var remaining = values[1] as TimeSpan? ?? TimeSpan.Zero;
            var running = values[2] is true;
            // The restart label appears only for the matching block while it is stopped with a
            // non-zero value left. Running timers and unrelated blocks keep the start label.
            return !running && remaining > TimeSpan.Zero && remaining == parsed.Duration ? "재시작" : "시작";
        }
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>타이머 창 일시정지 버튼 텍스트 — 일시정지 상태(true)면 "재개", 아니면 "일시정지".</summary>
    public class PausedToTextConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c) =>
            value is true ? "재개" : "일시정지";
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>타이머 창 버튼 아이콘(Path Data) — 일시정지 상태(true)면 재생, 아니면 일시정지 아이콘.</summary>
    public class PausedToIconConverter : IValueConverter
    {
        /// <summary>
        /// Both geometries are parsed once and shared by every converter instance and every
        /// binding.
        /// </summary>
        static readonly System.Windows.Media.Geometry _pause = System.Windows.Media.Geometry.Parse("M6 4 H9 V20 H6 Z M15 4 H18 V20 H15 Z");
        static readonly System.Windows.Media.Geometry _play = System.Windows.Media.Geometry.Parse("M7 4 L7 20 L19 12 Z");
        /// <summary>
        /// While paused the button shows the play icon, because the next click resumes.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) => value is true ? _play : _pause;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }

    /// <summary>태그 ⇒ 색 Brush — TagItem이면 그 색, "#"으로 시작하는 문자열이면 그대로,
    /// 그 외 문자열은 TagService에서 ID로 조회한 색(없으면 null). p="badge"면 반투명.</summary>
    public class TagIdToColorBrushConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // A TagItem supplies its own color, a string starting with "#" is used as a color
            // directly, and any other string is looked up as a tag id.
            var colorText = value switch
            {
                TalkRemind_WPF.Models.TagItem tag => tag.Color,
                string id when id.StartsWith("#", StringComparison.Ordinal) => id,
                string id => TalkRemind_WPF.Services.TagService.GetById(id)?.Color,
                _ => null,
            };
            // Returning null leaves the target's brush unset when the tag is unknown or the value
            // has another type.
            if (colorText == null) return null;
            var brush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorText));
            // The "badge" parameter gives 0.2 opacity, so the tag color can serve as a faint
            // background. Any other parameter gives full opacity.
            brush.Opacity = (string)p == "badge" ? 0.2 : 1.0;
            return brush;
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }

    /// <summary>태그 ID ⇒ 이름 — ID가 없거나 TagService에 없으면 빈 문자열</summary>
    public class TagIdToNameConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c) =>
            TalkRemind_WPF.Services.TagService.GetById(value as string)?.Name ?? "";
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }

    /// <summary>태그 ID 문자열이 있으면 표시, 비어 있으면 숨김</summary>
    public class TagIdsToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c) =>
            string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }

    /// <summary>"=>"를 화살표 문자(⇒)로 치환 표시.</summary>
    public class ArrowTextConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // Every "=>" in the text is replaced, and non-string values are returned untouched.
            return value is string str ? str.Replace("=>", "⇒") : value;
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
    }
}
