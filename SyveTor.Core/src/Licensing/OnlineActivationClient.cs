/*
 * Carries the outcome of an online activation attempt and supplies a client that never contacts a
 * server: activation always reports not configured and failed, and deactivation succeeds only
 * without a token.
 */
using System.Text.Json;

namespace SyveTor.Core.Licensing;

/// <summary>
/// FailureStatus defaults to SerialInvalidFormat when not given.
/// </summary>
public sealed record OnlineActivationResult(
    bool IsConfigured,
    bool Succeeded,
    string? SignedEnvelopeJson = null,
    LicenseValidationStatus FailureStatus = LicenseValidationStatus.SerialInvalidFormat,
    string? DetailMessage = null,
    int? MaxDevices = null,
    int? DevicesUsed = null);

public sealed class NullOnlineActivationClient : IOnlineActivationClient
{
    public static NullOnlineActivationClient Instance { get; } = new();

    /// <summary>
    /// Completes synchronously; callers can tell this client apart by IsConfigured being false.
    /// </summary>
    public Task<OnlineActivationResult> ActivateAsync(
        string serialKey,
        string deviceId,
        CancellationToken cancellationToken = default)
        => Task.FromResult(new OnlineActivationResult(
            IsConfigured: false,
            Succeeded: false,
            FailureStatus: LicenseValidationStatus.SerialInvalidFormat,
            DetailMessage: "Offline activation requires a device-bound LFPRO or LFCOM serial key."));

    /// <summary>
    /// True only for a null, empty or whitespace token, so any real activation token reports
    /// failure.
    /// </summary>
    public Task<bool> DeactivateAsync(
        string licenseId,
        string deviceId,
        string activationToken,
        CancellationToken cancellationToken = default)
        => Task.FromResult(string.IsNullOrWhiteSpace(activationToken));
}
