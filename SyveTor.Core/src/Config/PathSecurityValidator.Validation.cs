/*
 * Public entry points that each check a user-supplied path for one purpose: photo folders,
 * watermark images, 3D LUT files or config files. Each first runs ValidateCommonPath and returns
 * its failure unchanged. It then applies purpose-specific checks to the normalized path. The
 * result is either that path or an Invalid result carrying a readable reason. All four reject
 * paths inside critical OS directories.
 */
namespace SyveTor.Core.Config;

public static partial class PathSecurityValidator
{
    public static PathValidationResult ValidatePhotoFolderPath(string? rawPath)
    {
        PathValidationResult commonValidation = ValidateCommonPath(rawPath);
        if (!commonValidation.IsValid)
        {
            return commonValidation;
        }

        string normalizedPath = commonValidation.NormalizedPath;

        // These two tests check for equality only, so the system drive root and the Users
        // container themselves are refused. Folders beneath them, such as a picture folder inside
        // a profile, still pass unless they fall under a critical OS directory.
        if (SystemDriveRoot.Value is not null &&
            string.Equals(normalizedPath, SystemDriveRoot.Value, StringComparison.OrdinalIgnoreCase))
        {
            return PathValidationResult.Invalid("Scanning the system drive root directory is not allowed.");
        }

        if (UsersRootDirectory.Value is not null &&
            string.Equals(normalizedPath, UsersRootDirectory.Value, StringComparison.OrdinalIgnoreCase))
        {
            return PathValidationResult.Invalid("Scanning the top-level Users directory is not allowed.");
        }

        if (IsInsideCriticalOsDirectory(normalizedPath))
        {
            return PathValidationResult.Invalid("Access to critical operating system directories is not allowed.");
        }

        return PathValidationResult.Valid(normalizedPath);
    }

    public static PathValidationResult ValidateWatermarkFilePath(string? rawPath)
    {
        PathValidationResult commonValidation = ValidateCommonPath(rawPath);
        if (!commonValidation.IsValid)
        {
            return commonValidation;
        }

        string normalizedPath = commonValidation.NormalizedPath;

        if (IsInsideCriticalOsDirectory(normalizedPath))
        {
            return PathValidationResult.Invalid(
                "Watermark files cannot reside in critical operating system directories.");
        }

        // Only the last extension counts. logo.PNG passes because the set ignores case, while
        // logo.png.exe yields .exe and is refused. A path with no extension gives an empty string
        // and is refused.
        string extension = Path.GetExtension(normalizedPath);
        if (string.IsNullOrEmpty(extension) || !AllowedWatermarkExtensions.Contains(extension))
        {
            // The extension list in this message is written out separately from
            // AllowedWatermarkExtensions and has to be kept in step with that set by hand.
            return PathValidationResult.Invalid(
                "Watermark file must use a supported image extension (.png, .webp, .jpg, .jpeg, .bmp, .gif).");
        }

        return PathValidationResult.Valid(normalizedPath);
    }

    public static PathValidationResult ValidateLutFilePath(string? rawPath)
    {
        PathValidationResult commonValidation = ValidateCommonPath(rawPath);
        if (!commonValidation.IsValid)
        {
            return commonValidation;
        }

        string normalizedPath = commonValidation.NormalizedPath;

        if (IsInsideCriticalOsDirectory(normalizedPath))
        {
            return PathValidationResult.Invalid(
                "LUT files cannot reside in critical operating system directories.");
        }

        if (!string.Equals(Path.GetExtension(normalizedPath), ".cube", StringComparison.OrdinalIgnoreCase))
        {
            return PathValidationResult.Invalid("Custom 3D LUT file must use the .cube extension.");
        }

        return PathValidationResult.Valid(normalizedPath);
    }

    public static PathValidationResult ValidateConfigFilePath(string? rawPath)
    {
        PathValidationResult commonValidation = ValidateCommonPath(rawPath);
        if (!commonValidation.IsValid)
        {
            return commonValidation;
        }

        string normalizedPath = commonValidation.NormalizedPath;

        // Unlike the watermark and LUT validators, this one requires no particular extension, so
        // only the file's location is checked.
        if (IsInsideCriticalOsDirectory(normalizedPath))
        {
            return PathValidationResult.Invalid(
                "Config files cannot be stored in critical operating system directories.");
        }

        return PathValidationResult.Valid(normalizedPath);
    }
}
