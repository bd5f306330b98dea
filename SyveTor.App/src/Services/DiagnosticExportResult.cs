namespace SyveTor.App.Services;

/// <summary>
/// Outcome of a diagnostic export. On failure the path is null, the size 0 and the entry list
/// empty.
/// </summary>
public sealed record DiagnosticExportResult(
    bool Succeeded,
    string? OutputZipPath,
    long FileSizeBytes,
    IReadOnlyList<string> IncludedEntries,
    string? ErrorMessage);
