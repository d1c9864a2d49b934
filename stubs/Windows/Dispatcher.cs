// Stand-in for the Windows App SDK's dispatcher queue under MAUI: work dispatched to the "UI" thread
// waits in a queue until that thread pumps it; delays and timers run on kept System.Threading.Timers
// and queue their work when they are due. It is also the UI thread's SynchronizationContext, so
// awaits in page code come back to the UI thread as they do on Windows.
using System.Collections.Concurrent;

namespace WindowsHost;

public sealed class UiDispatcher : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly ConcurrentDictionary<Timer, byte> _delays = new();
    private readonly Thread _thread = Thread.CurrentThread;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public IDispatcher? GetForCurrentThread() => this;

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Timer? timer = null;
        timer = new Timer(_ =>
        {
            _delays.TryRemove(timer!, out byte _);
            Dispatch(action);
        });
        _delays[timer] = 0;
        timer.Change(delay, Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiDispatcherTimer(this);

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

    /// <summary>Runs queued work on this thread until done() holds or the timeout passes.</summary>
    public bool RunUntil(Func<bool> done, TimeSpan timeout)
    {
        var deadline = timeout == Timeout.InfiniteTimeSpan ? DateTime.MaxValue : DateTime.UtcNow + timeout;
        while (!done())
        {
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero)
                return false;
            if (_queue.TryTake(out var action, left < TimeSpan.FromMilliseconds(50) ? left : TimeSpan.FromMilliseconds(50)))
                action();
        }
        return true;
    }

    private sealed class UiDispatcherTimer : IDispatcherTimer
    {
        private readonly UiDispatcher _dispatcher;
        private Timer? _timer;

        public UiDispatcherTimer(UiDispatcher dispatcher) => _dispatcher = dispatcher;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;

        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            var timer = new Timer(_ => _dispatcher.Dispatch(OnTick));
            _timer = timer;
            timer.Change(Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick()
        {
            if (_timer is null)
                return;
            if (!IsRepeating)
                Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
