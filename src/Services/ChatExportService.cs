/*
 * Converts a chat room's messages into one Markdown string. BuildMarkdown filters the messages
 * through SelectExportable, writes a title line and an export-date summary, then renders each
 * message with RenderMessage. RenderMessage tries attachment, code, table, to-do and timer forms
 * in that order, and falls back to plain text with the angle-bracket tags removed. The Rendered
 * result tells BuildMarkdown whether the number and time prefix sits on its own line (blocks) or
 * in front of the first text line.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TalkRemind_WPF.Behaviors;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 채팅방 로그를 Markdown 으로 변환한다. 순수 텍스트 변환만 — 파일 쓰기 / 다이얼로그는
/// 호출자가 담당한다.
/// </summary>
public static class ChatExportService
{
    // ── 본문에서 서식 마크업 태그 제거 (<bold> <r> 등) ──
    // 원문 꺾쇠 태그가 Markdown 에 그대로 남으면 깨지므로 평문만 남긴다.
    private static readonly Regex InlineMarkupRegex = new(
        @"<(bold|r|g|b|y|code|sql)>(.*?)<\/\1>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>옵션에 따라 내보낼 메시지만 걸러낸다.</summary>
    public static List<MemoMessage> SelectExportable(
        IReadOnlyList<MemoMessage> messages, ChatExportOptions opts)
    {
        var list = new List<MemoMessage>(messages.Count);
        foreach (var m in messages)
        {
            // Checked messages are dropped first when they are excluded, whatever their kind.
            if (!opts.IncludeChecked && m.Checked) continue;
            // The attachment flag decides on its own for attachments, so IncludeBlocks never
            // affects them.
            if (m.IsAttachment)
            {
                if (!opts.IncludeAttachments) continue;
            }
            else if (m.IsBlockContent && !opts.IncludeBlocks)
            {
                continue;
            }
            list.Add(m);
        }
        return list;
    }

    /// <summary>선택된 옵션에 맞춰 채팅방 로그를 Markdown 문자열로 만든다.</summary>
    public static string BuildMarkdown(
        ThreadRoom room, IReadOnlyList<MemoMessage> messages, ChatExportOptions opts)
    {
        var exportable = SelectExportable(messages, opts);

        var sb = new StringBuilder();
        // A blank or whitespace title falls back to the default room name.
        var title = string.IsNullOrWhiteSpace(room.Title) ? "채팅방" : room.Title;
        sb.Append("# ").Append(title).Append('\n');
        sb.Append("> 내보낸 날짜: ").Append(System.DateTime.Now.ToString("yyyy-MM-dd"))
          .Append(" · 총 ").Append(exportable.Count).Append("개\n\n");

        // currentDate is the last date heading written. While it is null, the first heading gets
        // no extra blank line before it.
        string? currentDate = null;
        int n = 0;

        foreach (var m in exportable)
        {
            // 날짜 구분선
            if (opts.IncludeDateTime)
            {
                var dateKey = m.DateKey;
                // A message with an empty DateKey opens no heading and stays under the previous
                // date.
                if (dateKey.Length > 0 && dateKey != currentDate)
                {
                    if (currentDate != null) sb.Append('\n');
                    sb.Append("## ").Append(dateKey).Append("\n\n");
                    currentDate = dateKey;
                }
            }

            // n counts only exported messages, so filtered ones leave no gaps in the numbering.
            n++;

            var prefix = new StringBuilder();
            if (opts.NumberLines) prefix.Append(n).Append(". ");
            if (opts.IncludeDateTime && m.TimeDisplay.Length > 0)
                prefix.Append('[').Append(m.TimeDisplay).Append("] ");

            var rendered = RenderMessage(m, opts);

            if (rendered.IsBlock)
            {
                // 블록(코드 / 표 / 할 일): 제목(날짜·시간)만 앞에 붙이고 본문은 그대로.
                var head = prefix.ToString().TrimEnd();
                // TrimEnd drops the trailing space of a prefix like "3. [09:30] ". When neither
                // numbering nor time applies, no header line is written.
                if (head.Length > 0) sb.Append(head).Append('\n');
                foreach (var line in rendered.Lines) sb.Append(line).Append('\n');
            }
            else
            {
                // Split always yields at least one element, so Lines[0] exists. Only the first
                // line gets the prefix, for example "1. [09:30] hello", and any continuation lines
                // follow unprefixed.
                sb.Append(prefix).Append(rendered.Lines[0]).Append('\n');
                for (int i = 1; i < rendered.Lines.Count; i++)
                    sb.Append(rendered.Lines[i]).Append('\n');
            }
        }

        // Trailing newlines collapse to exactly one. With no messages, the output ends right after
        // the summary line.
        return sb.ToString().TrimEnd('\n') + "\n";
    }

    /// <summary>
    /// 메시지 하나를 변환한 마크다운 줄들.
    /// IsBlock 이 true 면 블록 요소라 날짜·시간·번호를 본문 앞에 붙이지 않고 따로 한 줄로 둔다.
    /// </summary>
    private readonly struct Rendered
    {
        public Rendered(bool isBlock, List<string> lines)
        {
            IsBlock = isBlock;
            Lines = lines;
        }
        public bool IsBlock { get; }
        public List<string> Lines { get; }
    }

    private static Rendered RenderMessage(MemoMessage m, ChatExportOptions opts)
    {
        // 첨부파일
        if (m.Attachment is { } a)
        {
            // The caption label is used only for images. Other files always show their Name as the
            // link text.
            var label = string.IsNullOrEmpty(a.Caption) ? a.Name : a.Caption;
            var line = a.IsImage ? $"![{label}]({a.Url})" : $"[{a.Name}]({a.Url})";
            return new Rendered(false, new List<string> { line });
        }

        // 코드 블록
        var code = CodeBlockParser.TryParse(m.Content);
        if (code.IsCode)
        {
            // The opening fence carries the parsed language. CRLF is normalized first so that
            // Split gives one entry per line.
            var lines = new List<string> { "```" + code.Language };
            lines.AddRange(code.Body.Replace("\r\n", "\n").Split('\n'));
            lines.Add("```");
            return new Rendered(true, lines);
        }

        // 표
        var tbl = TableBlockParser.TryParse(m.Content);
        if (tbl.IsTable)
        {
            var md = TableBlockParser.ToMarkdownTable(tbl.Rows);
            return new Rendered(true, md.Split('\n').ToList());
        }

        // 할 일 목록
        var todo = TodoBlockParser.TryParse(m.Content);
        if (todo.IsTodo)
        {
            var lines = new List<string>();
            if (todo.Title.Length > 0) lines.Add($"**{todo.Title}**");
            foreach (var item in todo.Items)
                lines.Add((item.Done ? "- [x] " : "- [ ] ") + item.Text);
            // A to-do with no title and no items becomes a single empty non-block line, so
            // BuildMarkdown still writes its prefix.
            if (lines.Count == 0) return new Rendered(false, new List<string> { "" });
            return new Rendered(true, lines);
        }

        // 타이머
        var timer = TimerBlockParser.TryParse(m.Content);
        if (timer.IsTimer)
        {
            return new Rendered(false,
                new List<string> { "⏱ " + TimerBlockParser.DisplayText(timer.Duration) });
        }

        // 일반 텍스트
        var text = StripInlineMarkup(m.Content);

        // 체크(완료) 표시
        if (opts.MarkChecked && m.Checked) text = "✓ ~~" + text + "~~";

        var parts = text.Replace("\r\n", "\n").Split('\n');
        return new Rendered(false, parts.ToList());
    }

    /// <summary>본문 꺾쇠 서식 태그를 평문으로 되돌린다. 중첩된 태그도 반복해서 푼다.</summary>
    private static string StripInlineMarkup(string text)
    {
        while (true)
        {
            // Each pass replaces a matching tag pair with its inner text. For example,
            // "<bold><r>x</r></bold>" becomes "<r>x</r>" and then "x". The loop ends once a pass
            // changes nothing.
            var stripped = InlineMarkupRegex.Replace(text, "$2");
            if (stripped == text) return stripped;
            text = stripped;
        }
    }
}
