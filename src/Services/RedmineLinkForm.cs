/*
 * Positional record types that hold Redmine issue fields, search hits, list rows, linked issues
 * and journal change details as immutable values.
 */
namespace TalkRemind_WPF.Services;

/// <summary>
/// The two lists stay mutable, and record equality compares them by reference, not by contents.
/// </summary>
public record RedmineIssueData(
    int Id,
    string Subject,
    string StatusName,
    string ProjectName,
    List<int> ChildIds,
    List<int> RelationIssueIds);

public record RedmineSearchResult(int Id, string Subject);
public record RedmineIssueListItem(
    int Id,
    string Subject,
    string StatusName,
    string ProjectName,
    string TrackerName,
    string AuthorName,
    string UpdatedOn);

/// <summary>
/// DoneRatio and AssigneeId default to 0 when omitted.
/// </summary>
public record RedmineLinkedIssue(int Id, string Subject, string StatusName, int DoneRatio = 0, int AssigneeId = 0);
public record RedmineJournalDetail(string Label, string OldDisplay, string NewDisplay, bool IsAttachment, string AttachmentName, string AttachmentUrl, bool IsImage);
