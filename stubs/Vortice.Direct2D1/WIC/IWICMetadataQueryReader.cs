// Stand-in for the WIC part of the Vortice.Direct2D1 package (not available from the package feed).
// The image work is handed to SixLabors.ImageSharp; only the members SyveTor calls exist.
using System.Globalization;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;

namespace Vortice.WIC;

/// <summary>
/// Answers EXIF queries such as "/app1/ifd/{ushort=274}" or "/app1/ifd/gps/{ushort=2}" from the
/// image's EXIF profile. Values come back in WIC's PROPVARIANT shapes: SHORT as ushort, LONG as
/// uint, ASCII as string, and RATIONAL as ulong (numerator in the low 32 bits, denominator in the
/// high 32 bits), arrays as arrays.
/// </summary>
public sealed class IWICMetadataQueryReader : IDisposable
{
    private readonly ExifProfile? _profile;

    internal IWICMetadataQueryReader(ExifProfile? profile)
    {
        _profile = profile;
    }

    /// <summary>
    /// Returns null when the item is absent (WIC reports WINCODEC_ERR_PROPERTYNOTFOUND there).
    /// </summary>
    public object? GetMetadataByName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (_profile is null)
        {
            return null;
        }

        // Only the last segment names the tag; the EXIF profile keeps all IFDs in one list.
        int start = name.LastIndexOf("{ushort=", StringComparison.OrdinalIgnoreCase);
        if (start < 0 || !name.EndsWith('}')
            || !ushort.TryParse(name.AsSpan(start + 8, name.Length - start - 9), NumberStyles.Integer, CultureInfo.InvariantCulture, out ushort tagId))
        {
            return null;
        }

        foreach (IExifValue value in _profile.Values)
        {
            if ((ushort)value.Tag == tagId)
            {
                return ToPropVariant(value.GetValue());
            }
        }

        return null;
    }

    private static object? ToPropVariant(object? value) => value switch
    {
        Rational[] rs => Array.ConvertAll(rs, Pack),
        _ => value,
    };

    private static ulong Pack(Rational r) => ((ulong)r.Denominator << 32) | r.Numerator;

    public void Dispose()
    {
    }
}
