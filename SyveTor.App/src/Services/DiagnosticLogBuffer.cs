using System.Globalization;

namespace SyveTor.App.Services;

/// <summary>
/// Keeps the newest log lines in memory for the diagnostic bundle and, with a persistent
/// directory, also appends them to a log file there. Logging never throws.
/// </summary>
public sealed class DiagnosticLogBuffer : IDisposable
{
    private readonly Lock _sync = new();
    private readonly Queue<string> _lines;
    private readonly int _capacity;
    private RuntimeFileLogger? _fileLogger;

    public DiagnosticLogBuffer(int capacity = 1000, string? persistentDirectory = null)
    {
        _capacity = Math.Max(1, capacity);
        _lines = new Queue<string>(_capacity);
        if (!string.IsNullOrWhiteSpace(persistentDirectory))
        {
            try
            {
                _fileLogger = new RuntimeFileLogger(persistentDirectory);
            }
            catch
            {
                // Without a writable folder the buffer stays in memory only.
            }
        }
    }

    public void Info(string message) => Add("INFO", message);

    public void Warn(string message) => Add("WARN", message);

    public void Error(string message) => Add("ERROR", message);

    /// <summary>
    /// Copy of the buffered lines, oldest first.
    /// </summary>
    public IReadOnlyList<string> GetSnapshot()
    {
        lock (_sync)
        {
            return _lines.ToArray();
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _fileLogger?.Dispose();
            _fileLogger = null;
        }
    }

    private void Add(string level, string message)
    {
        var line = $"{DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)} [{level}] {message}";
        lock (_sync)
        {
            if (_lines.Count >= _capacity)
            {
                _lines.Dequeue();
            }

            _lines.Enqueue(line);
            try
            {
                _fileLogger?.WriteLine(line);
            }
            catch
            {
                // A full disk or a lost handle only stops the file copy.
            }
        }
    }
}
