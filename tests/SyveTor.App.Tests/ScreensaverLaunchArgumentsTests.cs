/*
 * Pins how ScreensaverLaunchArguments turns screensaver switches, protocol links and the
 * executable name into a launch mode, parent window handles, an optional protocol link and a
 * validity flag. The second Parse argument is the executable path; when the arguments are absent
 * or blank, its extension alone picks the mode.
 */
using Xunit;
using SyveTor.App.Core;

namespace SyveTor.App.Tests;

public class ScreensaverLaunchArgumentsTests
{
    /// <summary>
    /// Switches accept '/' or '-', any letter case, a ':' suffix or a following argument, and hex
    /// or quoted handles: 0x10 is 16 and 0x2A is 42.
    /// </summary>
    [Theory]
    [InlineData(new[] { "/p", "1234" }, AppLaunchMode.Preview, 1234, 0)]
    [InlineData(new[] { "-P:0x10" }, AppLaunchMode.Preview, 16, 0)]
    [InlineData(new[] { "/c" }, AppLaunchMode.Configure, 0, 0)]
    [InlineData(new[] { "/c:0x2A" }, AppLaunchMode.Configure, 0, 42)]
    [InlineData(new[] { "/c", "\"77\"" }, AppLaunchMode.Configure, 0, 77)]
    [InlineData(new[] { "/sx", "/S" }, AppLaunchMode.ScreensaverFullscreen, 0, 0)]
    [InlineData(new[] { "/x", "plain" }, AppLaunchMode.Normal, 0, 0)]
    public void Parse_Switches_GiveModeAndHandles(string[] args, AppLaunchMode mode, long preview, long config)
    {
        var result = ScreensaverLaunchArguments.Parse(args, "SyveTor.App.exe");

        Assert.Equal(mode, result.Mode);
        Assert.Equal((nint)preview, result.PreviewParentHandle);
        Assert.Equal((nint)config, result.ConfigParentHandle);
        Assert.True(result.IsValid);
    }

    [Theory]
    [InlineData("/p")]
    [InlineData("/p 0")]
    [InlineData("/p handle")]
    public void Parse_PreviewWithoutUsableHandle_IsInvalid(string commandLine)
    {
        // Split(' ') turns "/p 0" into two arguments; a missing, zero or non-numeric handle keeps
        // the mode as Preview but marks the result invalid.
        var result = ScreensaverLaunchArguments.Parse(commandLine.Split(' '));

        Assert.Equal(AppLaunchMode.Preview, result.Mode);
        Assert.False(result.IsValid);
        Assert.Equal(nint.Zero, result.PreviewParentHandle);
    }

    /// <summary>
    /// Only the first link is kept, the scheme matches case-insensitively, and screensaver or
    /// preview launches drop the link.
    /// </summary>
    [Theory]
    [InlineData(new[] { "syvetor://activate?key=A", "syvetor://activate?key=B" }, AppLaunchMode.Normal, "syvetor://activate?key=A")]
    [InlineData(new[] { "SYVETOR://activate?key=A", "/c" }, AppLaunchMode.Configure, "SYVETOR://activate?key=A")]
    [InlineData(new[] { "syvetor://activate?key=A", "/s" }, AppLaunchMode.ScreensaverFullscreen, null)]
    [InlineData(new[] { "syvetor://activate?key=A", "/p", "5" }, AppLaunchMode.Preview, null)]
    public void Parse_ProtocolLink_KeptOnlyForNormalAndConfigure(string[] args, AppLaunchMode mode, string? uri)
    {
        var result = ScreensaverLaunchArguments.Parse(args, "SyveTor.scr");

        Assert.Equal(mode, result.Mode);
        Assert.Equal(uri, result.ProtocolUri);
    }

    [Theory]
    [InlineData("C:\\Apps\\SyveTor.SCR", AppLaunchMode.ScreensaverFullscreen)]
    [InlineData("C:\\Apps\\SyveTor.App.exe", AppLaunchMode.Normal)]
    [InlineData(null, AppLaunchMode.Normal)]
    public void Parse_NoArguments_DependsOnExecutableExtension(string? exePath, AppLaunchMode mode)
    {
        Assert.Equal(mode, ScreensaverLaunchArguments.Parse([], exePath).Mode);
        // Blank arguments and a bare '-' count as no arguments.
        Assert.Equal(mode, ScreensaverLaunchArguments.Parse(["  ", "-"], exePath).Mode);
    }
}
