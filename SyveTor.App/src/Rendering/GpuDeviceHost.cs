/*
 * Holds one Direct3D 11 device together with a texture cache, an image loader and a folder
 * provider built on that loader, and replaces the device when it is lost. The constructor builds
 * the device, loader and cache in that order and releases whatever was built if a step throws.
 * Recover detaches each given target, creates a new device with delayed retries, swaps it in under
 * the lock, resets the cache and the targets, then reattaches them, optionally through a UI
 * dispatcher, and reports the outcome through DeviceRecovered. The disposed and recovering flags
 * are integers set atomically, so they can be checked without the lock.
 */
using System.Buffers;
using System.Threading;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Media;
using SharpGen.Runtime;
using Vortice.DXGI;

namespace SyveTor.App.Rendering;

/// <summary>
/// Owns and serialises access to the D3D11 device, root-owned texture cache and WIC loader.
/// </summary>
public sealed class GpuDeviceHost : IDisposable
{
    private readonly GpuDeviceHostOptions _options;
    private readonly Func<D3D11Device> _deviceFactory;
    private readonly WicImageLoader _imageLoader;
    private readonly LocalFolderProvider _folderProvider;
    private readonly TextureCache _textureCache;
    /// <summary>
    /// Guards reads and swaps of _device; the cache, loader and folder provider are readonly and
    /// never replaced, so their getters skip it.
    /// </summary>
    private readonly Lock _syncLock = new();
    private D3D11Device _device;
    private int _recoveryCount;
    /// <summary>
    /// 1 while a Recover call is running; set by compare-exchange so an overlapping call returns
    /// false at once instead of racing.
    /// </summary>
    private int _recovering;
    /// <summary>
    /// Set to 1 once by Dispose and read through Volatile, so any thread sees it without taking the
    /// lock.
    /// </summary>
    private int _disposed;

    public GpuDeviceHost(GpuDeviceHostOptions? options = null)
    {
        _options = options ?? new GpuDeviceHostOptions();
        // Without an injected factory, both the first device and every replacement come from
        // D3D11Device.Create with the configured device options.
        _deviceFactory = _options.DeviceFactory ?? (() => D3D11Device.Create(_options.DeviceOptions));

        // Out-of-range budgets are pulled to the configured bounds rather than rejected;
        // UpdateVramBudgetMb clamps the same way.
        int budgetMb = Math.Clamp(_options.InitialVramBudgetMb, GlobalConfig.MinVramBudgetMb, GlobalConfig.MaxVramBudgetMb);
        D3D11Device? device = null;
        WicImageLoader? imageLoader = null;
        TextureCache? textureCache = null;
        try
        {
            device = _deviceFactory();
            imageLoader = new WicImageLoader();
            textureCache = TextureCache.FromMegabytes(device, budgetMb);

            _device = device;
            _imageLoader = imageLoader;
            _textureCache = textureCache;
            _folderProvider = new LocalFolderProvider(_imageLoader);
            // Subscribed only after every field is assigned, so a forwarded DeviceLost never finds
            // a half-built host.
            _device.DeviceLost += OnActiveDeviceLost;
        }
        catch
        {
            // Partially built resources are released here, then the original exception is rethrown
            // unchanged.
            textureCache?.Dispose();
            device?.Dispose();
            imageLoader?.Dispose();
            throw;
        }
    }

    public event EventHandler<DeviceLostEventArgs>? DeviceLost;
    public event EventHandler<GpuDeviceRecoveryEventArgs>? DeviceRecovered;

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;
    public bool IsRecovering => Volatile.Read(ref _recovering) != 0;
    public int RecoveryCount => Volatile.Read(ref _recoveryCount);
    /// <summary>
    /// Read from the cache, which Recover resets with each replacement device.
    /// </summary>
    public long DeviceGeneration => _textureCache.DeviceGeneration;

    public D3D11Device Device
    {
        get
        {
            // Taken so the read cannot interleave with the swap in Recover or the final read in
            // Dispose.
            using var scope = _syncLock.EnterScope();
            ThrowIfDisposed();
            return _device;
        }
    }

    public TextureCache TextureCache
    {
        get
        {
            ThrowIfDisposed();
            return _textureCache;
        }
    }

    public WicImageLoader ImageLoader
    {
        get
        {
            ThrowIfDisposed();
            return _imageLoader;
        }
    }

    public LocalFolderProvider FolderProvider
    {
        get
        {
            ThrowIfDisposed();
            return _folderProvider;
        }
    }

    /// <summary>
    /// Goes through Device, so it takes the lock and throws once the host is disposed.
    /// </summary>
    public GraphicsAdapterInfo AdapterInfo => Device.AdapterInfo;

    public TextureCacheStats GetTextureCacheStats()
    {
        ThrowIfDisposed();
        return _textureCache.GetStats();
    }

    public void UpdateVramBudgetMb(int budgetMb)
    {
        // Ignored after disposal instead of throwing.
        if (IsDisposed)
        {
            return;
        }

        int clampedMb = Math.Clamp(budgetMb, GlobalConfig.MinVramBudgetMb, GlobalConfig.MaxVramBudgetMb);
        _textureCache.UpdateBudgetMb(clampedMb);
    }

    /// <summary>
    /// Returns false with Result.Ok when the host is disposed, false with DeviceRemoved when the
    /// current device is already disposed, otherwise the device's own check result.
    /// </summary>
    public bool CheckDeviceHealth(out Result removedReason)
    {
        D3D11Device device;
        using (_syncLock.EnterScope())
        {
            if (IsDisposed)
            {
                removedReason = Result.Ok;
                return false;
            }

            // Copied under the lock but checked outside it, so a slow health query does not block
            // the Device getter or a swap.
            device = _device;
        }

        if (device.IsDisposed)
        {
            removedReason = ResultCode.DeviceRemoved;
            return false;
        }

        return device.CheckDeviceHealth(out removedReason);
    }

    /// <summary>
    /// Creates a replacement device and resets attached presenters.
    /// </summary>
    public bool Recover(
        IReadOnlyList<IGpuRecoverableTarget> targets,
        Action<Action>? uiDispatcher = null)
    {
        ArgumentNullException.ThrowIfNull(targets);
        // A concurrent call or one after disposal returns false without touching any target.
        if (IsDisposed || Interlocked.CompareExchange(ref _recovering, 1, 0) != 0)
        {
            return false;
        }

        D3D11Device? oldDevice = null;
        D3D11Device? replacement = null;
        int attemptsUsed = 0;
        try
        {
            // Checked again because Dispose may have run between the first check and taking the
            // flag.
            if (IsDisposed)
            {
                return false;
            }

            // Every target is detached before the new device is created; one that throws is
            // skipped and the rest still detach.
            foreach (var target in targets)
            {
                try { target.DetachForDeviceReset(); } catch { }
            }

            replacement = CreateReplacementDeviceWithRetry(out attemptsUsed, out Exception? deviceCreateError);
            // On failure the old device stays in place and the event carries the last creation
            // error and the number of attempts.
            if (replacement is null || IsDisposed)
            {
                replacement?.Dispose();
                var failed = new GpuDeviceRecoveryEventArgs(
                    succeeded: false,
                    recoveryCount: RecoveryCount,
                    deviceGeneration: _textureCache.DeviceGeneration,
                    recoveredTargetCount: 0,
                    attemptsUsed: attemptsUsed,
                    adapterInfo: null,
                    error: deviceCreateError);
                DeviceRecovered?.Invoke(this, failed);
                return false;
            }

            using (_syncLock.EnterScope())
            {
                // Dispose may have run during the retries, so the replacement is released here
                // rather than installed.
                if (IsDisposed)
                {
                    replacement.Dispose();
                    return false;
                }

                oldDevice = _device;
                // Handlers move to the replacement so DeviceLost is forwarded only for the current
                // device.
                oldDevice.DeviceLost -= OnActiveDeviceLost;
                _device = replacement;
                replacement.DeviceLost += OnActiveDeviceLost;
            }

            // Reset before the targets, so the cache already holds the new device when each target
            // is reset.
            _textureCache.Reset(replacement);

            // Only targets whose reset did not throw are reattached.
            var resetTargets = new List<IGpuRecoverableTarget>(targets.Count);
            foreach (var target in targets)
            {
                if (IsDisposed)
                {
                    break;
                }

                try
                {
                    target.ResetForNewDevice(replacement);
                    resetTargets.Add(target);
                }
                catch
                {
                }
            }

            int recoveredCount = 0;
            // Counts targets that were both reset and reattached without throwing.
            var reattach = () =>
            {
                foreach (var target in resetTargets)
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    try
                    {
                        target.ReattachAfterDeviceReset();
                        recoveredCount++;
                    }
                    catch
                    {
                    }
                }
            };

            if (uiDispatcher is not null)
            {
                // The dispatcher decides which thread runs the reattach step; without one it runs
                // on the calling thread.
                uiDispatcher(reattach);
            }
            else
            {
                reattach();
            }

            // Counted for every completed swap, even if some targets failed to reset or reattach.
            int recoveryCount = Interlocked.Increment(ref _recoveryCount);
            var recovered = new GpuDeviceRecoveryEventArgs(
                succeeded: true,
                recoveryCount,
                _textureCache.DeviceGeneration,
                recoveredCount,
                attemptsUsed,
                replacement.AdapterInfo,
                error: null);
            DeviceRecovered?.Invoke(this, recovered);
            return true;
        }
        finally
        {
            // The old device is released only after the swap and after targets moved off it; the
            // reference check keeps the device now in use alive.
            if (oldDevice is not null && !ReferenceEquals(oldDevice, replacement))
            {
                try { oldDevice.Dispose(); } catch { }
            }

            // Cleared on every exit path so the next Recover can start.
            Interlocked.Exchange(ref _recovering, 0);
        }
    }

    private D3D11Device? CreateReplacementDeviceWithRetry(out int attemptsUsed, out Exception? lastError)
    {
        // At least one attempt is made, and a negative delay counts as no delay.
        int maxAttempts = Math.Max(1, _options.MaxRecoveryAttempts);
        TimeSpan delay = _options.InitialRetryDelay < TimeSpan.Zero
            ? TimeSpan.Zero
            : _options.InitialRetryDelay;
        lastError = null;
        attemptsUsed = 0;

        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            if (IsDisposed)
            {
                return null;
            }

            attemptsUsed = attempt;
            try
            {
                return _deviceFactory();
            }
            catch (Exception ex)
            {
                lastError = ex;
                if (attempt < maxAttempts && delay > TimeSpan.Zero)
                {
                    // Blocks the calling thread with a linearly growing wait: with a 100 ms
                    // initial delay and 3 attempts it sleeps 100 ms after the first failure, 200
                    // ms after the second, and not after the last.
                    Thread.Sleep(TimeSpan.FromTicks(delay.Ticks * attempt));
                }
            }
        }

        return null;
    }

    private void OnActiveDeviceLost(object? sender, DeviceLostEventArgs e)
    {
        if (IsDisposed)
        {
            return;
        }

        // Re-raised with the host as sender so subscribers need not track which device is current.
        DeviceLost?.Invoke(this, e);
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(IsDisposed, this);

    public void Dispose()
    {
        // Only the first call proceeds; later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        D3D11Device device;
        using (_syncLock.EnterScope())
        {
            device = _device;
            device.DeviceLost -= OnActiveDeviceLost;
        }

        // The cache is released before the device it was built on, then the loader.
        _textureCache.Dispose();
        device.Dispose();
        _imageLoader.Dispose();
    }
}
