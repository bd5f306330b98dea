namespace SyveTor.Core.Styles;

public enum StyleSaveStatus
{
    /// <summary>
    /// Succeeded is zero, so a default value reads as success.
    /// </summary>
    Succeeded = 0,
    FreeLimitReached,
    InvalidRecipe,
    Failed,
}
