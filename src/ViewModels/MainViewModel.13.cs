using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.ViewModels
{
    public partial class MainViewModel : ObservableObject, IRoomVm
    {
        /// <summary>
        /// The toolkit names each public property after its field without the underscore, so
        /// renaming a field changes the binding path.
        /// </summary>
        [ObservableProperty] private bool _railRedmineVisible = true;
        [ObservableProperty] private bool _railStorageVisible = true;
        [ObservableProperty] private bool _railLockVisible = true;
        [ObservableProperty] private bool _railDevRequestVisible = false;
        [ObservableProperty] private bool _railProjectArchiveVisible = true;
        [ObservableProperty] private bool _railStickyNoteVisible = true;
        [ObservableProperty] private bool _railTimerPanelVisible = true;
        [ObservableProperty] private bool _railToolboxVisible = true;
        [ObservableProperty] private bool _railMarkdownVisible = true;

        /// <summary>
        /// MemoryText also depends on CPU, so every reading that feeds it must list it here or the
        /// bound text stays stale.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(MemoryText))]
        [NotifyPropertyChangedFor(nameof(CpuUsageBrush))]
        private float _cpuPercent;

        /// <summary>
        /// Used and total memory both feed MemoryText and MemUsageBrush, so a change to either
        /// refreshes both.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(MemoryText))]
        [NotifyPropertyChangedFor(nameof(MemUsageBrush))]
        private float _memoryUsedMb;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(MemoryText))]
        [NotifyPropertyChangedFor(nameof(MemUsageBrush))]
        private float _memoryTotalMb;

        [ObservableProperty] private int _devRequestUncheckedCount;
        [ObservableProperty] private bool _isGlobalSearchOpen;
        [ObservableProperty] private bool _isFavoritesMode;
        [ObservableProperty] private bool _showUnreadBadge;
        [ObservableProperty] private bool _useRoomTab = true;
        [ObservableProperty] private bool _showThreadTabLocation;
        [ObservableProperty] private bool _isTrashMode;
        [ObservableProperty] private bool _isSelectionMode;

        [ObservableProperty] private TrashItem? _selectedTrashItem;
        [ObservableProperty] private string _trashSearchKeyword = string.Empty;
        /// <summary>
        /// Starts at this literal label, so code matching on it must use identical text.
        /// </summary>
        [ObservableProperty] private string _trashFilterType = "すべて";

        [ObservableProperty] private bool _hasUpdate;
        [ObservableProperty] private string _newVersion = string.Empty;
        [ObservableProperty] private string _updateNotes = string.Empty;
        /// <summary>
        /// A plain List raises no change on Add or Remove; only assigning a new list updates
        /// bindings.
        /// </summary>
        [ObservableProperty] private System.Collections.Generic.List<string> _updateNoteLines = new();
        [ObservableProperty] private bool _showUpdatePopup;
        [ObservableProperty] private bool _isUpdating;
        [ObservableProperty] private bool _isUrgentUpdate;
        [ObservableProperty] private double _downloadProgress;
        [ObservableProperty] private MemoMessage? _pinnedMessage;
        [ObservableProperty] private bool _isTester;
    }
}
