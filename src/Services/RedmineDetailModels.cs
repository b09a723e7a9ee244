/*
 * Positional records carry one issue's detail data: RedmineIssueDetail nests journal and
 * attachment lists beside its scalar fields.
 */
using System.Collections.Generic;

namespace TalkRemind_WPF.Services;

public record RedmineJournal(
    string User,
    string CreatedOn,
    string Notes,
    List<RedmineJournalDetail> Details);

public record RedmineAttachment(
    int Id,
    string FileName,
    string ContentType,
    string ContentUrl);

/// <summary>
/// Dates and estimated hours stay strings; relations are bare ids while Children holds linked-issue
/// records.
/// </summary>
public record RedmineIssueDetail(
    int Id,
    string Subject,
    string Description,
    string ProjectName,
    string TrackerName,
    string StatusName,
    string PriorityName,
    string AuthorName,
    string AssigneeName,
    string VersionName,
    string EstimatedHours,
    string StartDate,
    string DueDate,
    int DoneRatio,
    string CreatedOn,
    string UpdatedOn,
    List<RedmineLinkedIssue> Children,
    List<int> RelationIds,
    int ParentId,
    List<RedmineJournal> Journals,
    List<RedmineAttachment> Attachments);
