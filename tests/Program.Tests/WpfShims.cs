// Compile stand-ins for the few WPF-side types that the linked files name (MultiTimerService, ClipboardHistoryService:
// the application, its dispatcher and a timer). There is no WPF on the test machine: Application.Current stays null
// unless a test sets it, the dispatcher runs work inline and the timer ticks on a thread-pool timer.
namespace System.Windows
{
    public enum Visibility { Visible, Hidden, Collapsed }

    public class Application
    {
        public static Application? Current { get; set; }
        public Threading.Dispatcher Dispatcher { get; } = new();
    }
}

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        public void Invoke(Action work) => work();
        public DispatcherOperation InvokeAsync(Action work) { work(); return new DispatcherOperation(); }
    }

    public sealed class DispatcherOperation
    {
        public Task Task => Task.CompletedTask;
        public System.Runtime.CompilerServices.TaskAwaiter GetAwaiter() => Task.GetAwaiter();
    }

    public sealed class DispatcherTimer
    {
        private Timer? _timer;
        public TimeSpan Interval { get; set; }
        public event EventHandler? Tick;
        public void Start() => _timer ??= new Timer(_ => Tick?.Invoke(this, EventArgs.Empty), null, Interval, Interval);
        public void Stop() { _timer?.Dispose(); _timer = null; }
    }
}

namespace TalkRemind_WPF
{
    public class App : System.Windows.Application
    {
        public Services.SupabaseService? Supabase { get; set; }
    }
}
