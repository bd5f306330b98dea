/*
 * Exercises ConfigManager against a config.json in a temporary folder: round-trip saving,
 * concurrent saves, and the missing-file, corrupt-file, backup-recovery and migration paths of
 * LoadAsync, plus lenient JSON parsing and value and path sanitizing on load. The tests usually
 * create new ConfigManager instances on the same path, so a load sees only what earlier saves or
 * direct File.WriteAllText calls left on disk. The last test injects a single migration through
 * the constructor to drive the versioned upgrade path.
 */
using System.Text.Json.Nodes;
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;
using Xunit;

namespace SyveTor.Core.Tests;

public sealed class ConfigManagerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test starts with its own empty
    /// directory.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("syvetor-config-").FullName;

    private string ConfigPath => Path.Combine(_directory, "config.json");

    /// <summary>
    /// The recursive delete also removes the .bak and corrupt-* copies that the loader leaves
    /// beside config.json.
    /// </summary>
    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task SaveThenLoad_RoundTrips()
    {
        AppConfig config = AppConfig.CreateDefault();
        config.Global.Language = "fr-FR";
        // Saving through one manager and loading through another makes the round trip go through
        // the file rather than any in-memory state.
        await new ConfigManager(ConfigPath).SaveAsync(config);

        var reader = new ConfigManager(ConfigPath);
        ConfigLoadResult result = await reader.LoadAsync();

        Assert.Equal(ConfigLoadStatus.Loaded, result.Status);
        Assert.Equal("fr-FR", result.Config.Global.Language);
        // LoadAsync is expected to publish the loaded object itself as Current, not an equal copy.
        Assert.Same(result.Config, reader.Current);
    }

    [Fact]
    public async Task ConcurrentSaves_AllComplete()
    {
        var manager = new ConfigManager(ConfigPath);
        AppConfig config = AppConfig.CreateDefault();

        // Twenty saves of one config run on pool threads against one manager and one path. The
        // test passes only if none throws and the final file still loads with status Loaded, so
        // interleaved writes must not leave a torn file.
        await Task.WhenAll(Enumerable.Range(0, 20).Select(_ => Task.Run(() => manager.SaveAsync(config))));

        Assert.Equal(ConfigLoadStatus.Loaded, (await new ConfigManager(ConfigPath).LoadAsync()).Status);
    }

    [Fact]
    public async Task Load_MissingFile_CreatesDefault()
    {
        ConfigLoadResult result = await new ConfigManager(ConfigPath).LoadAsync();

        Assert.Equal(ConfigLoadStatus.CreatedDefault, result.Status);
        Assert.Empty(result.Config.Screens);
        // Loading a missing file returns defaults in memory without writing them to disk.
        Assert.False(File.Exists(ConfigPath));
    }

    [Fact]
    public async Task Load_CorruptFileWithGoodBackup_RecoversPreviousSave()
    {
        var manager = new ConfigManager(ConfigPath);
        AppConfig config = AppConfig.CreateDefault();
        config.Global.Language = "fr-FR";
        // Two saves are needed. The second is expected to keep the first ("fr-FR") as the backup
        // before writing "zh-CN". The main file is then cut short so it no longer parses, and
        // recovery yields the previous save, not the latest one.
        await manager.SaveAsync(config);
        config.Global.Language = "zh-CN";
        await manager.SaveAsync(config);
        File.WriteAllText(ConfigPath, "{ \"global\": ");

        ConfigLoadResult result = await manager.LoadAsync();

        Assert.Equal(ConfigLoadStatus.RecoveredFromBackup, result.Status);
        Assert.Equal("fr-FR", result.Config.Global.Language);
    }

    [Fact]
    public async Task Load_CorruptFileAndBackup_ResetsAndKeepsBadCopy()
    {
        File.WriteAllText(ConfigPath, "not json");
        // The backup is also unusable. It repeats the global property in two casings, and the
        // expected ResetFromCorrupt status shows this is not accepted.
        File.WriteAllText(ConfigPath + ".bak", "{ \"global\": {}, \"Global\": {} }");

        ConfigLoadResult result = await new ConfigManager(ConfigPath).LoadAsync();

        Assert.Equal(ConfigLoadStatus.ResetFromCorrupt, result.Status);
        Assert.Equal(GlobalConfig.DefaultLanguage, result.Config.Global.Language);
        // The unreadable main file is kept as exactly one config.json.corrupt-* copy with its
        // bytes unchanged, while the config itself resets to defaults.
        string keptCopy = Assert.Single(Directory.GetFiles(_directory, "config.json.corrupt-*"));
        Assert.Equal("not json", File.ReadAllText(keptCopy));
    }

    [Fact]
    public async Task Load_OlderVersion_RunsMigration()
    {
        // This version-0 file stores the language under "lang". The 0→1 migration renames it, and
        // the loaded config reports AppConfig.CurrentVersion.
        File.WriteAllText(ConfigPath, """{ "configVersion": 0, "global": { "lang": "fr-FR" } }""");
        var manager = new ConfigManager(ConfigPath, [new RenameLanguageMigration()]);

        ConfigLoadResult result = await manager.LoadAsync();

        Assert.Equal(ConfigLoadStatus.Migrated, result.Status);
        Assert.Equal("fr-FR", result.Config.Global.Language);
        Assert.Equal(AppConfig.CurrentVersion, result.Config.ConfigVersion);
    }

    [Fact]
    public async Task Load_AcceptsCommentsAndTrailingCommas()
    {
        File.WriteAllText(ConfigPath, """
            {
              // hand-edited
              "global": { "language": "fr-FR", /* note */ },
            }
            """);

        ConfigLoadResult result = await new ConfigManager(ConfigPath).LoadAsync();

        Assert.Equal(ConfigLoadStatus.Loaded, result.Status);
        Assert.Equal("fr-FR", result.Config.Global.Language);
    }

    [Fact]
    public async Task Load_SanitizesValuesAndPaths()
    {
        string photos = Path.Combine(_directory, "photos");
        // The input is built so that every field needs fixing. The VRAM budget of 10000 is above
        // the maximum. The screen key has spaces and capitals. The folder list holds one folder
        // with a trailing separator, the same folder without it, and a relative path. The
        // watermark and LUT files have the wrong extensions.
        var root = new JsonObject
        {
            ["global"] = new JsonObject { ["vramBudgetMb"] = 10000 },
            ["screens"] = new JsonObject
            {
                [" GDI:1 "] = new JsonObject
                {
                    ["folders"] = new JsonArray(
                        new JsonObject { ["path"] = photos + Path.DirectorySeparatorChar },
                        new JsonObject { ["path"] = photos },
                        new JsonObject { ["path"] = "relative/photos" }),
                    ["osd"] = new JsonObject { ["watermarkImagePath"] = Path.Combine(_directory, "mark.txt") },
                    ["postEffects"] = new JsonObject { ["customLutPath"] = Path.Combine(_directory, "look.png") },
                },
            },
        };
        File.WriteAllText(ConfigPath, root.ToJsonString());

        AppConfig config = (await new ConfigManager(ConfigPath).LoadAsync()).Config;

        Assert.Equal(GlobalConfig.MaxVramBudgetMb, config.Global.VramBudgetMb);
        // The screen key " GDI:1 " is trimmed and lowercased to "gdi:1".
        ScreenConfig screen = config.Screens["gdi:1"];
        // Both spellings of the photos folder normalize to the same path and collapse into one
        // entry, and the relative path is dropped.
        Assert.Equal(photos, Assert.Single(screen.Folders).Path);
        Assert.Null(screen.Osd.WatermarkImagePath);
        Assert.Null(screen.PostEffects.CustomLutPath);
    }

    private sealed class RenameLanguageMigration : IConfigMigration
    {
        public int FromVersion => 0;

        public int ToVersion => 1;

        public void Migrate(JsonObject rootNode)
        {
            // The ! assumes a global object exists; if it is absent, AsObject throws on null.
            JsonObject global = rootNode["global"]!.AsObject();
            JsonNode? language = global["lang"];
            // A JsonNode can have only one parent, so "lang" must be removed before the same node
            // is attached under "language". Otherwise the assignment throws
            // InvalidOperationException.
            global.Remove("lang");
            global["language"] = language;
        }
    }
}
