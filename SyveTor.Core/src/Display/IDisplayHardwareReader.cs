namespace SyveTor.Core.Display;

/// <summary>
/// Source of <see cref="DisplayHardwareSnapshot"/> readings for <see cref="ScreenManager"/>.
/// </summary>
public interface IDisplayHardwareReader
{
    /// <summary>Reads the monitors attached right now and their EDID identities.</summary>
    DisplayHardwareSnapshot ReadSnapshot();
}
