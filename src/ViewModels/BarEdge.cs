/*
 * Four positions a bar can take: standing alone, or at the start, middle or end of a sequence.
 */
namespace TalkRemind_WPF.ViewModels;

public enum BarEdge
{
    Solo,
    Start,
    Mid,
    End,
}
