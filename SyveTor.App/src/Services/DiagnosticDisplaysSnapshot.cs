namespace SyveTor.App.Services;

/// <summary>
/// Content of displays.json in a diagnostic bundle.
/// </summary>
public sealed class DiagnosticDisplaysSnapshot
{
    public DateTimeOffset CollectedAtUtc { get; set; }
    public int DisplayCount { get; set; }
    public List<DiagnosticDisplayItem> Displays { get; set; } = [];
}
