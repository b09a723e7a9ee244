/*
 * Thread room model for list and tab views. Most settable properties raise PropertyChanged through
 * OnPropertyChanged, and UpdatedAt also re-announces TimeDisplay; Id, ProjectId, FolderId,
 * IsQuickNotes, CreatedAt, DeletedAt, FavoriteOrder and the project and folder names, icon and
 * color are plain and raise nothing. The location and tooltip strings are computed from
 * ProjectName and FolderName on each read. TimeDisplay turns the stored UpdatedAt text into a
 * short relative label, and RefreshTimeDisplay lets callers re-announce it when the day changes
 * without new data.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Models;

public class ThreadRoom : INotifyPropertyChanged
{
    public string Id { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string FolderId { get; set; } = "";
    public bool IsQuickNotes { get; set; } = false;
    private string _title = "";
    public string Title { get => _title; set { _title = value; OnPropertyChanged(); } }
    public string CreatedAt { get; set; } = "";
    private bool _pinned;
    public bool Pinned { get => _pinned; set { _pinned = value; OnPropertyChanged(); } }
    /// <summary>
    /// Defaults to int.MaxValue, so an ascending sort on it places rooms without an assigned order
    /// after all the others.
    /// </summary>
    public int FavoriteOrder { get; set; } = int.MaxValue;
    private bool _favorite;
    public bool Favorite { get => _favorite; set { _favorite = value; OnPropertyChanged(); } }
    public string DeletedAt { get; set; }
    private string _updatedAt = "";
    public string UpdatedAt { get => _updatedAt; set { _updatedAt = value; OnPropertyChanged(); OnPropertyChanged(nameof(TimeDisplay)); } }
    private string _preview = "";
    public string Preview { get => _preview; set { _preview = value; OnPropertyChanged(); } }
    private bool _previewIsCode;
    public bool PreviewIsCode { get => _previewIsCode; set { _previewIsCode = value; OnPropertyChanged(); } }
    private string _previewLang = "";
    public string PreviewLang { get => _previewLang; set { _previewLang = value; OnPropertyChanged(); } }
    private bool _previewIsTable;
    public bool PreviewIsTable { get => _previewIsTable; set { _previewIsTable = value; OnPropertyChanged(); } }
    private bool _previewIsImage;
    public bool PreviewIsImage { get => _previewIsImage; set { _previewIsImage = value; OnPropertyChanged(); } }
    private int _uncheckedCount;
    public int UncheckedCount { get => _uncheckedCount; set { _uncheckedCount = value; OnPropertyChanged(); } }
    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(); } }
    private bool _isChecked;
    public bool IsChecked { get => _isChecked; set { _isChecked = value; OnPropertyChanged(); } }
    private bool _isOpenAsPopup;
    public bool IsOpenAsPopup { get => _isOpenAsPopup; set { _isOpenAsPopup = value; OnPropertyChanged(); } }
    private bool _lastMemoChecked;
    public bool LastMemoChecked { get => _lastMemoChecked; set { _lastMemoChecked = value; OnPropertyChanged(); } }

    private string _browserLastUrl = "";
    public string BrowserLastUrl { get => _browserLastUrl; set { _browserLastUrl = value; OnPropertyChanged(); } }

    // 폴더 자체 아이콘/색상
    private string _folderIcon;
    public string FolderIcon  { get => _folderIcon;  set { _folderIcon  = value; OnPropertyChanged(); } }
    private string _folderColor;
    public string FolderColor { get => _folderColor; set { _folderColor = value; OnPropertyChanged(); } }

    public string FolderName { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public string TabLocationText => $"{ProjectName} > {FolderName}";
    /// <summary>
    /// Skips empty parts, unlike TabLocationText: project "A" with an empty folder gives "A" here
    /// but "A &gt; " there.
    /// </summary>
    public string HeaderLocationText => string.Join(" > ",
        new[] { ProjectName, FolderName }.Where(s => !string.IsNullOrEmpty(s)));
    public string TabTooltipText  => $"{Title}\n{ProjectName} > {FolderName}";
    public string ProjectIcon { get; set; }
    public string ProjectColor { get; set; }
    public string TimeDisplay
    {
        get
        {
            // Text without an offset is taken as UTC and kept as UTC, so ToLocalTime below shifts
            // it into the local zone; unparseable or empty text yields an empty label.
            if (DateTime.TryParse(UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
            {
                var local = dt.ToLocalTime();
                if (local.Date == DateTime.Today)
                    return SettingsService.LoadUse12Hour() ? local.ToString("tt h:mm", CultureInfo.CurrentCulture) : local.ToString("HH:mm");
                if (local.Date == DateTime.Today.AddDays(-1))
                    return "어제";
                // The quoted slash is literal, so the label reads month/day even where the
                // culture's date separator differs.
                return local.ToString("M'/'d");
            }
            return "";
        }
    }

    /// <summary>
    /// The label depends on today's date, which can change while UpdatedAt stays the same; this
    /// re-raises it so bindings read it again.
    /// </summary>
    public void RefreshTimeDisplay() => OnPropertyChanged(nameof(TimeDisplay));

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public override string ToString() => Title;
}
