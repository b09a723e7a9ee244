using System;
using System.Text.RegularExpressions;

namespace TalkRemind_WPF.Behaviors;

public static class CodeBlockParser
{
    public const string LangCode = "code";
    public const string LangSql = "sql";
    public const string LangJson = "json";
    public const string LangXml = "xml";

    private static readonly string[] _validLangs = { LangCode, LangSql, LangJson, LangXml };

    /// <summary>
    /// The whole content must be a single fence. For example, "```sql\nSELECT 1\n```" gives lang
    /// "sql" and body "SELECT 1". "```\n```" gives an empty tag and an empty body.
    /// </summary>
    private static readonly Regex _fencedRegex = new(
        @"^```(?<lang>[a-zA-Z0-9_+-]*)\r?\n(?<body>.*?)\r?\n?```\s*$",
        RegexOptions.Singleline | RegexOptions.Compiled);

    public readonly record struct ParseResult(bool IsCode, string Language, string Body)
    {
        public static ParseResult Text(string raw) => new(false, "", raw);
    }

    /// <summary>
    /// Tries to interpret <paramref name="content"/> as a fenced code block.
    /// The opening fence's language tag selects the renderer (default "code",
    /// also "sql" / "json" / "xml"); the "sheet", "todo" and "timer" tags are
    /// left as plain text and any other tag falls back to "code".
    /// Malformed input (no fences, partial fences) returns IsCode = false so
    /// the caller can render it as plain text.
    /// </summary>
    public static ParseResult TryParse(string content)
    {
        if (string.IsNullOrEmpty(content)) return ParseResult.Text(content ?? "");

        var m = _fencedRegex.Match(content);
        if (!m.Success) return ParseResult.Text(content);

        var raw = (m.Groups["lang"].Value ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(raw)) raw = LangCode;
        if (raw == "sheet") return ParseResult.Text(content);
        if (raw == "todo") return ParseResult.Text(content);
        if (raw == "timer") return ParseResult.Text(content);
        // Unknown tags render as code; for example, "```python" gets Language "code".
        if (Array.IndexOf(_validLangs, raw) < 0) raw = LangCode;

        return new ParseResult(IsCode: true, Language: raw, Body: m.Groups["body"].Value);
    }

    /// <summary>
    /// Wraps a body with the canonical fenced form the renderer parses:
    /// opening fence with the chosen language tag, body, closing fence.
    /// Invalid languages map to "code" so the post-encode value still parses.
    /// </summary>
    public static string Format(string language, string body)
    {
        var lang = (language ?? "").Trim().ToLowerInvariant();
        if (Array.IndexOf(_validLangs, lang) < 0) lang = LangCode;
        body ??= "";
        // The regex takes only one newline before the closing fence. Trimming keeps extra newlines
        // out of the parsed body, so Format("SQL", "a\n\n") gives "```sql\na\n```".
        body = body.TrimEnd('\r', '\n');
        return $"```{lang}\n{body}\n```";
    }

    /// <summary>True for the four languages the renderer handles. Anything else
    /// will fall back to the plain "code" highlighter.</summary>
    public static bool IsValidLanguage(string? lang)
        => !string.IsNullOrEmpty(lang) && Array.IndexOf(_validLangs, lang.ToLowerInvariant()) >= 0;

    /// <summary>Short label used on the language badge in the card.</summary>
    public static string DisplayLabel(string? lang) => (lang ?? LangCode).ToLowerInvariant() switch
    {
        LangSql => LangSql,
        LangJson => LangJson,
        LangXml => LangXml,
        _ => LangCode,
    };

    /// <summary>Dropdown caption ("Code" / "SQL" / "JSON" / "XML").</summary>
    public static string DropdownLabel(string? lang) => (lang ?? LangCode).ToLowerInvariant() switch
    {
        LangSql => "SQL",
        LangJson => "JSON",
        LangXml => "XML",
        _ => "Code",
    };

    /// <summary>Body text suitable for the clipboard. Unwraps the fenced form
    /// for code messages so paste-into-editor gets clean source, and turns
    /// table rows back into TSV.</summary>
    public static string ToClipboardText(string content)
    {
        var table = TableBlockParser.TryParse(content);
        if (table.IsTable) return TableBlockParser.ToTsv(table.Rows);
        if (TodoBlockParser.TryParse(content).IsTodo) return TodoBlockParser.ToPlainText(content);
        var parsed = TryParse(content);
        return parsed.IsCode ? parsed.Body : content;
    }

    /// <summary>One-liner used in compact lists (quote bars, drafts pane).
    /// Shows the todo preview, the language badge plus the body for code,
    /// or the content as it is.</summary>
    public static string ToPreviewText(string? content)
    {
        if (string.IsNullOrEmpty(content)) return "";
        var todo = TodoBlockParser.TryParse(content);
        if (todo.IsTodo) return TodoBlockParser.ToPreviewText(todo);
        var parsed = TryParse(content);
        // For example, "```sql\nSELECT 1\n```" previews as "[sql] SELECT 1".
        return parsed.IsCode ? $"[{DisplayLabel(parsed.Language)}] {parsed.Body}" : content;
    }
}
