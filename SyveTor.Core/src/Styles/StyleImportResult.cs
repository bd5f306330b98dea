namespace SyveTor.Core.Styles;

/// <summary>
/// Outcome of <see cref="UserStyleStore.ImportFromJsonFile" />. On failure ImportedStyles is empty
/// and ErrorMessage says why.
/// </summary>
public sealed record StyleImportResult(
    bool Succeeded,
    IReadOnlyList<ColorStyleRecipe> ImportedStyles,
    string? ErrorMessage = null);
