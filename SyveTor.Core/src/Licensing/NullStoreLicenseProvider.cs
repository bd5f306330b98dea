using System.Threading;
using System.Threading.Tasks;

namespace SyveTor.Core.Licensing;

/// <summary>
/// A null provider that always returns unavailable for environments where
/// the store-side license subsystem is unused.
/// </summary>
public sealed class NullStoreLicenseProvider : IStoreLicenseProvider
{
    /// <summary>
    /// Global singleton; no mutable state.
    /// </summary>
    public static NullStoreLicenseProvider Instance { get; } = new();

    /// <inheritdoc/>
    public Task<StoreLicenseProbeResult> QueryStoreLicenseAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new StoreLicenseProbeResult(false, LicenseTier.Free, null, null));
}
