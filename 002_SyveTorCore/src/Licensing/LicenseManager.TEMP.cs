// TEMPORARY stand-in so the Media and Audio areas compile before the real LicenseManager is merged.
// It behaves as a Free user only and is dropped when the real LicenseManager arrives.
using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Licensing;

public enum LicenseFeature
{
    AdvancedMotion,
    SpatialFrame,
    BlurredContainBackground,
    VignetteEffect,
    FilmGrain,
    AmbientParticles,
    ProBackgroundMusic,
    OnlineGalleryCloudSync,
}

public sealed class LicenseManager : IDisposable
{
    private const long FreeOnlineCacheLimitBytes = 256L * 1024 * 1024;
    private const int FreeMinimumRefreshIntervalMinutes = 120;

    public LicenseManager()
    {
    }

    public bool CanUseOnlineCustomQuery => false;

    public bool CanMixLocalAndOnlineSources => false;

    public bool IsFeatureUnlocked(LicenseFeature feature) => false;

    public bool IsOnlineProviderUnlocked(OnlineGalleryProviderKind kind)
        => kind == OnlineGalleryProviderKind.MetropolitanMuseum;

    public ScreenPhotoSourceMode ResolveEffectiveScreenPhotoSourceMode(ScreenPhotoSourceMode requested)
        => ScreenPhotoSourceMode.LocalOnly;

    public long ResolveEffectiveOnlineCacheLimitBytes(long requestedBytes)
        => Math.Min(requestedBytes, FreeOnlineCacheLimitBytes);

    public int ResolveEffectiveOnlineRefreshIntervalMinutes(int requestedMinutes)
        => Math.Max(requestedMinutes, FreeMinimumRefreshIntervalMinutes);

    public void Dispose()
    {
    }
}
