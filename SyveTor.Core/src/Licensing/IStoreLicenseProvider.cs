namespace SyveTor.Core.Licensing;

public interface IStoreLicenseProvider
{
    Task<StoreLicenseProbeResult> QueryStoreLicenseAsync(CancellationToken cancellationToken = default);
}
