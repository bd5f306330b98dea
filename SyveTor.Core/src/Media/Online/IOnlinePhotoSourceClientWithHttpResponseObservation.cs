namespace SyveTor.Core.Media.Online;

/// <summary>
/// Marks a client that reports each HTTP answer through the query's fetch observation.
/// </summary>
public interface IOnlinePhotoSourceClientWithHttpResponseObservation : IOnlinePhotoSourceClient
{
}
