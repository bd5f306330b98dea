using System.Runtime.InteropServices;

namespace SyveTor.App.Services;

/// <summary>
/// Reads the idle time from user32 GetLastInputInfo, the tick count of the last input event in
/// this session.
/// </summary>
public sealed partial class LastInputIdleTimeProvider : IUserIdleTimeProvider
{
    public static LastInputIdleTimeProvider Shared { get; } = new();

    public UserIdleSample GetUserIdleSample()
    {
        var info = new LastInputInfo { cbSize = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info))
        {
            return new UserIdleSample(TimeSpan.Zero, false);
        }

        // Both tick counts are 32-bit milliseconds; the unsigned difference survives the 49.7-day
        // wrap.
        var idleMilliseconds = unchecked((uint)Environment.TickCount - info.dwTime);
        return new UserIdleSample(TimeSpan.FromMilliseconds(idleMilliseconds), true);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint cbSize;
        public uint dwTime;
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetLastInputInfo(ref LastInputInfo plii);
}
