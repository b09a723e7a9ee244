using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TalkRemind_WPF.Behaviors;

/// <summary>
/// ```todo 펜스 블록 ↔ 할 일 목록. 본문 첫 줄은 제목(빈 줄 가능), 이후 줄은 "- [ ] 항목" / "- [x] 항목".
/// 예: "```todo\n장보기\n- [ ] 우유\n- [x] 빵\n```".
/// </summary>
public static class TodoBlockParser
{
    public const string Lang = "todo";

    /// <summary>
    /// Singleline lets the lazy body span several lines; the block must be the whole content, with
    /// only whitespace allowed after the closing fence.
    /// </summary>
    private static readonly Regex _fencedRegex = new(
        @"^```todo\r?\n(?<body>.*?)\r?\n?```\s*$",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Only a space, x or X inside the brackets counts as a checkbox, and the space after the
    /// bracket is optional.
    /// </summary>
    private static readonly Regex _itemRegex = new(@"^- \[(?<mark>[ xX])\] ?(?<text>.*)$", RegexOptions.Compiled);

    public record TodoItem(string Text, bool Done);

    public readonly record struct ParseResult(bool IsTodo, string Title, TodoItem[] Items)
    {
        public static readonly ParseResult None = new(false, "", []);
    }

    public static ParseResult TryParse(string? content)
    {
        if (string.IsNullOrEmpty(content)) return ParseResult.None;
        var m = _fencedRegex.Match(content);
        if (!m.Success) return ParseResult.None;
        var lines = m.Groups["body"].Value.Replace("\r\n", "\n").Split('\n');
        var title = "";
        var items = new List<TodoItem>();
        for (int i = 0; i < lines.Length; i++)
        {
            var im = _itemRegex.Match(lines[i]);
            if (im.Success) items.Add(new TodoItem(im.Groups["text"].Value, im.Groups["mark"].Value != " "));
            else if (i == 0) title = lines[i].Trim();
            else if (lines[i].Length > 0) items.Add(new TodoItem(lines[i].Trim(), false));
        }
        return new ParseResult(true, title, items.ToArray());
    }

    public static string Format(string title, IEnumerable<TodoItem> items)
    {
        // A title line is always written, even when empty, so TryParse reads it back as an empty
        // title and not as an item. Newlines in the title or item text become spaces, keeping one
        // entry per line.
        var lines = new List<string> { (title ?? "").Replace('\n', ' ').Trim() };
        lines.AddRange(items.Select(i => (i.Done ? "- [x] " : "- [ ] ") + i.Text.Replace('\n', ' ')));
        return $"```{Lang}\n{string.Join("\n", lines)}\n```";
    }

    /// <summary>항목 <paramref name="index"/>의 완료 상태를 뒤집은 새 본문. 할 일 블록이 아니거나 범위 밖이면 null.</summary>
    public static string? ToggleItem(string content, int index)
    {
        var parsed = TryParse(content);
        if (!parsed.IsTodo || index < 0 || index >= parsed.Items.Length) return null;
        // The parsed array is copied and the item is replaced through with, so the parse result
        // itself is left unchanged.
        var items = parsed.Items.ToArray();
        items[index] = items[index] with { Done = !items[index].Done };
        return Format(parsed.Title, items);
    }

    /// <summary>복사용: 제목과 항목 글만 줄마다.</summary>
    public static string ToPlainText(string content)
    {
        var p = TryParse(content);
        if (!p.IsTodo) return content;
        return string.Join("\n", new[] { p.Title }.Where(t => t.Length > 0).Concat(p.Items.Select(i => i.Text)));
    }

    /// <summary>여러 메모 복사용: 항목 앞에 ☐/☑ 표시.</summary>
    public static string ToFormattedText(string content)
    {
        var p = TryParse(content);
        if (!p.IsTodo) return content;
        return string.Join("\n", new[] { p.Title }.Where(t => t.Length > 0)
            .Concat(p.Items.Select(i => (i.Done ? "☑ " : "☐ ") + i.Text)));
    }

    /// <summary>한 줄 미리보기: 예 "[todo] 장보기 1/2".</summary>
    public static string ToPreviewText(ParseResult parsed)
    {
        var count = parsed.Items.Length > 0 ? $" {parsed.Items.Count(i => i.Done)}/{parsed.Items.Length}" : "";
        return $"[{Lang}] {parsed.Title}{count}".Replace("  ", " ").TrimEnd();
    }
}
