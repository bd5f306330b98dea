/*
 * Collects counters from source fetches so a caller can tell an empty result from unanswered
 * sources apart from one where sources answered with nothing. Mark methods increment with
 * Interlocked and Has properties read with Volatile, so sources can report in parallel without a
 * lock.
 */
namespace SyveTor.Core.Media.Online;

/// <summary>Transport-level evidence used to distinguish "no result observed" from "source answered empty".</summary>
public sealed class OnlinePhotoFetchObservation
{
    private int _requestAttempts;
    private int _httpResponses;
    private int _nonEmptyCandidateResults;
    private int _unobservableSources;

    public bool HasRequestAttempt => Volatile.Read(ref _requestAttempts) > 0;
    public bool HasHttpResponse => Volatile.Read(ref _httpResponses) > 0;
    public bool HasReturnedCandidates => Volatile.Read(ref _nonEmptyCandidateResults) > 0;
    public bool HasUnobservableSources => Volatile.Read(ref _unobservableSources) > 0;
    /// <summary>
    /// Example: two attempts that both time out give true. If any source got an HTTP response,
    /// returned candidates or was marked unobservable, the result is false.
    /// </summary>
    public bool HasOnlyUnansweredAttempts => HasRequestAttempt && !HasHttpResponse && !HasReturnedCandidates && !HasUnobservableSources;

    public void MarkRequestAttempted(bool supportsHttpResponseObservation = true)
    {
        Interlocked.Increment(ref _requestAttempts);
        if (!supportsHttpResponseObservation)
        {
            Interlocked.Increment(ref _unobservableSources);
        }
    }

    public void MarkUnobservableSource()
    {
        Interlocked.Increment(ref _unobservableSources);
    }

    public void MarkHttpResponseReceived()
    {
        Interlocked.Increment(ref _httpResponses);
    }

    /// <summary>
    /// Counts calls that had at least one candidate, not candidates; a count of 0 or less changes
    /// nothing.
    /// </summary>
    public void MarkCandidatesReturned(int count)
    {
        if (count > 0)
        {
            Interlocked.Increment(ref _nonEmptyCandidateResults);
        }
    }
}
