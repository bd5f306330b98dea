/*
 * Immutable value grouping an elapsed TimeSpan, a tick index and a wake flag.
 */
namespace SyveTor.App.Rendering;

public readonly record struct RenderTickContext(
    TimeSpan Elapsed,
    long TickIndex,
    bool WasExplicitWake);
