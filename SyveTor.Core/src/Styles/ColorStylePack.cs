/*
 * Holds a named, authored list of color style recipes. Sanitize forces the schema version to 1,
 * trims the two text fields, replaces a null list, sanitizes each recipe and then drops null
 * entries.
 */
namespace SyveTor.Core.Styles;

/// <summary>
/// A shareable bundle of <see cref="ColorStyleRecipe" />s.
/// </summary>
public sealed class ColorStylePack
{
    public int SchemaVersion { get; set; } = 1;

    public string PackName { get; set; } = string.Empty;

    public string Author { get; set; } = string.Empty;

    public List<ColorStyleRecipe> Styles { get; set; } = [];

    public void Sanitize()
    {
        SchemaVersion = 1;
        PackName = (PackName ?? string.Empty).Trim();
        Author = (Author ?? string.Empty).Trim();
        Styles ??= [];

        foreach (var style in Styles)
        {
            style?.Sanitize();
        }

        Styles.RemoveAll(s => s is null);
    }
}
