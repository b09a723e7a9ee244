/*
 * Immutable record holding a color, a BarEdge value and a title.
 */
namespace TalkRemind_WPF.ViewModels
{
    public record SpanBar(string Color, BarEdge Edge, string Title);
}
