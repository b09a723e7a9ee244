/*
 * Marks each piece of a diff as unchanged, added or removed.
 */
namespace TalkRemind_WPF.Services;

public enum MdDiffKind { Equal, Added, Removed }
