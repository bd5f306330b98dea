/*
 * Produces CPU-side BGRA32 preview images and applies a color grade, a vignette and film grain to
 * them. A source comes either from CreateSamplePhoto, which paints a procedural scene, or from
 * LoadPhoto. LoadPhoto decodes a file through LoadPreviewBitmapSource, which handles EXIF
 * orientation, shrinks to a longest side and converts the pixel format, and then copies the pixels
 * out. RenderPreviewBgra32 reads a source span and writes a same-sized destination span, baking a
 * LUT from the recipe on each call and sampling it trilinearly. CreateWriteableBitmap and
 * UpdateWriteableBitmap copy the resulting byte array into a WPF bitmap, which must have the width
 * and height used for rendering.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SyveTor.Core.Styles;

namespace SyveTor.App.Rendering.PostEffects;

/// <summary>
/// Detail preview renderer. Only the active preview goes through this path:
/// ColorStyleRecipe -> StyleLutBaker LUT -> local trilinear sampling -> BGRA32
/// WriteableBitmap. Live capture, recording and compositing remain untouched.
/// </summary>
public static class StylePreviewRenderer
{
    public const int DefaultSampleWidth = 560;
    public const int DefaultSampleHeight = 350;
    /// <summary>
    /// Default longest-side limit for decoded photos; LoadPreviewBitmapSource clamps any requested
    /// limit to 128..1920.
    /// </summary>
    public const int DefaultMaxPreviewDimension = 840;

    /// <summary>
    /// Paints a synthetic scene into a new BGRA32 buffer pixel by pixel. Each pixel's normalized
    /// (u, v) picks one of five horizontal bands, bounded by wavy curves that depend on u. A
    /// six-patch card then overrides a rectangle near the bottom right. Width and height are
    /// clamped first, so requests outside 64..1920 by 64..1080 silently change size.
    /// </summary>
    public static PreviewImageBuffer CreateSamplePhoto(
        int width = DefaultSampleWidth,
        int height = DefaultSampleHeight)
    {
        width = Math.Clamp(width, 64, 1920);
        height = Math.Clamp(height, 64, 1080);

        // Only the sample source uses float painting math. Photo preview pixels
        // are processed by the static LUT renderer below.
        var pixels = new byte[width * height * 4];
        // Dividing by width-1 makes the last column map to u = 1 exactly. Math.Max avoids a zero
        // divisor, though the clamp above already keeps width at least 64.
        float invW = 1f / Math.Max(1, width - 1);
        float invH = 1f / Math.Max(1, height - 1);

        for (int y = 0; y < height; y++)
        {
            float v = y * invH;
            int row = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                float u = x * invW;

                // The four boundary curves are recomputed per column, and the if/else chain
                // compares v against them in order. Where a later curve lies above an earlier one,
                // that band is simply skipped for that column.
                float groundLine = 0.49f - 0.09f * MathF.Sin(u * 4.2f + 0.5f) - 0.04f * MathF.Cos(u * 9.5f);
                float chestLine = 0.57f - 0.06f * MathF.Sin(u * 5.6f + 2.1f) - 0.025f * MathF.Sin(u * 14f);
                float glassBottom = 0.68f + 0.015f * MathF.Sin(u * 7f);
                float bottomShade = 0.80f - 0.03f * MathF.Cos(u * 3.8f - 0.4f);

                float r;
                float g;
                float b;

                if (v < groundLine)
                {
                    float t = Math.Clamp(v / Math.Max(0.01f, groundLine), 0f, 1f);
                    float sky = t * t;

                    r = Lerp(0.14f, 0.96f, sky);
                    g = Lerp(0.32f, 0.69f, MathF.Pow(t, 1.35f));
                    b = Lerp(0.66f, 0.54f, sky);

                    float cloudMass = MathF.Exp(-MathF.Pow((t - 0.42f) / 0.22f, 2f));
                    r = Lerp(r, 0.26f, cloudMass * 0.28f);
                    g = Lerp(g, 0.72f, cloudMass * 0.34f);
                    b = Lerp(b, 0.84f, cloudMass * 0.35f);

                    // dx is scaled by the aspect ratio so the glow around (0.27, 0.28) is round in
                    // pixels rather than stretched with the width. Example: at 560x350 a u offset
                    // of 0.1 counts as 0.16.
                    float dx = (u - 0.27f) * ((float)width / height);
                    float dy = v - 0.28f;
                    float dist = MathF.Sqrt(dx * dx + dy * dy);
                    float halo = MathF.Exp(-dist * 3.8f);
                    float core = MathF.Exp(-dist * dist * 160f);
                    // These additive terms can push channels above 1; FloatToByte clamps them when
                    // the bytes are written.
                    r += halo * 0.45f + core * 0.55f;
                    g += halo * 0.27f + core * 0.48f;
                    b += halo * 0.08f + core * 0.34f;

                    // Clamping after the -0.15 offset discards the low and negative part of the
                    // product, so only the peaks of the pattern show, and nearStar limits them to
                    // rows near v = 0.26.
                    float cloudNoise = Math.Clamp((MathF.Sin(u * 11f + v * 16f) * MathF.Cos(u * 6.5f - v * 9f) - 0.15f) * 1.4f, 0f, 1f);
                    float nearStar = MathF.Exp(-MathF.Pow((v - 0.26f) / 0.14f, 2f));
                    r = Lerp(r, 0.98f, cloudNoise * nearStar * 0.42f);
                    g = Lerp(g, 0.86f, cloudNoise * nearStar * 0.38f);
                    b = Lerp(b, 0.82f, cloudNoise * nearStar * 0.34f);
                }
                else if (v < chestLine)
                {
                    // Each lower band rescales v to its own 0..1 t between its two boundary
                    // curves; the 0.01 floor keeps the division finite when the boundaries touch.
                    float t = Math.Clamp((v - groundLine) / Math.Max(0.01f, chestLine - groundLine), 0f, 1f);
                    r = Lerp(0.32f, 0.20f, t);
                    g = Lerp(0.37f, 0.28f, t);
                    b = Lerp(0.54f, 0.44f, t);

                    float leftLightBreak = MathF.Exp(-MathF.Abs(u - 0.27f) * 2.5f) * (1f - t);
                    r += leftLightBreak * 0.22f;
                    g += leftLightBreak * 0.13f;
                    b += leftLightBreak * 0.06f;
                }
                else if (v < glassBottom)
                {
                    float t = Math.Clamp((v - chestLine) / Math.Max(0.01f, glassBottom - chestLine), 0f, 1f);

                    // Deliberate low-detail stand-in for real refraction.
                    float refractedNoise = 0.5f + 0.5f * MathF.Sin(u * 55f + v * 28f) * MathF.Cos(u * 29f - v * 41f);
                    r = Lerp(0.11f, 0.26f, refractedNoise * 0.65f + (1f - t) * 0.35f);
                    g = Lerp(0.26f, 0.54f, refractedNoise * 0.7f + (1f - t) * 0.3f);
                    b = Lerp(0.12f, 0.20f, refractedNoise * 0.4f);

                    float leftGlow = MathF.Exp(-MathF.Pow((u - 0.32f) / 0.26f, 2f));
                    r = Lerp(r, 0.72f, leftGlow * 0.38f);
                    g = Lerp(g, 0.68f, leftGlow * 0.32f);
                    b = Lerp(b, 0.24f, leftGlow * 0.18f);
                }
                else if (v < bottomShade)
                {
                    float t = Math.Clamp((v - glassBottom) / Math.Max(0.01f, bottomShade - glassBottom), 0f, 1f);

                    // rainbowLines is a signed offset of up to ±0.04, so a channel may go slightly
                    // negative before clamping.
                    float rainbowLines = MathF.Sin(v * 140f + MathF.Sin(u * 22f) * 2f) * 0.04f;
                    r = Lerp(0.16f, 0.09f, t) + rainbowLines;
                    g = Lerp(0.42f, 0.30f, t) + rainbowLines;
                    b = Lerp(0.56f, 0.46f, t) + rainbowLines;

                    float spread = MathF.Exp(-MathF.Pow((u - 0.27f) / (0.12f + t * 0.10f), 2f));
                    r = Lerp(r, 0.96f, spread * 0.65f);
                    g = Lerp(g, 0.67f, spread * 0.52f);
                    b = Lerp(b, 0.34f, spread * 0.30f);
                }
                else
                {
                    float t = Math.Clamp((v - bottomShade) / Math.Max(0.01f, 1f - bottomShade), 0f, 1f);
                    float glare = 0.5f + 0.5f * MathF.Sin(u * 40f + t * 12f);
                    r = Lerp(0.24f, 0.09f, t) + glare * 0.04f;
                    g = Lerp(0.18f, 0.07f, t) + glare * 0.03f;
                    b = Lerp(0.14f, 0.06f, t) + glare * 0.02f;

                    // Three Gaussian spots near the bottom; the larger coefficient on the v term
                    // makes each narrower in v than in u.
                    float redSpot = MathF.Exp(-(((u - 0.16f) * (u - 0.16f)) * 180f + ((v - 0.89f) * (v - 0.89f)) * 420f));
                    float orangeSpot = MathF.Exp(-(((u - 0.30f) * (u - 0.30f)) * 190f + ((v - 0.90f) * (v - 0.90f)) * 420f));
                    float magentaSpot = MathF.Exp(-(((u - 0.44f) * (u - 0.44f)) * 190f + ((v - 0.89f) * (v - 0.89f)) * 420f));
                    r = Lerp(r, 0.84f, redSpot * 0.88f);
                    g = Lerp(g, 0.18f, redSpot * 0.88f);
                    b = Lerp(b, 0.22f, redSpot * 0.88f);
                    r = Lerp(r, 0.91f, orangeSpot * 0.88f);
                    g = Lerp(g, 0.56f, orangeSpot * 0.88f);
                    b = Lerp(b, 0.32f, orangeSpot * 0.88f);
                    r = Lerp(r, 0.78f, magentaSpot * 0.85f);
                    g = Lerp(g, 0.26f, magentaSpot * 0.85f);
                    b = Lerp(b, 0.64f, magentaSpot * 0.85f);
                }

                // Miniature color card in the right lower ground plane.
                if (u >= 0.60f && u <= 0.96f && v >= 0.86f && v <= 0.95f)
                {
                    // Maps u in 0.60..0.96 to patch index 0..5; the clamp turns u = 0.96 exactly,
                    // which would give 6, into 5. Example: u = 0.75 gives (0.15/0.36)*6 = 2.5, so
                    // patch 2.
                    int card = Math.Clamp((int)(((u - 0.60f) / 0.36f) * 6f), 0, 5);
                    (r, g, b) = card switch
                    {
                        0 => (0.10f, 0.10f, 0.10f),
                        1 => (0.38f, 0.38f, 0.38f),
                        2 => (0.68f, 0.68f, 0.68f),
                        3 => (0.93f, 0.93f, 0.93f),
                        4 => (0.85f, 0.66f, 0.54f),
                        _ => (0.24f, 0.58f, 0.76f),
                    };
                }

                // Bytes go in B, G, R, A order to match Bgra32; alpha is always opaque.
                int i = row + x * 4;
                pixels[i] = FloatToByte(b);
                pixels[i + 1] = FloatToByte(g);
                pixels[i + 2] = FloatToByte(r);
                pixels[i + 3] = 255;
            }
        }

        return new PreviewImageBuffer(pixels, width, height, isSampleImage: true);
    }

    /// <summary>
    /// Decode the selected photo as a preview-only RGB source. The UI can
    /// freeze this bitmap source and get recipe/intensity/controls changes
    /// immediately without touching the live camera pipeline.
    /// </summary>
    public static BitmapSource LoadPreviewBitmapSource(string filePath, int maxDimension = DefaultMaxPreviewDimension)
    {
        // Null, blank or nonexistent paths throw FileNotFoundException before any decoding.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            throw new FileNotFoundException("Preview photo file was not found.", filePath);

        maxDimension = Math.Clamp(maxDimension, 128, 1920);

        // OnLoad caching decodes the frame fully before the using block disposes the stream, so
        // the returned source stays usable after the file is closed. Only the first frame is used.
        using var input = File.OpenRead(filePath);
        var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        BitmapSource source = decoder.Frames[0];

        // Falls back to 1, meaning no change, when the tag is missing or unreadable.
        int exifOrientation = ReadExifOrientation(source);

        // The scale only ever shrinks. Example: a 4000x3000 photo with the default limit of 840
        // gets 0.21 and becomes about 840x630. Images already within the limit keep scale 1.
        double scale = 1.0;
        int longestSide = Math.Max(source.PixelWidth, source.PixelHeight);
        if (longestSide > maxDimension)
            scale = (double)maxDimension / longestSide;

        BitmapSource oriented = source;
        // Scale and orientation share one TransformGroup, so a single TransformedBitmap applies
        // both. A null result means neither is needed and the decoded frame is used as is.
        Transform? transform = BuildTransform(scale, exifOrientation);
        if (transform != null)
        {
            var transformed = new TransformedBitmap(oriented, transform);
            transformed.Freeze();
            oriented = transformed;
        }
        else if (oriented.CanFreeze && !oriented.IsFrozen)
        {
            // Freezing lets the bitmap be read from threads other than the one that created it.
            oriented.Freeze();
        }

        // Bgr32 passes through unchanged here, so callers that need the Bgra32 layout must convert
        // again, as LoadPhoto does.
        if (oriented.Format != PixelFormats.Bgra32 && oriented.Format != PixelFormats.Bgr32)
        {
            var converted = new FormatConvertedBitmap(oriented, PixelFormats.Bgra32, null, 0);
            converted.Freeze();
            oriented = converted;
        }

        return oriented;
    }

    /// <summary>
    /// Load the selected photo as an RGB source for the preview pipeline.
    /// Returns BGRA32 pixels.
    /// </summary>
    public static PreviewImageBuffer LoadPhoto(string filePath, int maxDimension = DefaultMaxPreviewDimension)
    {
        BitmapSource oriented = LoadPreviewBitmapSource(filePath, maxDimension);

        // LoadPreviewBitmapSource may return Bgr32; this step ensures the Bgra32 layout that
        // PreviewImageBuffer and RenderPreviewBgra32 index.
        if (oriented.Format != PixelFormats.Bgra32)
        {
            var converted = new FormatConvertedBitmap(oriented, PixelFormats.Bgra32, null, 0);
            converted.Freeze();
            oriented = converted;
        }

        int width = oriented.PixelWidth;
        int height = oriented.PixelHeight;
        // The stride is tightly packed with no row padding, matching the y * width * 4 row
        // indexing used by the renderer.
        int stride = width * 4;
        var pixels = new byte[stride * height];
        oriented.CopyPixels(pixels, stride, 0);

        return new PreviewImageBuffer(
            pixels,
            width,
            height,
            isSampleImage: false,
            sourcePath: Path.GetFullPath(filePath));
    }

    /// <summary>
    /// Per-frame path. The destination buffer is supplied by the caller and can
    /// be reused for a WPF WriteableBitmap. The LUT is baked from the recipe on
    /// each call when color grading is active.
    /// </summary>
    public static void RenderPreviewBgra32(
        ReadOnlySpan<byte> sourceBgra,
        Span<byte> destBgra,
        int width,
        int height,
        ColorStyleRecipe recipe,
        float intensity,
        float vignetteStrength,
        float filmGrainStrength,
        int lutSize = CubeLutData.DefaultBuiltInSize)
    {
        ArgumentNullException.ThrowIfNull(recipe);

        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Image dimensions must be positive.");

        int byteCount = width * height * 4;
        if (sourceBgra.Length < byteCount || destBgra.Length < byteCount)
            throw new ArgumentException("Source or destination buffer is smaller than width * height * 4.");

        // All three strengths are clamped to 0..1, and a value at or below 0.001 turns its stage
        // off entirely.
        intensity = Math.Clamp(intensity, 0f, 1f);
        vignetteStrength = Math.Clamp(vignetteStrength, 0f, 1f);
        filmGrainStrength = Math.Clamp(filmGrainStrength, 0f, 1f);

        bool doColor = intensity > 0.001f;
        bool doVignette = vignetteStrength > 0.001f;
        bool doGrain = filmGrainStrength > 0.001f;

        // With every stage off, the source bytes are copied unchanged, including source alpha; the
        // processed path below instead forces alpha to 255.
        if (!doColor && !doVignette && !doGrain)
        {
            sourceBgra.Slice(0, byteCount).CopyTo(destBgra);
            return;
        }

        // The LUT is baked once per call, before the pixel loop. SampleLutTrilinear reads it as
        // four bytes per entry, with red varying fastest, then green, then blue.
        byte[]? lut = doColor
            ? StyleLutBaker.BakeRgbaBytes(recipe, lutSize)
            : null;

        // Maps a byte 0..255 onto LUT grid coordinates 0..lutSize-1. Example: with lutSize 33,
        // byte 128 maps to 128*32/255 ≈ 16.06, between grid points 16 and 17.
        float scaleToLut = (lutSize - 1) / 255f;
        int sizeMinusOne = lutSize - 1;
        int sliceStride = lutSize * lutSize;

        float invW = 1f / Math.Max(1, width - 1);
        float invH = 1f / Math.Max(1, height - 1);
        float grainAmount = filmGrainStrength * 0.14f;

        for (int y = 0; y < height; y++)
        {
            // u and v are centered on the image and run from -0.5 to 0.5; they are used only for
            // the vignette distance.
            float v = y * invH - 0.5f;
            int row = y * width * 4;

            for (int x = 0; x < width; x++)
            {
                int i = row + x * 4;

                byte srcB = sourceBgra[i];
                byte srcG = sourceBgra[i + 1];
                byte srcR = sourceBgra[i + 2];

                // Work in RGB float from here. BGRA is preserved in memory.
                float outR = srcR * (1f / 255f);
                float outG = srcG * (1f / 255f);
                float outB = srcB * (1f / 255f);

                if (lut != null)
                {
                    (float lutR, float lutG, float lutB) = SampleLutTrilinear(
                        lut,
                        lutSize,
                        sizeMinusOne,
                        sliceStride,
                        srcR * scaleToLut,
                        srcG * scaleToLut,
                        srcB * scaleToLut);

                    // Blends linearly from the original color toward the LUT output: intensity 0
                    // keeps the source and 1 takes the LUT color.
                    outR = outR + (lutR - outR) * intensity;
                    outG = outG + (lutG - outG) * intensity;
                    outB = outB + (lutB - outB) * intensity;
                }

                if (doVignette)
                {
                    float u = x * invW - 0.5f;
                    // Multiplying by sqrt(2) brings the corners, at centered distance about 0.707,
                    // out to 1. Pixels within 0.35 are untouched. Example: a corner at full
                    // strength gets edge ≈ 0.985, so vignette ≈ 1 - 0.985*0.72 ≈ 0.29.
                    float distance = MathF.Sqrt(u * u + v * v) * 1.41421356f;
                    float edge = SmoothStep(0.35f, 1.05f, distance);
                    float vignette = 1f - (edge * vignetteStrength * 0.72f);
                    outR *= vignette;
                    outG *= vignette;
                    outB *= vignette;
                }

                if (doGrain)
                {
                    float luma = 0.2126f * outR + 0.7152f * outG + 0.0722f * outB;
                    // 4*luma*(1-luma) is 1 at mid-gray and falls toward 0 at black and white, with
                    // a floor of 0.15, so grain is strongest in midtones. Example: luma 0.5 gives
                    // weight 1 and luma 0.05 gives 0.19.
                    float weight = Math.Clamp(4f * luma * (1f - luma), 0.15f, 1f);
                    // Hash01 depends only on pixel position, so the grain pattern is the same
                    // every frame. At full strength the noise spans ±0.14, and the same value is
                    // added to all three channels, so it changes brightness without tinting.
                    float noise = ((Hash01(x, y) * 2f) - 1f) * grainAmount * weight;
                    outR += noise;
                    outG += noise;
                    outB += noise;
                }

                // Channels are written back in BGRA order, and alpha is set to 255 whatever the
                // source alpha was.
                destBgra[i] = FloatToByte(outB);
                destBgra[i + 1] = FloatToByte(outG);
                destBgra[i + 2] = FloatToByte(outR);
                destBgra[i + 3] = 255;
            }
        }
    }

    /// <summary>
    /// Creates a Bgra32 bitmap of the given size and fills it once; later frames can reuse it
    /// through UpdateWriteableBitmap.
    /// </summary>
    public static WriteableBitmap CreateWriteableBitmap(byte[] bgraPixels, int width, int height)
    {
        // 96 DPI keeps 1:1 logical pixels.
        var bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
        UpdateWriteableBitmap(bitmap, bgraPixels, width, height);
        return bitmap;
    }

    public static void UpdateWriteableBitmap(WriteableBitmap bitmap, byte[] bgraPixels, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        ArgumentNullException.ThrowIfNull(bgraPixels);

        var rect = new Int32Rect(0, 0, width, height);
        // The stride is width*4 with no padding, so bgraPixels must be laid out as the renderer
        // writes it and must match the bitmap's width and height.
        bitmap.WritePixels(rect, bgraPixels, width * 4, 0);
    }

    /// <summary>
    /// Interpolates the eight LUT entries around a fractional grid coordinate: per channel, four
    /// lerps along red, two along green and one along blue. Coordinates must lie in 0..size-1. The
    /// upper neighbor is clamped to sizeMinusOne, so an exact maximum, such as byte 255, reuses the
    /// last entry with weight zero.
    /// </summary>
    private static (float R, float G, float B) SampleLutTrilinear(
        byte[] lut,
        int size,
        int sizeMinusOne,
        int sliceStride,
        float rCoord,
        float gCoord,
        float bCoord)
    {
        int r0 = (int)rCoord;
        int g0 = (int)gCoord;
        int b0 = (int)bCoord;
        int r1 = r0 < sizeMinusOne ? r0 + 1 : sizeMinusOne;
        int g1 = g0 < sizeMinusOne ? g0 + 1 : sizeMinusOne;
        int b1 = b0 < sizeMinusOne ? b0 + 1 : sizeMinusOne;

        float rf = rCoord - r0;
        float gf = gCoord - g0;
        float bf = bCoord - b0;

        // The entry index is r + g*size + b*size*size, times 4 bytes per entry; the R, G and B
        // bytes sit at offsets 0, 1 and 2.
        int r0Base = r0 * 4;
        int r1Base = r1 * 4;
        int g0Base = g0 * size * 4;
        int g1Base = g1 * size * 4;
        int b0Base = b0 * sliceStride * 4;
        int b1Base = b1 * sliceStride * 4;

        int c000 = b0Base + g0Base + r0Base;
        int c100 = b0Base + g0Base + r1Base;
        int c010 = b0Base + g1Base + r0Base;
        int c110 = b0Base + g1Base + r1Base;
        int c001 = b1Base + g0Base + r0Base;
        int c101 = b1Base + g0Base + r1Base;
        int c011 = b1Base + g1Base + r0Base;
        int c111 = b1Base + g1Base + r1Base;

        // Red interpolation.
        float c00R = lut[c000] + (lut[c100] - lut[c000]) * rf;
        float c10R = lut[c010] + (lut[c110] - lut[c010]) * rf;
        float c01R = lut[c001] + (lut[c101] - lut[c001]) * rf;
        float c11R = lut[c011] + (lut[c111] - lut[c011]) * rf;
        float c0R = c00R + (c10R - c00R) * gf;
        float c1R = c01R + (c11R - c01R) * gf;

        // Green interpolation.
        float c00G = lut[c000 + 1] + (lut[c100 + 1] - lut[c000 + 1]) * rf;
        float c10G = lut[c010 + 1] + (lut[c110 + 1] - lut[c010 + 1]) * rf;
        float c01G = lut[c001 + 1] + (lut[c101 + 1] - lut[c001 + 1]) * rf;
        float c11G = lut[c011 + 1] + (lut[c111 + 1] - lut[c011 + 1]) * rf;
        float c0G = c00G + (c10G - c00G) * gf;
        float c1G = c01G + (c11G - c01G) * gf;

        // Blue interpolation.
        float c00B = lut[c000 + 2] + (lut[c100 + 2] - lut[c000 + 2]) * rf;
        float c10B = lut[c010 + 2] + (lut[c110 + 2] - lut[c010 + 2]) * rf;
        float c01B = lut[c001 + 2] + (lut[c101 + 2] - lut[c001 + 2]) * rf;
        float c11B = lut[c011 + 2] + (lut[c111 + 2] - lut[c011 + 2]) * rf;
        float c0B = c00B + (c10B - c00B) * gf;
        float c1B = c01B + (c11B - c01B) * gf;

        // LUT bytes are 0..255, so dividing by 255 gives results in 0..1.
        return (
            (c0R + (c1R - c0R) * bf) * (1f / 255f),
            (c0G + (c1G - c0G) * bf) * (1f / 255f),
            (c0B + (c1B - c0B) * bf) * (1f / 255f));
    }

    /// <summary>
    /// Returns the tag when it reads as a ushort and 1 otherwise; any exception during metadata
    /// access is swallowed and also yields 1.
    /// </summary>
    private static int ReadExifOrientation(BitmapSource frame)
    {
        try
        {
            if (frame.Metadata is BitmapMetadata meta && meta.ContainsQuery("System.Photo.Orientation"))
            {
                var value = meta.GetQuery("System.Photo.Orientation");
                if (value is ushort u) return u;
            }
        }
        catch
        {
            // Some formats expose odd/no metadata. Preview continues safely.
        }

        return 1;
    }

    /// <summary>
    /// Returns null when the scale is within 0.001 of 1 and the orientation is outside 2..8, so the
    /// caller can skip wrapping the bitmap. Otherwise scaling is added first, followed by the flip
    /// or rotation for the orientation value.
    /// </summary>
    private static Transform? BuildTransform(double scale, int exifOrientation)
    {
        bool doScale = Math.Abs(scale - 1.0) > 0.001;
        bool doOrientation = exifOrientation is >= 2 and <= 8;

        if (!doScale && !doOrientation)
            return null;

        var group = new TransformGroup();
        if (doScale)
            group.Children.Add(new ScaleTransform(scale, scale));

        switch (exifOrientation)
        {
            case 2:
                group.Children.Add(new ScaleTransform(-1, 1));
                break;
            case 3:
                group.Children.Add(new RotateTransform(180));
                break;
            case 4:
                group.Children.Add(new ScaleTransform(1, -1));
                break;
            case 5:
                group.Children.Add(new RotateTransform(90));
                group.Children.Add(new ScaleTransform(-1, 1));
                break;
            case 6:
                group.Children.Add(new RotateTransform(90));
                break;
            case 7:
                group.Children.Add(new RotateTransform(270));
                group.Children.Add(new ScaleTransform(-1, 1));
                break;
            case 8:
                group.Children.Add(new RotateTransform(270));
                break;
        }

        // Freezing makes the group read-only before it is handed to TransformedBitmap.
        group.Freeze();
        return group;
    }

    private static float SmoothStep(float edge0, float edge1, float x)
    {
        // Hermite smoothstep: 0 below edge0, 1 above edge1 and smooth in between. The 0.0001 floor
        // avoids dividing by zero when the edges are equal.
        float t = Math.Clamp((x - edge0) / Math.Max(0.0001f, edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    private static float Hash01(int x, int y)
    {
        // Stateless value-noise hash: no RNG globals, no per-frame pattern shift.
        unchecked
        {
            // unchecked lets the multiplications wrap instead of throwing in a checked build.
            uint h = (uint)(x * 374761393 + y * 668265263);
            h = (h ^ (h >> 13)) * 1274126177u;
            // Keeps the low 24 bits and divides by 2^24-1, giving a value from 0 to 1 inclusive.
            return ((h ^ (h >> 16)) & 0x00FF_FFFF) * (1f / 16777215f);
        }
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    private static byte FloatToByte(float value)
    {
        // Clamps to 0..1 and then rounds to nearest, so 0.5 maps to 128 and out-of-range values
        // saturate to 0 or 255.
        int ivalue = (int)MathF.Round(Math.Clamp(value, 0f, 1f) * 255f);
        return (byte)Math.Clamp(ivalue, 0, 255);
    }
}
