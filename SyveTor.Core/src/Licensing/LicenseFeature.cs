namespace SyveTor.Core.Licensing;

/// <summary>
/// Features that need Pro (paid or trial).
/// </summary>
public enum LicenseFeature
{
    AdvancedMotion = 0,
    SpatialFrame,
    BlurredContainBackground,
    VignetteEffect,
    FilmGrain,
    AmbientParticles,
    ProBackgroundMusic,
    OnlineGalleryCloudSync,
}
