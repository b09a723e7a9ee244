/*
 * Lists the two export formats, Markdown and plain text.
 */
namespace TalkRemind_WPF.Models;

public enum ExportFormat
{
    Markdown,
    Text
}
