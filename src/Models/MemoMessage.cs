/*
 * Represents one memo bubble as an observable model whose display values are computed on each read
 * from a few stored inputs: Content, TagIds, EditTagIds, SharedUrl with SharedUrlExpiry, and
 * CreatedAt. Computed values are not stored, so each change hook raises PropertyChanged for every
 * value that depends on the changed input. The Refresh methods do the same for inputs the class
 * cannot observe, such as tag lookups, the clock and the 12-hour setting. The link preview and the
 * attachment size are fetched lazily: the first getter read starts one background request and
 * returns an empty value. The request caches its result in private fields and announces it, and
 * OnContentChanged clears both caches.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Models
{
    public partial class MemoMessage : ObservableObject
    {
        public string Id { get; set; } = "";
        public string ThreadRoomId { get; set; } = "";

        [ObservableProperty] private string _content = "";
        [ObservableProperty] private bool _checked;
        [ObservableProperty] private bool _isEditing;
        /// <summary>
        /// Comma-separated tag ids; TagIdList and BubbleTags parse this string on every read.
        /// </summary>
        [ObservableProperty] private string _tagIds;
        [ObservableProperty] private string _parentId;
        [ObservableProperty] private int _replyCount;

        // 컬렉션 변경만으로는 PropertyChanged(HasReplies) 가 안 떠서 배지 표시가 바인딩에 반영 안 됨
        partial void OnReplyCountChanged(int value) => OnPropertyChanged(nameof(HasReplies));
        [ObservableProperty] private bool _isSelected;
        [ObservableProperty] private bool _isPinned;
        [ObservableProperty] private bool _isRightClickHighlighted;
        [ObservableProperty] private bool _isMergeHoverIndicatorVisible;
        [ObservableProperty] private bool _isMergeResultIndicatorVisible;

        private const DateTimeStyles ParseStyles =
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;

        /// <summary>
        /// The shared URL pattern from InlineUrlBehavior, taken once for the class; IsUrl and
        /// ExtractedUrl both match against it.
        /// </summary>
        public static readonly System.Text.RegularExpressions.Regex RxUrl =
            Behaviors.InlineUrlBehavior.RxUrl();

        // ── 업로드 상태 ──────────────────────────────────
        [ObservableProperty] private bool _isUploading;
        [ObservableProperty] private bool _isUploadPending;
        [ObservableProperty] private bool _isSendFailed;
        [ObservableProperty] private bool _isRetrying;
        [ObservableProperty] private bool _isSplitting;
        [ObservableProperty] private bool _isSaved;
        [ObservableProperty] private bool _isDownloading;
        [ObservableProperty] private bool _isImageLoading;

        // ── 공유 링크 ───────────────────────────────────
        [ObservableProperty] private string _sharedUrl;
        /// <summary>
        /// Seconds since the Unix epoch, compared against the current UTC time in HasSharedUrl and
        /// SharedUrlRemainingText.
        /// </summary>
        [ObservableProperty] private long _sharedUrlExpiry; // unix timestamp
        [ObservableProperty] private bool _isSharing;
        public bool HasReplies => ReplyCount > 0;

        /// <summary>
        /// Splitting drops empty entries, and normalizing can empty an entry such as " " in "a,
        /// ,b", so the filter removes it too; "a, ,b" yields ["a","b"]. Each read builds a new
        /// list.
        /// </summary>
        public List<string> TagIdList =>
            !string.IsNullOrEmpty(TagIds)
                ? TagIds.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(NormalizeTagId)
                    .Where(id => !string.IsNullOrEmpty(id))
                    .ToList()
                : new List<string>();

        /// <summary>
        /// Ids that TagService.GetById cannot resolve are dropped, so an unknown id shows no
        /// bubble.
        /// </summary>
        public List<TagItem> BubbleTags =>
            TagIdList.Select(TagService.GetById).Where(tag => tag != null).Cast<TagItem>().ToList();

        public bool HasBubbleTags => BubbleTags.Count > 0;

        partial void OnTagIdsChanged(string value)
        {
            OnPropertyChanged(nameof(TagIdList));
            OnPropertyChanged(nameof(BubbleTags));
            OnPropertyChanged(nameof(HasBubbleTags));
        }

        /// <summary>
        /// BubbleTags depends on TagService lookups that raise nothing here, so a caller must
        /// invoke this to re-evaluate both the view and edit tag lists.
        /// </summary>
        public void RefreshTagDisplay()
        {
            OnPropertyChanged(nameof(TagIds));
            OnPropertyChanged(nameof(TagIdList));
            OnPropertyChanged(nameof(BubbleTags));
            OnPropertyChanged(nameof(HasBubbleTags));
            OnPropertyChanged(nameof(EditTagIdList));
            OnPropertyChanged(nameof(EditBubbleTags));
            OnPropertyChanged(nameof(HasEditBubbleTags));
        }

        /// <summary>
        /// Whitespace is trimmed before the brackets and quotes so edge brackets are reachable: "
        /// [\"x\"] " becomes "[\"x\"]" and then "x".
        /// </summary>
        private static string NormalizeTagId(string raw) =>
            raw.Trim().Trim('[', ']', '"');

        // 편집 모드 태그
        [ObservableProperty] private string _editTagIds;

        /// <summary>
        /// Uses the same parsing rules as TagIdList but reads the edit-mode string, so edits do not
        /// touch the saved tags until copied back.
        /// </summary>
        public List<string> EditTagIdList =>
            !string.IsNullOrEmpty(EditTagIds)
                ? EditTagIds.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(NormalizeTagId)
                    .Where(id => !string.IsNullOrEmpty(id))
                    .ToList()
                : new List<string>();

        public List<TagItem> EditBubbleTags =>
            EditTagIdList.Select(TagService.GetById)
                         .Where(t => t != null).Cast<TagItem>().ToList();

        public bool HasEditBubbleTags => EditBubbleTags.Count > 0;

        partial void OnEditTagIdsChanged(string value)
        {
            OnPropertyChanged(nameof(EditTagIdList));
            OnPropertyChanged(nameof(EditBubbleTags));
            OnPropertyChanged(nameof(HasEditBubbleTags));
        }

        // ── 공유 링크 표시 ─────────────────────────────
        public bool HasSharedUrl =>
            !string.IsNullOrEmpty(SharedUrl)
            && SharedUrlExpiry > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Integer division truncates to whole minutes: 3725 seconds left gives m = 62, shown as
        /// "1시간 2분 후 만료", and 59 seconds gives "0분 후 만료". Time passing raises nothing, so
        /// RefreshSharedUrlState must be called to update the text.
        /// </summary>
        public string SharedUrlRemainingText
        {
            get
            {
                var remain = SharedUrlExpiry - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (remain <= 0) return "만료됨";
                var m = (int)(remain / 60);
                return m >= 60 ? $"{m / 60}시간 {m % 60}분 후 만료" : $"{m}분 후 만료";
            }
        }

        /// <summary>
        /// Both the URL and the expiry feed HasSharedUrl, so each hook raises the same pair.
        /// </summary>
        partial void OnSharedUrlChanged(string value)
        {
            OnPropertyChanged(nameof(HasSharedUrl));
            OnPropertyChanged(nameof(SharedUrlRemainingText));
        }

        partial void OnSharedUrlExpiryChanged(long value)
        {
            OnPropertyChanged(nameof(HasSharedUrl));
            OnPropertyChanged(nameof(SharedUrlRemainingText));
        }

        public void RefreshSharedUrlState()
        {
            OnPropertyChanged(nameof(HasSharedUrl));
            OnPropertyChanged(nameof(SharedUrlRemainingText));
        }

        public long? SortOrder { get; set; }

        /// <summary>
        /// CreatedAt is parsed with the invariant culture; text without an offset is taken as UTC,
        /// then converted to local time. The 12-hour setting is loaded on every read, and
        /// unparseable text yields "".
        /// </summary>
        public string TimeDisplay
        {
            get
            {
                if (DateTime.TryParse(
                        CreatedAt, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out var dt))
                {
                    var local = dt.ToLocalTime();
                    return SettingsService.LoadUse12Hour()
                        ? local.ToString("tt h:mm", CultureInfo.CurrentCulture)   // "오후 3:45"
                        : local.ToString("HH:mm");                                 // "15:45"
                }
                return "";
            }
        }

        /// <summary>
        /// No setting change raises TimeDisplay by itself, so a new clock format shows only after
        /// this call.
        /// </summary>
        public void RefreshTimeDisplay() => OnPropertyChanged(nameof(TimeDisplay));

        /// <summary>
        /// Compares the local calendar date of CreatedAt with today: the same day gives "오늘", the
        /// previous day gives "어제", and anything else gives month and day. A weekday suffix taken
        /// from KoreanDays is appended in each case.
        /// </summary>
        public string DateKey
        {
            get
            {
                if (DateTime.TryParse(
                        CreatedAt, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out var dt))
                {
                    var d   = dt.ToLocalTime().Date;
                    var t   = DateTime.Today;
                    var day = $"({KoreanDays[(int)d.DayOfWeek]})";
                    if (d == t)             return $"오늘 {day}";
                    if (d == t.AddDays(-1)) return $"어제 {day}";
                    return $"{d:M월 d일} {day}";
                }
                return "";
            }
        }

        /// <summary>
        /// Indexed by DayOfWeek, where Sunday is 0, so the order must start with Sunday.
        /// </summary>
        private static readonly string[] KoreanDays = { "일","월","화","수","목","금","토" };

        /// <summary>
        /// True when the whole trimmed text is one link. An absolute URI with a scheme other than
        /// http or https, such as mailto, is not accepted here and falls through to the pattern
        /// check.
        /// </summary>
        public bool IsUrl
        {
            get
            {
                var trimmed = Content?.Trim();
                if (string.IsNullOrEmpty(trimmed)) return false;

                // 전체가 http/https 절대 URL인 경우
                if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
                {
                    if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                        return true;
                }

                // URL 패턴 매치가 텍스트 전체와 일치하는 경우
                var match = RxUrl.Match(trimmed);
                // Match returns the leftmost match, so equal length means it starts at index 0 and
                // covers the entire text.
                return match.Success && match.Value.Length == trimmed.Length;
            }
        }

        /// <summary>
        /// 내용에서 URL을 추출합니다.
        /// 내용 전체가 URL이 아니어도 내부의 URL을 추출합니다.
        /// </summary>
        public string? ExtractedUrl
        {
            // Uses the first pattern match anywhere in the untrimmed content, passed through
            // InlineUrlBehavior.ToHref; empty content or no match gives null.
            get
            {
                var source = Content;
                if (string.IsNullOrEmpty(source)) return null;
                var match = RxUrl.Match(source);
                if (!match.Success) return null;
                return Behaviors.InlineUrlBehavior.ToHref(match.Value);
            }
        }

        // ── 링크 미리보기 ─────────────────────────────
        private LinkPreview? _linkPreview;
        /// <summary>
        /// Set before the fetch starts, so one read starts at most one request per Content value; a
        /// failed fetch is not retried until ResetLinkPreview clears this flag.
        /// </summary>
        private bool _linkPreviewFetched;
        private string? _fetchingUrl;

        public LinkPreview? LinkPreview
        {
            get
            {
                // The first read starts a fire-and-forget fetch and returns null; the value
                // appears when FetchLinkPreviewAsync raises LinkPreview.
                if (!_linkPreviewFetched)
                {
                    _linkPreviewFetched = true;
                    var url = ExtractedUrl;
                    if (!string.IsNullOrEmpty(url) && (url != _fetchingUrl || _linkPreview == null))
                    {
                        _fetchingUrl = url;
                        _ = FetchLinkPreviewAsync(url);
                    }
                }
                return _linkPreview;
            }
        }

        /// <summary>
        /// Reading this also goes through the LinkPreview getter, so a binding on it alone is
        /// enough to start the fetch.
        /// </summary>
        public bool HasLinkPreview => LinkPreview?.HasContent == true;
        /// <summary>
        /// Stays false for content without a URL, because _fetchingUrl is only set when a fetch
        /// starts.
        /// </summary>
        public bool IsLinkPreviewLoading => _linkPreviewFetched && _linkPreview == null
                                             && !string.IsNullOrEmpty(_fetchingUrl);

        /// <summary>
        /// Stores only previews that have content; an empty result or an exception leaves
        /// _linkPreview null, and every path raises IsLinkPreviewLoading.
        /// </summary>
        private async System.Threading.Tasks.Task FetchLinkPreviewAsync(string url)
        {
            try
            {
                var preview = await LinkPreviewService.FetchAsync(url);
                if (preview != null && preview.HasContent)
                {
                    _linkPreview = preview;
                    OnPropertyChanged(nameof(LinkPreview));
                    OnPropertyChanged(nameof(HasLinkPreview));
                    OnPropertyChanged(nameof(IsLinkPreviewLoading));
                }
                else
                {
                    OnPropertyChanged(nameof(IsLinkPreviewLoading));
                }
            }
            catch
            {
                OnPropertyChanged(nameof(IsLinkPreviewLoading));
            }
        }

        /// <summary>
        /// Each of these re-parses Content on every read; OnContentChanged raises all five
        /// together.
        /// </summary>
        public bool IsCodeBlock  => Behaviors.CodeBlockParser.TryParse(Content).IsCode;
        public bool IsTableBlock => Behaviors.TableBlockParser.TryParse(Content).IsTable;
        public bool IsTodoBlock  => Behaviors.TodoBlockParser.TryParse(Content).IsTodo;
        public bool IsTimerBlock => Behaviors.TimerBlockParser.TryParse(Content).IsTimer;
        public bool IsBlockContent => IsCodeBlock || IsTableBlock || IsTodoBlock || IsTimerBlock;

        /// <summary>
        /// Parsed again on each read, so IsAttachment and AttachmentCaption each parse Content once
        /// more.
        /// </summary>
        public AttachmentInfo? Attachment => AttachmentInfo.TryParse(Content);
        public bool IsAttachment => Attachment != null;
        public string AttachmentCaption => Attachment?.Caption ?? "";

        private string? _resolvedSizeDisplay;
        private bool _sizeFetchStarted;
        /// <summary>
        /// One static client shared by every memo for the size HEAD requests.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _sizeHttp = new();

        /// <summary>서버 size가 0이어도 원격 URL에서 용량을 조회합니다</summary>
        public string AttachmentSizeDisplay
        {
            // A size reported by the server wins. Otherwise the cached result is used, and
            // otherwise one HEAD request is started and "" is returned meanwhile. A cached "" is
            // not null, so a failed lookup is not repeated until Content changes.
            get
            {
                var att = Attachment;
                if (att == null) return "";
                if (att.Size > 0) return att.SizeDisplay;
                if (_resolvedSizeDisplay != null) return _resolvedSizeDisplay;
                if (!_sizeFetchStarted && !string.IsNullOrEmpty(att.Url))
                {
                    _sizeFetchStarted = true;
                    _ = FetchSizeAsync(att.Url);
                }
                return "";
            }
        }

        /// <summary>
        /// Shows "-" while the size is unknown or still loading.
        /// </summary>
        public string AttachmentSizeLine =>
            !string.IsNullOrEmpty(AttachmentSizeDisplay)
                ? "용량: " + AttachmentSizeDisplay
                : "용량: -";

        /// <summary>
        /// Only a successful response with a positive Content-Length is formatted; any other
        /// outcome, including an exception, caches "". Both size properties are raised afterwards
        /// so bindings re-read the cache.
        /// </summary>
        private async System.Threading.Tasks.Task FetchSizeAsync(string url)
        {
            try
            {
                using var req = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Head, url);
                var res = await _sizeHttp.SendAsync(req);
                long? len = res.IsSuccessStatusCode ? res.Content.Headers.ContentLength : null;
                _resolvedSizeDisplay = len is > 0
                    ? AttachmentInfo.FormatSize(len.Value) : "";
            }
            catch
            {
                _resolvedSizeDisplay = "";
            }
            OnPropertyChanged(nameof(AttachmentSizeDisplay));
            OnPropertyChanged(nameof(AttachmentSizeLine));
        }

        public string AttachmentExpiryDisplay
        {
            get
            {
                // The expiry is 30 days after the local creation date, or 30 days after today when
                // CreatedAt does not parse.
                var expiry = DateTime.TryParse(
                        CreatedAt, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out var created)
                    ? created.ToLocalTime().Date.AddDays(30)
                    : DateTime.Today.AddDays(30);

                return $"만료일자: {expiry:yyyy.MM.dd}";
            }
        }

        /// <summary>
        /// Clearing all three fields makes the next LinkPreview read fetch again for the new URL.
        /// </summary>
        private void ResetLinkPreview()
        {
            _linkPreviewFetched = false;
            _linkPreview = null;
            _fetchingUrl = null;
            OnPropertyChanged(nameof(LinkPreview));
            OnPropertyChanged(nameof(HasLinkPreview));
            OnPropertyChanged(nameof(IsLinkPreviewLoading));
        }

        /// <summary>
        /// The size cache and fetch flag are cleared before the notifications, so a binding that
        /// re-reads AttachmentSizeDisplay starts a lookup for the new attachment.
        /// </summary>
        partial void OnContentChanged(string value)
        {
            _resolvedSizeDisplay = null;
            _sizeFetchStarted = false;
            OnPropertyChanged(nameof(IsUrl));
            OnPropertyChanged(nameof(IsCodeBlock));
            OnPropertyChanged(nameof(IsTableBlock));
            OnPropertyChanged(nameof(IsTodoBlock));
            OnPropertyChanged(nameof(IsTimerBlock));
            OnPropertyChanged(nameof(IsBlockContent));
            OnPropertyChanged(nameof(Attachment));
            OnPropertyChanged(nameof(IsAttachment));
            OnPropertyChanged(nameof(AttachmentCaption));
            OnPropertyChanged(nameof(AttachmentExpiryDisplay));
            OnPropertyChanged(nameof(AttachmentSizeDisplay));
            OnPropertyChanged(nameof(AttachmentSizeLine));
            ResetLinkPreview();
        }

        // ── 편집 전용 속성 ────────────────────────────
        [ObservableProperty] private string _editContent = "";
        /// <summary>
        /// Edit-mode flags for the block editors; they are separate from the view-mode Is*Block
        /// values computed from Content.
        /// </summary>
        [ObservableProperty] private bool   _editIsCodeBlock;
        [ObservableProperty] private bool   _editIsTodoBlock;
        [ObservableProperty] private bool   _editIsTimerBlock;
        [ObservableProperty] private bool   _editIsTableBlock;
        /// <summary>
        /// Timer parts are held as two-digit text and start at "00".
        /// </summary>
        [ObservableProperty] private string _editTimerH = "00";
        [ObservableProperty] private string _editTimerM = "00";
        [ObservableProperty] private string _editTimerS = "00";
        [ObservableProperty] private string _editTodoTitle = "";
        /// <summary>
        /// Get-only, so editors must add and remove items in place rather than replace the
        /// collection.
        /// </summary>
        public ObservableCollection<TodoEditItem> EditTodoItems { get; } = new();
        [ObservableProperty] private string _editLanguage = "Code";

        /// <summary>업로드 중인 임시 경로 — 완료되면 Content 로 교체됩니다</summary>
        [ObservableProperty] private string _uploadLocalPath = "";
        /// <summary>로컬에 저장된 원본/추출 파일 경로</summary>
        public string SavedLocalPath { get; set; } = "";
        /// <summary>
        /// A plain property with no change notification; TimeDisplay, DateKey and
        /// AttachmentExpiryDisplay parse it on each read, so setting it does not update them.
        /// </summary>
        public string CreatedAt { get; set; } = "";
    }
}
