namespace SyveTor.Core.Styles;

/// <summary>Outcome of persisting a style recipe so UI surfaces don't have to re-parse error strings.</summary>
public readonly record struct StyleSaveResult(
    StyleSaveStatus Status,
    ColorStyleRecipe? SavedRecipe = null,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Success requires both the Succeeded status and a non-null recipe.
    /// </summary>
    public bool Succeeded => Status == StyleSaveStatus.Succeeded && SavedRecipe is not null;
}
