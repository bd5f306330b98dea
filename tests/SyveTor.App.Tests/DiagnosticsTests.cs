/*
 * Exercises the diagnostic export, which zips a redacted config, display, GPU and runtime data,
 * and recent logs, together with the path and name redaction it uses and the bounded log buffer.
 * Redaction inputs are passed through overrides, so the results do not depend on the machine
 * running the tests. Each test works under its own temporary folder, which Dispose removes.
 */
using System.IO.Compression;
using SyveTor.App.Services;
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;
using Xunit;

namespace SyveTor.App.Tests;

public sealed class DiagnosticsTests : IDisposable
{
    /// <summary>
    /// A fixed profile path, passed as UserProfileOverride, so the expected %USERPROFILE%
    /// replacements are the same on any machine.
    /// </summary>
    private const string Profile = @"C:\Users\alice";
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "syvetor-diag-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    [Fact]
    public async Task Export_WritesTheFiveEntries_WithUserPathsAndNameRedacted()
    {
        var logsDirectory = Path.Combine(_folder, "logs");
        // A buffer with a persistent directory also writes a disk log, and the export later
        // appends that log under a "--- Disk Log: syvetor-" header.
        using var buffer = new DiagnosticLogBuffer(persistentDirectory: logsDirectory);
        RuntimeLog.Attach(buffer);
        // Logging goes through RuntimeLog while the buffer is attached. Detaching afterwards keeps
        // later tests from writing into this buffer.
        RuntimeLog.Error("Render", @"Cannot open C:\Users\alice\Pictures\a.jpg for alice", new IOException("denied"));
        RuntimeLog.Detach(buffer);

        var config = new AppConfig();
        config.Global.Music.Folders.Add(new FolderSource { Path = @"C:\Users\alice\Music" });
        config.Global.OnlineGallery.ProtectedApiKeys["Unsplash"] = "secret-key";
        // This path uses another case and forward slashes, yet the config must still contain no
        // trace of the user name. So profile matching ignores both case and separator style.
        config.Screens["s1"] = new ScreenConfig { ScreenKey = "s1", Folders = [new FolderSource { Path = @"c:/users/ALICE/Pictures" }] };
        var input = new DiagnosticCollectionInput
        {
            Config = config,
            Screens = [],
            RecentLogEntries = buffer.GetSnapshot(),
            AdditionalLogsDirectory = logsDirectory,
            UserProfileOverride = Profile,
            UserNameOverride = "alice",
        };

        var result = await new DiagnosticCollector().ExportAsync(input, Path.Combine(_folder, "out", "bundle.zip"));

        Assert.True(result.Succeeded, result.ErrorMessage);
        using var zip = ZipFile.OpenRead(result.OutputZipPath!);
        // The entries must appear in exactly this order, five in all.
        Assert.Equal(
            ["config.redacted.json", "displays.json", "gpu.json", "runtime.json", "recent-logs.txt"],
            zip.Entries.Select(e => e.FullName));
        var configJson = Read(zip, "config.redacted.json");
        var logs = Read(zip, "recent-logs.txt");
        Assert.DoesNotContain("alice", configJson, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("secret-key", configJson);
        // In JSON the backslash is escaped, which is why the expected text has two.
        Assert.Contains(@"%USERPROFILE%\\Music", configJson);
        Assert.DoesNotContain("alice", logs, StringComparison.OrdinalIgnoreCase);
        // The log line keeps its category and exception, replaces the profile path with
        // %USERPROFILE% and replaces the bare user name with <USER>.
        Assert.Contains(@"[Render] Cannot open %USERPROFILE%\Pictures\a.jpg for <USER> IOException: denied", logs);
        Assert.Contains("--- Disk Log: syvetor-", logs);
        Assert.Contains("\"licenseTier\": \"Free\"", Read(zip, "runtime.json"));
    }

    [Fact]
    public async Task Export_ToAnUnusableFolder_FailsWithoutLeavingFiles()
    {
        Directory.CreateDirectory(_folder);
        var blocker = Path.Combine(_folder, "file");
        await File.WriteAllTextAsync(blocker, "x");
        var input = new DiagnosticCollectionInput { Config = new AppConfig(), Screens = [] };

        // The target's parent is a file, so the zip cannot be created there.
        var result = await new DiagnosticCollector().ExportAsync(input, Path.Combine(blocker, "bundle.zip"));

        Assert.False(result.Succeeded);
        Assert.NotNull(result.ErrorMessage);
        // On failure, nothing else may be left in the folder: no partial zip and no new directory
        // next to the blocking file.
        Assert.Equal([blocker], Directory.GetFileSystemEntries(_folder));
    }

    [Theory]
    [InlineData(@"C:\Users\alice2\Pictures", false, @"C:\Users\alice2\Pictures")]
    [InlineData(@"C:\Users\alice\Documents\logo.png", true, @"%USERPROFILE%\Documents\<file>.png")]
    public void RedactPath_ReplacesOnlyTheWholeProfileFolder(string path, bool isFile, string expected) =>
        Assert.Equal(expected, DiagnosticPathRedactor.RedactPath(path, isFile, Profile));

    [Fact]
    public void RedactLogText_ReplacesTheNameOnlyAsAWholeWord() =>
        Assert.Equal("<USER> opened aliceson.txt", DiagnosticPathRedactor.RedactLogText("Alice opened aliceson.txt", Profile, "alice"));

    [Fact]
    public void LogBuffer_KeepsTheNewestLines()
    {
        // With capacity 2, the third line pushes out the oldest, and each line ends with its level
        // tag.
        using var buffer = new DiagnosticLogBuffer(capacity: 2);
        buffer.Info("one");
        buffer.Warn("two");
        buffer.Error("three");

        Assert.Collection(
            buffer.GetSnapshot(),
            line => Assert.EndsWith("[WARN] two", line),
            line => Assert.EndsWith("[ERROR] three", line));
    }

    private static string Read(ZipArchive zip, string name)
    {
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }
}
