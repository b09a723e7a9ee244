using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TalkRemind_WPF.Behaviors;

/// <summary>
/// ```sheet 펜스 블록(행=줄, 열=탭) ↔ 표 데이터.
/// 첫 줄이 `#sz` 로 시작하면 메타 줄(#sz w:W1,,W3;h:H1,,H3;hl:rc)로 보고
/// w:=열 너비(빈 칸=미지정) h:=행 높이 hl:=행/열 강조 를 파싱한다 —
/// 메타 줄은 본문에서 잘라낸다.
/// </summary>
public static class TableBlockParser
{
    public const string Lang = "sheet";
    private const string SizePrefix = "#sz ";

    /// <summary>
    /// Without Multiline, ^ and $ anchor the whole content, so it must be a single sheet fence.
    /// Singleline lets the lazy body span lines.
    /// </summary>
    private static readonly Regex _fencedRegex = new(
        @"^```sheet\r?\n(?<body>.*?)\r?\n?```\s*$",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// IsTable=false 면 None. ColWidths 는 열 개수, RowHeights 는 행 개수와 일치하며
    /// 지정되지 않은 칸은 null 이다.
    /// HighlightRow/Col 는 #sz hl:rc 로, ON(r/c 가 있으면 활성)
    /// </summary>
    public readonly record struct ParseResult(bool IsTable, string[][] Rows,
        double?[] ColWidths, double?[] RowHeights, bool HighlightRow, bool HighlightCol)
    {
        public static readonly ParseResult None = new(false, [], [], [], false, false);
    }

    public static ParseResult TryParse(string content)
    {
        if (string.IsNullOrEmpty(content)) return ParseResult.None;
        var m = _fencedRegex.Match(content);
        if (!m.Success) return ParseResult.None;

        var lines = m.Groups["body"].Value.Replace("\r\n", "\n").Split('\n');
        if (lines.Length == 0) return ParseResult.None;

        double?[] cw = [], rh = [];
        bool hlR = false, hlC = false;
        int dataStart = 0;
        if (lines[0].StartsWith(SizePrefix, StringComparison.Ordinal))
        {
            // 메타 줄만 있고 데이터 줄이 없으면 무효.
            (cw, rh, hlR, hlC) = ParseSizeLine(lines[0]);
            dataStart = 1;
            if (lines.Length == dataStart) return ParseResult.None;
        }
        int rows = lines.Length - dataStart;

        var split = new string[rows][];
        // Every table has at least one column; width becomes the longest row's cell count.
        int width = 1;
        for (int r = 0; r < rows; r++)
        {
            split[r] = lines[dataStart + r].Split('\t');
            if (split[r].Length > width) width = split[r].Length;
        }
        for (int r = 0; r < split.Length; r++)
        {
            // 짧은 줄은 오른쪽 빈 칸으로 패딩 (카톡 붙여넣기로 들어온 손작성 본문
            // 포함) — 줄마다 칸 수가 달라 복사/TSV 가 열을 밀리게 하지 않는다.
            if (split[r].Length == width) continue;
            // Example: with width 3, "a\tb" becomes ["a", "b", ""].
            var padded = new string[width];
            split[r].CopyTo(padded, 0);
            for (int i = split[r].Length; i < width; i++) padded[i] = "";
            split[r] = padded;
        }
        // Sizes are resized to the real column and row counts: "w:80,,120" with 4 columns → [80,
        // null, 120, null], and extra entries are dropped.
        cw = FitLength(cw, width);
        rh = FitLength(rh, rows);
        return new(true, split, cw, rh, hlR, hlC);
    }

    /// <summary>
    /// 행/열 배열을 펜스 블록 텍스트로. cell 안의 탭/개행은 공백으로 치환해 구조를 보호한다.
    /// colWidths/rowHeights 가 주어지면 첫 줄에 #sz 메타 줄을 붙인다 (값 없는 칸은 빈 칸으로).
    /// 지정된 값이 하나도 없으면 메타 줄은 생략한다.
    /// </summary>
    public static string Format(
        System.Collections.Generic.IReadOnlyList<string[]> rows,
        System.Collections.Generic.IReadOnlyList<double?>? colWidths = null,
        System.Collections.Generic.IReadOnlyList<double?>? rowHeights = null,
        bool highlightRow = false, bool highlightCol = false)
    {
        var sb = new StringBuilder();
        sb.Append("```").Append(Lang).Append('\n');

        var sizeLine = BuildSizeLine(colWidths, rowHeights, highlightRow, highlightCol);
        if (sizeLine != null)
            sb.Append(sizeLine).Append('\n');

        for (int r = 0; r < rows.Count; r++)
        {
            // The last row gets no newline of its own; the closing "\n```" supplies it, which
            // matches the fence regex on read.
            if (r > 0) sb.Append('\n');
            // Rows are written with their own cell counts; TryParse pads short rows on read.
            for (int c = 0; c < rows[r].Length; c++)
            {
                if (c > 0) sb.Append('\t');
                sb.Append(Sanitize(rows[r][c]));
            }
        }
        sb.Append("\n```");
        return sb.ToString();
    }

    /// <summary>
    /// Nulls become empty slots so positions survive, and values are rounded to whole numbers with
    /// Math.Round's default to-even rule: [80.6, null, 120.5] → "81,,120".
    /// </summary>
    internal static string JoinSizes(System.Collections.Generic.IReadOnlyList<double?> values) =>
        string.Join(",", values.Select(v => v is { } n ? ((int)Math.Round(n)).ToString() : ""));

    /// <summary>
    /// 복사/붙여넣기 클립보드용 TSV — 서식 없는 탭·개행 구분 문자열.
    /// </summary>
    public static string ToTsv(string[][] rows) =>
        string.Join("\n", rows.Select(r => string.Join("\t", r)));

    /// <summary>Markdown 표 — 첫 줄을 헤더로, 구분 줄 `| --- |` 로 구분.</summary>
    public static string ToMarkdownTable(string[][] rows)
    {
        if (rows.Length == 0) return "";

        var sb = new StringBuilder();
        sb.Append("| ").Append(string.Join(" | ", rows[0])).Append(" |");
        sb.Append('\n').Append("| ").Append(string.Join(" | ", rows[0].Select(_ => "---"))).Append(" |");
        for (int i = 1; i < rows.Length; i++)
            sb.Append('\n').Append("| ").Append(string.Join(" | ", rows[i])).Append(" |");
        return sb.ToString();
    }

    private static string Sanitize(string? cell) =>
        (cell ?? "").Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ').Trim();

    private static string? BuildSizeLine(
        System.Collections.Generic.IReadOnlyList<double?>? colWidths,
        System.Collections.Generic.IReadOnlyList<double?>? rowHeights,
        bool highlightRow, bool highlightCol)
    {
        bool w = colWidths != null && colWidths.Any(v => v != null);
        bool h = rowHeights != null && rowHeights.Any(v => v != null);
        bool hl = highlightRow || highlightCol;
        // The meta line is omitted unless there is some size or a highlight flag.
        if (!w && !h && !hl) return null;
        var parts = new System.Collections.Generic.List<string>(3);
        if (w) parts.Add("w:" + JoinSizes(colWidths!));
        if (h) parts.Add("h:" + JoinSizes(rowHeights!));
        // Produces "hl:r", "hl:c" or "hl:rc".
        if (hl) parts.Add("hl:" + (highlightRow ? "r" : "") + (highlightCol ? "c" : ""));
        return SizePrefix + string.Join(";", parts);
    }

    private static (double?[] cw, double?[] rh, bool hlR, bool hlC) ParseSizeLine(string line)
    {
        double?[] cw = [], rh = [];
        bool hlR = false, hlC = false;
        foreach (var part in line.Substring(SizePrefix.Length).Split(';'))
        {
            // Only the first colon separates key from value.
            var kv = part.Split(':', 2);
            if (kv.Length != 2) continue;
            if (kv[0] == "hl")
            {
                // Any 'r' or 'c' anywhere in the value turns that highlight on.
                hlR = kv[1].Contains('r');
                hlC = kv[1].Contains('c');
                continue;
            }
            var values = kv[1].Split(',')
                .Select(s => double.TryParse(s, out var v) && v > 0 ? (double?)v : null)
                .ToArray();
            // Unknown keys are ignored; if a key repeats, the later part wins.
            if (kv[0] == "w") cw = values;
            else if (kv[0] == "h") rh = values;
        }
        return (cw, rh, hlR, hlC);
    }

    private static double?[] FitLength(double?[] values, int length)
    {
        // When the length already matches, the same array is returned, not a copy.
        if (values.Length == length) return values;
        var fitted = new double?[length];
        Array.Copy(values, fitted, Math.Min(values.Length, length));
        return fitted;
    }
}
