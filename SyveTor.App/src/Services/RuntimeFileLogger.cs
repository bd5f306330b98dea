using System.Globalization;
using System.IO;
using System.Text;

namespace SyveTor.App.Services;

/// <summary>
/// Appends log lines to a dated <c>*.log</c> file. The file is shared for reading, so a
/// diagnostic export can read it while it is open.
/// </summary>
public sealed class RuntimeFileLogger : IDisposable
{
    private readonly Lock _sync = new();
    private readonly StreamWriter _writer;
    private bool _disposed;

    public RuntimeFileLogger(string directory)
    {
        Directory.CreateDirectory(directory);
        var day = DateTimeOffset.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var filePath = Path.Combine(directory, $"syvetor-{day}.log");
        var stream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        _writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)) { AutoFlush = true };
    }

    /// <summary>
    /// The "logs" folder beside config.json (ApplicationData\SyveTor\logs), the folder a
    /// diagnostic export reads.
    /// </summary>
    public static string GetDefaultLogsDirectory() =>
        Path.Combine(SyveTor.Core.Config.ConfigManager.DefaultDirectory, "logs");

    public void WriteLine(string line)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _writer.WriteLine(line);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _writer.Dispose();
        }
    }
}
