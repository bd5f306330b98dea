using System.Text.Json;
using System.Text.Json.Nodes;
using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Config;

/// <summary>
/// Loads and saves config.json. A save keeps the previous file as config.json.bak, which a load
/// falls back to when config.json cannot be read; an unreadable config.json is moved aside as
/// config.json.corrupt-&lt;timestamp&gt;.
/// </summary>
public sealed class ConfigManager
{
    internal static readonly JsonDocumentOptions DocumentOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    // Property names match ignoring case, as they do when the context deserializes.
    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly IReadOnlyList<IConfigMigration> _migrations;

    /// <summary>
    /// %APPDATA%\SyveTor: the folder of the default config.json, and of the files kept beside it.
    /// </summary>
    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyveTor");

    /// <summary>
    /// Saves come from a debounce timer and a final save at the same time, so they run one by one.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    /// <summary>
    /// Uses %APPDATA%\SyveTor\config.json.
    /// </summary>
    public ConfigManager()
        : this(null)
    {
    }

    /// <summary>
    /// A null path uses the default location; any other path must pass
    /// <see cref="PathSecurityValidator.ValidateConfigFilePath"/>, else ArgumentException.
    /// </summary>
    public ConfigManager(string? configFilePath, IEnumerable<IConfigMigration>? migrations = null)
    {
        if (configFilePath is null)
        {
            ConfigFilePath = Path.Combine(DefaultDirectory, "config.json");
        }
        else
        {
            PathValidationResult validation = PathSecurityValidator.ValidateConfigFilePath(configFilePath);
            if (!validation.IsValid)
            {
                throw new ArgumentException(validation.RejectionReason, nameof(configFilePath));
            }

            ConfigFilePath = validation.NormalizedPath;
        }

        _migrations = migrations?.ToArray() ?? [];
    }

    public string ConfigFilePath { get; }

    /// <summary>
    /// A default config until the first load or save, then the instance last loaded or saved.
    /// </summary>
    public AppConfig Current { get; private set; } = AppConfig.CreateDefault();

    private string BackupFilePath => ConfigFilePath + ".bak";

    /// <summary>
    /// The result is sanitized with the path validators and becomes <see cref="Current"/>. Nothing
    /// is written back, except that an unreadable config.json is moved aside.
    /// </summary>
    public async Task<ConfigLoadResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        ConfigLoadResult result;

        if (!File.Exists(ConfigFilePath))
        {
            result = new ConfigLoadResult(AppConfig.CreateDefault(), ConfigLoadStatus.CreatedDefault);
        }
        else if (await TryReadAsync(ConfigFilePath, cancellationToken).ConfigureAwait(false) is { } loaded)
        {
            result = new ConfigLoadResult(
                loaded.Config,
                loaded.Migrated ? ConfigLoadStatus.Migrated : ConfigLoadStatus.Loaded);
        }
        else
        {
            // The bad file is kept for inspection, and the next save starts a fresh config.json
            // without overwriting a good backup.
            File.Move(
                ConfigFilePath,
                $"{ConfigFilePath}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}",
                overwrite: true);

            result = File.Exists(BackupFilePath) &&
                     await TryReadAsync(BackupFilePath, cancellationToken).ConfigureAwait(false) is { } backup
                ? new ConfigLoadResult(backup.Config, ConfigLoadStatus.RecoveredFromBackup)
                : new ConfigLoadResult(AppConfig.CreateDefault(), ConfigLoadStatus.ResetFromCorrupt);
        }

        result.Config.Sanitize(
            path =>
            {
                PathValidationResult validation = PathSecurityValidator.ValidatePhotoFolderPath(path);
                return (validation.IsValid, validation.NormalizedPath);
            },
            path => PathSecurityValidator.ValidateWatermarkFilePath(path).IsValid,
            path => PathSecurityValidator.ValidateLutFilePath(path).IsValid);

        Current = result.Config;
        return result;
    }

    /// <summary>
    /// Writes a temp file, then swaps it in and keeps the previous file as config.json.bak. Sets
    /// <see cref="Current"/> on success; IO and serialization errors reach the caller.
    /// </summary>
    public async Task SaveAsync(AppConfig config, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(config);

        await _saveLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string tempPath = ConfigFilePath + ".tmp";
            await using (FileStream stream = new(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(
                    stream,
                    config,
                    LuminaJsonContext.Default.AppConfig,
                    cancellationToken).ConfigureAwait(false);
            }

            if (File.Exists(ConfigFilePath))
            {
                File.Replace(tempPath, ConfigFilePath, BackupFilePath);
            }
            else
            {
                File.Move(tempPath, ConfigFilePath);
            }

            Current = config;
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <summary>
    /// Null when the file is not a JSON object or does not deserialize. Migrations run on the raw
    /// JSON before deserializing.
    /// </summary>
    private async Task<(AppConfig Config, bool Migrated)?> TryReadAsync(
        string path,
        CancellationToken cancellationToken)
    {
        try
        {
            string json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
            if (JsonNode.Parse(json, NodeOptions, DocumentOptions) is not JsonObject root)
            {
                return null;
            }

            bool migrated = ApplyMigrations(root);
            AppConfig? config = root.Deserialize(LuminaJsonContext.Default.AppConfig);
            return config is null ? null : (config, migrated);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            // ArgumentException: a property name repeated (ignoring case) in one object.
            return null;
        }
    }

    /// <summary>
    /// Steps from the stored configVersion (missing means current) while a migration starts at
    /// that version, up to <see cref="AppConfig.CurrentVersion"/>. The chain stops at a gap.
    /// </summary>
    private bool ApplyMigrations(JsonObject root)
    {
        int version = root["configVersion"] is JsonValue value && value.TryGetValue(out int stored)
            ? stored
            : AppConfig.CurrentVersion;
        bool migrated = false;

        while (version < AppConfig.CurrentVersion &&
               _migrations.FirstOrDefault(m => m.FromVersion == version && m.ToVersion > version) is { } step)
        {
            step.Migrate(root);
            version = step.ToVersion;
            migrated = true;
        }

        if (migrated)
        {
            root["configVersion"] = version;
        }

        return migrated;
    }
}
