namespace SyveTor.Core.Licensing;

public interface IOnlineActivationClient
{
    Task<OnlineActivationResult> ActivateAsync(string serialKey, string deviceId, CancellationToken cancellationToken = default);

    Task<bool> DeactivateAsync(string licenseId, string deviceId, string activationToken, CancellationToken cancellationToken = default);
}
