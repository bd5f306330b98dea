/*
 * Creates per-screen slideshow pipelines that all share one GPU device host and one composite
 * photo provider. Both are made lazily by the first CreatePipeline call, under one lock. The
 * host's device-lost and recovered events are re-raised from the factory. Budget, health,
 * recovery, adapter and cache-stat queries read the host reference under the lock and then call it
 * outside, each falling back when no host exists or it is disposed. Dispose detaches the host,
 * unsubscribes from it and disposes it once.
 */
using System.Collections.Generic;
using System.Threading;
using SyveTor.App.Rendering;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;
using SyveTor.Core.Licensing;
using SyveTor.Core.Media;
using SyveTor.Core.Media.Online;

namespace SyveTor.App.Core;

/// <summary>WPF/Win32 的默认幻灯片实现（D3D11 + <see cref="SlideWindow"/>）。</summary>
internal sealed class WpfD3D11ScreenPipelineFactory : IScreenPipelineFactory
{
    private readonly Action<Action> _uiDispatcher;
    private readonly OnlineGalleryService? _onlineGalleryService;
    private readonly Func<OnlineGalleryGlobalConfig>? _onlineGlobalConfigAccessor;
    private readonly LicenseManager? _licenseManager;
    /// <summary>
    /// Guards the lazy creation and the reads of _gpuHost and _compositeProvider.
    /// </summary>
    private readonly Lock _syncLock = new();
    private GpuDeviceHost? _gpuHost;
    private IPhotoProvider? _compositeProvider;
    private int _disposed;

    public WpfD3D11ScreenPipelineFactory(
        Action<Action> uiDispatcher,
        OnlineGalleryService? onlineGalleryService = null,
        Func<OnlineGalleryGlobalConfig>? onlineGlobalConfigAccessor = null,
        LicenseManager? licenseManager = null)
    {
        _uiDispatcher = uiDispatcher;
        _onlineGalleryService = onlineGalleryService;
        _onlineGlobalConfigAccessor = onlineGlobalConfigAccessor;
        _licenseManager = licenseManager;
    }

    /// <inheritdoc />
    public event EventHandler<DeviceLostEventArgs>? DeviceLost;

    /// <inheritdoc />
    public event EventHandler<GpuDeviceRecoveryEventArgs>? DeviceRecovered;

    /// <inheritdoc />
    public IScreenPipeline CreatePipeline(
        ScreenInfo screen,
        ScreenConfig screenConfig,
        GlobalConfig globalConfig,
        ScreenPipelineCallbacks callbacks)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        // Only the first call's VRAM budget is used when the host is created; later budgets arrive
        // through UpdateVramBudgetMb.
        GpuDeviceHost gpuHost = EnsureSharedHost(globalConfig.VramBudgetMb);
        IPhotoProvider photoProvider = EnsurePhotoProvider(gpuHost);

        // The lookup returns a file's attribution text from the online gallery's disk cache, or
        // null when that path has no cache entry. Without a gallery service no lookup is passed at
        // all.
        Func<string, string?>? onlineAttributionLookup = _onlineGalleryService != null
            ? path => _onlineGalleryService.DiskCache.TryGetByFilePath(path)?.AttributionText
            : null;

        // When the config has no online gallery section, attribution stays visible.
        bool showOnlineAttribution = globalConfig.OnlineGallery?.ShowAttributionOverlay ?? true;

        return new WpfD3D11ScreenPipeline(
            screen,
            screenConfig,
            globalConfig.MaxDecodeDimension,
            gpuHost.Device,
            gpuHost.ImageLoader,
            gpuHost.TextureCache,
            photoProvider,
            callbacks,
            _uiDispatcher,
            onlineAttributionLookup,
            showOnlineAttribution);
    }

    /// <summary>
    /// Combines the host's folder provider with an online provider, which exists only when a
    /// gallery service was given. Without a config accessor, each request gets a new default
    /// OnlineGalleryGlobalConfig.
    /// </summary>
    private IPhotoProvider EnsurePhotoProvider(GpuDeviceHost host)
    {
        lock (_syncLock)
        {
            if (_compositeProvider != null)
            {
                return _compositeProvider;
            }

            OnlineGalleryProvider? onlineProvider = _onlineGalleryService != null
                ? new OnlineGalleryProvider(_onlineGalleryService,
                    _onlineGlobalConfigAccessor ?? (() => new OnlineGalleryGlobalConfig()),
                    _licenseManager,
                    null)
                : null;

            _compositeProvider = new CompositePhotoProvider(host.FolderProvider, onlineProvider, _licenseManager);
            return _compositeProvider;
        }
    }

    /// <inheritdoc />
    public void UpdateVramBudgetMb(int budgetMb)
    {
        // The host is read under the lock and used outside it, so a slow host call never blocks
        // pipeline creation; the methods below follow the same pattern.
        GpuDeviceHost? gpuHost;
        lock (_syncLock)
        {
            gpuHost = _gpuHost;
        }

        if (gpuHost != null && !gpuHost.IsDisposed)
        {
            gpuHost.UpdateVramBudgetMb(budgetMb);
        }
    }

    /// <inheritdoc />
    public bool CheckDeviceHealth()
    {
        GpuDeviceHost? gpuHost;
        lock (_syncLock)
        {
            gpuHost = _gpuHost;
        }

        // Reports healthy when there is no live host to check, so a missing device is not treated
        // as lost.
        return gpuHost == null || gpuHost.IsDisposed || gpuHost.CheckDeviceHealth(out _);
    }

    /// <inheritdoc />
    public bool TryRecoverDevice(IReadOnlyList<IScreenPipeline> activePipelines)
    {
        GpuDeviceHost? gpuHost;
        lock (_syncLock)
        {
            gpuHost = _gpuHost;
        }

        if (gpuHost == null || gpuHost.IsDisposed)
        {
            return false;
        }

        // Recovery is handed to the host together with the active pipelines and the UI dispatcher;
        // it returns false when there is no live host.
        return gpuHost.Recover(activePipelines, _uiDispatcher);
    }

    /// <inheritdoc />
    public GraphicsAdapterInfo? GetGraphicsAdapterInfo()
    {
        GpuDeviceHost? gpuHost;
        lock (_syncLock)
        {
            gpuHost = _gpuHost;
        }

        // Gives null rather than stale data when the host is missing or disposed; the cache stats
        // below do the same.
        return gpuHost == null || gpuHost.IsDisposed ? null : gpuHost.AdapterInfo;
    }

    /// <inheritdoc />
    public TextureCacheStats? GetTextureCacheStats()
    {
        GpuDeviceHost? gpuHost;
        lock (_syncLock)
        {
            gpuHost = _gpuHost;
        }

        return gpuHost == null || gpuHost.IsDisposed ? null : gpuHost.GetTextureCacheStats();
    }

    /// <summary>
    /// The host is created once and subscribed before it is stored, so its lost and recovered
    /// events are relayed from the start.
    /// </summary>
    private GpuDeviceHost EnsureSharedHost(int vramBudgetMb)
    {
        lock (_syncLock)
        {
            if (_gpuHost != null)
            {
                return _gpuHost;
            }

            var options = new GpuDeviceHostOptions { InitialVramBudgetMb = vramBudgetMb };
            var gpuHost = new GpuDeviceHost(options);
            gpuHost.DeviceLost += OnGpuHostDeviceLost;
            gpuHost.DeviceRecovered += OnGpuHostDeviceRecovered;
            _gpuHost = gpuHost;
            return gpuHost;
        }
    }

    private void OnGpuHostDeviceLost(object? sender, DeviceLostEventArgs e)
    {
        DeviceLost?.Invoke(this, e);
    }

    private void OnGpuHostDeviceRecovered(object? sender, GpuDeviceRecoveryEventArgs e)
    {
        DeviceRecovered?.Invoke(this, e);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Only the first call proceeds. The host field is nulled under the lock so later queries
        // see no host, then the host is unsubscribed and disposed outside the lock.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        GpuDeviceHost? gpuHost;
        lock (_syncLock)
        {
            gpuHost = _gpuHost;
            _gpuHost = null;
        }

        if (gpuHost != null)
        {
            gpuHost.DeviceLost -= OnGpuHostDeviceLost;
            gpuHost.DeviceRecovered -= OnGpuHostDeviceRecovered;
            gpuHost.Dispose();
        }
    }
}
