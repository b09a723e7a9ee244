namespace TalkRemind_WPF.ViewModels
{
    public partial class PerfMonitorViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private readonly TalkRemind_WPF.Services.PerfMonitorService _service;

        [CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute()]
        private float _cpuPercent;

        [CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute()]
        private float _memoryUsedMb;

        [CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute()]
        private float _memoryTotalMb;

        private const int MaxHistory = 60;

        public System.Collections.ObjectModel.ObservableCollection<float> CpuHistory { get; } = new System.Collections.ObjectModel.ObservableCollection<float>();

        public System.Collections.ObjectModel.ObservableCollection<float> MemHistory { get; } = new System.Collections.ObjectModel.ObservableCollection<float>();

        [CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute()]
        private string _lastUpdated = "--";

        public PerfMonitorViewModel()
        {
            this._service = new TalkRemind_WPF.Services.PerfMonitorService();
            // The service is subscribed once for the view model's lifetime. Start and Stop only
            // control sampling.
            this._service.SnapshotUpdated += this.OnSnapshot;
        }

        public void Start()
        {
            this._service.Start();
        }

        public void Stop()
        {
            this._service.Stop();
        }

        /// <summary>
        /// Snapshots may arrive off the UI thread, so updates are marshalled to the dispatcher,
        /// where the bound ObservableCollections must change.
        /// </summary>
        private void OnSnapshot(TalkRemind_WPF.Models.PerfSnapshot snap)
        {
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    this.CpuPercent = snap.CpuPercent;
                    this.MemoryUsedMb = snap.MemoryUsedMb;
                    this.MemoryTotalMb = snap.MemoryTotalMb;
                    this.LastUpdated = snap.CapturedAt.ToString("HH:mm:ss");
                    this.CpuHistory.Add(snap.CpuPercent);
                    this.MemHistory.Add(snap.MemoryUsedMb);
                    // History is capped at 60 samples and the oldest is dropped first. Each
                    // snapshot adds one value, so at most one removal runs per call.
                    while (this.CpuHistory.Count > MaxHistory)
                    {
                        this.CpuHistory.RemoveAt(0);
                    }

                    while (this.MemHistory.Count > MaxHistory)
                    {
                        this.MemHistory.RemoveAt(0);
                    }
                }
            )
            ;
        }
    }
}
