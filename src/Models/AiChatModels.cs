/*
 * Holds the view models for an AI chat screen: messages with tool activity chips, file diff lines,
 * file attachment info, export options and date dividers. Message and tool activity types derive
 * from ObservableObject, and their [ObservableProperty] fields get change notifications generated
 * for them. Computed flags such as HasError, HasDetail and Display depend on other members, so
 * partial change hooks and the Notify methods raise those names by hand. AttachmentInfo parses and
 * builds the "[FILE:...]" text format that chat messages carry.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalkRemind_WPF.Models;

public partial class AiChatMessage : ObservableObject
{
    /// <summary>"user", "assistant", "system"</summary>
    public string Role { get; set; } = "user";

    [ObservableProperty]
    private string _content = "";

    [ObservableProperty]
    private bool _isStreaming;

    [ObservableProperty]
    private string? _error;

    public ObservableCollection<AiToolActivity> ToolActivities { get; } = new();

    /// <summary>"user" 역할 여부 (XAML 바인딩용)</summary>
    public bool IsUser => Role == "user";

    /// <summary>"assistant" 역할 여부 (XAML 바인딩용)</summary>
    public bool IsAssistant => Role == "assistant";

    /// <summary>에러 메시지 유무 (XAML 바인딩용)</summary>
    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>
    /// This is read from the collection's count, and adding items to ToolActivities raises nothing
    /// for it, so callers that change the collection call NotifyToolsChanged.
    /// </summary>
    public bool HasToolActivities => ToolActivities.Count > 0;

    public void NotifyToolsChanged()
    {
        OnPropertyChanged(nameof(HasToolActivities));
    }

    /// <summary>본문·에러·도구 활동이 모두 비면 true (UI 숨김용).</summary>
    public bool IsEmpty => string.IsNullOrEmpty(Content) && !HasError && !HasToolActivities;

    public string CreatedAt { get; set; } = "";

    /// <summary>
    /// The generated Error setter calls this hook after a change, which keeps bindings on the
    /// derived HasError flag current.
    /// </summary>
    partial void OnErrorChanged(string? value)
    {
        OnPropertyChanged(nameof(HasError));
    }
}

public partial class AiToolActivity : ObservableObject
{
    /// <summary>tool_use 이벤트에서 받은 id. tool_result 이벤트의 tool_use_id로 매칭해 결과/에러를 채운다.</summary>
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    [ObservableProperty]
    private string _inputSummary = "";

    /// <summary>tool_use 원본 JSON. 클릭 시 펼쳐 보여준다.</summary>
    [ObservableProperty]
    private string _inputFull = "";

    [ObservableProperty]
    private string _result = "";

    [ObservableProperty]
    private bool _running = true;

    [ObservableProperty]
    private bool _isError;

    /// <summary>칩 클릭으로 입력/출력 상세를 펼침.</summary>
    [ObservableProperty]
    private bool _expanded;

    /// <summary>Edit/Write 도구의 파일 변경 diff — 칩에서 전·후를 펼치는 데 쓴다.</summary>
    public ObservableCollection<DiffLine> Diff { get; } = new();

    /// <summary>Diff 컬렉션의 내용만 바뀌었을 때 바인딩 재평가 트리거.</summary>
    public void NotifyDiffChanged()
    {
        OnPropertyChanged(nameof(HasDiff));
        OnPropertyChanged(nameof(HasDetail));
    }

    public bool HasResult => !string.IsNullOrEmpty(Result);

    public bool HasInputSummary => !string.IsNullOrEmpty(InputSummary);

    public bool HasDiff => Diff.Count > 0;

    /// <summary>펼쳐 보여줄 상세가 있는지 — diff가 있으면 그것을, 없으면 출력 결과를 펼친다.</summary>
    public bool HasDetail => HasDiff || HasResult;

    /// <summary>
    /// For example, Name "Read" with InputSummary "a.txt" gives "Read · a.txt", and an empty
    /// summary gives just "Read".
    /// </summary>
    public string Display => string.IsNullOrEmpty(InputSummary) ? Name : $"{Name} · {InputSummary}";

    /// <summary>
    /// Display and HasInputSummary are derived from InputSummary, so both are raised here.
    /// </summary>
    partial void OnInputSummaryChanged(string value)
    {
        OnPropertyChanged(nameof(HasInputSummary));
        OnPropertyChanged(nameof(Display));
    }

    /// <summary>
    /// HasDetail depends on HasResult as well as HasDiff, so both are raised whenever Result
    /// changes.
    /// </summary>
    partial void OnResultChanged(string value)
    {
        OnPropertyChanged(nameof(HasResult));
        OnPropertyChanged(nameof(HasDetail));
    }
}

/// <summary>Edit/Write 도구 호출의 파일 변경 한 줄(+추가 · -삭제 · 문맥).</summary>
public sealed class DiffLine
{
    public string Text { get; init; } = "";

    /// <summary>"add" | "del" | "ctx"</summary>
    public string Kind { get; init; } = "ctx";

    public bool IsAdd => Kind == "add";
    public bool IsDel => Kind == "del";
}

/// <summary>첨부 파일 프로토콜 "[FILE:url|name|mime|size]\n캡션"을 해석한 결과.</summary>
public sealed class AttachmentInfo
{
    public const int LifetimeDays = 30;

    public string Url { get; }
    public string Name { get; }
    public string Mime { get; }
    public string Caption { get; }
    public long Size { get; }

    /// <summary>
    /// SVG is excluded even though its MIME type starts with "image/".
    /// </summary>
    public bool IsImage => Mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                           && !Mime.Equals("image/svg+xml", StringComparison.OrdinalIgnoreCase);

    public string SizeDisplay => FormatSize(Size);

    /// <summary>
    /// Zero or negative sizes give an empty string. Each threshold compares the whole byte count,
    /// so 1023 gives "1023 B", 1536 gives "1.5 KB" and 1048576 gives "1.0 MB".
    /// </summary>
    public static string FormatSize(long size)
    {
        const double kb = 1024d;
        const double mb = kb * 1024;
        const double gb = mb * 1024;
        if (size <= 0) return "";
        if (size >= (long)gb) return $"{size / gb:F1} GB";
        if (size >= (long)mb) return $"{size / mb:F1} MB";
        if (size >= (long)kb) return $"{size / kb:F1} KB";
        return $"{size} B";
    }

    private AttachmentInfo(string url, string name, string mime, long size, string caption)
    {
        Url = url;
        Name = name;
        Mime = mime;
        Size = size;
        Caption = caption;
    }

    /// <summary>
    /// For "[FILE:u|a.png|image/png|10]\ncap", the first ']' ends the header. Substring(6, …) skips
    /// the six characters of "[FILE:", and the caption starts two characters past ']', skipping the
    /// separator. Fewer than three fields returns null, and a missing or non-numeric size becomes
    /// 0.
    /// </summary>
    public static AttachmentInfo? TryParse(string? content)
    {
        if (string.IsNullOrEmpty(content) || !content.StartsWith("[FILE:", StringComparison.Ordinal)) return null;
        var end = content.IndexOf(']');
        if (end < 0) return null;
        var parts = content.Substring(6, end - 6).Split('|');
        if (parts.Length < 3) return null;
        var caption = end + 2 < content.Length ? content.Substring(end + 2) : "";
        long size = 0;
        if (parts.Length >= 4 && long.TryParse(parts[3], out var parsed)) size = parsed;
        return new AttachmentInfo(parts[0], parts[1], parts[2], size, caption);
    }

    /// <summary>
    /// This is the inverse of TryParse. The newline and caption are appended only when a caption is
    /// given, so parsing a header alone yields an empty caption.
    /// </summary>
    public static string Format(string url, string name, string mime, long size, string caption = "")
    {
        var head = $"[FILE:{url}|{name}|{mime}|{size}]";
        return string.IsNullOrEmpty(caption) ? head : head + "\n" + caption;
    }
}

public sealed class ChatExportOptions
{
    public ExportFormat Format { get; set; }

    public bool NumberLines { get; set; }

    /// <summary>
    /// MemberwiseClone makes a shallow copy, so the dialog can change the copy without touching the
    /// original options.
    /// </summary>
    public ChatExportOptions Clone() => (ChatExportOptions)MemberwiseClone();

    public bool IncludeChecked { get; set; } = true;

    public bool MarkChecked { get; set; } = true;

    public bool IncludeDateTime { get; set; } = true;

    public bool IncludeBlocks { get; set; } = true;

    public bool IncludeAttachments { get; set; } = true;
}

/// <summary>대화 목록의 날짜 구분선 항목.</summary>
public class DateDividerItem
{
    public string Label { get; set; }

    public DateDividerItem(string label) => Label = label;
}
