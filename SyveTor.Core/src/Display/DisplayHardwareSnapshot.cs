namespace SyveTor.Core.Display;

/// <summary>
/// One reading of the attached monitors: the Win32 monitor list and the WMI EDID identities.
/// </summary>
public sealed record DisplayHardwareSnapshot(
    IReadOnlyList<RawMonitorData> Monitors,
    IReadOnlyList<EdidMonitorIdentity> EdidIdentities);

/// <summary>A monitor as Win32 reports it (EnumDisplayMonitors, EnumDisplayDevices, GetDpiForMonitor).</summary>
public sealed class RawMonitorData
{
    public string DeviceName { get; init; } = string.Empty;
    public string DeviceId { get; init; } = string.Empty;
    public string? DeviceString { get; init; }
    public nint MonitorHandle { get; init; }
    public bool IsPrimary { get; init; }
    public PixelRect Bounds { get; init; }
    public PixelRect WorkArea { get; init; }
    public uint DpiX { get; init; }
    public uint DpiY { get; init; }
}

/// <summary>A monitor's EDID identity from WMI <c>root\wmi WmiMonitorID</c>.</summary>
public sealed class EdidMonitorIdentity
{
    public string InstanceName { get; init; } = string.Empty;
    public string? ManufacturerCode { get; init; }
    public string? ProductCode { get; init; }
    public string? SerialNumber { get; init; }
    public string? UserFriendlyName { get; init; }
}
