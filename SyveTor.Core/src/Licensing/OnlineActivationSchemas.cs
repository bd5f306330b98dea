namespace SyveTor.Core.Licensing;

/// <summary>Request body for POST <c>/v1/activate</c>.</summary>
public sealed record OnlineActivationRequest(string? SerialKey, string? DeviceId);

/// <summary>
/// Response from POST <c>/v1/activate</c>; when <see cref="Ok"/> is true,
/// <see cref="SignedEnvelopeJson"/> carries the signed license envelope string.
/// </summary>
public sealed record OnlineActivationResponse(
    bool Ok,
    string? SignedEnvelopeJson = null,
    string? Code = null,
    int? MaxDevices = null,
    int? DevicesUsed = null);

/// <summary>Request body for POST <c>/v1/deactivate</c>.</summary>
public sealed record OnlineDeactivationRequest(string? LicenseId, string? DeviceId, string? ActivationToken);

/// <summary>Response for POST <c>/v1/deactivate</c>; 
/// <see cref="Ok"/> true when the server accepted the transition.</summary>
public sealed record OnlineDeactivationResponse(bool Ok, string? Code = null);
