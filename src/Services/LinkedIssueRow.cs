namespace TalkRemind_WPF.Services;

/// <summary>
/// A parent, child or related issue card in the issue detail. IsHighlighted marks a linked issue
/// that appeared since it was last seen.
/// </summary>
public record LinkedIssueRow(int Id, string Subject, string StatusName, int DoneRatio, bool IsHighlighted);
