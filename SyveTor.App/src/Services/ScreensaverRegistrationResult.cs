namespace SyveTor.App.Services;

/// <summary>
/// Outcome of registering or unregistering the screensaver. IsRegistered is the state after the
/// call; ErrorMessage is set only when it failed.
/// </summary>
public sealed record ScreensaverRegistrationResult(
    bool Succeeded,
    bool IsRegistered,
    string? ScreensaverPath = null,
    string? ErrorMessage = null);
