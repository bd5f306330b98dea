/*
 * Holds a zoom factor; any zoom at or below 1 counts as identity.
 */
namespace SyveTor.App.Rendering;

public readonly record struct KenBurnsState(float Zoom)
{
    public static KenBurnsState Identity { get; } = new(1f);

    public bool IsIdentity => Zoom <= 1f;
}
