using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Media;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace SyveTor.App.Rendering;

/// <summary>
/// GPU texture cache backed by Direct3D 11 textures and shader-resource views.
/// Entries are keyed by absolute file path, counted by estimated VRAM usage,
/// and evicted in least-recently-used order. Leases obtained via <see cref="TryAcquire"/> or
/// <see cref="GetOrUpload(DecodedImage,bool)"/> pin the underlying resources; GPU cleanup is deferred until every
/// lease has been disposed even if the entry was evicted in the interim.
/// </summary>
public sealed class TextureCache : IDisposable
{
    /// <summary>Bytes in one MiB as used by the application-facing cache size settings.</summary>
    public const long BytesPerMegabyte = 1024L * 1024L;

    /// <summary>Default VRAM budget for cached GPU textures.</summary>
    public const long DefaultBudgetBytes = GlobalConfig.DefaultVramBudgetMb * BytesPerMegabyte;

    private readonly Lock _syncLock = new();
    /// <summary>
    /// Keys compare case-insensitively, so paths differing only in letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<CacheEntry>> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<CacheEntry> _lruList = new();

    private D3D11Device _device;
    private long _budgetBytes;
    private long _currentVramBytes;
    private long _hitCount;
    private long _missCount;
    private long _evictionCount;
    private long _deviceGeneration;
    private bool _isDeviceLost;
    private int _disposed;

    /// <summary>Creates a cache bound to an existing D3D11 device.</summary>
    /// <param name="device">The device that will own all uploaded textures.</param>
    /// <param name="budgetBytes">
    /// VRAM budget expressed as raw byte counts, e.g. 512 × <see cref="BytesPerMegabyte"/> for 512 MB.
    /// When the total estimated VRAM used by cached textures exceeds this value the least-recently-used
    /// unleased entries are evicted until the total falls below the budget.
    /// </param>
    public TextureCache(D3D11Device device, long budgetBytes = DefaultBudgetBytes)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (budgetBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(budgetBytes),
                "VRAM budget must be positive.");
        }

        _device = device;
        _budgetBytes = budgetBytes;
        // A cache built on a device already known to be lost refuses uploads until Reset is
        // called.
        _isDeviceLost = device.IsDeviceLostDetected;
        _device.DeviceLost += OnDeviceLost;
    }

    /// <summary>
    /// Creates a cache bound to an existing D3D11 device with a budget expressed in megabytes.
    /// Uses <see cref="BytesPerMegabyte"/> as the multiplier (1024 × 1024).
    /// </summary>
    /// <param name="device">The device that will own all uploaded textures.</param>
    /// <param name="budgetMb">VRAM budget in megabytes (default 512 MB).</param>
    public static TextureCache FromMegabytes(D3D11Device device, int budgetMb = GlobalConfig.DefaultVramBudgetMb)
    {
        if (budgetMb <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(budgetMb),
                "VRAM budget in megabytes must be positive.");
        }

        checked
        {
            // For example, 512 MB becomes 512 × 1,048,576 = 536,870,912 bytes.
            return new TextureCache(device, (long)budgetMb * BytesPerMegabyte);
        }
    }

    /// <summary>Configured eviction budget in bytes.</summary>
    public long BudgetBytes
    {
        get
        {
            using Lock.Scope _ = _syncLock.EnterScope();
            return _budgetBytes;
        }
    }

    /// <summary>Current estimated bytes held by cached textures.</summary>
    public long CurrentVramBytes
    {
        get
        {
            using Lock.Scope _ = _syncLock.EnterScope();
            return _currentVramBytes;
        }
    }

    /// <summary>Monotonic generation that advances when the backing GPU device changes or is lost.</summary>
    public long DeviceGeneration
    {
        get
        {
            using Lock.Scope _ = _syncLock.EnterScope();
            return _deviceGeneration;
        }
    }

    /// <summary>True when the underlying D3D11 device is known to be lost and resources are invalid.</summary>
    public bool IsDeviceLost
    {
        get
        {
            using Lock.Scope _ = _syncLock.EnterScope();
            return _isDeviceLost;
        }
    }

    /// <summary>Returns true when <see cref="Dispose"/> has already been called.</summary>
    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>
    /// Returns true when a non-device-lost entry for <paramref name="key"/> is resident on the GPU.
    /// </summary>
    public bool Contains(string key)
    {
        ThrowIfDisposed();
        string normalized = NormalizeKey(key);

        using Lock.Scope _ = _syncLock.EnterScope();
        return !_isDeviceLost && _entries.ContainsKey(normalized);
    }

    /// <summary>
    /// Attempts to acquire a lease on a cached texture. Promotes the entry to most-recently-used and increments
    /// its active lease count. DirectX resources are not disposed while this lease remains alive.
    /// </summary>
    /// <param name="key">The normalized (full) file path used when the texture was uploaded.</param>
    /// <param name="lease">Receives the lease when the entry is present and the device is healthy; otherwise null.</param>
    public bool TryAcquire(string key, [NotNullWhen(true)] out TextureLease? lease)
    {
        ThrowIfDisposed();
        string normalized = NormalizeKey(key);

        using Lock.Scope _ = _syncLock.EnterScope();
        // Checked again under the lock because Dispose may have run since the first check.
        ThrowIfDisposed();

        if (!_isDeviceLost && _entries.TryGetValue(normalized, out LinkedListNode<CacheEntry>? node))
        {
            PromoteToMruLocked(node);
            node.Value.ActiveLeaseCount++;
            _hitCount++;
            lease = new TextureLease(this, node.Value);
            return true;
        }

        // A request while the device is lost also counts as a miss.
        _missCount++;
        lease = null;
        return false;
    }

    /// <summary>
    /// Returns a lease on a cached GPU texture, uploading from <paramref name="decodedImage"/> on a cache miss.
    /// </summary>
    /// <param name="decodedImage">
    /// Decoded BGRA pixel buffer ready for GPU upload.
    /// </param>
    /// <param name="disposeDecodedImage">
    /// When true (default), disposes <paramref name="decodedImage"/> in a finally block regardless of whether the
    /// call succeeds or throws. Set false when the caller retains ownership and will dispose the image separately.
    /// </param>
    public TextureLease GetOrUpload(DecodedImage decodedImage, bool disposeDecodedImage = true)
    {
        ArgumentNullException.ThrowIfNull(decodedImage);

        return GetOrUpload(decodedImage.Metadata.FilePath, decodedImage, disposeDecodedImage);
    }

    /// <summary>
    /// Returns a lease on the cached GPU texture for <paramref name="key"/>, uploading from
    /// <paramref name="decodedImage"/> on a cache miss. The key is normalised to an absolute path before lookup.
    /// </summary>
    /// <param name="key">Absolute file path used as the cache key. Normalised internally; no file-system I/O is performed.</param>
    /// <param name="decodedImage">
    /// Decoded BGRA pixel buffer ready for GPU upload.
    /// </param>
    /// <param name="disposeDecodedImage">
    /// When true (default), disposes <paramref name="decodedImage"/> in a finally block regardless of whether the
    /// call succeeds or throws. Set false when the caller retains ownership and will dispose the image separately.
    /// </param>
    public TextureLease GetOrUpload(string key, DecodedImage decodedImage, bool disposeDecodedImage = true)
    {
        ArgumentNullException.ThrowIfNull(decodedImage);

        try
        {
            ThrowIfDisposed();
            string normalized = NormalizeKey(key);
            D3D11Device device;
            long generation;

            using (Lock.Scope _ = _syncLock.EnterScope())
            {
                ThrowIfDisposed();

                // The device itself is also consulted, so a loss it has detected but this cache
                // has not yet recorded still blocks the upload.
                if (_isDeviceLost || _device.IsDeviceLostDetected)
                {
                    throw new InvalidOperationException(
                        "Cannot upload textures while the underlying D3D11 device is lost. Call Reset(newDevice) first.");
                }

                if (_entries.TryGetValue(normalized, out LinkedListNode<CacheEntry>? cachedNode))
                {
                    PromoteToMruLocked(cachedNode);
                    cachedNode.Value.ActiveLeaseCount++;
                    _hitCount++;
                    return new TextureLease(this, cachedNode.Value);
                }

                device = _device;
                // The generation is captured so the upload can run outside the lock; if Reset or a
                // device loss advances it meanwhile, the result is discarded below rather than
                // cached against a replaced device.
                generation = _deviceGeneration;
            }

            (ID3D11Texture2D texture, ID3D11ShaderResourceView srv, long vramBytes) = UploadToGpu(device, decodedImage);

            List<CacheEntry>? toDispose = null;
            // True whenever the freshly uploaded texture is not stored in the cache; the finally
            // block then releases those GPU resources so they are not left unowned.
            bool discardUpload = false;
            try
            {
                using Lock.Scope _ = _syncLock.EnterScope();
                // Checked without throwing first so discardUpload is set before the exception
                // leaves the lock.
                if (IsDisposed)
                {
                    discardUpload = true;
                    throw new ObjectDisposedException(nameof(TextureCache));
                }

                if (_isDeviceLost || _deviceGeneration != generation)
                {
                    discardUpload = true;
                    throw new InvalidOperationException(
                        "The D3D11 device was lost or reset while uploading the texture.");
                }

                // Another thread raced us to the upload and stored the entry first.
                if (_entries.TryGetValue(normalized, out LinkedListNode<CacheEntry>? existingNode))
                {
                    discardUpload = true;
                    PromoteToMruLocked(existingNode);
                    existingNode.Value.ActiveLeaseCount++;
                    _hitCount++;
                    return new TextureLease(this, existingNode.Value);
                }

                var newEntry = new CacheEntry(
                    normalized,
                    texture,
                    srv,
                    decodedImage.Width,
                    decodedImage.Height,
                    decodedImage.DxgiFormat,
                    vramBytes,
                    decodedImage.Metadata);

                // The new entry starts with one lease before eviction runs, so
                // CollectEvictionsLocked can never evict the texture this call is about to return,
                // even when it alone exceeds the budget.
                newEntry.ActiveLeaseCount = 1;

                LinkedListNode<CacheEntry> newNode = _lruList.AddFirst(newEntry);
                _entries.Add(normalized, newNode);
                _currentVramBytes += vramBytes;
                _missCount++;
                CollectEvictionsLocked(ref toDispose);
                return new TextureLease(this, newEntry);
            }
            finally
            {
                if (discardUpload)
                {
                    srv.Dispose();
                    texture.Dispose();
                }

                // GPU resources are freed after the lock is exited; those entries have already
                // left the maps, so no other thread can lease them.
                DisposeEntries(toDispose);
            }
        }
        finally
        {
            if (disposeDecodedImage)
            {
                decodedImage.Dispose();
            }
        }
    }

    /// <summary>
    /// Removes an entry, decrements VRAM accounting, and disposes the GPU resources when unleased.
    /// </summary>
    /// <returns>True when an entry was removed; otherwise false.</returns>
    public bool Invalidate(string key)
    {
        ThrowIfDisposed();
        string normalized = NormalizeKey(key);
        CacheEntry? toDispose = null;
        bool removed;

        using (Lock.Scope _ = _syncLock.EnterScope())
        {
            ThrowIfDisposed();

            if (!_entries.TryGetValue(normalized, out LinkedListNode<CacheEntry>? node))
            {
                return false;
            }

            removed = true;
            CacheEntry entry = node.Value;
            _entries.Remove(normalized);
            _lruList.Remove(node);
            // The byte count drops now even if the entry is still leased, so CurrentVramBytes can
            // be lower than what the GPU actually holds until those leases end.
            _currentVramBytes -= entry.VramBytes;
            entry.Detached = true;

            if (entry.ActiveLeaseCount == 0)
            {
                toDispose = entry;
            }
        }

        toDispose?.DisposeResources();
        return removed;
    }
    
    /// <summary>Updates the VRAM budget and evicts LRU unleased entries as needed to fit.</summary>
    public void UpdateBudget(long newBudgetBytes)
    {
        ThrowIfDisposed();
        if (newBudgetBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(newBudgetBytes),
                "VRAM budget must be positive.");
        }

        List<CacheEntry>? toDispose = null;
        using (Lock.Scope _ = _syncLock.EnterScope())
        {
            ThrowIfDisposed();
            _budgetBytes = newBudgetBytes;
            CollectEvictionsLocked(ref toDispose);
        }

        DisposeEntries(toDispose);
    }

    /// <summary>
    /// Updates the VRAM budget using megabytes and evicts LRU unleased entries as needed to fit.
    /// </summary>
    public void UpdateBudgetMb(int budgetMb)
    {
        if (budgetMb <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(budgetMb),
                "VRAM budget in megabytes must be positive.");
        }

        checked
        {
            UpdateBudget((long)budgetMb * BytesPerMegabyte);
        }
    }

    /// <summary>Removes all entries and disposes unleased GPU resources.</summary>
    public void Clear()
    {
        ThrowIfDisposed();
        List<CacheEntry>? toDispose = null;

        using (Lock.Scope _ = _syncLock.EnterScope())
        {
            ThrowIfDisposed();
            DetachAllLocked(ref toDispose);
        }

        DisposeEntries(toDispose);
    }

    /// <summary>
    /// Discards all cached textures and switches to <paramref name="newDevice"/>. Call after
    /// <see cref="D3D11Device.DeviceLost"/> fires, or when intentionally rebinding to a replacement device.
    /// </summary>
    public void Reset(D3D11Device newDevice)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(newDevice);
        List<CacheEntry>? toDispose = null;
        D3D11Device? oldDevice = null;

        using (Lock.Scope _ = _syncLock.EnterScope())
        {
            ThrowIfDisposed();
            if (!ReferenceEquals(_device, newDevice))
            {
                oldDevice = _device;
                _device = newDevice;
            }

            // The generation advances even when the same device is passed again, so any upload
            // still in flight against the old state is dropped.
            _deviceGeneration++;
            _isDeviceLost = newDevice.IsDeviceLostDetected;
            DetachAllLocked(ref toDispose);
        }

        // Handlers are swapped only when the device actually changed, so rebinding the same device
        // never subscribes OnDeviceLost twice.
        if (oldDevice is not null)
        {
            oldDevice.DeviceLost -= OnDeviceLost;
            newDevice.DeviceLost += OnDeviceLost;
        }

        DisposeEntries(toDispose);
    }

    /// <summary>Current cache counters and sizing metrics.</summary>
    public TextureCacheStats GetStats()
    {
        using Lock.Scope _ = _syncLock.EnterScope();

        var pinnedEntries = 0;
        // Pinned entries are counted by walking the whole list, so this costs time proportional to
        // the entry count.
        foreach (CacheEntry entry in _lruList)
        {
            if (entry.ActiveLeaseCount > 0)
            {
                pinnedEntries++;
            }
        }

        return new TextureCacheStats(
            _entries.Count,
            pinnedEntries,
            _currentVramBytes,
            _budgetBytes,
            _hitCount,
            _missCount,
            _evictionCount);
    }

    internal void ReleaseLease(CacheEntry entry)
    {
        CacheEntry? toDispose = null;
        List<CacheEntry>? evictionCandidates = null;

        using (Lock.Scope _ = _syncLock.EnterScope())
        {
            // The guard keeps the count from going negative if a release arrives for an entry with
            // no recorded lease.
            if (entry.ActiveLeaseCount > 0)
            {
                entry.ActiveLeaseCount--;
            }

            if (entry.ActiveLeaseCount == 0)
            {
                // An entry that was evicted, invalidated, reset or cleared while leased is only
                // freed here, when its last lease ends.
                if (entry.Detached || IsDisposed)
                {
                    toDispose = entry;
                }
                else if (_currentVramBytes > _budgetBytes)
                {
                    CollectEvictionsLocked(ref evictionCandidates);
                }
            }
        }

        toDispose?.DisposeResources();
        DisposeEntries(evictionCandidates);
    }

    private void OnDeviceLost(object? sender, DeviceLostEventArgs e)
    {
        List<CacheEntry>? toDispose = null;
        using (Lock.Scope _ = _syncLock.EnterScope())
        {
            // Events from a device this cache has already swapped out are ignored, so a late loss
            // on the old device cannot wipe textures made on the new one.
            if (IsDisposed || !ReferenceEquals(sender, _device))
            {
                return;
            }

            _isDeviceLost = true;
            _deviceGeneration++;
            DetachAllLocked(ref toDispose);
        }

        DisposeEntries(toDispose);
    }

    private static (ID3D11Texture2D Texture, ID3D11ShaderResourceView Srv, long VramBytes) UploadToGpu(
        D3D11Device d3dDevice,
        DecodedImage decodedImage)
    {
        ReadOnlyMemory<byte> pixels = decodedImage.Pixels;
        // The estimate assumes 4 bytes per pixel whatever the format, e.g. 1920 × 1080 × 4 =
        // 8,294,400 bytes.
        long vramBytes = (long)decodedImage.Width * decodedImage.Height * 4;
        var description = new Texture2DDescription(
            decodedImage.DxgiFormat,
            (uint)decodedImage.Width,
            (uint)decodedImage.Height,
            arraySize: 1,
            mipLevels: 1,
            BindFlags.ShaderResource,
            ResourceUsage.Immutable,
            CpuAccessFlags.None,
            sampleCount: 1,
            sampleQuality: 0,
            ResourceOptionFlags.None);

        ID3D11Texture2D? texture = null;
        ID3D11ShaderResourceView? srv = null;
        byte[] pinnedPixelArray;
        int pinnedPixelOffset;
        // Uses the array behind the memory without copying when there is one; otherwise the pixels
        // are copied once so they can be pinned.
        if (MemoryMarshal.TryGetArray(pixels, out ArraySegment<byte> pixelSegment) && pixelSegment.Array is not null)
        {
            pinnedPixelArray = pixelSegment.Array;
            pinnedPixelOffset = pixelSegment.Offset;
        }
        else
        {
            pinnedPixelArray = pixels.ToArray();
            pinnedPixelOffset = 0;
        }

        // Pinning keeps the GC from moving the array while Direct3D reads through the raw pointer.
        GCHandle pinned = GCHandle.Alloc(pinnedPixelArray, GCHandleType.Pinned);
        try
        {
            IntPtr dataPointer = pinned.AddrOfPinnedObject() + pinnedPixelOffset;
            var subresourceData = new SubresourceData(dataPointer, (uint)decodedImage.Stride, (uint)decodedImage.ByteLength);
            texture = d3dDevice.Device.CreateTexture2D(description, new[] { subresourceData });
            srv = d3dDevice.Device.CreateShaderResourceView(texture);
            return (texture, srv, vramBytes);
        }
        catch (SharpGen.Runtime.SharpGenException ex)
        {
            srv?.Dispose();
            texture?.Dispose();
            // A device-lost failure during upload is reported to the device before the exception
            // is rethrown.
            if (D3D11Device.IsDeviceLostException(ex))
            {
                d3dDevice.NotifyDeviceLost(ex.ResultCode);
            }

            throw;
        }
        catch
        {
            srv?.Dispose();
            texture?.Dispose();
            throw;
        }
        finally
        {
            if (pinned.IsAllocated)
            {
                pinned.Free();
            }
        }
    }

    private void PromoteToMruLocked(LinkedListNode<CacheEntry> node)
    {
        if (!ReferenceEquals(_lruList.First, node))
        {
            _lruList.Remove(node);
            _lruList.AddFirst(node);
        }
    }

    private void CollectEvictionsLocked(ref List<CacheEntry>? toDispose)
    {
        LinkedListNode<CacheEntry>? candidate = _lruList.Last;
        while (_currentVramBytes > _budgetBytes && candidate is not null)
        {
            // Previous is read before Remove, which unlinks the node and would make its Previous
            // null.
            LinkedListNode<CacheEntry>? previous = candidate.Previous;
            CacheEntry entry = candidate.Value;
            // Leased entries are skipped, so the total can stay above the budget when everything
            // left is pinned; ReleaseLease retries eviction once such a lease ends.
            if (entry.ActiveLeaseCount == 0)
            {
                _lruList.Remove(candidate);
                _entries.Remove(entry.Key);
                _currentVramBytes -= entry.VramBytes;
                entry.Detached = true;
                _evictionCount++;
                toDispose ??= [];
                toDispose.Add(entry);
            }

            candidate = previous;
        }
    }

    private void DetachAllLocked(ref List<CacheEntry>? toDispose)
    {
        foreach (CacheEntry entry in _lruList)
        {
            entry.Detached = true;
            if (entry.ActiveLeaseCount == 0)
            {
                toDispose ??= [];
                toDispose.Add(entry);
            }
        }

        _entries.Clear();
        _lruList.Clear();
        // Only sizing is reset; hit, miss and eviction counters keep their values.
        _currentVramBytes = 0L;
    }

    private static void DisposeEntries(List<CacheEntry>? entries)
    {
        if (entries is null)
        {
            return;
        }

        foreach (CacheEntry entry in entries)
        {
            entry.DisposeResources();
        }
    }

    private static string NormalizeKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Texture cache key cannot be empty.", nameof(key));
        }

        string trimmed = key.Trim();
        // Keys containing a scheme separator skip full-path resolution and are matched as trimmed.
        if (trimmed.Contains("://", StringComparison.Ordinal))
        {
            // Preserve URI-like cache keys as given.
            return trimmed;
        }

        try
        {
            return Path.GetFullPath(trimmed);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return trimmed;
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(IsDisposed, this);

    /// <summary>Disposes all cached GPU resources. Safe to call more than once.</summary>
    public void Dispose()
    {
        // The flag is set before any cleanup so a second or concurrent call returns at once;
        // ReleaseLease checks it so leases outliving the cache still free their resources.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        List<CacheEntry>? toDispose = null;
        D3D11Device oldDevice;
        using (Lock.Scope _ = _syncLock.EnterScope())
        {
            oldDevice = _device;
            DetachAllLocked(ref toDispose);
        }

        // Unsubscribed outside the lock, after the device reference has been read under it.
        oldDevice.DeviceLost -= OnDeviceLost;
        DisposeEntries(toDispose);
    }

    internal sealed class CacheEntry
    {
        private ID3D11Texture2D? _texture;
        private ID3D11ShaderResourceView? _srv;
        private int _resourcesDisposed;

        public CacheEntry(
            string key,
            ID3D11Texture2D texture,
            ID3D11ShaderResourceView srv,
            int width,
            int height,
            Format format,
            long vramBytes,
            PhotoMetadata metadata)
        {
            Key = key;
            _texture = texture;
            _srv = srv;
            Width = width;
            Height = height;
            Format = format;
            VramBytes = vramBytes;
            Metadata = metadata;
        }

        public string Key { get; }

        public int Width { get; }

        public int Height { get; }

        public Format Format { get; }

        public long VramBytes { get; }

        public PhotoMetadata Metadata { get; }

        public int ActiveLeaseCount { get; set; }

        public bool Detached { get; set; }

        /// <summary>
        /// After DisposeResources the getters throw instead of handing out a released texture.
        /// </summary>
        public ID3D11Texture2D Texture => _texture ?? throw new ObjectDisposedException(nameof(TextureLease));

        public ID3D11ShaderResourceView ShaderResourceView =>
            _srv ?? throw new ObjectDisposedException(nameof(TextureLease));

        public void DisposeResources()
        {
            // Ensures the view and texture are released at most once even if two release paths
            // reach the same entry.
            if (Interlocked.Exchange(ref _resourcesDisposed, 1) != 0)
            {
                return;
            }

            _srv?.Dispose();
            _srv = null;
            _texture?.Dispose();
            _texture = null;
        }
    }
}
