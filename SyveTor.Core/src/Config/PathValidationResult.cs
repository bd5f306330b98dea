namespace SyveTor.Core.Config;

/// <summary>
/// Represents the outcome of a user-supplied path security check.
///
/// On success, <see cref="NormalizedPath"/> holds the fully qualified, canonicalized path
/// and <see cref="RejectionReason"/> is <c>null</c>. On failure, <see cref="NormalizedPath"/>
/// is empty and <see cref="RejectionReason"/> describes why the path was rejected.
/// </summary>
public readonly record struct PathValidationResult(
    bool IsValid,
    string NormalizedPath,
    string? RejectionReason = null)
{
    /// <summary>
    /// RejectionReason stays null on success.
    /// </summary>
    public static PathValidationResult Valid(string normalizedPath) =>
        new(true, normalizedPath);

    /// <summary>
    /// NormalizedPath is always empty on failure, so callers must check IsValid before using it.
    /// </summary>
    public static PathValidationResult Invalid(string reason) =>
        new(false, string.Empty, reason);
}
