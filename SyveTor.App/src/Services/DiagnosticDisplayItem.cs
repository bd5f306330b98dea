/*
 * Property bag for one monitor's identity, geometry, DPI and EDID fields. Every property has a
 * public setter so a serializer can fill it, and string properties start empty instead of null.
 */
namespace SyveTor.App.Services;

/// <summary>
/// One monitor in displays.json. Only the presence of an EDID serial is recorded.
/// </summary>
public sealed class DiagnosticDisplayItem
{
    public string ScreenKey { get; set; } = string.Empty;
    public int DisplayIndex { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public bool IsPrimary { get; set; }
    public int Left { get; set; }
    public int Top { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public uint DpiX { get; set; }
    public uint DpiY { get; set; }
    /// <summary>
    /// Orientation is kept as a string, so the JSON carries text, not a number.
    /// </summary>
    public string Orientation { get; set; } = string.Empty;
    public string EdidManufacturer { get; set; } = string.Empty;
    public string EdidProductCode { get; set; } = string.Empty;
    public bool HasEdidSerial { get; set; }
}
