/*
 * Immutable record pairing a color string with a title string.
 */
namespace TalkRemind_WPF.ViewModels
{
    public record CellEvent(string Color, string Title);
}
