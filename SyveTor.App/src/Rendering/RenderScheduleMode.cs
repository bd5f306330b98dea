namespace SyveTor.App.Rendering;

/// <summary>
/// Tells the render loop whether to keep drawing or to sleep.
/// </summary>
public enum RenderScheduleMode
{
    /// <summary>Transition or continuous animation is active; keep rendering.</summary>
    ActiveAnimation,

    /// <summary>Current image is static; sleep until display duration ends.</summary>
    WaitForDuration,

    /// <summary>No playback; sleep until signaled.</summary>
    WaitIndefinitely,
}
