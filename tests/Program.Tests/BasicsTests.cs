using TalkRemind_WPF.Behaviors;
using TalkRemind_WPF.Services;
using Xunit;

namespace Program.Tests;

public class BasicsTests
{
    [Fact]
    public void Sheet_block_formats_then_parses_back_with_sizes_and_padding()
    {
        var text = TableBlockParser.Format([["a", "b\tc"], ["d"]], [80.6, null], null, highlightRow: true);
        var parsed = TableBlockParser.TryParse(text);
        Assert.True(parsed.IsTable);
        Assert.Equal(["a", "b c"], parsed.Rows[0]);
        Assert.Equal(["d", ""], parsed.Rows[1]);
        Assert.Equal([81.0, null], parsed.ColWidths);
        Assert.True(parsed.HighlightRow);
        Assert.False(parsed.HighlightCol);
        Assert.Equal("| a | b c |\n| --- | --- |\n| d |  |", TableBlockParser.ToMarkdownTable(parsed.Rows).Replace("\r\n", "\n").TrimEnd());
    }

    [Fact]
    public void Sheet_block_rejects_text_that_is_not_one_fence()
    {
        Assert.False(TableBlockParser.TryParse("hello").IsTable);
        Assert.False(TableBlockParser.TryParse("```sheet\n#sz w:10\n```").IsTable);
    }

    [Fact]
    public void Code_block_formats_then_parses_back_and_leaves_other_fences_as_text()
    {
        var text = CodeBlockParser.Format("SQL", "SELECT 1\n\n");
        Assert.Equal("```sql\nSELECT 1\n```", text);
        Assert.Equal(new CodeBlockParser.ParseResult(true, "sql", "SELECT 1"), CodeBlockParser.TryParse(text));
        Assert.Equal("code", CodeBlockParser.TryParse("```python\nprint(1)\n```").Language);
        Assert.False(CodeBlockParser.TryParse("```sheet\na\tb\n```").IsCode);
        Assert.Equal("[sql] SELECT 1", CodeBlockParser.ToPreviewText(text));
        Assert.Equal("a\tb", CodeBlockParser.ToClipboardText(TableBlockParser.Format([["a", "b"]])));
    }

    [Fact]
    public void Markdown_diff_aligns_changed_lines_between_equal_ones()
    {
        var rows = MdLineDiff.Compute("a\nb\nc", "a\nx\nc\nd");
        Assert.Equal([MdDiffKind.Equal, MdDiffKind.Removed, MdDiffKind.Added, MdDiffKind.Equal, MdDiffKind.Added],
            rows.Select(r => r.Kind));
        Assert.False(MdLineDiff.HasChanges("a\r\nb", "a\nb"));
        Assert.True(MdLineDiff.HasChanges("a\nb", "a\nb\n"));
    }

    [Fact]
    public void Reorder_timestamp_between_floors_to_microseconds_and_asks_for_renormalize_when_no_room()
    {
        var lo = new DateTime(1000, DateTimeKind.Utc);
        Assert.Equal(new DateTime(1010, DateTimeKind.Utc), ReorderTimestamp.Between(lo, new DateTime(1030, DateTimeKind.Utc)));
        Assert.Null(ReorderTimestamp.Between(lo, new DateTime(1015, DateTimeKind.Utc)));
        Assert.Equal(lo + TimeSpan.FromSeconds(1), ReorderTimestamp.Between(lo, null));
        var spread = ReorderTimestamp.Renormalized(new DateTime(1234567, DateTimeKind.Utc), 3);
        Assert.Equal([1234560L, 1234560L + TimeSpan.TicksPerSecond, 1234560L + 2 * TimeSpan.TicksPerSecond], spread.Select(t => t.Ticks));
    }
}
