/*
 * Tests ScreenManager against an in-memory hardware reader. Each test fills the monitor and EDID
 * lists, then calls Refresh to build screen keys and a diff against the previous refresh. Only
 * after that does it query by key or bind to a config. Keys fall back from EDID to PNP device id
 * to GDI device name, and colliding keys get a hash suffix and then a counter.
 */
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;
using Xunit;

namespace SyveTor.Core.Tests;

public class ScreenManagerTests
{
    /// <summary>
    /// Device-interface suffix appended to device ids. The expected PNP keys drop it, strip the
    /// leading \\?\, turn # into \ and uppercase the rest, so
    /// DISPLAY#SAM0F00#7&amp;2c&amp;0&amp;UID2 becomes PNP:DISPLAY\SAM0F00\7&amp;2C&amp;0&amp;UID2.
    /// </summary>
    private const string MonitorInterfaceSuffix = "#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}";

    private sealed class FakeReader : IDisplayHardwareReader
    {
        public List<RawMonitorData> Monitors { get; } = [];
        public List<EdidMonitorIdentity> Edids { get; } = [];
        /// <summary>
        /// Returns copies of both lists, so a test that later replaces entries does not alter a
        /// snapshot already handed out.
        /// </summary>
        public DisplayHardwareSnapshot ReadSnapshot() => new(Monitors.ToList(), Edids.ToList());
    }

    /// <summary>
    /// Every fake monitor is 1920x1080 at the given offset, with a work area 40 pixels shorter and
    /// equal DPI on both axes.
    /// </summary>
    private static RawMonitorData Monitor(string name, string id = "", int left = 0, int top = 0, uint dpi = 96) => new()
    {
        DeviceName = name,
        DeviceId = id,
        Bounds = new PixelRect(left, top, 1920, 1080),
        WorkArea = new PixelRect(left, top, 1920, 1040),
        DpiX = dpi,
        DpiY = dpi,
    };

    /// <summary>
    /// Manufacturer and product are fixed, so expected EDID keys read DEL-A12F- followed by the
    /// serial with hyphens removed; for example, 1A2B-3C4D gives 1A2B3C4D.
    /// </summary>
    private static EdidMonitorIdentity Edid(string instance, string serial) =>
        new() { InstanceName = instance, ManufacturerCode = "DEL", ProductCode = "a12f", SerialNumber = serial };

    private static (ScreenManager Manager, FakeReader Reader) Create(params RawMonitorData[] monitors)
    {
        var reader = new FakeReader();
        reader.Monitors.AddRange(monitors);
        return (new ScreenManager(reader), reader);
    }

    [Fact]
    public void Refresh_KeysByEdidThenPnpThenGdi_OrderedByXThenY()
    {
        var (manager, reader) = Create(
            Monitor(@"\\.\DISPLAY1", @"\\?\DISPLAY#DELA12F#5&1a2b&0&UID1" + MonitorInterfaceSuffix),
            Monitor(@"\\.\DISPLAY2", @"\\?\DISPLAY#SAM0F00#7&2c&0&UID2" + MonitorInterfaceSuffix, left: -1920),
            Monitor(@"\\.\display3", top: -1080));
        // Pairs with DISPLAY1 by that monitor's device id path plus a trailing _0.
        reader.Edids.Add(Edid(@"DISPLAY\DELA12F\5&1a2b&0&UID1_0", "1A2B-3C4D"));
        reader.Edids.Add(Edid(@"DISPLAY\SAM0F00\7&2c&0&UID2_0", "0")); // placeholder serial: no EDID key

        var screens = manager.Refresh().CurrentScreens;

        // Screens are sorted by left edge, then top. DISPLAY2 at x -1920 comes first, then
        // display3 at (0,-1080) before DISPLAY1 at (0,0). display3 has no device id, so it falls
        // back to its uppercased GDI name, and the 1-based indexes follow this order.
        Assert.Equal(
            [@"PNP:DISPLAY\SAM0F00\7&2C&0&UID2", @"GDI:\\.\DISPLAY3", "EDID:DEL-A12F-1A2B3C4D"],
            screens.Select(s => s.ScreenKey));
        Assert.Equal([1, 2, 3], screens.Select(s => s.DisplayIndex));
    }

    [Fact]
    public void Refresh_CollidingKeys_GetHashSuffixThenNumber()
    {
        var (manager, reader) = Create(
            Monitor(@"\\.\DISPLAY1", @"\\?\DISPLAY#DELA12F#1" + MonitorInterfaceSuffix),
            Monitor(@"\\.\DISPLAY2", @"\\?\DISPLAY#DELA12F#2" + MonitorInterfaceSuffix, left: 1920),
            Monitor("", left: 3840),
            Monitor("", left: 5760));
        reader.Edids.Add(Edid(@"DISPLAY\DELA12F\1_0", "SN01"));
        reader.Edids.Add(Edid(@"DISPLAY\DELA12F\2_0", "SN01"));

        var keys = manager.Refresh().CurrentScreens.Select(s => s.ScreenKey).ToList();

        // Both monitors share serial SN01, so each EDID key gets # plus eight hex digits, and the
        // two suffixes differ.
        Assert.Matches("^EDID:DEL-A12F-SN01#[0-9A-F]{8}$", keys[0]);
        Assert.Matches("^EDID:DEL-A12F-SN01#[0-9A-F]{8}$", keys[1]);
        Assert.NotEqual(keys[0], keys[1]);
        // Empty device names become UNKNOWN. The two nameless monitors hash alike, so the second
        // one gets the numeric -2 suffix.
        Assert.Matches("^GDI:UNKNOWN#[0-9A-F]{8}$", keys[2]);
        Assert.Equal(keys[2] + "-2", keys[3]);
    }

    [Fact]
    public void Refresh_ReportsAddedRemovedAndModified()
    {
        var (manager, reader) = Create(Monitor(@"\\.\DISPLAY1"), Monitor(@"\\.\DISPLAY2", left: 1920), Monitor(@"\\.\DISPLAY3", left: 3840));
        Assert.Equal(3, manager.Refresh().Added.Count);

        // Same key with a new DPI counts as modified. Swapping DISPLAY2 for DISPLAY4 gives one
        // removal and one addition, and DISPLAY3 stays unchanged.
        reader.Monitors[0] = Monitor(@"\\.\DISPLAY1", dpi: 144);
        reader.Monitors[1] = Monitor(@"\\.\DISPLAY4", left: 1920);
        var diff = manager.Refresh();

        Assert.Equal(@"GDI:\\.\DISPLAY4", Assert.Single(diff.Added).ScreenKey);
        Assert.Equal(@"GDI:\\.\DISPLAY2", Assert.Single(diff.Removed).ScreenKey);
        Assert.Equal(144u, Assert.Single(diff.Modified).DpiX);
        Assert.Equal(3, diff.CurrentScreens.Count);
        // A third refresh over identical hardware reports nothing, so the comparison is against
        // the last refresh's screens.
        Assert.False(manager.Refresh().HasChanges);
    }

    [Fact]
    public void FindByKey_IgnoresCase_NullWhenAbsent()
    {
        var (manager, _) = Create(Monitor(@"\\.\DISPLAY1"));
        manager.Refresh();

        Assert.Equal(@"\\.\DISPLAY1", manager.FindByKey(@"gdi:\\.\display1")?.DeviceName);
        Assert.Null(manager.FindByKey(@"GDI:\\.\DISPLAY2"));
    }

    [Fact]
    public void BindToConfig_CreatesEntries_FillsBlankName_KeepsAbsentScreens()
    {
        var (manager, _) = Create(Monitor(@"\\.\DISPLAY1"), Monitor(@"\\.\DISPLAY2", left: 1920), Monitor(@"\\.\DISPLAY3", left: 3840));
        manager.Refresh();
        var config = AppConfig.CreateDefault();
        // This lowercase key with a blank name must be matched to DISPLAY2 and filled with its
        // device name, while DISPLAY3 keeps the name it already has.
        config.Screens[@"gdi:\\.\display2"] = new ScreenConfig { FriendlyName = " " };
        config.Screens[@"GDI:\\.\DISPLAY3"] = new ScreenConfig { FriendlyName = "Left desk" };
        config.Screens["GDI:GONE"] = new ScreenConfig();

        var bindings = manager.BindToConfig(config);

        Assert.Equal(3, bindings.Count);
        Assert.All(bindings, b => Assert.Same(config.Screens[b.Screen.ScreenKey], b.Config));
        Assert.Equal((@"GDI:\\.\DISPLAY1", @"\\.\DISPLAY1"), (bindings[0].Config.ScreenKey, bindings[0].Config.FriendlyName));
        Assert.Equal(@"\\.\DISPLAY2", bindings[1].Config.FriendlyName);
        Assert.Equal("Left desk", bindings[2].Config.FriendlyName);
        // Three bound entries plus GONE, which is kept even though no monitor carries that key.
        Assert.Equal(4, config.Screens.Count);
    }
}
