/*
 * Runs a caller-supplied tick callback repeatedly on a dedicated background thread and paces the
 * calls by the RenderTickOutcome each tick returns. The outcome either runs the next tick at once,
 * waits a set delay, or sleeps until woken. RequestFrame, Resume and Stop wake the thread through
 * two wait handles, while the pause, wake and clock-reset flags are shared through Volatile and
 * Interlocked. Start must come before ticks run, and Dispose stops the thread before it frees the
 * handles.
 */
using System.Diagnostics;
using System.Threading;

namespace SyveTor.App.Rendering;

public readonly record struct RenderTickOutcome(RenderScheduleMode Mode, TimeSpan NextDelay, bool DidRenderFrame)
{
    public static RenderTickOutcome ContinueImmediately(bool didRenderFrame = true)
    {
        return new RenderTickOutcome(RenderScheduleMode.ActiveAnimation, TimeSpan.Zero, didRenderFrame);
    }

    /// <summary>
    /// Negative delays are clamped to zero, so RunLoop then falls back to ActiveFallbackInterval.
    /// </summary>
    public static RenderTickOutcome ContinueAfter(TimeSpan pacingDelay, bool didRenderFrame = true)
    {
        return new RenderTickOutcome(
            RenderScheduleMode.ActiveAnimation,
            pacingDelay > TimeSpan.Zero ? pacingDelay : TimeSpan.Zero,
            didRenderFrame);
    }

    public static RenderTickOutcome WaitFor(TimeSpan delay, bool didRenderFrame = false)
    {
        // A non-positive delay becomes ActiveAnimation with zero delay, for example
        // WaitFor(TimeSpan.Zero) ticks again at once or after ActiveFallbackInterval, never
        // WaitForDuration with a zero wait.
        if (delay <= TimeSpan.Zero)
        {
            return ContinueImmediately(didRenderFrame);
        }

        return new RenderTickOutcome(RenderScheduleMode.WaitForDuration, delay, didRenderFrame);
    }

    public static RenderTickOutcome SleepIndefinitely(bool didRenderFrame = false)
    {
        // RunLoop ignores NextDelay in this mode and waits only on the stop and wake handles.
        return new RenderTickOutcome(RenderScheduleMode.WaitIndefinitely, Timeout.InfiniteTimeSpan, didRenderFrame);
    }
}

public sealed class RenderLoop : IDisposable
{
    private static readonly TimeSpan ErrorRetryInterval = TimeSpan.FromMilliseconds(16);

    private readonly Func<RenderTickContext, RenderTickOutcome> _tickCallback;
    private readonly string _threadName;
    private readonly Lock _lifecycleLock = new();
    /// <summary>
    /// Auto-reset, so a wake signalled while a tick is running stays set and makes the next wait
    /// return at once instead of being lost.
    /// </summary>
    private readonly AutoResetEvent _wakeEvent = new(false);
    private readonly ManualResetEventSlim _stopEvent = new(false);

    private Thread? _workerThread;
    private long _tickCount;
    private long _renderedFrameCount;
    private long _wakeCount;
    private int _isRunning;
    private int _isPaused;
    /// <summary>
    /// Set by RequestFrame and cleared by the exchange at the top of each loop pass, so one request
    /// forces one tick even while paused.
    /// </summary>
    private int _explicitWakePending;
    /// <summary>
    /// When set, the next tick reports zero elapsed time instead of time that includes a pause or
    /// the gap before Start.
    /// </summary>
    private int _resetClockPending;
    private int _disposed;

    public RenderLoop(
        Func<RenderTickContext, RenderTickOutcome> tickCallback,
        string threadName = "SyveTor.RenderLoop")
    {
        ArgumentNullException.ThrowIfNull(tickCallback);
        _tickCallback = tickCallback;
        _threadName = string.IsNullOrWhiteSpace(threadName) ? "SyveTor.RenderLoop" : threadName;
    }

    /// <summary>
    /// Used only when an ActiveAnimation outcome has no positive delay; at zero the loop ticks
    /// back-to-back with no wait.
    /// </summary>
    public TimeSpan ActiveFallbackInterval { get; set; } = TimeSpan.Zero;

    public event EventHandler<Exception>? UnhandledError;

    public bool IsRunning => Volatile.Read(ref _isRunning) != 0;

    public bool IsPaused => Volatile.Read(ref _isPaused) != 0;

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    public long TickCount => Volatile.Read(ref _tickCount);

    public long RenderedFrameCount => Volatile.Read(ref _renderedFrameCount);

    public long WakeCount => Volatile.Read(ref _wakeCount);

    public void Start()
    {
        ThrowIfDisposed();

        using var scope = _lifecycleLock.EnterScope();
        // Checked again under the lock because Dispose may have run between the first check and
        // taking the lock.
        ThrowIfDisposed();
        // A second Start while a thread exists does nothing.
        if (_workerThread != null)
        {
            return;
        }

        _stopEvent.Reset();
        Volatile.Write(ref _isRunning, 1);
        Volatile.Write(ref _resetClockPending, 1);

        var thread = new Thread(RunLoop)
        {
            Name = _threadName,
            IsBackground = true
        };
        _workerThread = thread;
        thread.Start();
    }

    public void RequestFrame()
    {
        if (IsDisposed)
        {
            return;
        }

        Interlocked.Increment(ref _wakeCount);
        Volatile.Write(ref _explicitWakePending, 1);
        try
        {
            _wakeEvent.Set();
        }
        catch (ObjectDisposedException)
        {
            // Shutdown can dispose the wake handle around a late request.
        }
    }

    public void Pause()
    {
        ThrowIfDisposed();
        Volatile.Write(ref _isPaused, 1);
    }

    public void Resume()
    {
        ThrowIfDisposed();
        Volatile.Write(ref _isPaused, 0);
        Volatile.Write(ref _resetClockPending, 1);
        // The forced wake makes a paused worker run a tick now, and the clock reset keeps the
        // pause out of that tick's elapsed time.
        RequestFrame();
    }

    public void Stop(TimeSpan? joinTimeout = null)
    {
        Thread? thread;
        using (_lifecycleLock.EnterScope())
        {
            thread = _workerThread;
            if (thread == null)
            {
                Volatile.Write(ref _isRunning, 0);
                return;
            }

            _stopEvent.Set();
            try
            {
                _wakeEvent.Set();
            }
            catch (ObjectDisposedException)
            {
                // Dispose wins if it races with shutdown.
            }
        }

        // Joining from the worker thread itself would wait on its own exit forever, so that case
        // skips the join.
        if (!ReferenceEquals(Thread.CurrentThread, thread))
        {
            // The join runs outside the lock, so the lock is held only briefly.
            thread.Join(joinTimeout ?? TimeSpan.FromSeconds(5));
        }

        using (_lifecycleLock.EnterScope())
        {
            // Clears the field only if it still holds the joined thread, so a thread from a later
            // Start is kept.
            if (ReferenceEquals(_workerThread, thread))
            {
                _workerThread = null;
            }

            Volatile.Write(ref _isRunning, 0);
        }
    }

    private void RunLoop()
    {
        // Stop is index 0, and WaitAny reports the lowest signalled index, so a return of 0 always
        // means stop even when a wake is also pending.
        var wakeHandles = new WaitHandle[] { _stopEvent.WaitHandle, _wakeEvent };
        var lastTimestamp = Stopwatch.GetTimestamp();

        try
        {
            while (!_stopEvent.IsSet)
            {
                var explicitWake = Interlocked.Exchange(ref _explicitWakePending, 0) != 0;

                // While paused, the loop blocks with no timeout unless a RequestFrame is pending;
                // that request runs exactly one tick.
                if (Volatile.Read(ref _isPaused) != 0 && !explicitWake)
                {
                    if (WaitHandle.WaitAny(wakeHandles) == 0)
                    {
                        break;
                    }
                    if (_stopEvent.IsSet)
                    {
                        return;
                    }
                    lastTimestamp = Stopwatch.GetTimestamp();
                    continue;
                }

                var now = Stopwatch.GetTimestamp();
                // Example: 20 ms since the last tick gives elapsed 20 ms, but right after Start or
                // Resume it gives zero.
                var elapsed = Interlocked.Exchange(ref _resetClockPending, 0) == 0
                    ? Stopwatch.GetElapsedTime(lastTimestamp, now)
                    : TimeSpan.Zero;
                lastTimestamp = now;

                var tickNumber = Interlocked.Increment(ref _tickCount);
                RenderTickOutcome outcome;
                try
                {
                    outcome = _tickCallback(new RenderTickContext(elapsed, tickNumber, explicitWake));
                }
                catch (Exception exception)
                {
                    // Handlers run on the worker thread; the failed tick counts as no frame and
                    // the next try comes after ErrorRetryInterval.
                    UnhandledError?.Invoke(this, exception);
                    outcome = RenderTickOutcome.WaitFor(ErrorRetryInterval);
                }

                if (outcome.DidRenderFrame)
                {
                    Interlocked.Increment(ref _renderedFrameCount);
                }

                if (_stopEvent.IsSet)
                {
                    return;
                }

                // Pause requested during the tick overrides the outcome's schedule until a wake or
                // stop arrives.
                if (Volatile.Read(ref _isPaused) != 0)
                {
                    if (WaitHandle.WaitAny(wakeHandles) == 0)
                    {
                        break;
                    }
                    if (_stopEvent.IsSet)
                    {
                        return;
                    }
                    lastTimestamp = Stopwatch.GetTimestamp();
                    continue;
                }

                switch (outcome.Mode)
                {
                    case RenderScheduleMode.WaitIndefinitely:
                        if (WaitHandle.WaitAny(wakeHandles) == 0)
                        {
                            return;
                        }
                        break;
                    case RenderScheduleMode.WaitForDuration:
                        {
                            var timeout = ToSafeTimeoutMilliseconds(outcome.NextDelay);
                            // A zero timeout skips the wait and ticks again at once.
                            if (timeout > 0 && WaitHandle.WaitAny(wakeHandles, timeout) == 0)
                            {
                                return;
                            }
                            break;
                        }
                    case RenderScheduleMode.ActiveAnimation:
                    default:
                        {
                            var delay = outcome.NextDelay > TimeSpan.Zero
                                ? outcome.NextDelay
                                : ActiveFallbackInterval;
                            var timeout = ToSafeTimeoutMilliseconds(delay);
                            if (timeout > 0 && WaitHandle.WaitAny(wakeHandles, timeout) == 0)
                            {
                                return;
                            }
                            break;
                        }
                }
            }
        }
        finally
        {
            Volatile.Write(ref _isRunning, 0);
        }
    }

    private static int ToSafeTimeoutMilliseconds(TimeSpan delay)
    {
        // Checked before the non-positive case because InfiniteTimeSpan is negative and would
        // otherwise become zero.
        if (delay == Timeout.InfiniteTimeSpan)
        {
            return Timeout.Infinite;
        }

        if (delay <= TimeSpan.Zero)
        {
            return 0;
        }

        // Rounds up so short waits are not cut, for example 16.2 ms gives 17 and 0.3 ms gives 1.
        var milliseconds = Math.Ceiling(delay.TotalMilliseconds);
        if (milliseconds >= int.MaxValue - 1)
        {
            return int.MaxValue - 1;
        }

        return Math.Max(1, (int)milliseconds);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
    }

    public void Dispose()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // The worker is stopped before the handles it waits on are disposed.
        Stop();
        _wakeEvent.Dispose();
        _stopEvent.Dispose();
    }
}
