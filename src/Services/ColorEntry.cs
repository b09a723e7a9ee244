/*
 * Holds a color as a hex string with an optional name.
 */
namespace TalkRemind_WPF.Services;

public sealed class ColorEntry
{
    public string Hex { get; set; } = "";
    public string? Name { get; set; }
}
