namespace SyveTor.App.Services;

/// <summary>
/// Process-wide log entry point for code that has no buffer of its own. Lines go to the attached
/// <see cref="DiagnosticLogBuffer"/> as "[category] message"; with none attached they are dropped.
/// </summary>
public static class RuntimeLog
{
    private static DiagnosticLogBuffer? _buffer;

    public static void Attach(DiagnosticLogBuffer buffer) => Volatile.Write(ref _buffer, buffer);

    /// <summary>
    /// Detaches only when <paramref name="buffer"/> is the one attached.
    /// </summary>
    public static void Detach(DiagnosticLogBuffer buffer) => Interlocked.CompareExchange(ref _buffer, null, buffer);

    public static void Info(string category, string message) => Volatile.Read(ref _buffer)?.Info($"[{category}] {message}");

    public static void Warn(string category, string message) => Volatile.Read(ref _buffer)?.Warn($"[{category}] {message}");

    public static void Error(string category, string message, Exception? exception = null) =>
        Volatile.Read(ref _buffer)?.Error(exception is null
            ? $"[{category}] {message}"
            : $"[{category}] {message} {exception.GetType().Name}: {exception.Message}");
}
