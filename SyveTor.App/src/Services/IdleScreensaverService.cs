using SyveTor.App.Core;
using SyveTor.Core.Config.Models;

namespace SyveTor.App.Services;

/// <summary>
/// Polls the user's idle time and raises IdleThresholdReached once per idle period when it passes
/// the configured minutes. The poll interval adapts: it shrinks as the threshold nears and stays
/// between the min and max intervals. State is guarded by _sync.
/// </summary>
public sealed class IdleScreensaverService : IDisposable
{
    public static readonly TimeSpan DefaultMinPollInterval = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan DefaultMaxPollInterval = TimeSpan.FromSeconds(30);

    private readonly Lock _sync = new();
    private readonly AppStateManager _stateManager;
    private readonly IUserIdleTimeProvider _idleTimeProvider;
    private readonly Func<bool> _isLocked;
    private readonly TimeSpan _minPollInterval;
    private readonly TimeSpan _maxPollInterval;
    private readonly Timer? _timer;

    private bool _enabled;
    private TimeSpan _threshold = TimeSpan.FromMinutes(GlobalConfig.DefaultIdleScreensaverMinutes);
    /// <summary>
    /// Set when the event is raised; cleared once the idle time drops below the threshold again,
    /// which starts a new idle period.
    /// </summary>
    private bool _raisedForCurrentPeriod;
    private bool _started;
    private int _disposed;

    public event EventHandler? IdleThresholdReached;

    /// <param name="idleTimeProvider">Null reads GetLastInputInfo.</param>
    /// <param name="isLocked">While it returns true no event is raised.</param>
    /// <param name="enableTimer">False creates no timer; polls then run only through <see cref="Poll"/>.</param>
    public IdleScreensaverService(
        AppStateManager stateManager,
        IUserIdleTimeProvider? idleTimeProvider,
        Func<bool> isLocked,
        TimeSpan? minPollInterval = null,
        TimeSpan? maxPollInterval = null,
        bool enableTimer = true)
    {
        _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
        _idleTimeProvider = idleTimeProvider ?? LastInputIdleTimeProvider.Shared;
        _isLocked = isLocked ?? throw new ArgumentNullException(nameof(isLocked));
        _minPollInterval = minPollInterval ?? DefaultMinPollInterval;
        _maxPollInterval = maxPollInterval ?? DefaultMaxPollInterval;

        if (enableTimer)
        {
            _timer = new Timer(OnTimerElapsed, state: null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
    }

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>
    /// The timeout is clamped to 1–240 minutes, the range of the Windows screensaver timeout.
    /// A running service polls again at once with the new settings.
    /// </summary>
    public void Configure(bool enabled, int minutes)
    {
        bool reschedule;
        using (_sync.EnterScope())
        {
            if (IsDisposed)
            {
                return;
            }

            _enabled = enabled;
            _threshold = TimeSpan.FromMinutes(Math.Clamp(minutes, GlobalConfig.MinIdleScreensaverMinutes, GlobalConfig.MaxIdleScreensaverMinutes));
            _raisedForCurrentPeriod = false;
            reschedule = _started;
        }

        if (reschedule)
        {
            Schedule(_minPollInterval);
        }
    }

    public void Start()
    {
        using (_sync.EnterScope())
        {
            if (IsDisposed || _started)
            {
                return;
            }

            _started = true;
        }

        Schedule(_minPollInterval);
    }

    /// <summary>
    /// Takes one idle sample, raises the event when due and returns the delay until the next poll.
    /// </summary>
    internal TimeSpan Poll()
    {
        if (IsDisposed)
        {
            return Timeout.InfiniteTimeSpan;
        }

        var sample = _idleTimeProvider.GetUserIdleSample();
        bool raise = false;
        TimeSpan nextPoll;
        using (_sync.EnterScope())
        {
            if (!_enabled || !sample.IsAvailable)
            {
                return _maxPollInterval;
            }

            if (sample.IdleTime < _threshold)
            {
                _raisedForCurrentPeriod = false;
                // Wakes when the threshold would be reached if no input arrives meanwhile.
                nextPoll = Clamp(_threshold - sample.IdleTime);
            }
            else
            {
                nextPoll = _maxPollInterval;
                // A locked session or a running screensaver is not marked raised, so the event can
                // still come later in the same idle period.
                if (!_raisedForCurrentPeriod
                    && _stateManager.Mode != AppPlaybackMode.Screensaver
                    && !_isLocked())
                {
                    _raisedForCurrentPeriod = true;
                    raise = true;
                }
            }
        }

        if (raise)
        {
            IdleThresholdReached?.Invoke(this, EventArgs.Empty);
        }

        return nextPoll;
    }

    private TimeSpan Clamp(TimeSpan delay)
    {
        if (delay < _minPollInterval)
        {
            return _minPollInterval;
        }

        return delay > _maxPollInterval ? _maxPollInterval : delay;
    }

    private void OnTimerElapsed(object? state)
    {
        TimeSpan next;
        try
        {
            next = Poll();
        }
        catch
        {
            // A failing provider or handler must not stop polling.
            next = _maxPollInterval;
        }

        Schedule(next);
    }

    private void Schedule(TimeSpan dueTime)
    {
        if (_timer is null || IsDisposed)
        {
            return;
        }

        try
        {
            _timer.Change(dueTime, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
            // Dispose won the race with a timer callback.
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _timer?.Dispose();
    }
}
