/*
 * Builds a diagnostic ZIP bundle from a snapshot of app state that the caller supplies. The bundle
 * holds a redacted copy of the configuration, the display layout, GPU and texture-cache figures,
 * runtime and license details, and recent in-memory and on-disk log text passed through
 * DiagnosticPathRedactor. ExportAsync drives the work: it resolves the destination, builds each
 * payload through the private Build helpers, writes five UTF-8 entries into a temporary file
 * beside the target, then moves that file over the target. Ordinary failures come back as an
 * unsuccessful DiagnosticExportResult carrying the exception message, while cancellation deletes
 * the temporary file and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SyveTor.App.Rendering;
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;
using SyveTor.Core.Licensing;

namespace SyveTor.App.Services;

/// <summary>
/// Holds no instance state; ExportAsync is the only instance member and reads no fields, so one
/// instance can serve several exports.
/// </summary>
public sealed class DiagnosticCollector
{
    /// <summary>
    /// ExportAsync writes these entries in this order and reports the same names in
    /// includedEntries, so adding an entry means updating both the writes and that list.
    /// </summary>
    public const string ConfigEntryName = "config.redacted.json";
    public const string DisplaysEntryName = "displays.json";
    public const string GpuEntryName = "gpu.json";
    public const string RuntimeEntryName = "runtime.json";
    public const string LogsEntryName = "recent-logs.txt";

    /// <summary>
    /// Combined cap across all disk log files, 262,144 bytes, charged by the UTF-8 byte count of
    /// the decoded text rather than by raw file bytes.
    /// </summary>
    private const int MaxDiskLogBytes = 256 * 1024;

    /// <summary>
    /// Formats the value's own clock time with the invariant culture and a 24-hour clock, then
    /// appends a literal "Z"; omitting the argument uses the current UTC time.
    /// </summary>
    public static string BuildDefaultFileName(DateTimeOffset? utcNow = null)
    {
        var ts = (utcNow ?? DateTimeOffset.UtcNow).ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        return $"SyveTor-Diagnostics-{ts}Z.zip";
    }

    /// <summary>
    /// Returns the desktop only when its path is non-blank and exists; the fallback folder is not
    /// created here, but ExportAsync creates the destination directory before writing.
    /// </summary>
    public static string GetDefaultExportDirectory()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!string.IsNullOrWhiteSpace(desktop) && Directory.Exists(desktop))
        {
            return desktop;
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyveTor", "Diagnostics");
    }

    /// <summary>
    /// Copies settings field by field into a new AppConfig and leaves source untouched; any field
    /// not listed here keeps its AppConfig default in the export.
    /// </summary>
    public static AppConfig CreateRedactedConfig(AppConfig source, string? userProfileOverride = null)
    {
        // source.Global and source.Screens are dereferenced without checks below, so both must be
        // non-null.
        ArgumentNullException.ThrowIfNull(source);

        // A null Music or OnlineGallery section yields the defaults written here. Null folder
        // entries are dropped. API key entries with a blank name or value are dropped; the rest
        // keep their names but get a placeholder value. With the case-insensitive comparer, two
        // names that differ only in case make ToDictionary throw ArgumentException, which
        // ExportAsync turns into a failed result.
        var redacted = new AppConfig
        {
            ConfigVersion = source.ConfigVersion,
            Global = new GlobalConfig
            {
                Language = source.Global.Language,
                Theme = source.Global.Theme,
                VramBudgetMb = source.Global.VramBudgetMb,
                MaxDecodeDimension = source.Global.MaxDecodeDimension,
                LaunchAtStartup = source.Global.LaunchAtStartup,
                OnboardingCompleted = source.Global.OnboardingCompleted,
                EnableIdleScreensaver = source.Global.EnableIdleScreensaver,
                IdleScreensaverMinutes = source.Global.IdleScreensaverMinutes,
                LockWorkstationOnScreensaverExit = source.Global.LockWorkstationOnScreensaverExit,
                GlobalHotKeysEnabled = source.Global.GlobalHotKeysEnabled,
                MinimizeToTrayOnClose = source.Global.MinimizeToTrayOnClose,
                Music = new BackgroundMusicConfig
                {
                    Enabled = source.Global.Music?.Enabled ?? false,
                    PlayOrder = source.Global.Music?.PlayOrder ?? MusicPlayOrder.Shuffle,
                    Volume = source.Global.Music?.Volume ?? BackgroundMusicConfig.DefaultVolume,
                    Muted = source.Global.Music?.Muted ?? false,
                    CrossfadeSeconds = source.Global.Music?.CrossfadeSeconds ?? BackgroundMusicConfig.DefaultCrossfadeSeconds,
                    ScreensaverBehavior = source.Global.Music?.ScreensaverBehavior ?? MusicScreensaverBehavior.Mute,
                    ShowTrackOverlay = source.Global.Music?.ShowTrackOverlay ?? true,
                    Folders = (source.Global.Music?.Folders ?? new List<FolderSource>())
                        .Where(f => f is not null)
                        .Select(f => new FolderSource
                        {
                            Path = DiagnosticPathRedactor.RedactPath(f.Path, userProfileOverride: userProfileOverride),
                            IncludeSubdirectories = f.IncludeSubdirectories,
                            IsEnabled = f.IsEnabled
                        })
                        .ToList()
                },
                OnlineGallery = new OnlineGalleryGlobalConfig
                {
                    MaxCacheSizeBytes = source.Global.OnlineGallery?.MaxCacheSizeBytes ?? OnlineGalleryGlobalConfig.DefaultCacheSizeBytes,
                    RefreshIntervalMinutes = source.Global.OnlineGallery?.RefreshIntervalMinutes ?? OnlineGalleryGlobalConfig.DefaultRefreshIntervalMinutes,
                    ShowAttributionOverlay = source.Global.OnlineGallery?.ShowAttributionOverlay ?? true,
                    ProtectedApiKeys = (source.Global.OnlineGallery?.ProtectedApiKeys ?? new Dictionary<string, string>())
                        .Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                        .ToDictionary(
                            kv => kv.Key,
                            _ => "<REDACTED_API_KEY>",
                            StringComparer.OrdinalIgnoreCase)
                }
            }
        };

        // Null screens are skipped, so their keys are absent from the copy; the source dictionary
        // key is reused as-is, separately from screen.ScreenKey.
        foreach (var (screenKey, screen) in source.Screens)
        {
            if (screen is null)
            {
                continue;
            }

            // Profiles are copied with Clone(): a null profile becomes a default one and a null
            // dictionary becomes empty. Folders and ExcludedFolders are enumerated directly and
            // must be non-null. Only null Folders entries are dropped; every ExcludedFolders entry
            // goes to RedactPath. A non-blank Query becomes a placeholder, so the export shows
            // only whether a query existed. The watermark path is redacted as a file path, and a
            // null Osd yields the defaults listed.
            redacted.Screens[screenKey] = new ScreenConfig
            {
                ScreenKey = screen.ScreenKey,
                FriendlyName = screen.FriendlyName,
                Enabled = screen.Enabled,
                PlayOrder = screen.PlayOrder,
                ScaleMode = screen.ScaleMode,
                ContainBackground = screen.ContainBackground,
                OrientationMatch = screen.OrientationMatch,
                SquareAspectTolerance = screen.SquareAspectTolerance,
                UseRandomStayDuration = screen.UseRandomStayDuration,
                StayDurationSeconds = screen.StayDurationSeconds,
                StayDurationMinSeconds = screen.StayDurationMinSeconds,
                StayDurationMaxSeconds = screen.StayDurationMaxSeconds,
                TransitionType = screen.TransitionType,
                TransitionDurationSeconds = screen.TransitionDurationSeconds,
                TransitionProfiles = screen.TransitionProfiles?.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value?.Clone() ?? new TransitionTuningProfile()) ?? new Dictionary<TransitionType, TransitionTuningProfile>(),
                EasingType = screen.EasingType,
                Folders = screen.Folders
                    .Where(f => f is not null)
                    .Select(f => new FolderSource
                    {
                        Path = DiagnosticPathRedactor.RedactPath(f.Path, userProfileOverride: userProfileOverride),
                        IncludeSubdirectories = f.IncludeSubdirectories,
                        IsEnabled = f.IsEnabled
                    })
                    .ToList(),
                ExcludedFolders = screen.ExcludedFolders
                    .Select(p => DiagnosticPathRedactor.RedactPath(p, userProfileOverride: userProfileOverride))
                    .ToList(),
                SourceMode = screen.SourceMode,
                OnlineSources = (screen.OnlineSources ?? new List<OnlineGallerySourceConfig>())
                    .Where(s => s is not null)
                    .Select(s => new OnlineGallerySourceConfig
                    {
                        ProviderKind = s.ProviderKind,
                        IsEnabled = s.IsEnabled,
                        Category = s.Category,
                        Query = string.IsNullOrWhiteSpace(s.Query) ? null : "<REDACTED_QUERY>",
                        MaxItemsPerRefresh = s.MaxItemsPerRefresh
                    })
                    .ToList(),
                Osd = new OsdConfig
                {
                    ShowDate = screen.Osd?.ShowDate ?? true,
                    ShowGps = screen.Osd?.ShowGps ?? false,
                    ShowFileName = screen.Osd?.ShowFileName ?? false,
                    ShowProgressBar = screen.Osd?.ShowProgressBar ?? true,
                    WatermarkOpacity = screen.Osd?.WatermarkOpacity ?? 0.6f,
                    WatermarkImagePath = string.IsNullOrWhiteSpace(screen.Osd?.WatermarkImagePath)
                        ? null
                        : DiagnosticPathRedactor.RedactPath(screen.Osd!.WatermarkImagePath!, isFilePath: true, userProfileOverride: userProfileOverride)
                }
            };
        }

        return redacted;
    }

    /// <summary>
    /// Null input throws, but a bad destination comes back as a failed result. Every payload is
    /// built in memory before the archive is opened.
    /// </summary>
    public async Task<DiagnosticExportResult> ExportAsync(
        DiagnosticCollectionInput input,
        string destinationZipPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (string.IsNullOrWhiteSpace(destinationZipPath))
        {
            return new DiagnosticExportResult(false, null, 0, Array.Empty<string>(), "Destination ZIP path is empty.");
        }

        string fullOutputPath;
        try
        {
            // Relative paths resolve against the process's current directory; a malformed path
            // throws here and is returned as a failed result.
            fullOutputPath = Path.GetFullPath(destinationZipPath.Trim());
        }
        catch (Exception ex)
        {
            return new DiagnosticExportResult(false, null, 0, Array.Empty<string>(), ex.Message);
        }

        // GetDirectoryName returns null for a root path such as "C:\", so such a destination is
        // rejected.
        var destinationDirectory = Path.GetDirectoryName(fullOutputPath);
        if (string.IsNullOrWhiteSpace(destinationDirectory))
        {
            return new DiagnosticExportResult(false, null, 0, Array.Empty<string>(), "Destination directory is invalid.");
        }

        // Uses the same directory so the final move stays on one volume; the 32-hex-digit GUID
        // keeps concurrent exports apart, and CreateNew below fails rather than reuse an existing
        // file.
        var tempZipPath = Path.Combine(destinationDirectory, $".{Path.GetFileName(fullOutputPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            Directory.CreateDirectory(destinationDirectory);
            // All four snapshots share this one timestamp, so their CollectedAtUtc values match.
            var collectedAt = input.CollectedAtUtc ?? DateTimeOffset.UtcNow;
            var redactedConfig = CreateRedactedConfig(input.Config, input.UserProfileOverride);
            // Serialization goes through source-generated contexts, so each serialized type must
            // be registered in the matching context.
            var configJson = System.Text.Json.JsonSerializer.Serialize(redactedConfig, LuminaJsonContext.Default.AppConfig);

            var displaysSnapshot = BuildDisplaysSnapshot(input.Screens, collectedAt);
            var displaysJson = System.Text.Json.JsonSerializer.Serialize(displaysSnapshot, DiagnosticJsonContext.Default.DiagnosticDisplaysSnapshot);

            var gpuSnapshot = BuildGpuSnapshot(input.GraphicsAdapter, input.TextureCacheStats, input.DeviceRecoveryCount, collectedAt);
            var gpuJson = System.Text.Json.JsonSerializer.Serialize(gpuSnapshot, DiagnosticJsonContext.Default.DiagnosticGpuSnapshot);

            var runtimeSnapshot = BuildRuntimeSnapshot(input, collectedAt);
            var runtimeJson = System.Text.Json.JsonSerializer.Serialize(runtimeSnapshot, DiagnosticJsonContext.Default.DiagnosticRuntimeSnapshot);

            var logsText = BuildRedactedLogsText(input);
            // Built before writing and returned only on success; failure results carry an empty
            // array instead.
            var includedEntries = new List<string>
            {
                ConfigEntryName,
                DisplaysEntryName,
                GpuEntryName,
                RuntimeEntryName,
                LogsEntryName
            };

            // The archive is disposed before the stream, which completes the ZIP's central
            // directory; the move below runs only after both are closed.
            await using (var fs = new FileStream(tempZipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            using (var archive = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: false, Encoding.UTF8))
            {
                await WriteTextEntryAsync(archive, ConfigEntryName, configJson, cancellationToken).ConfigureAwait(false);
                await WriteTextEntryAsync(archive, DisplaysEntryName, displaysJson, cancellationToken).ConfigureAwait(false);
                await WriteTextEntryAsync(archive, GpuEntryName, gpuJson, cancellationToken).ConfigureAwait(false);
                await WriteTextEntryAsync(archive, RuntimeEntryName, runtimeJson, cancellationToken).ConfigureAwait(false);
                await WriteTextEntryAsync(archive, LogsEntryName, logsText, cancellationToken).ConfigureAwait(false);
            }

            // Until this move, an existing file at the destination is untouched, so a failed
            // export leaves an earlier bundle in place; overwrite replaces it.
            File.Move(tempZipPath, fullOutputPath, overwrite: true);
            // The length is read after the move, so it is the size of the finished ZIP.
            var fileInfo = new FileInfo(fullOutputPath);
            return new DiagnosticExportResult(true, fullOutputPath, fileInfo.Length, includedEntries, null);
        }
        catch (OperationCanceledException)
        {
            // The token is observed only inside the entry writes; the partial temp file is removed
            // and the cancellation propagates, not a failure result.
            TryDeleteTempFile(tempZipPath);
            throw;
        }
        catch (Exception ex)
        {
            // Any other error, including the move, becomes a failed result with no entries.
            TryDeleteTempFile(tempZipPath);
            return new DiagnosticExportResult(false, null, 0, Array.Empty<string>(), ex.Message);
        }
    }

    /// <summary>
    /// Copies each screen's geometry and identity. The EDID serial is reduced to a presence flag,
    /// null EDID codes become empty strings, and the orientation is written as its enum name.
    /// </summary>
    private static DiagnosticDisplaysSnapshot BuildDisplaysSnapshot(IReadOnlyList<ScreenInfo> screens, DateTimeOffset collectedAtUtc)
    {
        var items = new List<DiagnosticDisplayItem>(screens.Count);
        foreach (var screen in screens)
        {
            items.Add(new DiagnosticDisplayItem
            {
                ScreenKey = screen.ScreenKey,
                DisplayIndex = screen.DisplayIndex,
                DeviceName = screen.DeviceName,
                FriendlyName = screen.FriendlyName,
                IsPrimary = screen.IsPrimary,
                Left = screen.Bounds.Left,
                Top = screen.Bounds.Top,
                Width = screen.Bounds.Width,
                Height = screen.Bounds.Height,
                DpiX = screen.DpiX,
                DpiY = screen.DpiY,
                Orientation = screen.Orientation.ToString(),
                EdidManufacturer = screen.ManufacturerCode ?? string.Empty,
                EdidProductCode = screen.ProductCode ?? string.Empty,
                HasEdidSerial = !string.IsNullOrWhiteSpace(screen.SerialNumber)
            });
        }

        return new DiagnosticDisplaysSnapshot
        {
            CollectedAtUtc = collectedAtUtc,
            DisplayCount = items.Count,
            Displays = items
        };
    }

    private static DiagnosticGpuSnapshot BuildGpuSnapshot(
        GraphicsAdapterInfo? adapter,
        TextureCacheStats? stats,
        int recoveryCount,
        DateTimeOffset collectedAtUtc)
    {
        // A null adapter gives HasActiveDevice false and null adapter fields; null stats give null
        // cache fields; the recovery count is always recorded.
        return new DiagnosticGpuSnapshot
        {
            CollectedAtUtc = collectedAtUtc,
            HasActiveDevice = adapter is not null,
            AdapterDescription = adapter?.Description,
            AdapterLuid = adapter?.Luid,
            VendorId = adapter?.VendorId,
            DeviceId = adapter?.DeviceId,
            DedicatedVideoMemoryBytes = adapter?.DedicatedVideoMemoryBytes,
            FeatureLevel = adapter?.FeatureLevel.ToString(),
            IsSoftwareWarp = adapter?.IsSoftwareWarp,
            DeviceRecoveryCount = recoveryCount,
            CacheEntryCount = stats?.EntryCount,
            CachePinnedEntryCount = stats?.PinnedEntryCount,
            CacheCurrentVramBytes = stats?.CurrentVramBytes,
            CacheBudgetBytes = stats?.BudgetBytes,
            CacheHitCount = stats?.HitCount,
            CacheMissCount = stats?.MissCount,
            CacheEvictionCount = stats?.EvictionCount
        };
    }

    private static DiagnosticRuntimeSnapshot BuildRuntimeSnapshot(DiagnosticCollectionInput input, DateTimeOffset collectedAtUtc)
    {
        var appVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
            ?? typeof(DiagnosticCollector).Assembly.GetName().Version?.ToString()
            ?? "0.1.0.0";

        // A missing license state is reported as a free license with MissingLicense status.
        var license = input.LicenseState ?? LicenseState.CreateFree(LicenseValidationStatus.MissingLicense);

        // ActivePipelineCount is just the ActiveScreenKeys count; Language and Theme come from the
        // unredacted input.Config.
        return new DiagnosticRuntimeSnapshot
        {
            CollectedAtUtc = collectedAtUtc,
            AppVersion = appVersion,
            RuntimeVersion = RuntimeInformation.FrameworkDescription,
            OsDescription = RuntimeInformation.OSDescription,
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            PlaybackMode = input.PlaybackMode.ToString(),
            AreWindowsHidden = input.AreWindowsHidden,
            ActivePipelineCount = input.ActiveScreenKeys.Count,
            ActiveScreenKeys = input.ActiveScreenKeys.ToList(),
            Language = input.Config.Global.Language,
            Theme = input.Config.Global.Theme.ToString(),
            LicenseTier = license.Tier.ToString(),
            LicenseStatus = license.Status.ToString(),
            LicenseSource = license.Source.ToString(),
            LicenseExpiresAtUtc = license.ExpiresAtUtc
        };
    }

    /// <summary>
    /// Writes a header, then each in-memory entry redacted one by one, then the tails of up to
    /// three newest top-level *.log files. A failure in the disk part appends a note instead of
    /// failing the export, and text appended before it stays.
    /// </summary>
    private static string BuildRedactedLogsText(DiagnosticCollectionInput input)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== SyveTor Diagnostic Log Snapshot ===");

        if (input.RecentLogEntries.Count == 0)
        {
            sb.AppendLine("(no in-memory runtime log entries recorded)");
        }
        else
        {
            foreach (var line in input.RecentLogEntries)
            {
                sb.AppendLine(DiagnosticPathRedactor.RedactLogText(
                    line,
                    input.UserProfileOverride,
                    input.UserNameOverride));
            }
        }

        if (!string.IsNullOrWhiteSpace(input.AdditionalLogsDirectory) && Directory.Exists(input.AdditionalLogsDirectory))
        {
            try
            {
                // Ordering by last write time means the newest file gets first claim on the shared
                // byte budget.
                var candidateFiles = Directory.EnumerateFiles(input.AdditionalLogsDirectory, "*.log", SearchOption.TopDirectoryOnly)
                    .Select(path => new FileInfo(path))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Take(3)
                    .ToList();

                // Example: a 300,000-byte newest file is read from its last 262,144 bytes, the
                // budget drops to about zero, and the loop stops. A 100,000-byte newest file
                // leaves about 162,144 bytes for the next.
                var remainingBudget = MaxDiskLogBytes;
                foreach (var file in candidateFiles)
                {
                    if (remainingBudget <= 0)
                    {
                        break;
                    }

                    sb.AppendLine();
                    sb.AppendLine($"--- Disk Log: {file.Name} ---");

                    var tailText = ReadTailText(file.FullName, remainingBudget);
                    remainingBudget -= Encoding.UTF8.GetByteCount(tailText);
                    sb.AppendLine(DiagnosticPathRedactor.RedactLogText(
                        tailText,
                        input.UserProfileOverride,
                        input.UserNameOverride));
                }
            }
            catch
            {
                sb.AppendLine("(unable to read optional disk log files)");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Reads up to the last maxBytes bytes. FileShare.ReadWrite lets it open a log another writer
    /// still holds open. A seek can split a multi-byte character, which the decoder replaces, and a
    /// byte-order mark is detected only when reading starts at offset zero.
    /// </summary>
    private static string ReadTailText(string filePath, int maxBytes)
    {
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var length = stream.Length;
        // Files no larger than maxBytes are read whole from the start.
        if (length > maxBytes)
        {
            stream.Seek(length - maxBytes, SeekOrigin.Begin);
        }

        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The whole content is encoded to one byte array and written at once. The entry stream is
    /// disposed before returning, which matters because a ZipArchive in Create mode allows only one
    /// open entry at a time.
    /// </summary>
    private static async Task WriteTextEntryAsync(
        ZipArchive archive,
        string entryName,
        string content,
        CancellationToken cancellationToken)
    {
        var zipEntry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        await using var entryStream = zipEntry.Open();
        var bytes = Encoding.UTF8.GetBytes(content);
        await entryStream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Swallows every error so cleanup never hides the original exception or result.
    /// </summary>
    private static void TryDeleteTempFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // best-effort cleanup
        }
    }
}

/// <summary>
/// Positional record pairing a ScreenInfo with a rectangle in double coordinates; as a record it
/// compares by value across all five members.
/// </summary>
public sealed record TopologyScreenSlot(
    ScreenInfo Screen,
    double Left,
    double Top,
    double Width,
    double Height);
