// Stand-in for the app's AI proxy (the language-model server behind /md-edit, /ocr-fix, /spellcheck,
// /parse-schedule), which can't be had here. No model: each route computes its answer from the request
// with plain rules, in the JSON shape the app's service parses:
//   /spellcheck {text} → {corrected, summary}: a small list of common misspellings.
//   /parse-schedule {text} → {title, date, dates?, time, has_time, duration_minutes, confidence, repeat?}:
//       date/time/duration/repeat phrases found by regular expressions (a …부터 …까지 range lists every day in it),
//       the rest is the title.
//   /md-edit {content, instruction} → {ok, content} or {ok:false, reason}: replace / delete / add-at-start-or-end
//       instructions only.
//   /ocr-fix {text} → {corrected}: digit look-alikes inside numbers, hyphenated line breaks, doubled spaces.
// Every route wants "Authorization: Bearer <access token>" of a signed-in user (401 otherwise).
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIn;

public static class AiProxyRoutes
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/spellcheck", (Func<HttpContext, Task<IResult>>)(ctx => HandleAsync(ctx, b => Spellcheck(Text(b, "text")))));
        app.MapPost("/parse-schedule", (Func<HttpContext, Task<IResult>>)(ctx => HandleAsync(ctx, b => ParseSchedule(Text(b, "text"), DateTime.Today))));
        app.MapPost("/md-edit", (Func<HttpContext, Task<IResult>>)(ctx => HandleAsync(ctx, b => MdEdit(Text(b, "content"), Text(b, "instruction")))));
        app.MapPost("/ocr-fix", (Func<HttpContext, Task<IResult>>)(ctx => HandleAsync(ctx, b => OcrFix(Text(b, "text")))));
    }

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    private static async Task<IResult> HandleAsync(HttpContext ctx, Func<JsonObject, IResult> answer)
    {
        if (await Backend.UserIdAsync(ctx) == null) return Error(401, "로그인이 필요합니다.");
        JsonObject? body;
        try { body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject; }
        catch { body = null; }
        return body == null ? Error(400, "요청 형식이 올바르지 않습니다.") : answer(body);
    }

    private static string Text(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    // ── /spellcheck ──
    private static readonly (string Wrong, string Right)[] Misspellings =
    [
        ("됬", "됐"), ("몇일", "며칠"), ("금새", "금세"), ("왠만", "웬만"), ("웬지", "왠지"), ("할께", "할게"),
        ("갈께", "갈게"), ("줄께", "줄게"), ("뵈요", "봬요"), ("오랫만", "오랜만"), ("설레임", "설렘"), ("역활", "역할"),
        ("희안", "희한"), ("일일히", "일일이"), ("깨끗히", "깨끗이"), ("어떻해", "어떡해"), ("구지", "굳이"),
        ("어의없", "어이없"), ("않되", "안 되"), ("않돼", "안 돼"), ("문안하", "무난하"), ("베개잇", "베갯잇"),
        ("teh", "the"), ("recieve", "receive"), ("seperate", "separate"), ("definately", "definitely"),
    ];

    private static IResult Spellcheck(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Error(400, "검사할 문장이 없습니다.");
        var fixes = new List<string>();
        var corrected = text;
        foreach (var (wrong, right) in Misspellings)
        {
            var pattern = char.IsAsciiLetter(wrong[0]) ? $@"\b{wrong}\b" : Regex.Escape(wrong);
            var n = Regex.Matches(corrected, pattern).Count;
            if (n == 0) continue;
            corrected = Regex.Replace(corrected, pattern, right);
            fixes.Add(n > 1 ? $"{wrong}→{right} ({n})" : $"{wrong}→{right}");
        }
        var summary = fixes.Count == 0 ? "고칠 곳이 없습니다." : $"{fixes.Count}곳 수정: {string.Join(", ", fixes)}";
        return Results.Json(new { corrected, summary });
    }

    // ── /parse-schedule ──
    private const string Tail = @"(?:\s*(?:에|부터|까지|쯤))?";
    private static readonly Regex RepeatWeekly = new(@"매주\s*((?:[월화수목금토일](?:요일)?[\s,·/]*)+)" + Tail);
    private static readonly Regex RepeatDaily = new(@"매일" + Tail);
    private static readonly Regex RepeatMonthly = new(@"(?:매월|매달)\s*(\d{1,2})\s*일" + Tail);
    private static readonly Regex FullDate = new(@"(\d{4})\s*[-./년]\s*(\d{1,2})\s*[-./월]\s*(\d{1,2})\s*일?" + Tail);
    private static readonly Regex MonthDay = new(@"(\d{1,2})\s*월\s*(\d{1,2})\s*일" + Tail);
    private static readonly Regex SlashDate = new(@"(?<![\d/])(\d{1,2})/(\d{1,2})(?![\d/])" + Tail);
    private static readonly Regex RelativeDay = new(@"(오늘|내일|모레|글피)" + Tail);
    private static readonly Regex Weekday = new(@"(다음\s*주|이번\s*주)?\s*([월화수목금토일])요일" + Tail);
    private static readonly Regex Duration = new(@"(\d+)\s*시간(?:\s*(\d+)\s*분)?(?:\s*(?:동안|간))?|(\d+)\s*분\s*(?:동안|간)");
    private static readonly Regex ClockTime = new(@"(오전|오후|저녁|밤|아침)?\s*(\d{1,2}):(\d{2})" + Tail);
    private static readonly Regex KoreanTime = new(@"(오전|오후|저녁|밤|아침)?\s*(\d{1,2})\s*시(?!간)\s*(?:(\d{1,2})\s*분|(반))?" + Tail);
    private const string DayLetters = "일월화수목금토";

    private static IResult ParseSchedule(string text, DateTime today)
    {
        if (string.IsNullOrWhiteSpace(text)) return Error(400, "일정 문장이 없습니다.");
        var rest = text;
        string Cut(Match m) { rest = rest.Remove(m.Index, m.Length).Insert(m.Index, " "); return m.Value; }

        JsonObject? repeat = null;
        if (RepeatWeekly.Match(rest) is { Success: true } w)
        {
            var days = Regex.Matches(w.Groups[1].Value, "([월화수목금토일])(?:요일)?")
                .Select(m => DayLetters.IndexOf(m.Groups[1].Value[0])).Distinct().Order();
            repeat = new JsonObject { ["type"] = "weekly", ["days"] = new JsonArray(days.Select(d => (JsonNode)d).ToArray()) };
            Cut(w);
        }
        else if (RepeatMonthly.Match(rest) is { Success: true } mo)
        {
            repeat = new JsonObject { ["type"] = "monthly", ["day_of_month"] = Math.Clamp(int.Parse(mo.Groups[1].Value), 1, 31) };
            Cut(mo);
        }
        else if (RepeatDaily.Match(rest) is { Success: true } dl)
        {
            repeat = new JsonObject { ["type"] = "weekly", ["days"] = new JsonArray(0, 1, 2, 3, 4, 5, 6) };
            Cut(dl);
        }

        var dates = new List<DateTime>();
        // "…부터 …까지": the dates that end in 부터 / 까지 bound a range; every day in it is listed.
        DateTime? from = null, to = null;
        void Bound(Match m, DateTime d)
        {
            if (m.Value.TrimEnd().EndsWith("부터")) from = d;
            else if (m.Value.TrimEnd().EndsWith("까지")) to = d;
        }
        foreach (Match m in FullDate.Matches(rest).Reverse())
            if (TryDate(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), out var d)) { dates.Insert(0, d); Bound(m, d); Cut(m); }
        foreach (var rx in new[] { MonthDay, SlashDate })
            foreach (Match m in rx.Matches(rest).Reverse())
                if (TryDate(today.Year, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), out var d))
                {
                    // A month and day already past this year mean next year's.
                    dates.Insert(0, d < today ? d.AddYears(1) : d);
                    Bound(m, dates[0]);
                    Cut(m);
                }
        if (RelativeDay.Match(rest) is { Success: true } rel)
        {
            dates.Add(today.AddDays(Array.IndexOf(new[] { "오늘", "내일", "모레", "글피" }, rel.Groups[1].Value)));
            Cut(rel);
        }
        if (Weekday.Match(rest) is { Success: true } wd)
        {
            int target = DayLetters.IndexOf(wd.Groups[2].Value[0]);
            var prefix = Regex.Replace(wd.Groups[1].Value, @"\s", "");
            DateTime d;
            if (prefix.Length == 0) d = today.AddDays((target - (int)today.DayOfWeek + 7) % 7);
            else
            {
                // Weeks run Monday to Sunday here.
                var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7)).AddDays(prefix == "다음주" ? 7 : 0);
                d = monday.AddDays((target + 6) % 7);
            }
            dates.Add(d);
            Cut(wd);
        }

        int duration = 60;
        if (Duration.Match(rest) is { Success: true } du)
        {
            duration = du.Groups[3].Success
                ? int.Parse(du.Groups[3].Value)
                : int.Parse(du.Groups[1].Value) * 60 + (du.Groups[2].Success ? int.Parse(du.Groups[2].Value) : 0);
            Cut(du);
        }

        string? time = null;
        var tm = ClockTime.Match(rest);
        if (!tm.Success) tm = KoreanTime.Match(rest);
        if (tm.Success)
        {
            int hour = int.Parse(tm.Groups[2].Value);
            int minute = tm.Groups[3].Success ? int.Parse(tm.Groups[3].Value) : tm.Groups.Count > 4 && tm.Groups[4].Success ? 30 : 0;
            if (tm.Groups[1].Value is "오후" or "저녁" or "밤" && hour < 12) hour += 12;
            if (tm.Groups[1].Value is "오전" or "아침" && hour == 12) hour = 0;
            if (hour < 24 && minute < 60)
            {
                time = $"{hour:00}:{minute:00}";
                Cut(tm);
            }
        }

        var title = Regex.Replace(rest, @"(?<=^|\s)(에|에는|부터|까지|쯤|,)(?=\s|$)", " ");
        title = Regex.Replace(title, @"\s+", " ").Trim(' ', ',', '.');
        if (title.Length == 0) return Error(422, "일정 제목을 찾을 수 없습니다.");

        if (from is { } f && to is { } t)
            for (var d = f.AddDays(1); d < t; d = d.AddDays(1)) dates.Add(d);
        dates = dates.Distinct().Order().ToList();
        var first = dates.Count > 0 ? dates[0] : today;
        // Sure when a day (or a repetition) was named; a bare time or nothing goes to the user to confirm.
        var confidence = dates.Count > 0 || repeat != null ? "high" : time != null ? "medium" : "low";
        var result = new JsonObject
        {
            ["title"] = title,
            ["date"] = first.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["time"] = time,
            ["has_time"] = time != null,
            ["duration_minutes"] = duration,
            ["confidence"] = confidence,
        };
        if (dates.Count > 1)
            result["dates"] = new JsonArray(dates.Select(d => (JsonNode)d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).ToArray());
        if (repeat != null) result["repeat"] = repeat;
        return Results.Json(result);
    }

    private static bool TryDate(int y, int m, int d, out DateTime date)
    {
        date = default;
        if (m < 1 || m > 12 || d < 1 || d > DateTime.DaysInMonth(y, m)) return false;
        date = new DateTime(y, m, d);
        return true;
    }

    // ── /md-edit ──
    // A term is a quoted text or one unquoted word; text to add is everything up to the verb.
    private static string Term(string name) => $@"(?:['""“‘](?<{name}>[^'""“”‘’\n]+)['""”’]|(?<{name}>[^\s'""“”‘’]+?))";
    private const string Q1 = "['\"“‘]?", Q2 = "['\"”’]?";
    private static readonly Regex ReplaceAsk = new(Term("a") + @"\s*(?:을|를)\s*" + Term("b") + @"\s*(?:으로|로)\s*(?:바꿔|변경|교체|고쳐)");
    private static readonly Regex DeleteLineAsk = new(Term("a") + @"\s*(?:이|가)?\s*(?:들어간|포함된|있는)\s*줄\s*(?:을|를)?\s*(?:삭제|지워|빼)");
    private static readonly Regex DeleteAsk = new(Term("a") + @"\s*(?:을|를)\s*(?:삭제|지워|빼)");
    private static readonly Regex AppendAsk = new($@"(?:끝|아래|뒤)에\s*{Q1}(?<a>.+?){Q2}\s*(?:을|를)?\s*(?:추가|덧붙|붙여)");
    private static readonly Regex PrependAsk = new($@"(?:앞|위|처음)에\s*{Q1}(?<a>.+?){Q2}\s*(?:을|를)?\s*(?:추가|넣어|붙여)");

    private static IResult MdEdit(string content, string instruction)
    {
        if (string.IsNullOrWhiteSpace(instruction)) return Error(400, "요청 내용이 없습니다.");
        IResult Edited(string c) => Results.Json(new { ok = true, content = c });
        IResult Refused(string reason) => Results.Json(new { ok = false, reason });
        string NotFound(string what) => $"'{what}'을(를) 문서에서 찾지 못했습니다.";

        if (ReplaceAsk.Match(instruction) is { Success: true } r)
        {
            var (from, to) = (r.Groups["a"].Value, r.Groups["b"].Value);
            return content.Contains(from) ? Edited(content.Replace(from, to)) : Refused(NotFound(from));
        }
        if (DeleteLineAsk.Match(instruction) is { Success: true } dl)
        {
            var what = dl.Groups["a"].Value;
            var nl = content.Contains("\r\n") ? "\r\n" : "\n";
            var lines = content.Split(nl);
            var kept = lines.Where(l => !l.Contains(what)).ToArray();
            return kept.Length == lines.Length ? Refused(NotFound(what)) : Edited(string.Join(nl, kept));
        }
        if (DeleteAsk.Match(instruction) is { Success: true } d)
        {
            var what = d.Groups["a"].Value;
            return content.Contains(what) ? Edited(content.Replace(what, "")) : Refused(NotFound(what));
        }
        if (AppendAsk.Match(instruction) is { Success: true } a)
            return Edited(content.TrimEnd('\r', '\n') + "\n" + a.Groups["a"].Value + "\n");
        if (PrependAsk.Match(instruction) is { Success: true } p)
            return Edited(p.Groups["a"].Value + "\n" + content);
        return Refused("대역 서버는 바꾸기·삭제·앞뒤 추가 요청만 처리합니다.");
    }

    // ── /ocr-fix ──
    private static readonly Regex NumberLike = new(@"(?<![A-Za-z])[0-9OoIlS|]*\d[0-9OoIlS|]*(?![A-Za-z])");

    private static IResult OcrFix(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Results.Json(new { corrected = text });
        // A word split by a hyphen at the end of a line is joined again.
        var s = Regex.Replace(text, @"(\p{L})-\r?\n(\p{L})", "$1$2");
        // Letters that look like digits are digits inside a number: "2O24" → "2024", "l5" → "15".
        s = NumberLike.Replace(s, m => m.Value.Replace('O', '0').Replace('o', '0').Replace('I', '1')
            .Replace('l', '1').Replace('|', '1').Replace('S', '5'));
        s = Regex.Replace(s, @"[ \t]{2,}", " ");
        s = Regex.Replace(s, @"[ \t]+(\r?\n)", "$1");
        return Results.Json(new { corrected = s.Trim() });
    }
}
