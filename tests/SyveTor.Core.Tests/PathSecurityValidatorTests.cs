/*
 * Checks the PathSecurityValidator rules for photo folders, config files, watermark images and LUT
 * files. Unsafe or malformed input must fail with an empty NormalizedPath and a reason, and good
 * folders come back normalized. Critical system folders are refused for every path kind, but the
 * users root only as a photo folder. File kinds are decided by extension regardless of case.
 */
using SyveTor.Core.Config;
using Xunit;

namespace SyveTor.Core.Tests;

/// <summary>
/// Paths are Linux paths: on Linux only CommonApplicationData (/usr/share) of the critical
/// special folders resolves, and the Users root is the parent of the home folder.
/// </summary>
public sealed class PathSecurityValidatorTests
{
    /// <summary>
    /// Refused inputs: null, blank, relative, with a ".." segment, with an extended-length Windows
    /// prefix, or with an embedded NUL character.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    [InlineData("photos")]
    [InlineData("/srv/a/../photos")]
    [InlineData(@"\\?\C:\photos")]
    [InlineData("/srv/pho\0tos")]
    public void UnsafeInput_IsRefusedWithEmptyPath(string? path)
    {
        PathValidationResult result = PathSecurityValidator.ValidatePhotoFolderPath(path);

        Assert.False(result.IsValid);
        Assert.Empty(result.NormalizedPath);
        Assert.NotNull(result.RejectionReason);
    }

    [Theory]
    [InlineData("  /srv/photos/  ", "/srv/photos")]
    [InlineData("/srv//photos/./", "/srv/photos")]
    [InlineData("/usr/shared/photos", "/usr/shared/photos")]
    [InlineData("/srv/Recovery", "/srv/Recovery")]
    public void GoodFolder_IsNormalizedWithoutTrailingSeparator(string path, string expected)
    {
        PathValidationResult result = PathSecurityValidator.ValidatePhotoFolderPath(path);

        Assert.True(result.IsValid);
        Assert.Equal(expected, result.NormalizedPath);
    }

    [Theory]
    [InlineData("/usr/share")]
    [InlineData("/USR/Share/wallpapers")]
    [InlineData("/PerfLogs/shots")]
    public void CriticalDirectory_IsRefused(string path)
    {
        Assert.False(PathSecurityValidator.ValidatePhotoFolderPath(path).IsValid);
        // A config file inside a critical folder is refused as well.
        Assert.False(PathSecurityValidator.ValidateConfigFilePath(path + "/config.json").IsValid);
    }

    [Fact]
    public void UsersRoot_IsRefusedOnlyAsPhotoFolder()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string usersRoot = Directory.GetParent(home)!.FullName;

        Assert.False(PathSecurityValidator.ValidatePhotoFolderPath(usersRoot).IsValid);
        Assert.True(PathSecurityValidator.ValidatePhotoFolderPath(home).IsValid);
        // Config files may live in the users root, while photo folders may not.
        Assert.True(PathSecurityValidator.ValidateConfigFilePath(usersRoot).IsValid);
    }

    [Theory]
    [InlineData("/srv/mark.png", true)]
    [InlineData("/srv/MARK.JPEG", true)]
    [InlineData("/srv/mark.txt", false)]
    [InlineData("/srv/mark", false)]
    [InlineData("/usr/share/mark.png", false)]
    public void WatermarkFile_NeedsImageExtensionOutsideCriticalDirectories(string path, bool expected)
    {
        Assert.Equal(expected, PathSecurityValidator.ValidateWatermarkFilePath(path).IsValid);
    }

    [Theory]
    [InlineData("/srv/look.cube", true)]
    [InlineData("/srv/LOOK.CUBE", true)]
    [InlineData("/srv/look.3dl", false)]
    [InlineData("/usr/share/look.cube", false)]
    public void LutFile_NeedsCubeExtensionOutsideCriticalDirectories(string path, bool expected)
    {
        Assert.Equal(expected, PathSecurityValidator.ValidateLutFilePath(path).IsValid);
    }
}
