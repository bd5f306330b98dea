/*
 * Builds CubeLutData from three sources: .cube text files, style recipes baked by StyleLutBaker,
 * and built-in presets. LoadFromFile checks the path and the file length before streaming the file
 * into Parse. Parse reads it line by line, collecting headers and writing each RGB row straight
 * into a preallocated RGBA buffer after domain normalization. GenerateBuiltIn first asks the style
 * catalog for a recipe and, failing that, evaluates fixed grading curves over an evenly spaced
 * grid. Parsed and procedurally generated tables quantize channels to bytes with alpha fixed at
 * 255, and every result passes through the CubeLutData constructor's length check.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Styles;

namespace SyveTor.App.Rendering.PostEffects;

public static class CubeLutParser
{
    /// <summary>
    /// 16 MiB cap, checked against the file length on disk so an oversized file is rejected before
    /// any of it is read.
    /// </summary>
    public const long MaxCubeFileBytes = 16 * 1024 * 1024;

    public static CubeLutData LoadFromFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("LUT file path cannot be empty.", nameof(filePath));
        }

        var info = new FileInfo(filePath);
        if (!info.Exists)
        {
            throw new FileNotFoundException("3D LUT file was not found: " + filePath, filePath);
        }

        // Zero-length files are also rejected here, whereas an empty reader passed straight to
        // Parse fails later with a missing-header error.
        if (info.Length <= 0 || info.Length > MaxCubeFileBytes)
        {
            throw new InvalidDataException(
                $"3D LUT file size ({info.Length} bytes) exceeds allowed bounds (1..{MaxCubeFileBytes} bytes).");
        }

        using var reader = new StreamReader(filePath);
        // The file name without its extension becomes the fallback title, e.g. "film.cube" gives
        // "film", unless a TITLE line overrides it.
        return Parse(reader, Path.GetFileNameWithoutExtension(filePath));
    }

    public static CubeLutData Parse(TextReader reader, string fallbackTitle = "Custom LUT")
    {
        ArgumentNullException.ThrowIfNull(reader);

        // A blank fallback collapses to "Custom LUT"; otherwise it is trimmed.
        string title = string.IsNullOrWhiteSpace(fallbackTitle) ? "Custom LUT" : fallbackTitle.Trim();
        int size = 0;
        // The domain defaults to 0..1, so without DOMAIN lines each value is only clamped.
        float domainMinR = 0f;
        float domainMinG = 0f;
        float domainMinB = 0f;
        float domainMaxR = 1f;
        float domainMaxG = 1f;
        float domainMaxB = 1f;
        byte[]? rgbaBytes = null;
        int rgbEntryCount = 0;
        int expectedEntryCount = 0;

        string? line;
        int lineNumber = 0;
        while ((line = reader.ReadLine()) != null)
        {
            lineNumber++;
            string trimmed = line.Trim();
            // Blank lines and whole-line comments are skipped before any keyword matching.
            if (trimmed.Length == 0 || trimmed[0] == '#')
            {
                continue;
            }

            // A trailing comment is cut off, and a line that becomes empty is skipped.
            int commentIndex = trimmed.IndexOf('#');
            if (commentIndex >= 0)
            {
                trimmed = trimmed.Substring(0, commentIndex).Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }
            }

            // Keywords match by case-insensitive prefix, and surrounding quotes are trimmed, so
            // TITLE "Warm" yields Warm; an empty value keeps the previous title.
            if (trimmed.StartsWith("TITLE", StringComparison.OrdinalIgnoreCase))
            {
                string candidate = trimmed.Substring("TITLE".Length).Trim().Trim('"');
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    title = candidate;
                }
                continue;
            }

            if (trimmed.StartsWith("LUT_1D_SIZE", StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException(
                    $"Line {lineNumber}: 1D LUT files (LUT_1D_SIZE) are not supported; expected LUT_3D_SIZE.");
            }

            // The buffer is allocated only once the size is known, e.g. 33 gives 35937 entries and
            // 143748 bytes; data rows before this header fail below.
            if (trimmed.StartsWith("LUT_3D_SIZE", StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = trimmed.Split(
                    new[] { ' ', '\t' },
                    StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedSize))
                {
                    throw new FormatException($"Line {lineNumber}: Invalid LUT_3D_SIZE declaration.");
                }

                if (parsedSize < CubeLutData.MinSize || parsedSize > CubeLutData.MaxSize)
                {
                    throw new FormatException(
                        $"Line {lineNumber}: LUT_3D_SIZE {parsedSize} is outside supported range [{CubeLutData.MinSize}, {CubeLutData.MaxSize}].");
                }

                size = parsedSize;
                expectedEntryCount = size * size * size;
                rgbaBytes = new byte[expectedEntryCount * 4];
                continue;
            }

            // A DOMAIN line without three finite numbers is ignored and the previous values stay.
            // The domain is applied as each row is read, so it affects only rows that come after
            // it.
            if (trimmed.StartsWith("DOMAIN_MIN", StringComparison.OrdinalIgnoreCase))
            {
                string[] domainParts = trimmed.Split(
                    new[] { ' ', '\t' },
                    StringSplitOptions.RemoveEmptyEntries);
                if (domainParts.Length >= 4 &&
                    TryParseFiniteFloat(domainParts[1], out float minR) &&
                    TryParseFiniteFloat(domainParts[2], out float minG) &&
                    TryParseFiniteFloat(domainParts[3], out float minB))
                {
                    domainMinR = minR;
                    domainMinG = minG;
                    domainMinB = minB;
                }

                continue;
            }

            if (trimmed.StartsWith("DOMAIN_MAX", StringComparison.OrdinalIgnoreCase))
            {
                string[] domainParts = trimmed.Split(
                    new[] { ' ', '\t' },
                    StringSplitOptions.RemoveEmptyEntries);
                if (domainParts.Length >= 4 &&
                    TryParseFiniteFloat(domainParts[1], out float maxR) &&
                    TryParseFiniteFloat(domainParts[2], out float maxG) &&
                    TryParseFiniteFloat(domainParts[3], out float maxB))
                {
                    domainMaxR = maxR;
                    domainMaxG = maxG;
                    domainMaxB = maxB;
                }

                continue;
            }

            // Known keywords are tested first, so any other line starting with a letter is treated
            // as an unrecognized header and skipped. Data rows start with a digit, sign or dot.
            if (char.IsLetter(trimmed[0]))
            {
                // Skip unknown headers such as LUT_3D_INPUT_RANGE.
                continue;
            }

            // RGB data row.
            if (rgbaBytes == null)
            {
                throw new FormatException(
                    $"Line {lineNumber}: RGB triplet appeared before LUT_3D_SIZE header.");
            }

            string[] tokens = trimmed.Split(
                new[] { ' ', '\t' },
                StringSplitOptions.RemoveEmptyEntries);
            // Only the first three tokens are used, and any extra columns are ignored.
            if (tokens.Length < 3 ||
                !TryParseFiniteFloat(tokens[0], out float rLinear) ||
                !TryParseFiniteFloat(tokens[1], out float gLinear) ||
                !TryParseFiniteFloat(tokens[2], out float bLinear))
            {
                throw new FormatException($"Line {lineNumber}: Invalid RGB LUT entry '{trimmed}'.");
            }

            // This is checked before writing, so a surplus row fails here instead of indexing past
            // the buffer.
            if (rgbEntryCount >= expectedEntryCount)
            {
                throw new FormatException(
                    $"Line {lineNumber}: LUT contains more than the expected {expectedEntryCount} entries for size {size}.");
            }

            // Each channel is remapped from its domain to 0..1 and clamped, e.g. with DOMAIN_MAX 2
            // a value of 1.0 becomes 0.5 and then byte 128.
            float r = NormalizeDomain(rLinear, domainMinR, domainMaxR);
            float g = NormalizeDomain(gLinear, domainMinG, domainMaxG);
            float b = NormalizeDomain(bLinear, domainMinB, domainMaxB);

            // Entries are stored in file order, which matches GenerateBuiltIn's red-fastest layout
            // when the file lists red fastest, as .cube files conventionally do.
            int offset = rgbEntryCount * 4;
            rgbaBytes[offset + 0] = FloatToByte(r);
            rgbaBytes[offset + 1] = FloatToByte(g);
            rgbaBytes[offset + 2] = FloatToByte(b);
            rgbaBytes[offset + 3] = 255;
            rgbEntryCount++;
        }

        if (rgbaBytes == null || size == 0)
        {
            throw new FormatException("Missing LUT_3D_SIZE header in .cube LUT file.");
        }

        // A short table is rejected rather than padded, so the constructor never sees a partially
        // filled buffer.
        if (rgbEntryCount != expectedEntryCount)
        {
            throw new FormatException(
                $"Incomplete 3D LUT data: expected {expectedEntryCount} entries for size {size}, found {rgbEntryCount}.");
        }

        return new CubeLutData(title, size, rgbaBytes);
    }

    /// <summary>
    /// The size is validated before baking; the title falls back to the recipe Id when the Name is
    /// blank.
    /// </summary>
    public static CubeLutData GenerateFromStyle(ColorStyleRecipe recipe, int size = CubeLutData.DefaultBuiltInSize)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        if (size < CubeLutData.MinSize || size > CubeLutData.MaxSize)
        {
            throw new ArgumentOutOfRangeException(nameof(size));
        }

        byte[] rgbaBytes = StyleLutBaker.BakeRgbaBytes(recipe, size);
        return new CubeLutData(
            string.IsNullOrWhiteSpace(recipe.Name) ? recipe.Id : recipe.Name,
            size,
            rgbaBytes);
    }

    public static CubeLutData GenerateBuiltIn(ColorLutPreset preset, int size = CubeLutData.DefaultBuiltInSize)
    {
        if (size < CubeLutData.MinSize || size > CubeLutData.MaxSize)
        {
            throw new ArgumentOutOfRangeException(nameof(size));
        }

        // A catalog style that the legacy preset maps to takes precedence, so the procedural
        // curves below run only when the lookup fails.
        if (BuiltInStyleCatalog.TryGetById(
                BuiltInStyleCatalog.ResolveLegacyPresetId(preset),
                out ColorStyleRecipe? style))
        {
            return GenerateFromStyle(style!, size);
        }

        var bytes = new byte[size * size * size * 4];
        // The minimum size of 2 keeps the divisor nonzero, and the last index lands on 1.0; size
        // 17 gives a step of 0.0625.
        float step = 1f / (size - 1);

        int offset = 0;
        // Blue is the outer loop and red the inner one, so red varies fastest; the offset advances
        // by 4 per texel and ends exactly at the buffer length.
        for (int bIndex = 0; bIndex < size; bIndex++)
        {
            float b = bIndex * step;
            for (int gIndex = 0; gIndex < size; gIndex++)
            {
                float g = gIndex * step;
                for (int rIndex = 0; rIndex < size; rIndex++)
                {
                    float r = rIndex * step;

                    var graded = EvaluatePreset(preset, r, g, b);

                    bytes[offset + 0] = FloatToByte(graded.r);
                    bytes[offset + 1] = FloatToByte(graded.g);
                    bytes[offset + 2] = FloatToByte(graded.b);
                    bytes[offset + 3] = 255;
                    offset += 4;
                }
            }
        }

        // The enum name serves as the title.
        return new CubeLutData(preset.ToString(), size, bytes);
    }

    private static (float r, float g, float b) EvaluatePreset(ColorLutPreset preset, float r, float g, float b)
    {
        // Any preset without a case here yields an identity table.
        return preset switch
        {
            ColorLutPreset.CinematicTealOrange => EvaluateCinematicTealOrange(r, g, b),
            ColorLutPreset.WarmVintage => EvaluateWarmVintage(r, g, b),
            ColorLutPreset.SoftMatte => EvaluateSoftMatte(r, g, b),
            ColorLutPreset.NoirMono => EvaluateNoirMono(r, g, b),

            _ => (r, g, b)
        };
    }

    /// <summary>
    /// Each channel gets a mild S-curve, then Rec.709 luma drives shadow and highlight masks that
    /// push shadows toward blue-green and highlights toward red. Mid-gray 0.5 survives the curve,
    /// has masks of about 0.330 and 0.406, and ends with r ≈ 0.519 and b ≈ 0.493.
    /// </summary>
    private static (float r, float g, float b) EvaluateCinematicTealOrange(float r, float g, float b)
    {
        r = ApplySCurve(r, 0.24f);
        g = ApplySCurve(g, 0.20f);
        b = ApplySCurve(b, 0.22f);

        float luma = 0.2126f * r + 0.7152f * g + 0.0722f * b;
        float shadowMask = MathF.Pow(1.0f - luma, 1.6f);
        float highlightMask = MathF.Pow(luma, 1.3f);

        r += highlightMask * 0.12f - shadowMask * 0.09f;
        g += highlightMask * 0.03f + shadowMask * 0.04f;
        b += shadowMask * 0.14f - highlightMask * 0.13f;

        return (Clamp01(r), Clamp01(g), Clamp01(b));
    }

    /// <summary>
    /// Desaturates toward Rec.601 luma, with blue desaturated most, then lifts blacks and adds a
    /// sine bump in the mids. Black maps to (0.045, 0.035, 0.020), a warm raised floor.
    /// </summary>
    private static (float r, float g, float b) EvaluateWarmVintage(float r, float g, float b)
    {
        float luma = 0.299f * r + 0.587f * g + 0.114f * b;

        r = Lerp(luma, r, 0.86f);
        g = Lerp(luma, g, 0.86f);
        b = Lerp(luma, b, 0.82f);

        r = 0.045f + r * 0.93f + 0.055f * MathF.Sin(r * MathF.PI);
        g = 0.035f + g * 0.91f + 0.025f * MathF.Sin(g * MathF.PI);
        b = 0.020f + b * 0.82f;

        return (Clamp01(r), Clamp01(g), Clamp01(b));
    }

    /// <summary>
    /// Light desaturation followed by a lift and compression of the range: black becomes (0.065,
    /// 0.068, 0.080) and white becomes (0.925, 0.938, 0.960), so neither extreme is reached.
    /// </summary>
    private static (float r, float g, float b) EvaluateSoftMatte(float r, float g, float b)
    {
        float luma = 0.2126f * r + 0.7152f * g + 0.0722f * b;

        r = Lerp(luma, r, 0.88f);
        g = Lerp(luma, g, 0.90f);
        b = Lerp(luma, b, 0.94f);

        r = 0.065f + r * 0.86f;
        g = 0.068f + g * 0.87f;
        b = 0.080f + b * 0.88f;

        return (Clamp01(r), Clamp01(g), Clamp01(b));
    }

    /// <summary>
    /// Collapses the color to contrast-boosted luma with a slight cool tint; white gives cr 0.98,
    /// cg 0.99 and cb clamped to 1.
    /// </summary>
    private static (float r, float g, float b) EvaluateNoirMono(float r, float g, float b)
    {
        float luma = 0.2126f * r + 0.7152f * g + 0.0722f * b;
        luma = ApplySCurve(luma, 0.48f);

        float cr = Clamp01(luma * 0.98f);
        float cg = Clamp01(luma * 0.99f);
        float cb = Clamp01(luma * 1.03f);

        return (cr, cg, cb);
    }

    /// <summary>
    /// Blends x toward smoothstep by the given strength; 0, 0.5 and 1 are fixed points. For x =
    /// 0.25, smoothstep is 0.15625, and a strength of 0.24 gives 0.2275.
    /// </summary>
    private static float ApplySCurve(float x, float strength)
    {
        float smooth = x * x * (3f - 2f * x);
        return Clamp01(Lerp(x, smooth, strength));
    }

    /// <summary>
    /// A near-zero span returns the clamped value instead of dividing by it; a reversed domain
    /// still maps min to 0 and max to 1.
    /// </summary>
    private static float NormalizeDomain(float value, float min, float max)
    {
        float span = max - min;
        if (MathF.Abs(span) < 0.000001f)
        {
            return Clamp01(value);
        }

        return Clamp01((value - min) / span);
    }

    /// <summary>
    /// float.TryParse accepts tokens such as "NaN" and "Infinity", so those are rejected here to
    /// keep every table value finite.
    /// </summary>
    private static bool TryParseFiniteFloat(string token, out float value)
    {
        if (!float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            return false;
        }

        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private static float Lerp(float a, float b, float t)
    {
        return a + (b - a) * t;
    }

    private static float Clamp01(float value)
    {
        return Math.Clamp(value, 0f, 1f);
    }

    /// <summary>
    /// Rounds to the nearest integer with ties to even, so 0.5 becomes 127.5 and then 128.
    /// </summary>
    private static byte FloatToByte(float value)
    {
        int clamped = (int)MathF.Round(Clamp01(value) * 255f);
        return (byte)Math.Clamp(clamped, 0, 255);
    }
}
