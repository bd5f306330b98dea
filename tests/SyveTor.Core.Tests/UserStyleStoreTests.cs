/*
 * Tests UserStyleStore backed by a JSON file in a per-test temporary directory. The tests cover
 * saving under a one-style free quota, editing in place, deleting, JSON and cube export, importing
 * single recipes or packs, and id resolution across the store and the built-in catalog. Each new
 * UserStyleStore on the same path reads what earlier stores wrote, which is how persistence is
 * checked.
 */
using System.Text.Json;
using SyveTor.Core.Config;
using SyveTor.Core.Styles;
using Xunit;

namespace SyveTor.Core.Tests;

public sealed class UserStyleStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own directory, which Dispose
    /// removes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("syvetor-styles-").FullName;

    private string StorePath => Path.Combine(_dir, "user-styles.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// An empty id marks a new style, and the store assigns one on save.
    /// </summary>
    private static ColorStyleRecipe Draft(string name, string id = "") => new() { Id = id, Name = name };

    [Fact]
    public void SaveStyle_FreeGetsOneSlot_EditInPlaceAllowed_ProAddsMore()
    {
        var store = new UserStyleStore(StorePath);
        var changes = 0;
        store.StylesChanged += (_, _) => changes++;

        var draft = Draft(" First ");
        draft.Tone.Exposure = 5f;
        var first = store.SaveStyle(draft, isPro: false);
        Assert.Equal(StyleSaveStatus.Succeeded, first.Status);
        var saved = first.SavedRecipe!;
        Assert.False(string.IsNullOrWhiteSpace(saved.Id));
        // The saved copy has its name trimmed, exposure 5 held down to 2, and category set to
        // Custom.
        Assert.Equal(("First", 2f, ColorStyleCategory.Custom), (saved.Name, saved.Tone.Exposure, saved.Category));

        // Without Pro, a second new style is refused and the count stays at one.
        Assert.Equal(StyleSaveStatus.FreeLimitReached, store.SaveStyle(Draft("Second"), isPro: false).Status);
        Assert.Equal(1, store.Count);

        // The existing id in uppercase still edits that style in place, so id matching ignores
        // case and an edit does not take a new slot.
        var edit = store.SaveStyle(Draft("First, edited", saved.Id.ToUpperInvariant()), isPro: false);
        Assert.True(edit.Succeeded);
        Assert.Equal(saved.Id, edit.SavedRecipe!.Id);
        Assert.Equal("First, edited", Assert.Single(store.GetAll()).Name);

        var second = store.SaveStyle(Draft("Second"), isPro: true).SavedRecipe!;
        Assert.Equal(2, store.Count);
        // Three events and revision 3 come from the first save, the edit and the Pro save; the
        // refused save raised nothing.
        Assert.Equal(3, changes);
        Assert.Equal(3, store.Revision);
        // Only the oldest saved style is within the free quota, and an unknown id is not.
        Assert.True(store.IsWithinFreeQuota(saved.Id));
        Assert.False(store.IsWithinFreeQuota(second.Id));
        Assert.False(store.IsWithinFreeQuota("unknown"));
    }

    [Fact]
    public void DeleteStyle_RemovesIt_NextOldestTakesTheFreeSlot_AndStatePersists()
    {
        var store = new UserStyleStore(StorePath);
        var first = store.SaveStyle(Draft("First"), isPro: true).SavedRecipe!;
        var second = store.SaveStyle(Draft("Second"), isPro: true).SavedRecipe!;
        var third = store.SaveStyle(Draft("Third"), isPro: true).SavedRecipe!;

        // Delete returns true once and false on repeat, and the next oldest style then takes the
        // free slot.
        Assert.True(store.DeleteStyle(first.Id));
        Assert.False(store.DeleteStyle(first.Id));
        Assert.False(store.TryGetById(first.Id, out _));
        Assert.True(store.IsWithinFreeQuota(second.Id));

        // A fresh store on the same path sees the remaining styles in save order, with the same
        // quota holder.
        var reopened = new UserStyleStore(StorePath);
        Assert.Equal([second.Id, third.Id], reopened.GetAll().Select(s => s.Id));
        Assert.True(reopened.IsWithinFreeQuota(second.Id));
    }

    [Fact]
    public void ExportedJson_SingleRecipeOrPack_ImportsAsNewCustomStyles()
    {
        Assert.True(BuiltInStyleCatalog.TryGetById(BuiltInStyleCatalog.NoirMonoId, out var noir));
        var single = Path.Combine(_dir, "noir.lfstyle.json");
        UserStyleStore.ExportStyleToJsonFile(noir, single);
        var packPath = Path.Combine(_dir, "pack.json");
        // The pack is written directly with the source-generated serializer context rather than
        // through the store.
        var pack = new ColorStylePack { Styles = [Draft("A", "a"), Draft("B", "b")] };
        File.WriteAllText(packPath, JsonSerializer.Serialize(pack, LuminaJsonContext.Default.ColorStylePack));
        var store = new UserStyleStore(StorePath);

        var one = store.ImportFromJsonFile(single);
        var two = store.ImportFromJsonFile(packPath);

        Assert.True(one.Succeeded, one.ErrorMessage);
        var imported = Assert.Single(one.ImportedStyles);
        Assert.Equal((noir.Name, noir.Tone.Contrast, noir.Color.Saturation), (imported.Name, imported.Tone.Contrast, imported.Color.Saturation));
        Assert.Equal((false, ColorStyleCategory.Custom), (imported.IsBuiltIn, imported.Category));
        // An import becomes a new non-built-in Custom style with its own id while keeping the tone
        // and color values.
        Assert.NotEqual(noir.Id, imported.Id);
        Assert.Equal(["A", "B"], two.ImportedStyles.Select(s => s.Name));
        Assert.Equal(3, store.Count);
        Assert.True(store.TryGetById(two.ImportedStyles[1].Id, out _));
    }

    [Theory]
    [InlineData("{ \"name\": ")]
    [InlineData("{ \"styles\": [] }")]
    [InlineData(null)]
    public void ImportFromJsonFile_BadOrEmptyFile_FailsWithMessage(string? content)
    {
        // Null content means the file is never written, so a missing path is covered alongside
        // truncated JSON and an empty pack.
        var path = Path.Combine(_dir, "bad.lfstyle.json");
        if (content is not null)
        {
            File.WriteAllText(path, content);
        }
        var store = new UserStyleStore(StorePath);

        var result = store.ImportFromJsonFile(path);

        // Each bad input fails with a message and adds nothing to the store.
        Assert.False(result.Succeeded);
        Assert.Empty(result.ImportedStyles);
        Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
        Assert.Equal(0, store.Count);
    }

    [Fact]
    public void ExportStyleToCubeFile_WritesSizeHeaderAndSizeCubedRows()
    {
        var path = Path.Combine(_dir, "style.cube");

        UserStyleStore.ExportStyleToCubeFile(BuiltInStyleCatalog.All[0], path, 5);

        var lines = File.ReadAllLines(path);
        Assert.Contains("LUT_3D_SIZE 5", lines);
        // Size 5 means 5^3 = 125 data rows, counted as lines that start with a digit.
        Assert.Equal(125, lines.Count(l => l.Length > 0 && char.IsDigit(l[0])));
    }

    [Fact]
    public void TryResolveAny_LooksInUserStoreFirstThenBuiltIns()
    {
        var pack = new ColorStylePack { Styles = [Draft("Mine", BuiltInStyleCatalog.NoirMonoId)] };
        // Seeds the store file with a user style whose id equals a built-in's id.
        File.WriteAllText(StorePath, JsonSerializer.Serialize(pack, LuminaJsonContext.Default.ColorStylePack));
        var store = new UserStyleStore(StorePath);

        // The padded uppercase id resolves to the user style Mine, so lookup trims, ignores case
        // and prefers the store over the built-in with the same id.
        Assert.True(UserStyleStore.TryResolveAny(" NOIR-MONO ", out var fromStore, store));
        Assert.Equal("Mine", fromStore.Name);
        // With no store the built-in answers, and a store lacking the id still falls back to the
        // built-in catalog.
        Assert.True(UserStyleStore.TryResolveAny(BuiltInStyleCatalog.NoirMonoId, out var builtIn, null));
        Assert.True(builtIn.IsBuiltIn);
        Assert.True(UserStyleStore.TryResolveAny(BuiltInStyleCatalog.SoftMatteId, out var fallback, store));
        Assert.Equal(BuiltInStyleCatalog.SoftMatteId, fallback.Id);
        // Unknown and null ids both return false.
        Assert.False(UserStyleStore.TryResolveAny("nope", out _, store));
        Assert.False(UserStyleStore.TryResolveAny(null, out _, store));
    }
}
