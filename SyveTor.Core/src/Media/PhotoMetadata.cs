using System.Globalization;
using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Media;

/// <summary>
/// EXIF metadata extracted from a photo during the load pipeline.
/// Contains orientation, capture date, GPS coordinates, and camera
/// information needed for display overlays and gallery display.
/// </summary>
public sealed record PhotoMetadata
{
    /// <summary>
    /// Full file path to the photo.
    /// </summary>
    public required string FilePath { get; init; }

    /// <summary>
    /// File name including extension.
    /// </summary>
    public string FileName => Path.GetFileName(FilePath);

    /// <summary>
    /// Original image width in pixels before any EXIF orientation adjustment.
    /// For rotated images (90/270), this is the physical sensor width.
    /// </summary>
    public required int RawWidth { get; init; }

    /// <summary>
    /// Original image height in pixels before any EXIF orientation adjustment.
    /// For rotated images (90/270), this is the physical sensor height.
    /// </summary>
    public required int RawHeight { get; init; }

    /// <summary>
    /// Image width in pixels after EXIF orientation adjustment.
    /// For rotated images (90/270), this is the height from EXIF.
    /// </summary>
    public required int Width { get; init; }

    /// <summary>
    /// Image height in pixels after EXIF orientation adjustment.
    /// For rotated images (90/270), this is the width from EXIF.
    /// </summary>
    public required int Height { get; init; }

    /// <summary>
    /// EXIF orientation value. Determines how the image should be rotated
    /// or flipped to display correctly.
    /// </summary>
    public ExifOrientation Orientation { get; init; } = ExifOrientation.Normal;

    /// <summary>
    /// Date and time when the photo was taken, from EXIF DateTimeOriginal.
    /// Null if the EXIF data does not include a capture date.
    /// </summary>
    public DateTime? DateTaken { get; init; }

    /// <summary>
    /// GPS latitude coordinate in decimal degrees. Null if no GPS data
    /// is available in the EXIF metadata.
    /// </summary>
    public double? GpsLatitude { get; init; }

    /// <summary>
    /// GPS longitude coordinate in decimal degrees. Null if no GPS data
    /// is available in the EXIF metadata.
    /// </summary>
    public double? GpsLongitude { get; init; }

    /// <summary>
    /// Camera make and model from EXIF Make and Model tags.
    /// Null if camera information is not available.
    /// </summary>
    public string? CameraModel { get; init; }

    /// <summary>
    /// Optional attribution/credit text for online images (e.g., "Photo by Unsplash").
    /// Null for local photos.
    /// </summary>
    public string? AttributionText { get; init; }

    /// <summary>
    /// Photographer/author name for online images. Null for local photos.
    /// </summary>
    public string? AuthorName { get; init; }

    /// <summary>
    /// Provider name for online images (e.g., "Unsplash").
    /// Null for local photos.
    /// </summary>
    public string? SourceProviderName { get; init; }

    /// <summary>
    /// URL to the original source page for online images.
    /// Null for local photos.
    /// </summary>
    public string? SourcePageUrl { get; init; }

    /// <summary>
    /// Whether this photo is from an online (downloaded) provider rather than a local file.
    /// </summary>
    public bool IsOnlinePhoto => !string.IsNullOrWhiteSpace(SourceProviderName);

    /// <summary>
    /// Aspect ratio of the display-effective dimensions (Width / Height).
    /// </summary>
    public double AspectRatio => Height > 0 ? (double)Width / Height : 1.0;

    /// <summary>
    /// Whether this photo has valid GPS coordinates.
    /// </summary>
    public bool HasGps => GpsLatitude is not null && GpsLongitude is not null;

    /// <summary>
    /// Display orientation derived from the effective (EXIF-adjusted) width and height.
    /// Width greater than height is landscape, taller than wide is portrait.
    /// Square images are treated as landscape by convention (use MatchesMonitorOrientation
    /// with a tolerance to override this for monitor matching).
    /// </summary>
    public Display.DisplayOrientation DisplayOrientation =>
        Width < Height ? Display.DisplayOrientation.Portrait : Display.DisplayOrientation.Landscape;

    /// <summary>
    /// Returns true if the photo's aspect ratio is within the specified tolerance
    /// of 1:1 (square). Used to identify square images that prefer landscape monitors.
    /// A tolerance of 0.05 means images between 0.95:1 and 1.05:1 are considered
    /// near-square and should prefer landscape/wide monitors.
    /// </summary>
    /// <param name="tolerance">
    /// Maximum deviation from 1:1 aspect ratio to be considered near-square.
    /// Default is 0.05 (5% deviation from perfect square).
    /// </param>
    public bool IsNearSquare(double tolerance = ScreenConfig.DefaultSquareAspectTolerance)
    {
        // Zero or negative sizes are never near-square, which also keeps the division below from
        // using a zero divisor.
        if (Width <= 0 || Height <= 0) return false;

        // A negative tolerance accepts only exact squares. Because diff / larger stays below 1 for
        // positive sizes, a tolerance of 1 accepts every image.
        var clampedTolerance = Math.Clamp(tolerance, 0.0, 1.0);
        var larger = Math.Max(Width, Height);
        var diff = Math.Abs(Width - Height);
        // Dividing by the larger side makes the test symmetric, so 1000x950 and 950x1000 both give
        // 50 / 1000 = 0.05 and are near-square at the default tolerance.
        return (diff / (double)larger) <= clampedTolerance;
    }

    /// <summary>
    /// Returns true if the photo's display orientation matches the given monitor orientation.
    /// Square images (within tolerance) match any monitor orientation.
    /// </summary>
    /// <param name="monitorOrientation">The orientation of the monitor being matched.</param>
    /// <param name="squareTolerance">
    /// Maximum deviation from 1:1 aspect ratio to treat an image as square.
    /// Default is 0.05 (5% deviation from perfect square).
    /// </param>
    public bool MatchesMonitorOrientation(
        Display.DisplayOrientation monitorOrientation,
        double squareTolerance = ScreenConfig.DefaultSquareAspectTolerance)
    {
        // The near-square test runs first because DisplayOrientation counts an exact square as
        // landscape and would otherwise reject it on portrait monitors.
        return IsNearSquare(squareTolerance)
            || DisplayOrientation == monitorOrientation;
    }

    /// <summary>
    /// Formats the GPS coordinates as a human-readable DMS string
    /// (e.g., "47°34′53.4″N 122°20′58.8″W").
    /// Returns null if GPS data is not available.
    /// </summary>
    public string? FormatGpsDms()
    {
        if (!HasGps) return null;

        // HasGps above guarantees that both coordinates have values here.
        var lat = FormatCoordinateDms(GpsLatitude!.Value, 'N', 'S');
        var lon = FormatCoordinateDms(GpsLongitude!.Value, 'E', 'W');
        return $"{lat} {lon}";
    }

    /// <summary>
    /// Converts signed decimal degrees into degrees, two-digit minutes and seconds to one decimal
    /// place, followed by a hemisphere letter.
    /// </summary>
    private static string FormatCoordinateDms(double decimalDegrees, char positiveHemisphere, char negativeHemisphere)
    {
        // Zero, including negative zero, takes the positive letter. The sign is shown only by the
        // letter, never by a minus sign.
        var hemisphere = decimalDegrees >= 0 ? positiveHemisphere : negativeHemisphere;
        var absolute = Math.Abs(decimalDegrees);
        var degrees = (int)Math.Floor(absolute);
        // For 47.5815, the fraction 0.5815 * 60 = 34.89 gives 34 minutes, and 0.89 * 60 = 53.4
        // gives the seconds: 47°34′53.4″.
        var remainingMinutes = (absolute - degrees) * 60.0;
        var minutes = (int)Math.Floor(remainingMinutes);
        var remainingSeconds = (remainingMinutes - minutes) * 60.0;

        // Handle rounding overflow: if seconds rounds to 60, carry one minute.
        if (remainingSeconds >= 59.95)
        {
            // The format "00.0" would print 59.95 and above as "60.0", so such values become zero
            // seconds with the minute carried instead.
            remainingSeconds = 0.0;
            minutes++;
            // The carry can ripple into degrees: 12.9999999 gives 59 minutes and about 59.9996
            // seconds, which becomes 13°00′00.0″.
            if (minutes >= 60) { minutes = 0; degrees++; }
        }

        // The invariant culture keeps the decimal point in the seconds fixed whatever the
        // machine's culture is.
        return string.Create(CultureInfo.InvariantCulture,
            $"{degrees}°{minutes:00}′{remainingSeconds:00.0}″{hemisphere}");
    }
}
