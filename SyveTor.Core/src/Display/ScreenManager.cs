using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Display;

/// <summary>
/// Keeps the attached monitors, keyed by <see cref="ScreenInfo.ScreenKey"/>: <see cref="Refresh"/>
/// reads the hardware again and reports what changed, and <see cref="BindToConfig"/> pairs each
/// monitor with its <see cref="ScreenConfig"/>. Callers use it from the UI thread.
/// </summary>
public sealed class ScreenManager
{
    private readonly IDisplayHardwareReader _reader;

    /// <summary>
    /// A null <paramref name="reader"/> uses the Win32/WMI reader, which finds no monitors on
    /// other operating systems.
    /// </summary>
    public ScreenManager(IDisplayHardwareReader? reader = null)
    {
        _reader = reader ?? new Win32DisplayHardwareReader();
    }

    /// <summary>The monitors of the last <see cref="Refresh"/> in DisplayIndex order; empty before it.</summary>
    public IReadOnlyList<ScreenInfo> Screens { get; private set; } = [];

    /// <summary>
    /// Takes a new snapshot and compares it with the previous <see cref="Screens"/> by ScreenKey,
    /// ignoring case. Added and Modified carry the new entries, Removed the old ones.
    /// </summary>
    public ScreenTopologyChangedEventArgs Refresh()
    {
        var previous = Screens;
        var current = ScreenKeyBuilder.BuildScreens(_reader.ReadSnapshot());
        var previousByKey = previous.ToDictionary(screen => screen.ScreenKey, StringComparer.OrdinalIgnoreCase);
        var currentKeys = current.Select(screen => screen.ScreenKey).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var added = new List<ScreenInfo>();
        var modified = new List<ScreenInfo>();
        foreach (var screen in current)
        {
            if (!previousByKey.TryGetValue(screen.ScreenKey, out var old)) added.Add(screen);
            else if (screen.HasGeometryOrDpiChanged(old)) modified.Add(screen);
        }

        var removed = previous.Where(screen => !currentKeys.Contains(screen.ScreenKey)).ToList();
        Screens = current;
        return new ScreenTopologyChangedEventArgs(current, added, removed, modified);
    }

    /// <summary>The attached monitor with this ScreenKey (ignoring case), or null.</summary>
    public ScreenInfo? FindByKey(string screenKey) =>
        Screens.FirstOrDefault(screen => string.Equals(screen.ScreenKey, screenKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Pairs each attached monitor with <c>config.Screens[ScreenKey]</c>, adding an entry for a
    /// new monitor and filling a blank FriendlyName. Entries of absent monitors stay in the config.
    /// </summary>
    public IReadOnlyList<(ScreenInfo Screen, ScreenConfig Config)> BindToConfig(AppConfig config)
    {
        var bindings = new List<(ScreenInfo Screen, ScreenConfig Config)>(Screens.Count);
        foreach (var screen in Screens)
        {
            if (!config.Screens.TryGetValue(screen.ScreenKey, out var screenConfig))
            {
                screenConfig = new ScreenConfig
                {
                    ScreenKey = screen.ScreenKey,
                    FriendlyName = screen.FriendlyName
                };
                config.Screens[screen.ScreenKey] = screenConfig;
            }
            else if (string.IsNullOrWhiteSpace(screenConfig.FriendlyName))
            {
                // A non-blank name may be the user's own and is never overwritten.
                screenConfig.FriendlyName = screen.FriendlyName;
            }

            bindings.Add((screen, screenConfig));
        }

        return bindings;
    }
}
