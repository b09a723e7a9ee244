using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.ViewModels;

/// <summary>
/// واجهة مشتركة بين MainViewModel وPopupRoomViewModel — لتفكيك الحمل الزائد
/// من MainViewModel بمنح كل شاشة مكبَّرة VM مستقلة يعتمد على الواجهة
/// بدل الدخول عبر _main.SelectedThreadRoom.
///
/// الواجهة لا تغطي كل ما في MainViewModel — تحوي فقط العناصر المعتمدة من الـ DataTemplate
/// في RoomPanel.xaml.
/// </summary>
public interface IRoomVm : INotifyPropertyChanged
{
    // ---- بيانات الغرفة ----
    ThreadRoom?                          SelectedThreadRoom       { get; }

    // ---- مصفوفات العرض ----
    ObservableCollection<MemoMessage>    MemoMessages             { get; }
    /// <summary>
    /// Holds plain objects, so the list can mix message rows with rows of other types.
    /// </summary>
    ObservableCollection<object>         MemoDisplayList          { get; }

    // ---- الدبوس ----
    MemoMessage?                         PinnedMessage            { get; }

    // ---- سجل التنقّل ----
    ThreadRoom?                          PreviousThreadRoom       { get; }
    string                               PreviousRoomTooltip      { get; }
    bool                                 ShowGoBackButton         { get; }

    // ---- المشروع ذو الصلة بالغرفة الحالية ----
    Project?                             SelectedProject          { get; }

    // ---- مرفق في الغرفة الحالية؟ ----
    bool                                 CurrentRoomHasAttachments { get; }

    // ---- خصائص حالة ----
    bool                                 IsPopup                  { get; }
    /// <summary>
    /// Setters are exposed so the shared room template can bind both ways.
    /// </summary>
    bool                                 IsTopMost                { get; set; }
    bool                                 HideChecked              { get; set; }
    bool                                 UseCodeBlock             { get; }
    bool                                 IsSelectionMode          { get; set; }
    double                               BubbleFontSize           { get; set; }
    string                               NewMemoText              { get; set; }
    string                               NewMemoTagIds            { get; set; }
    bool                                 IsBubbleDragging         { get; set; }
    ObservableCollection<PendingFileEntry> PendingFiles          { get; }
    bool                                 HasPendingFile           { get; }
    bool                                 HasPendingImages         { get; }
    bool                                 CanUploadFiles           { get; }



    // ---- الأوامر ----
    IAsyncRelayCommand                   SendMemoCommand          { get; }
    IAsyncRelayCommand<(string Id, string Content)> EditMemoCommand          { get; }
    IAsyncRelayCommand<string>           DeleteMemoCommand        { get; }
    IAsyncRelayCommand<string>           ToggleCheckCommand       { get; }
    IAsyncRelayCommand<string>           ToggleFavoriteCommand    { get; }
    IAsyncRelayCommand<string>           TogglePinCommand         { get; }
    IRelayCommand<string>                PinMemoCommand           { get; }
    IRelayCommand                        GoBackCommand            { get; }
    IRelayCommand                        CloseThreadRoomCommand   { get; }
    IRelayCommand<PendingFileEntry>      RemovePendingFileCommand { get; }

    // ---- تقسيم سجل الرسائل ----
    /// <summary>هل يوجد رسائل أقدم لم تُحمَّل بعد؟ يحدّث زر/رابط «تحميل الأقدم» في الـ View.</summary>
    bool HasMoreOlder { get; }

    /// <summary>حدث يشتعل في الـ VM قبل تحميل الرسائل الأقدم — الـ View يلتقط موضع التمرير لإبقائها ثابتة.</summary>
    Action OnBeforePrependOlder   { get; set; }

    /// <summary>حدث يشتعل بعد تحميل الرسائل الأقدم — الـ View يستعيد موضع التمرير بالنسبة للأسفل.</summary>
    Action OnAfterPrependOlder    { get; set; }

    /// <summary>حدث يُطلَق بعد انتهاء تحميل الرسائل الأقدم وتحديث MemoDisplayList — الـ View يُعيد تلوين الأزرار النشطة.</summary>
    Action OnAfterPrependOlderCompleted { get; set; }

    // ---- دوال ----
    Task LoadOlderMessagesAsync();
    /// <summary>
    /// Takes message ids, like the move and merge operations.
    /// </summary>
    Task BulkDeleteMemosAsync(IEnumerable<string> ids);
    /// <summary>
    /// Unlike the other bulk operations, this takes message objects rather than ids.
    /// </summary>
    Task BulkSetCheckedAsync(List<MemoMessage> msgs, bool value);
    Task SendPlainMessageAsync(string text, bool useDraftTags = false);
    Task AddReplyAsync(string? parentId, string text);
    Task SendDroppedFilesAsync(IList<PendingFileEntry> files);
    Task UpdateMemoTagsAsync(string id, string tagIds);
    Task SplitMemoByLinesAsync(string id);
    Task MoveMemosAsync(string targetRoomId, IReadOnlyList<string> memoIds);
    /// <summary>
    /// The messages named in sourceIds are merged into the message destId.
    /// </summary>
    Task MergeMemosAsync(string destId, IReadOnlyList<string> sourceIds);
    /// <summary>
    /// Returns the selected ids and leaves selection mode in one call, so the caller works on a
    /// list that later selection changes cannot alter.
    /// </summary>
    List<string> TakeSelectedMemoIdsAndExitSelectionMode();
}
