/*
 * Draws an on-screen display over each slideshow frame with Direct2D and DirectWrite. It shows a
 * metadata text badge at the bottom-left, an optional image watermark, a thin stay-progress bar
 * along the bottom edge and a music-track toast at the bottom-right. Setters write settings and
 * toggles under _stateLock and bump _configVersion. Render copies those settings under the lock
 * once per frame and then draws outside it, going back into the lock only to build or fetch cached
 * objects: brushes, effects, text layouts, the watermark bitmap and the glass backdrop. Device
 * objects are built under the device context lock and swapped in under _stateLock; Reset rebuilds
 * them for a new device and Dispose releases everything once.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using SyveTor.Core.Config;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Media;
using Vortice;
using Vortice.Direct2D1;
using Vortice.Direct2D1.Effects;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using VorticeDCommon = Vortice.DCommon;
using DirectWrite = Vortice.DirectWrite;

namespace SyveTor.App.Rendering;

public sealed class D2DOverlay : IDisposable
{
    /// <summary>
    /// Thickness of the stay-progress bar in physical pixels; DrawStayProgressBar places it on the
    /// bottom rows of the target.
    /// </summary>
    public const int ProgressBarHeightPixels = 2;
    /// <summary>
    /// Passed to the image loader as the decode size limit for both the embedded and the file-based
    /// watermark.
    /// </summary>
    public const int MaxWatermarkDecodeDimension = 512;

    /// <summary>
    /// Marker path that Render puts in place of the configured path when the product watermark is
    /// on. EnsureWatermarkBitmapLocked matches it ordinally, so this value reads from the assembly
    /// and skips file path validation.
    /// </summary>
    private const string ProductWatermarkResourcePath =
        "embedded-resource://SyveTor.App.Resources.Branding.SyveTorWatermark.png";

    private const string ProductWatermarkManifestResourceName =
        "SyveTor.App.Resources.Branding.SyveTorWatermark.png";

    /// <summary>
    /// When the product watermark is shown, these fixed values replace the configured watermark
    /// opacity and size scale.
    /// </summary>
    private const float ProductWatermarkOpacity = 0.28f;
    private const float ProductWatermarkSizeScale = 0.55f;

    /// <summary>
    /// Base sizes are in 96-DPI units. Each draw call multiplies them by dpiScale (1 to 3) and
    /// rounds to whole pixels; at 144 DPI, for example, the 24 px margin becomes 36 px.
    /// </summary>
    private const float BaseFontSizePx = 15f;
    private const float BaseMarginPx = 24f;
    private const float BaseBadgePaddingXPx = 12f;
    private const float BaseBadgePaddingYPx = 8f;
    private const float BaseBadgeCornerRadiusPx = 8f;
    private const float BaseMaxWatermarkWidthPx = 220f;
    private const float BaseMaxWatermarkHeightPx = 120f;
    /// <summary>
    /// The two sigma values go unscaled into the blur and shadow effects; only the glass capture
    /// padding multiplies GlassBlurBaseSigmaDip by dpiScale.
    /// </summary>
    private const float GlassBlurBaseSigmaDip = 7f;
    private const float WatermarkShadowBaseSigmaDip = 3.5f;
    private const float WatermarkShadowOffsetXPx = 2f;
    private const float WatermarkShadowOffsetYPx = 3f;
    /// <summary>
    /// ComputeEntranceProgress divides elapsed seconds by this, so the entrance animation reaches
    /// progress 1 after 0.55 s.
    /// </summary>
    private const double EntranceDurationSeconds = 0.55;

    /// <summary>
    /// Sanitized, immutable copy of the OSD settings. Render reads it once under the lock, so a
    /// frame draws with one consistent set even if UpdateConfig replaces it midway.
    /// </summary>
    private readonly record struct OsdSnapshot(
        bool ShowDate,
        bool ShowGps,
        bool ShowFileName,
        bool ShowProgressBar,
        string? WatermarkImagePath,
        bool ShowProductWatermark,
        WatermarkPosition WatermarkPosition,
        float WatermarkSizeScale,
        float WatermarkOpacity,
        bool EnableGlassEffect,
        bool EnableDropShadow,
        ExifEntranceEffect ExifEntranceEffect);

    /// <summary>
    /// _ownsImageLoader is true only when the constructor created its own WicImageLoader; only that
    /// loader is disposed here.
    /// </summary>
    private readonly IImageLoader _imageLoader;
    private readonly bool _ownsImageLoader;
    /// <summary>
    /// Maps a photo file path to attribution text; ResolveOnlineAttribution swallows its
    /// exceptions.
    /// </summary>
    private readonly Func<string, string?>? _onlineAttributionLookup;
    /// <summary>
    /// Guards every mutable field below. The counters and the two per-frame flags are accessed with
    /// Interlocked or Volatile instead.
    /// </summary>
    private readonly Lock _stateLock = new();

    /// <summary>
    /// Replaced by Reset; CreateDeviceResources and EnsureBadgeGeometryLocked read it for the
    /// context lock, the context and the factory.
    /// </summary>
    private D3D11Device _device;
    private IDWriteFactory? _dwriteFactory;
    /// <summary>
    /// One text format is shared by the badge layout and the toast layout. It is recreated whenever
    /// the requested font size differs by 0.1 or more.
    /// </summary>
    private IDWriteTextFormat? _cachedTextFormat;
    private float _cachedFormatFontSize;
    private ID2D1SolidColorBrush? _textBrush;
    private ID2D1SolidColorBrush? _textShadowBrush;
    private ID2D1SolidColorBrush? _badgeBackgroundBrush;
    private ID2D1SolidColorBrush? _badgeBorderBrush;
    private ID2D1SolidColorBrush? _glassTintBrush;
    private ID2D1SolidColorBrush? _glassBorderBrush;
    private ID2D1SolidColorBrush? _badgeShadowOuterBrush;
    private ID2D1SolidColorBrush? _badgeShadowInnerBrush;
    private ID2D1SolidColorBrush? _progressTrackBrush;
    private ID2D1SolidColorBrush? _progressFillBrush;
    private GaussianBlur? _glassBlurEffect;
    private Scale? _watermarkScaleEffect;
    private Shadow? _watermarkShadowEffect;
    /// <summary>
    /// Scratch bitmap that receives the pixels under the badge for the glass blur. The width,
    /// height, DPI and format fields record how it was created, so it is reused until any of them
    /// changes.
    /// </summary>
    private ID2D1Bitmap1? _glassBackdropBitmap;
    private int _glassBackdropWidth;
    private int _glassBackdropHeight;
    private float _glassBackdropDpiX;
    private float _glassBackdropDpiY;
    private Format _glassBackdropFormat;
    private VorticeDCommon.AlphaMode _glassBackdropAlphaMode;
    /// <summary>
    /// Rounded-rectangle mask for the glass layer, cached with its rectangle and radius and reused
    /// within 0.25 px.
    /// </summary>
    private ID2D1RoundedRectangleGeometry? _cachedBadgeGeometry;
    private float _cachedBadgeGeoLeft;
    private float _cachedBadgeGeoTop;
    private float _cachedBadgeGeoWidth;
    private float _cachedBadgeGeoHeight;
    private float _cachedBadgeGeoRadius;
    /// <summary>
    /// Badge text layout cached by text, maximum width and font size, with its measured size.
    /// </summary>
    private IDWriteTextLayout? _cachedTextLayout;
    private string? _cachedTextContent;
    private float _cachedLayoutMaxWidth;
    private float _cachedLayoutFontSize;
    private float _cachedTextWidth;
    private float _cachedTextHeight;
    /// <summary>
    /// Formatted-text cache keyed by metadata object reference and config version. Starting at -1
    /// while _configVersion starts at 1 forces formatting on the first frame.
    /// </summary>
    private PhotoMetadata? _lastFormattedMetadata;
    private long _lastFormattedConfigVersion = -1L;
    private string? _lastFormattedText;
    /// <summary>
    /// The metadata object whose entrance animation is running and the Stopwatch timestamp of the
    /// frame where it first produced text.
    /// </summary>
    private PhotoMetadata? _entranceMetadata;
    private long _entranceStartTimestamp;
    /// <summary>
    /// Toast layout cache, keyed like the badge layout but on the toast text.
    /// </summary>
    private IDWriteTextLayout? _cachedToastLayout;
    private string? _cachedToastLayoutText;
    private float _cachedToastMaxWidth;
    private float _cachedToastFontSize;
    private float _cachedToastWidth;
    private float _cachedToastHeight;
    /// <summary>
    /// MinValue means no toast is pending; the toast is drawn while UtcNow is earlier than this.
    /// </summary>
    private DateTimeOffset _trackToastExpiresAtUtc = DateTimeOffset.MinValue;
    private string? _activeTrackToastText;
    private int _trackToastLayoutRebuildCount;
    /// <summary>
    /// Watermark bitmap in source pixels. _loadedWatermarkPath and _watermarkLoadAttempted make a
    /// load attempt, successful or not, run once per path until the path changes or device objects
    /// are released.
    /// </summary>
    private ID2D1Bitmap1? _watermarkBitmap;
    private string? _loadedWatermarkPath;
    private string? _lastWatermarkError;
    private bool _watermarkLoadAttempted;
    private int _watermarkPixelWidth;
    private int _watermarkPixelHeight;

    private OsdSnapshot _config;
    /// <summary>
    /// EXIF text starts visible. Changes to these three flags bump _configVersion, which
    /// invalidates the formatted-text cache.
    /// </summary>
    private bool _exifVisible = true;
    private bool _progressBarVisible;
    private bool _showOnlineAttribution = true;
    private long _configVersion = 1L;
    /// <summary>
    /// Creation counters exposed as read-only properties to show how often each cache is rebuilt.
    /// </summary>
    private int _brushSetCreationCount;
    private int _effectSetCreationCount;
    private int _glassBackdropAllocationCount;
    private int _textLayoutRebuildCount;
    private int _watermarkLoadCount;
    /// <summary>
    /// Stored as ints so Volatile can read and write them; 1 means the last Render used that
    /// feature.
    /// </summary>
    private int _lastFrameUsedGlassEffect;
    private int _lastFrameUsedWatermarkShadow;
    /// <summary>
    /// Set to 1 exactly once by Dispose through Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Creates a shared DirectWrite factory and the device brushes and effects. If either step
    /// throws, everything created so far is released and the owned loader is disposed before the
    /// exception is rethrown.
    /// </summary>
    public D2DOverlay(
        D3D11Device device,
        OsdConfig? config = null,
        IImageLoader? imageLoader = null,
        Func<string, string?>? onlineAttributionLookup = null,
        bool showOnlineAttribution = true)
    {
        ArgumentNullException.ThrowIfNull(device);

        _device = device;
        _imageLoader = imageLoader ?? new WicImageLoader();
        _ownsImageLoader = imageLoader is null;
        _onlineAttributionLookup = onlineAttributionLookup;
        _showOnlineAttribution = showOnlineAttribution;
        _config = SnapshotFrom(config);
        // Progress-bar visibility starts from config; toggles change it later, but the next
        // UpdateConfig resets it.
        _progressBarVisible = _config.ShowProgressBar;

        try
        {
            _dwriteFactory = DWrite.DWriteCreateFactory<IDWriteFactory>(Vortice.DirectWrite.FactoryType.Shared);
            CreateDeviceResources();
        }
        catch
        {
            ReleaseAllResources();
            if (_ownsImageLoader)
            {
                (_imageLoader as IDisposable)?.Dispose();
            }

            throw;
        }
    }

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    public int BrushSetCreationCount => Volatile.Read(ref _brushSetCreationCount);

    public int TextLayoutRebuildCount => Volatile.Read(ref _textLayoutRebuildCount);

    public int TrackToastLayoutRebuildCount => Volatile.Read(ref _trackToastLayoutRebuildCount);

    /// <summary>
    /// True while toast text is set and its expiry is still ahead. After Dispose the text is null,
    /// so this reads false.
    /// </summary>
    public bool HasActiveTrackToast
    {
        get
        {
            lock (_stateLock)
            {
                return !string.IsNullOrEmpty(_activeTrackToastText)
                       && DateTimeOffset.UtcNow < _trackToastExpiresAtUtc;
            }
        }
    }

    /// <summary>
    /// True only during roughly the first 0.55 s after a new metadata object first produced badge
    /// text, and only when an entrance effect is configured.
    /// </summary>
    public bool HasActiveExifEntrance
    {
        get
        {
            if (IsDisposed)
            {
                return false;
            }

            lock (_stateLock)
            {
                return _config.ExifEntranceEffect != ExifEntranceEffect.None
                       && _entranceMetadata is not null
                       && _entranceStartTimestamp != 0L
                       && ShouldAnimateExifEntrance(
                           _config.ExifEntranceEffect,
                           ComputeEntranceProgress(_entranceStartTimestamp));
            }
        }
    }

    /// <summary>
    /// Null or whitespace clears the toast. Any other label is trimmed and shown until UtcNow plus
    /// the duration; a null, zero or negative duration falls back to 4.5 s.
    /// </summary>
    public void SetMusicTrackToast(string? trackDisplayLabel, TimeSpan? displayDuration = null)
    {
        lock (_stateLock)
        {
            if (IsDisposed)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(trackDisplayLabel))
            {
                _activeTrackToastText = null;
                _trackToastExpiresAtUtc = DateTimeOffset.MinValue;
                return;
            }

            string trimmed = trackDisplayLabel.Trim();
            // A note sign is added only when missing: "Song" becomes "♪ Song", while "♪ Song"
            // stays unchanged.
            _activeTrackToastText = trimmed.StartsWith("♪", StringComparison.Ordinal)
                ? trimmed
                : "♪ " + trimmed;

            TimeSpan effectiveDuration = displayDuration is { } requestedDisplayDuration &&
                                         requestedDisplayDuration > TimeSpan.Zero
                ? requestedDisplayDuration
                : TimeSpan.FromSeconds(4.5);
            _trackToastExpiresAtUtc = DateTimeOffset.UtcNow + effectiveDuration;
        }
    }

    public int WatermarkLoadCount => Volatile.Read(ref _watermarkLoadCount);

    public int EffectSetCreationCount => Volatile.Read(ref _effectSetCreationCount);

    public int GlassBackdropAllocationCount => Volatile.Read(ref _glassBackdropAllocationCount);

    public bool LastFrameUsedGlassEffect => Volatile.Read(ref _lastFrameUsedGlassEffect) != 0;

    public bool LastFrameUsedWatermarkShadow => Volatile.Read(ref _lastFrameUsedWatermarkShadow) != 0;

    public bool IsExifVisible
    {
        get { lock (_stateLock) return _exifVisible; }
    }

    public bool IsProgressBarVisible
    {
        get { lock (_stateLock) return _progressBarVisible; }
    }

    public bool HasLoadedWatermark
    {
        get { lock (_stateLock) return _watermarkBitmap is not null; }
    }

    public string? LastWatermarkError
    {
        get { lock (_stateLock) return _lastWatermarkError; }
    }

    /// <summary>
    /// The snapshot is built before taking the lock because sanitizing touches no shared state. The
    /// second disposed check catches a Dispose that ran between the first check and the lock.
    /// Setting progress visibility from the snapshot discards an earlier ToggleProgressBar.
    /// </summary>
    public void UpdateConfig(OsdConfig config)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(config);

        OsdSnapshot snapshot = SnapshotFrom(config);
        lock (_stateLock)
        {
            ThrowIfDisposed();
            _config = snapshot;
            _progressBarVisible = snapshot.ShowProgressBar;
            _configVersion++;
        }
    }

    /// <summary>
    /// Flips EXIF visibility, bumps the version and returns the new state.
    /// </summary>
    public bool ToggleExif()
    {
        ThrowIfDisposed();
        lock (_stateLock)
        {
            ThrowIfDisposed();
            _exifVisible = !_exifVisible;
            _configVersion++;
            return _exifVisible;
        }
    }

    /// <summary>
    /// Bumps the version only on a real change, so redundant calls keep the formatted-text cache.
    /// </summary>
    public void SetExifVisible(bool visible)
    {
        ThrowIfDisposed();
        lock (_stateLock)
        {
            ThrowIfDisposed();
            if (_exifVisible != visible)
            {
                _exifVisible = visible;
                _configVersion++;
            }
        }
    }

    public bool ToggleProgressBar()
    {
        ThrowIfDisposed();
        lock (_stateLock)
        {
            ThrowIfDisposed();
            _progressBarVisible = !_progressBarVisible;
            _configVersion++;
            return _progressBarVisible;
        }
    }

    public void SetProgressBarVisible(bool visible)
    {
        ThrowIfDisposed();
        lock (_stateLock)
        {
            ThrowIfDisposed();
            if (_progressBarVisible != visible)
            {
                _progressBarVisible = visible;
                _configVersion++;
            }
        }
    }

    /// <summary>
    /// Turning attribution on or off changes the formatted text, so a real change bumps the
    /// version.
    /// </summary>
    public void SetShowOnlineAttribution(bool show)
    {
        ThrowIfDisposed();
        lock (_stateLock)
        {
            ThrowIfDisposed();
            if (_showOnlineAttribution != show)
            {
                _showOnlineAttribution = show;
                _configVersion++;
            }
        }
    }

    /// <summary>
    /// Static form of the badge text formatting for callers without an overlay. It passes the raw
    /// OsdConfig flags to FormatExifTextCore and throws on a null config.
    /// </summary>
    public static string? FormatExifText(
        PhotoMetadata? metadata,
        OsdConfig config,
        bool showOnlineAttribution = true,
        Func<string, string?>? onlineAttributionLookup = null)
    {
        ArgumentNullException.ThrowIfNull(config);

        return FormatExifTextCore(
            metadata,
            config.ShowDate,
            config.ShowGps,
            config.ShowFileName,
            showOnlineAttribution,
            onlineAttributionLookup);
    }

    /// <summary>
    /// Lock order is the device context lock first and then _stateLock, as CreateDeviceResources
    /// takes them. That is why device resources are released under the old device's context lock
    /// and _stateLock, so no frame still draws with them, but rebuilt only after both are let go.
    /// Between the two steps _textBrush is null, so Render skips frames.
    /// </summary>
    public void Reset(D3D11Device newDevice)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(newDevice);

        using (_device.ContextLock.EnterScope())
        lock (_stateLock)
        {
            ThrowIfDisposed();
            ReleaseDeviceResourcesLocked();
            _device = newDevice;
        }

        // If this throws, the old objects are already gone and _textBrush stays null, so every
        // Render returns early until a later Reset succeeds.
        CreateDeviceResources();
    }

    /// <summary>
    /// Draws in the order badge, watermark, progress bar, toast, so each later item lands on top.
    /// The caller's unit mode and transform are restored even if drawing throws.
    /// </summary>
    public void Render(
        ID2D1DeviceContext d2dContext,
        ID2D1Bitmap1 targetBitmap,
        int targetWidth,
        int targetHeight,
        in SlideRenderFrame frame)
    {
        // A zero or negative target size draws nothing.
        if (IsDisposed || targetWidth <= 0 || targetHeight <= 0)
        {
            return;
        }

        OsdSnapshot config;
        bool exifVisible;
        bool progressVisible;
        bool showOnlineAttribution;
        long configVersion;

        lock (_stateLock)
        {
            // A null _textBrush means device objects are not in place, either between the two
            // steps of Reset or after a failed creation, so the frame is skipped.
            if (IsDisposed || _textBrush is null)
            {
                return;
            }

            config = _config;
            exifVisible = _exifVisible;
            progressVisible = _progressBarVisible;
            showOnlineAttribution = _showOnlineAttribution;
            configVersion = _configVersion;
        }

        // A DPI of zero falls back to 96. dpiScale is clamped to 1 through 3, so 240 DPI gives
        // 2.5, 72 DPI gives 1 and 384 DPI gives 3.
        targetBitmap.GetDpi(out float dpiXPixels, out float dpiYPixels);
        float dpiX = dpiXPixels > 0f ? dpiXPixels : 96f;
        float dpiY = dpiYPixels > 0f ? dpiYPixels : 96f;
        float dpiScale = Math.Clamp(dpiX / 96f, 1f, 3f);

        // Cleared at the start of each frame so the flags describe only this frame.
        Volatile.Write(ref _lastFrameUsedGlassEffect, 0);
        Volatile.Write(ref _lastFrameUsedWatermarkShadow, 0);

        // Pixels mode with an identity transform makes every coordinate below a physical pixel of
        // the target, whatever its DPI.
        UnitMode previousUnitMode = d2dContext.UnitMode;
        Matrix3x2 previousTransform = d2dContext.Transform;
        d2dContext.UnitMode = UnitMode.Pixels;
        d2dContext.Transform = Matrix3x2.Identity;
        try
        {
            TextureLease? photoTexture = frame.CurrentTexture;
            // Metadata is read only from a texture lease that is not disposed; otherwise the badge
            // is skipped.
            PhotoMetadata? metadata = photoTexture is { IsDisposed: false } ? photoTexture.Metadata : null;

            // The bar, and the extra gap the badge, watermark and toast leave above it, exist only
            // outside transitions and only when there is metadata.
            bool reserveProgressSpace =
                progressVisible && !frame.IsTransitioning && metadata is not null;

            // Attribution counts as content, so the badge can appear with date, GPS and file name
            // all turned off.
            if (exifVisible && metadata is not null &&
                (config.ShowDate || config.ShowGps || config.ShowFileName || showOnlineAttribution))
            {
                DrawExifOverlay(d2dContext, targetBitmap, metadata, config, showOnlineAttribution, configVersion,
                    targetWidth, targetHeight, dpiScale, dpiX, dpiY, reserveProgressSpace);
            }

            // The product watermark replaces the configured path, opacity, position (bottom-right)
            // and size scale, and it always gets a drop shadow.
            string? watermarkPath = config.ShowProductWatermark
                ? ProductWatermarkResourcePath
                : config.WatermarkImagePath;
            float watermarkOpacity = config.ShowProductWatermark
                ? ProductWatermarkOpacity
                : config.WatermarkOpacity;

            // Opacity at or below 0.001 skips both loading and drawing the watermark.
            if (!string.IsNullOrEmpty(watermarkPath) && watermarkOpacity > 0.001f)
            {
                bool watermarkDropShadow = config.ShowProductWatermark || config.EnableDropShadow;

                DrawWatermarkOverlay(
                    d2dContext,
                    watermarkPath,
                    watermarkOpacity,
                    config.ShowProductWatermark ? WatermarkPosition.BottomRight : config.WatermarkPosition,
                    config.ShowProductWatermark ? ProductWatermarkSizeScale : config.WatermarkSizeScale,
                    watermarkDropShadow,
                    targetWidth,
                    targetHeight,
                    dpiScale,
                    dpiX,
                    dpiY,
                    reserveProgressSpace);
            }

            if (reserveProgressSpace)
            {
                DrawStayProgressBar(d2dContext, targetWidth, targetHeight, frame.StayProgress);
            }

            DrawMusicTrackToastOverlay(d2dContext, targetWidth, targetHeight, dpiScale, reserveProgressSpace);
        }
        finally
        {
            d2dContext.Transform = previousTransform;
            d2dContext.UnitMode = previousUnitMode;
        }
    }

    /// <summary>
    /// Works out badge sizes, then under the lock gets cached or new text, starts the entrance
    /// timer and ensures the layout. Outside the lock it draws the shadow, the glass or plain
    /// background and the text, all inside a fading layer while the entrance runs.
    /// </summary>
    private void DrawExifOverlay(
        ID2D1DeviceContext d2dContext,
        ID2D1Bitmap1 targetBitmap,
        PhotoMetadata metadata,
        OsdSnapshot cfg,
        bool showOnlineAttribution,
        long configVersion,
        int targetWidth,
        int targetHeight,
        float dpiScale,
        float dpiX,
        float dpiY,
        bool reserveBottomBarSpace)
    {
        float margin = MathF.Round(BaseMarginPx * dpiScale);
        float paddingX = MathF.Round(BaseBadgePaddingXPx * dpiScale);
        float paddingY = MathF.Round(BaseBadgePaddingYPx * dpiScale);
        float cornerRadius = MathF.Round(BaseBadgeCornerRadiusPx * dpiScale);
        float fontSize = MathF.Round(BaseFontSizePx * dpiScale);
        // Text may use up to 65% of the width minus margins and padding, at least 80 px; at 1920
        // px and scale 1 this is 1248 − 48 − 24 = 1176.
        float maxTextWidth = MathF.Max(80f, targetWidth * 0.65f - margin * 2f - paddingX * 2f);

        IDWriteTextLayout? textLayout;
        float textWidth;
        float textHeight;
        ExifEntranceEffect entranceEffect;
        float entranceProgress;

        lock (_stateLock)
        {
            if (IsDisposed || _dwriteFactory is null)
            {
                return;
            }

            string? text;
            // The match is by reference, so reusing the same metadata object with an unchanged
            // version skips both formatting and the attribution lookup callback.
            if (ReferenceEquals(metadata, _lastFormattedMetadata) &&
                _lastFormattedConfigVersion == configVersion)
            {
                text = _lastFormattedText;
            }
            else
            {
                text = FormatExifTextCore(
                    metadata,
                    cfg.ShowDate,
                    cfg.ShowGps,
                    cfg.ShowFileName,
                    showOnlineAttribution,
                    _onlineAttributionLookup);
                _lastFormattedMetadata = metadata;
                _lastFormattedConfigVersion = configVersion;
                _lastFormattedText = text;
            }

            // When no requested field has a value, nothing is drawn and no entrance starts.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // A different metadata object restarts the entrance clock the first time it produces
            // text.
            if (!ReferenceEquals(metadata, _entranceMetadata))
            {
                _entranceMetadata = metadata;
                _entranceStartTimestamp = Stopwatch.GetTimestamp();
            }

            entranceEffect = cfg.ExifEntranceEffect;
            // With no effect, progress is 1, which gives full opacity and no layer.
            entranceProgress = entranceEffect != ExifEntranceEffect.None
                ? ComputeEntranceProgress(_entranceStartTimestamp)
                : 1f;

            EnsureTextLayoutLocked(text, maxTextWidth, fontSize);
            textLayout = _cachedTextLayout;
            textWidth = _cachedTextWidth;
            textHeight = _cachedTextHeight;
        }

        if (textLayout is null)
        {
            return;
        }

        // Width is capped so the badge keeps a margin on both sides; height is not capped.
        float badgeWidth = MathF.Min(targetWidth - margin * 2f, MathF.Ceiling(textWidth) + paddingX * 2f);
        float badgeHeight = MathF.Ceiling(textHeight) + paddingY * 2f;
        // The badge sits at the bottom-left, 6 px higher when the progress bar is drawn. At 1080 px
        // high, margin 24 and badge height 60, it gives 1080 − 30 − 60 = 990. A badge taller than
        // the target is pinned to the top margin.
        float bottomGap = margin + (reserveBottomBarSpace ? 6f : 0f);
        float badgeLeft = margin;
        float badgeTop = MathF.Max(margin, targetHeight - bottomGap - badgeHeight);
        var badgeRect = new RectangleF(badgeLeft, badgeTop, badgeWidth, badgeHeight);
        var badge = new RoundedRectangle(badgeRect, cornerRadius, cornerRadius);
        // Eased opacity: progress 0.5 gives 1 − 0.5³ = 0.875.
        float fade = EaseOutCubic(entranceProgress);
        bool animateEntrance = ShouldAnimateExifEntrance(entranceEffect, entranceProgress);
        // The layer applies the fade to everything drawn up to PopLayer: shadow, backdrop, border
        // and text.
        if (animateEntrance)
        {
            LayerParameters1 layerParameters = new()
            {
                ContentBounds = new RawRectF(0, 0, targetWidth, targetHeight),
                Opacity = fade,
                OpacityBrush = null,
                LayerOptions = LayerOptions1.None
            };
            d2dContext.PushLayer(ref layerParameters, null);
        }

        // Two larger rounded rectangles, shifted down, fake a soft shadow. At scale 1 the outer
        // one starts 2 px left and 2 px lower, 4 px wider and 3 px taller, with the radius plus 1.
        // The inner one is 4 px wider, starts 1 px lower and is 2.5 px taller.
        if (cfg.EnableDropShadow && _badgeShadowOuterBrush is not null && _badgeShadowInnerBrush is not null)
        {
            float shadowOffsetY = MathF.Round(WatermarkShadowOffsetYPx * dpiScale);
            float shadowExpand = MathF.Round(WatermarkShadowOffsetXPx * dpiScale);
            var outerRect = new RectangleF(
                badgeLeft - shadowExpand,
                badgeTop + shadowOffsetY - shadowExpand * 0.5f,
                badgeWidth + shadowExpand * 2f,
                badgeHeight + shadowExpand * 1.5f);
            d2dContext.FillRoundedRectangle(
                new RoundedRectangle(outerRect, cornerRadius + shadowExpand * 0.5f, cornerRadius + shadowExpand * 0.5f),
                _badgeShadowOuterBrush);

            float innerOffsetY = MathF.Round((WatermarkShadowOffsetYPx - 1f) * dpiScale);
            float innerExpand = MathF.Round((WatermarkShadowOffsetXPx - 0.5f) * dpiScale);
            var innerRect = new RectangleF(
                badgeLeft - innerExpand,
                badgeTop + innerOffsetY - innerExpand * 0.5f,
                badgeWidth + innerExpand * 2f,
                badgeHeight + innerExpand * 1.25f);
            d2dContext.FillRoundedRectangle(
                new RoundedRectangle(innerRect, cornerRadius + innerExpand * 0.5f, cornerRadius + innerExpand * 0.5f),
                _badgeShadowInnerBrush);
        }

        // Glass is used only when enabled and TryDrawFrostedGlassBackdrop reports success;
        // otherwise the plain background brush is used.
        bool drewGlass = cfg.EnableGlassEffect &&
                         TryDrawFrostedGlassBackdrop(
                             d2dContext,
                             targetBitmap,
                             badgeLeft,
                             badgeTop,
                             badgeWidth,
                             badgeHeight,
                             cornerRadius,
                             targetWidth,
                             targetHeight,
                             dpiScale,
                             dpiX,
                             dpiY);

        if (drewGlass)
        {
            // The glass tint has a lower alpha (0.44) than the plain background (0.56) because the
            // blurred backdrop lies under it.
            Volatile.Write(ref _lastFrameUsedGlassEffect, 1);
            d2dContext.FillRoundedRectangle(badge, _glassTintBrush!);
            d2dContext.DrawRoundedRectangle(badge, _glassBorderBrush!, 1f);
        }
        else
        {
            d2dContext.FillRoundedRectangle(badge, _badgeBackgroundBrush!);
            d2dContext.DrawRoundedRectangle(badge, _badgeBorderBrush!, 1f);
        }

        var originPx = new Vector2(badgeLeft + paddingX, badgeTop + paddingY);
        // The shadow copy of the text is drawn 1 px right and down, before the main text.
        var shadowOrigin = new Vector2(originPx.X + 1f, originPx.Y + 1f);

        // DecodeReveal widens a clip from left to right with the eased progress. For text 300 px
        // wide at fade 0.5, the clip is 150 px. The extra 2 px of clip height keeps the 1 px text
        // shadow from being cut off.
        if (animateEntrance && entranceEffect == ExifEntranceEffect.DecodeReveal)
        {
            Rect decodeClip = ComputeDecodeRevealClipRect(
                badgeLeft + paddingX,
                badgeTop + paddingY,
                textWidth,
                textHeight,
                fade);
            // Each push is matched by the pop in the finally block, so a throwing draw does not
            // leave the clip on the context.
            d2dContext.PushAxisAlignedClip(decodeClip, AntialiasMode.PerPrimitive);
            try
            {
                d2dContext.DrawTextLayout(
                    shadowOrigin,
                    textLayout,
                    _textShadowBrush!,
                    DrawTextOptions.Clip | DrawTextOptions.EnableColorFont);
                d2dContext.DrawTextLayout(
                    originPx,
                    textLayout,
                    _textBrush!,
                    DrawTextOptions.Clip | DrawTextOptions.EnableColorFont);
            }
            finally
            {
                d2dContext.PopAxisAlignedClip();
            }
        }
        else
        {
            d2dContext.DrawTextLayout(
                shadowOrigin,
                textLayout,
                _textShadowBrush!,
                DrawTextOptions.Clip | DrawTextOptions.EnableColorFont);
            d2dContext.DrawTextLayout(
                originPx,
                textLayout,
                _textBrush!,
                DrawTextOptions.Clip | DrawTextOptions.EnableColorFont);
        }

        if (animateEntrance)
        {
            d2dContext.PopLayer();
        }
    }

    /// <summary>
    /// Copies the target pixels behind the badge, plus padding, into the backdrop bitmap, blurs
    /// them and draws the result masked to the badge's rounded shape. It returns false on any gap
    /// or exception so the caller falls back to the plain background.
    /// </summary>
    private bool TryDrawFrostedGlassBackdrop(
        ID2D1DeviceContext d2dContext,
        ID2D1Bitmap1 targetBitmap,
        float left,
        float top,
        float badgeWidth,
        float badgeHeight,
        float cornerRadius,
        int targetWidth,
        int targetHeight,
        float dpiScale,
        float dpiX,
        float dpiY)
    {
        // Padding covers the blur's spread so the edges blend real neighbouring pixels: at scale 1
        // it is ceil(7 × 1.5) = 11 px, with 4 px as the minimum.
        int padding = Math.Max(4, (int)MathF.Ceiling(GlassBlurBaseSigmaDip * dpiScale * 1.5f));
        // The clamps keep the capture inside the target and at least 1 px wide and tall. A badge
        // at x = 24 with 11 px padding, for example, starts its capture at 13.
        int captureLeft = Math.Clamp((int)MathF.Floor(left) - padding, 0, Math.Max(0, targetWidth - 1));
        int captureTop = Math.Clamp((int)MathF.Floor(top) - padding, 0, Math.Max(0, targetHeight - 1));
        int captureRight = Math.Clamp(
            (int)MathF.Ceiling(left + badgeWidth) + padding,
            captureLeft + 1,
            targetWidth);
        int captureBottom = Math.Clamp(
            (int)MathF.Ceiling(top + badgeHeight) + padding,
            captureTop + 1,
            targetHeight);

        int captureWidth = captureRight - captureLeft;
        int captureHeight = captureBottom - captureTop;
        if (captureWidth <= 0 || captureHeight <= 0)
        {
            return false;
        }

        GaussianBlur? glassBlur;
        ID2D1Bitmap1? backdropBitmap;
        ID2D1RoundedRectangleGeometry? badgeGeometry;

        lock (_stateLock)
        {
            if (IsDisposed || _glassBlurEffect is null)
            {
                return false;
            }

            // The backdrop takes the target's pixel format and DPI; it is reallocated only when
            // the capture size, DPI or format changes.
            EnsureGlassBackdropLocked(
                d2dContext,
                targetBitmap.PixelFormat,
                captureWidth,
                captureHeight,
                dpiX,
                dpiY);

            EnsureBadgeGeometryLocked(left, top, badgeWidth, badgeHeight, cornerRadius);

            glassBlur = _glassBlurEffect;
            backdropBitmap = _glassBackdropBitmap;
            badgeGeometry = _cachedBadgeGeometry;
        }

        if (glassBlur is null || backdropBitmap is null || badgeGeometry is null)
        {
            return false;
        }

        try
        {
            var sourceRect = new Rectangle(captureLeft, captureTop, captureWidth, captureHeight);
            // Pixels land at (0,0) in the backdrop, so the backdrop's origin matches captureLeft
            // and captureTop in the target.
            backdropBitmap.CopyFromBitmap(new Point(0, 0), targetBitmap, sourceRect);

            glassBlur.SetInput(0, backdropBitmap, true);
            glassBlur.StandardDeviation = GlassBlurBaseSigmaDip;
            glassBlur.BorderMode = BorderMode.Soft;
            glassBlur.Optimization = GaussianBlurOptimization.Speed;

            // The content bounds and the geometric mask limit the blurred image to the badge's
            // rounded rectangle.
            LayerParameters1 layerParameters = new()
            {
                ContentBounds = new RawRectF(left, top, left + badgeWidth, top + badgeHeight),
                GeometricMask = badgeGeometry,
                MaskAntialiasMode = AntialiasMode.Aliased,
                MaskTransform = Matrix3x2.Identity,
                Opacity = 1f,
                OpacityBrush = null,
                LayerOptions = LayerOptions1.None
            };

            d2dContext.PushLayer(ref layerParameters, null);
            try
            {
                // Drawn at the capture origin so the blurred pixels line up with where they were
                // copied from.
                var outputOrigin = new Vector2(captureLeft, captureTop);
                d2dContext.DrawImage(
                    glassBlur,
                    ref outputOrigin,
                    InterpolationMode.Linear,
                    CompositeMode.SourceOver);
            }
            finally
            {
                d2dContext.PopLayer();
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A non-finite progress counts as 0, and other values are clamped to 0 through 1. On a 1920 px
    /// target, 0.25 fills 480 px. Fills of 0.25 px or less are skipped, and on a 1 px tall target
    /// the bar is 1 px at the top.
    /// </summary>
    private void DrawStayProgressBar(ID2D1DeviceContext d2dContext, int targetWidth, int targetHeight, float stayProgress)
    {
        float progress = float.IsFinite(stayProgress) ? Math.Clamp(stayProgress, 0f, 1f) : 0f;
        float barTop = MathF.Max(0f, targetHeight - ProgressBarHeightPixels);
        float barHeight = MathF.Min(ProgressBarHeightPixels, targetHeight);

        var track = new Rect(0f, barTop, targetWidth, barHeight);
        d2dContext.FillRectangle(track, _progressTrackBrush!);

        float fillWidth = targetWidth * progress;
        if (fillWidth > 0.25f)
        {
            var fill = new Rect(0f, barTop, fillWidth, barHeight);
            d2dContext.FillRectangle(fill, _progressFillBrush!);
        }
    }

    /// <summary>
    /// Fits the watermark inside the margins and limits it to 22% of the width and 16% of the
    /// height, or 220×120 px times dpiScale, both times the size scale. Example: 1920×1080 target,
    /// 512×256 image, dpiScale 1, sizeScale 1 if that lies in the allowed range, bottom-right.
    /// Scale is min(220/512, 120/256) ≈ 0.43, giving 220×110 at left 24 + 1872 − 220 = 1676 and top
    /// 24 + 1032 − 110 = 946. Reserving bar space moves the top to 940.
    /// </summary>
    internal static (float left, float top, float width, float height) ComputeWatermarkBounds(
        int targetWidth,
        int targetHeight,
        int pixelWidth,
        int pixelHeight,
        float dpiScale,
        float sizeScale,
        WatermarkPosition position,
        bool reserveBottomBarSpace)
    {
        // Degenerate sizes return an empty box, and DrawWatermarkOverlay skips any box under 1 px.
        if (targetWidth <= 0 || targetHeight <= 0 || pixelWidth <= 0 || pixelHeight <= 0)
        {
            return (0f, 0f, 0f, 0f);
        }

        float safeDpiScale = float.IsFinite(dpiScale) && dpiScale > 0f ? dpiScale : 1f;
        float safeSizeScale = float.IsFinite(sizeScale) ? Math.Clamp(sizeScale, OsdConfig.MinWatermarkSizeScale, OsdConfig.MaxWatermarkSizeScale) : OsdConfig.DefaultWatermarkSizeScale;
        float margin = MathF.Round(BaseMarginPx * safeDpiScale);
        float availableWidth = targetWidth - margin * 2f;
        float availableHeight = targetHeight - margin - (reserveBottomBarSpace ? 6f : 0f);
        float usableHeight = availableHeight - margin;
        if (availableWidth <= 0f || usableHeight <= 0f)
        {
            return (0f, 0f, 0f, 0f);
        }

        float maxWidth = MathF.Min(
            targetWidth * 0.22f,
            BaseMaxWatermarkWidthPx * safeDpiScale) * safeSizeScale;
        float maxHeight = MathF.Min(
            targetHeight * 0.16f,
            BaseMaxWatermarkHeightPx * safeDpiScale) * safeSizeScale;

        // The scale is also capped at dpiScale × sizeScale, so a small image grows no larger than
        // its DPI-scaled size.
        float scale = MathF.Min(
            safeDpiScale * safeSizeScale,
            MathF.Min(maxWidth / pixelWidth, maxHeight / pixelHeight));
        scale = MathF.Min(
            scale,
            MathF.Min(availableWidth / pixelWidth, usableHeight / pixelHeight));
        if (!float.IsFinite(scale) || scale <= 0f)
        {
            return (0f, 0f, 0f, 0f);
        }

        float width = pixelWidth * scale;
        float height = pixelHeight * scale;
        // The default arm covers the right-hand positions and any other value.
        float left = position switch
        {
            WatermarkPosition.TopLeft or WatermarkPosition.BottomLeft or WatermarkPosition.MiddleLeft =>
                margin,
            WatermarkPosition.TopCenter or WatermarkPosition.Center or WatermarkPosition.BottomCenter =>
                margin + (availableWidth - width) * 0.5f,
            _ => margin + availableWidth - width
        };
        // The default arm covers the bottom row.
        float top = position switch
        {
            WatermarkPosition.TopLeft or WatermarkPosition.TopCenter or WatermarkPosition.TopRight =>
                margin,
            WatermarkPosition.MiddleLeft or WatermarkPosition.Center or WatermarkPosition.MiddleRight =>
                margin + (usableHeight - height) * 0.5f,
            _ => margin + usableHeight - height
        };

        return (left, top, width, height);
    }

    /// <summary>
    /// Loads the watermark for this path if needed, fits it with ComputeWatermarkBounds and draws
    /// an optional shadow through a Scale-then-Shadow effect chain. The bitmap is drawn last at the
    /// clamped opacity.
    /// </summary>
    private void DrawWatermarkOverlay(
        ID2D1DeviceContext d2dContext,
        string watermarkPath,
        float opacity,
        WatermarkPosition position,
        float sizeScale,
        bool enableDropShadow,
        int targetWidth,
        int targetHeight,
        float dpiScale,
        float dpiX,
        float dpiY,
        bool reserveBottomBarSpace)
    {
        ID2D1Bitmap1? watermarkBitmap;
        int pixelWidth;
        int pixelHeight;
        Scale? watermarkScale;
        Shadow? watermarkShadow;

        lock (_stateLock)
        {
            if (IsDisposed)
            {
                return;
            }

            EnsureWatermarkBitmapLocked(d2dContext, watermarkPath);
            watermarkBitmap = _watermarkBitmap;
            pixelWidth = _watermarkPixelWidth;
            pixelHeight = _watermarkPixelHeight;
            watermarkScale = _watermarkScaleEffect;
            watermarkShadow = _watermarkShadowEffect;
        }

        if (watermarkBitmap is null || pixelWidth <= 0 || pixelHeight <= 0)
        {
            return;
        }

        (float left, float top, float width, float height) = ComputeWatermarkBounds(
            targetWidth,
            targetHeight,
            pixelWidth,
            pixelHeight,
            dpiScale,
            sizeScale,
            position,
            reserveBottomBarSpace);

        if (width < 1f || height < 1f)
        {
            return;
        }

        float clampedOpacity = Math.Clamp(opacity, 0f, 1f);

        if (enableDropShadow && watermarkScale is not null && watermarkShadow is not null)
        {
            try
            {
                // The Scale factor divides the target size by the bitmap's pixel size times the
                // target's DPI ratio; at 96 DPI a 220 px wide result from 512 px gives about 0.43.
                float bitmapDpiScaleX = dpiX / 96f;
                float bitmapDpiScaleY = dpiY / 96f;
                float scaleX = width / (pixelWidth * bitmapDpiScaleX);
                float scaleY = height / (pixelHeight * bitmapDpiScaleY);

                watermarkScale.SetInput(0, watermarkBitmap, true);
                watermarkScale.CenterPoint = Vector2.Zero;
                watermarkScale.BorderMode = BorderMode.Soft;
                watermarkScale.InterpolationMode = ScaleInterpolationMode.Linear;
                watermarkScale.Value = new Vector2(scaleX, scaleY);

                watermarkShadow.SetInputEffect(0, watermarkScale);
                watermarkShadow.BlurStandardDeviation = WatermarkShadowBaseSigmaDip;
                watermarkShadow.Optimization = ShadowOptimization.Balanced;
                // Shadow alpha follows the watermark opacity: at 0.28 it is 0.62 × 0.28 ≈ 0.17.
                watermarkShadow.Color = new Vector4(0f, 0f, 0f, 0.62f * clampedOpacity);

                // The shadow is offset 2 px right and 3 px down at scale 1; any effect failure
                // just leaves the watermark unshadowed.
                var shadowOrigin = new Vector2(
                    left + MathF.Round(WatermarkShadowOffsetXPx * dpiScale),
                    top + MathF.Round(WatermarkShadowOffsetYPx * dpiScale));
                d2dContext.DrawImage(watermarkShadow, ref shadowOrigin,
                    InterpolationMode.Linear, CompositeMode.SourceOver);
                Volatile.Write(ref _lastFrameUsedWatermarkShadow, 1);
            }
            catch
            {
                // Shadow is cosmetic; ignore degraded drivers.
            }
        }

        // Drawn after the shadow so the image sits on top of it.
        var destination = new Rect(left, top, width, height);
        d2dContext.DrawBitmap(
            watermarkBitmap,
            destination,
            clampedOpacity,
            BitmapInterpolationMode.Linear,
            null);
    }

    /// <summary>
    /// Draws the track toast at the bottom-right while it has not expired. It reuses the cached
    /// layout unless the text, width or font size changed, and it shares the badge brushes and text
    /// format.
    /// </summary>
    private void DrawMusicTrackToastOverlay(
        ID2D1DeviceContext d2dContext,
        int targetWidth,
        int targetHeight,
        float dpiScale,
        bool reserveBottomBarSpace)
    {
        IDWriteTextLayout? textLayout;
        ID2D1SolidColorBrush? textBrush;
        ID2D1SolidColorBrush? badgeFill;
        ID2D1SolidColorBrush? badgeBorder;
        float contentWidth;
        float contentHeight;

        float fontSize = MathF.Round(13.5f * dpiScale);
        float margin = MathF.Round(20f * dpiScale);
        float paddingX = MathF.Round(BaseBadgePaddingXPx * dpiScale);
        float paddingY = MathF.Round(7f * dpiScale);
        // Width is 42% of the target, at most 460 px × dpiScale, minus padding, and never under
        // 140; at 1920 px and scale 1 this is 460 − 24 = 436.
        float maxTextWidth = MathF.Max(
            140f,
            MathF.Min(targetWidth * 0.42f, 460f * dpiScale) - paddingX * 2f);

        lock (_stateLock)
        {
            // Nothing is drawn after Dispose, without toast text, after expiry, or while device
            // objects are missing.
            if (IsDisposed ||
                string.IsNullOrEmpty(_activeTrackToastText) ||
                DateTimeOffset.UtcNow >= _trackToastExpiresAtUtc ||
                _dwriteFactory is null ||
                _textBrush is null ||
                _badgeBackgroundBrush is null)
            {
                return;
            }

            if (_cachedToastLayout is null ||
                !string.Equals(_cachedToastLayoutText, _activeTrackToastText, StringComparison.Ordinal) ||
                MathF.Abs(_cachedToastMaxWidth - maxTextWidth) >= 0.5f ||
                MathF.Abs(_cachedToastFontSize - fontSize) >= 0.1f)
            {
                EnsureTextFormatLocked(fontSize);
                _cachedToastLayout?.Dispose();
                // The layout's height bound is 2.4 times the font size.
                _cachedToastLayout = _dwriteFactory.CreateTextLayout(
                    _activeTrackToastText,
                    _cachedTextFormat,
                    maxTextWidth,
                    fontSize * 2.4f);

                DirectWrite.TextMetrics metrics = _cachedToastLayout.Metrics;
                // Width uses the larger of the plain and trailing-whitespace widths, so a trailing
                // space still fits inside the badge.
                _cachedToastWidth = MathF.Max(metrics.Width, metrics.WidthIncludingTrailingWhitespace);
                _cachedToastHeight = metrics.Height;
                _cachedToastLayoutText = _activeTrackToastText;
                _cachedToastMaxWidth = maxTextWidth;
                _cachedToastFontSize = fontSize;
                Interlocked.Increment(ref _trackToastLayoutRebuildCount);
            }

            textLayout = _cachedToastLayout;
            textBrush = _textBrush;
            badgeFill = _badgeBackgroundBrush;
            badgeBorder = _badgeBorderBrush;
            contentWidth = _cachedToastWidth;
            contentHeight = _cachedToastHeight;
        }

        if (textLayout is null || textBrush is null || badgeFill is null)
        {
            return;
        }

        float badgeWidth = MathF.Ceiling(contentWidth) + paddingX * 2f;
        float badgeHeight = MathF.Ceiling(contentHeight) + paddingY * 2f;
        // Right-aligned inside the margin; a toast wider than the space is pinned to the left
        // margin instead.
        float left = MathF.Max(margin, targetWidth - margin - badgeWidth);
        // Above the bar it keeps 2 + round(6 × dpiScale) extra pixels, 8 at scale 1.
        float top = MathF.Max(
            margin,
            targetHeight - margin - (reserveBottomBarSpace ? 2f + MathF.Round(6f * dpiScale) : 0f) -
            badgeHeight);

        float cornerRadius = MathF.Round(BaseBadgeCornerRadiusPx * dpiScale);
        var badgeRect = new RectangleF(left, top, badgeWidth, badgeHeight);
        var badge = new RoundedRectangle(badgeRect, cornerRadius, cornerRadius);
        d2dContext.FillRoundedRectangle(badge, badgeFill);
        if (badgeBorder is not null)
        {
            d2dContext.DrawRoundedRectangle(badge, badgeBorder, 1f);
        }

        d2dContext.DrawTextLayout(
            new Vector2(left + paddingX, top + paddingY),
            textLayout,
            textBrush,
            DrawTextOptions.Clip);
    }

    /// <summary>
    /// Rebuilds the badge layout only when the text changes, the width moves by 0.5 px or more, or
    /// the font size moves by 0.1 or more. Each rebuild stores the measured size and increments the
    /// counter.
    /// </summary>
    private void EnsureTextLayoutLocked(string text, float maxWidth, float fontSize)
    {
        if (_cachedTextLayout is not null &&
            string.Equals(_cachedTextContent, text, StringComparison.Ordinal) &&
            MathF.Abs(_cachedLayoutMaxWidth - maxWidth) < 0.5f &&
            MathF.Abs(_cachedLayoutFontSize - fontSize) < 0.1f)
        {
            return;
        }

        EnsureTextFormatLocked(fontSize);
        _cachedTextLayout?.Dispose();
        // The 1000 px height bound leaves room for every line the badge can hold.
        _cachedTextLayout = _dwriteFactory!.CreateTextLayout(text, _cachedTextFormat, maxWidth, 1000f);
        DirectWrite.TextMetrics m = _cachedTextLayout.Metrics;
        _cachedTextWidth = MathF.Max(m.Width, m.WidthIncludingTrailingWhitespace);
        _cachedTextHeight = m.Height;
        _cachedTextContent = text;
        _cachedLayoutMaxWidth = maxWidth;
        _cachedLayoutFontSize = fontSize;
        Interlocked.Increment(ref _textLayoutRebuildCount);
    }

    /// <summary>
    /// Must run before any layout is created so _cachedTextFormat matches the requested size. The
    /// format wraps words, aligns to the leading edge and the top, and uses the current UI
    /// culture's name as its locale.
    /// </summary>
    private void EnsureTextFormatLocked(float fontSize)
    {
        if (_cachedTextFormat is not null && MathF.Abs(_cachedFormatFontSize - fontSize) < 0.1f)
        {
            return;
        }

        _cachedTextFormat?.Dispose();
        _cachedTextFormat = _dwriteFactory!.CreateTextFormat(
            "Segoe UI",
            null,
            FontWeight.Medium,
            DirectWrite.FontStyle.Normal,
            FontStretch.Normal,
            fontSize,
            CultureInfo.CurrentUICulture.Name);
        _cachedTextFormat.WordWrapping = DirectWrite.WordWrapping.Wrap;
        _cachedTextFormat.TextAlignment = DirectWrite.TextAlignment.Leading;
        _cachedTextFormat.ParagraphAlignment = DirectWrite.ParagraphAlignment.Near;
        _cachedFormatFontSize = fontSize;
    }

    /// <summary>
    /// Reuses the backdrop while the size matches exactly and DPI within 0.01 with the same format
    /// and alpha mode. Otherwise it detaches the bitmap from the blur input, disposes it and
    /// allocates a new one. Because the fields are zeroed first, a failed allocation makes the next
    /// call try again.
    /// </summary>
    private void EnsureGlassBackdropLocked(
        ID2D1DeviceContext d2dContext,
        VorticeDCommon.PixelFormat targetPixelFormat,
        int width,
        int height,
        float dpiX,
        float dpiY)
    {
        if (_glassBackdropBitmap is not null &&
            _glassBackdropWidth == width &&
            _glassBackdropHeight == height &&
            MathF.Abs(_glassBackdropDpiX - dpiX) < 0.01f &&
            MathF.Abs(_glassBackdropDpiY - dpiY) < 0.01f &&
            _glassBackdropFormat == targetPixelFormat.Format &&
            _glassBackdropAlphaMode == targetPixelFormat.AlphaMode)
        {
            return;
        }

        _glassBlurEffect?.SetInput(0, null, true);
        _glassBackdropBitmap?.Dispose();
        _glassBackdropBitmap = null;
        _glassBackdropWidth = 0;
        _glassBackdropHeight = 0;

        var properties = new BitmapProperties1(targetPixelFormat, dpiX, dpiY, BitmapOptions.None);
        var size = new SizeI(width, height);
        _glassBackdropBitmap = d2dContext.CreateBitmap(size, properties);

        _glassBackdropWidth = width;
        _glassBackdropHeight = height;
        _glassBackdropDpiX = dpiX;
        _glassBackdropDpiY = dpiY;
        _glassBackdropFormat = targetPixelFormat.Format;
        _glassBackdropAlphaMode = targetPixelFormat.AlphaMode;
        Interlocked.Increment(ref _glassBackdropAllocationCount);
    }

    /// <summary>
    /// Rebuilds the mask geometry from the device's Direct2D factory when any edge or size moves by
    /// 0.25 px or more, or the radius by 0.1 or more.
    /// </summary>
    private void EnsureBadgeGeometryLocked(
        float left,
        float top,
        float width,
        float height,
        float cornerRadius)
    {
        if (_cachedBadgeGeometry is not null &&
            MathF.Abs(_cachedBadgeGeoLeft - left) < 0.25f &&
            MathF.Abs(_cachedBadgeGeoTop - top) < 0.25f &&
            MathF.Abs(_cachedBadgeGeoWidth - width) < 0.25f &&
            MathF.Abs(_cachedBadgeGeoHeight - height) < 0.25f &&
            MathF.Abs(_cachedBadgeGeoRadius - cornerRadius) < 0.1f)
        {
            return;
        }

        _cachedBadgeGeometry?.Dispose();
        _cachedBadgeGeometry = null;

        var rect = new RectangleF(left, top, width, height);
        _cachedBadgeGeometry = _device.D2DFactory.CreateRoundedRectangleGeometry(
            new RoundedRectangle(rect, cornerRadius, cornerRadius));

        _cachedBadgeGeoLeft = left;
        _cachedBadgeGeoTop = top;
        _cachedBadgeGeoWidth = width;
        _cachedBadgeGeoHeight = height;
        _cachedBadgeGeoRadius = cornerRadius;
    }

    /// <summary>
    /// Makes one load attempt per path, compared case-insensitively, and records any failure in
    /// _lastWatermarkError. Old state is cleared first, so a failed load leaves no bitmap. File
    /// paths must pass PathSecurityValidator and exist; the embedded marker reads the assembly
    /// resource instead.
    /// </summary>
    private void EnsureWatermarkBitmapLocked(ID2D1DeviceContext d2dContext, string watermarkPath)
    {
        if (_watermarkLoadAttempted &&
            string.Equals(_loadedWatermarkPath, watermarkPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The Scale effect's input is detached before disposing the bitmap it may still reference.
        _watermarkScaleEffect?.SetInput(0, null, true);
        _watermarkBitmap?.Dispose();
        _watermarkBitmap = null;
        _watermarkPixelWidth = 0;
        _watermarkPixelHeight = 0;
        _loadedWatermarkPath = watermarkPath;
        _lastWatermarkError = null;
        _watermarkLoadAttempted = true;

        bool useEmbeddedResource = string.Equals(watermarkPath, ProductWatermarkResourcePath, StringComparison.Ordinal);
        string resolvedWatermarkPath = watermarkPath;

        if (!useEmbeddedResource)
        {
            PathValidationResult pathResult = PathSecurityValidator.ValidateWatermarkFilePath(watermarkPath);
            if (!pathResult.IsValid)
            {
                _lastWatermarkError = pathResult.RejectionReason;
                return;
            }

            if (!File.Exists(pathResult.NormalizedPath))
            {
                _lastWatermarkError = "Watermark file does not exist.";
                return;
            }

            resolvedWatermarkPath = pathResult.NormalizedPath!;
        }

        DecodedImage? decoded = null;
        try
        {
            if (useEmbeddedResource)
            {
                using Stream? resourceStream = typeof(D2DOverlay).Assembly.GetManifestResourceStream(
                    ProductWatermarkManifestResourceName);
                if (resourceStream is null)
                {
                    _lastWatermarkError = "Embedded product watermark resource was not found.";
                    return;
                }

                using var buffer = new MemoryStream();
                resourceStream.CopyTo(buffer);
                // The resource is copied into a byte array and decoded from memory, with the
                // marker path passed alongside the bytes.
                decoded = _imageLoader.Decode(buffer.ToArray().AsMemory(), watermarkPath, MaxWatermarkDecodeDimension);
            }
            else
            {
                decoded = _imageLoader.Decode(resolvedWatermarkPath, MaxWatermarkDecodeDimension);
            }

            var pixelFormat = new VorticeDCommon.PixelFormat(
                Format.B8G8R8A8_UNorm,
                VorticeDCommon.AlphaMode.Premultiplied);
            // The bitmap is declared as 8-bit BGRA, premultiplied, at 96 DPI, so decoded.Pixels is
            // read in that layout with decoded.Stride bytes per row.
            var bitmapProperties = new BitmapProperties1(pixelFormat, 96f, 96f, BitmapOptions.None);

            // The pixel memory must be array-backed so it can be pinned and its address passed to
            // Direct2D.
            if (!MemoryMarshal.TryGetArray(decoded.Pixels, out ArraySegment<byte> segment) || segment.Array is null)
            {
                _lastWatermarkError = "Decoded watermark pixel buffer is not backed by a managed byte array.";
                return;
            }

            // The array stays pinned only while CreateBitmap reads the pixels; the handle is freed
            // right after, in the finally block.
            GCHandle handle = GCHandle.Alloc(segment.Array, GCHandleType.Pinned);
            try
            {
                nint dataPointer = handle.AddrOfPinnedObject() + segment.Offset;
                _watermarkBitmap = d2dContext.CreateBitmap(
                    new SizeI(decoded.Width, decoded.Height),
                    dataPointer,
                    (uint)decoded.Stride,
                    bitmapProperties);
                _watermarkPixelWidth = decoded.Width;
                _watermarkPixelHeight = decoded.Height;
                Interlocked.Increment(ref _watermarkLoadCount);
            }
            finally
            {
                handle.Free();
            }
        }
        catch (Exception ex)
        {
            // The error is stored as "TypeName: message", and any partial bitmap is dropped.
            _lastWatermarkError = ex.GetType().Name + ": " + ex.Message;
            _watermarkBitmap?.Dispose();
            _watermarkBitmap = null;
            _watermarkPixelWidth = 0;
            _watermarkPixelHeight = 0;
        }
        finally
        {
            // The decoded image is released on every path once Direct2D has its own copy.
            decoded?.Dispose();
        }
    }

    /// <summary>
    /// Runs under the device context lock. Brushes are all-or-nothing: if one fails, those already
    /// made are disposed and the exception propagates. Effects are optional: if one fails, all
    /// three stay null and glass and shadow are skipped. The new set replaces the old under
    /// _stateLock.
    /// </summary>
    private void CreateDeviceResources()
    {
        using var deviceLock = _device.ContextLock.EnterScope();

        ID2D1DeviceContext context = _device.D2DContext;
        ID2D1SolidColorBrush? text = null;
        ID2D1SolidColorBrush? textShadow = null;
        ID2D1SolidColorBrush? badgeBg = null;
        ID2D1SolidColorBrush? badgeBorder = null;
        ID2D1SolidColorBrush? glassTint = null;
        ID2D1SolidColorBrush? glassBorder = null;
        ID2D1SolidColorBrush? shadowOuter = null;
        ID2D1SolidColorBrush? shadowInner = null;
        ID2D1SolidColorBrush? progressTrack = null;
        ID2D1SolidColorBrush? progressFill = null;

        try
        {
            // Alpha values set how see-through each element is: near-opaque text, a 0.56 plain
            // badge, a 0.44 glass tint and light shadow layers.
            text = context.CreateSolidColorBrush(new Color4(0.96f, 0.96f, 0.96f, 0.96f));
            textShadow = context.CreateSolidColorBrush(new Color4(0f, 0f, 0f, 0.65f));
            badgeBg = context.CreateSolidColorBrush(new Color4(0.05f, 0.06f, 0.08f, 0.56f));
            badgeBorder = context.CreateSolidColorBrush(new Color4(1f, 1f, 1f, 0.16f));
            glassTint = context.CreateSolidColorBrush(new Color4(0.05f, 0.06f, 0.09f, 0.44f));
            glassBorder = context.CreateSolidColorBrush(new Color4(1f, 1f, 1f, 0.24f));
            shadowOuter = context.CreateSolidColorBrush(new Color4(0f, 0f, 0f, 0.12f));
            shadowInner = context.CreateSolidColorBrush(new Color4(0f, 0f, 0f, 0.2f));
            progressTrack = context.CreateSolidColorBrush(new Color4(0f, 0f, 0f, 0.35f));
            progressFill = context.CreateSolidColorBrush(new Color4(1f, 1f, 1f, 0.92f));
        }
        catch
        {
            progressFill?.Dispose();
            progressTrack?.Dispose();
            shadowInner?.Dispose();
            shadowOuter?.Dispose();
            glassBorder?.Dispose();
            glassTint?.Dispose();
            badgeBorder?.Dispose();
            badgeBg?.Dispose();
            textShadow?.Dispose();
            text?.Dispose();
            throw;
        }

        GaussianBlur? gaussianBlur = null;
        Scale? scale = null;
        Shadow? shadow = null;
        bool effectsCreated = false;

        try
        {
            gaussianBlur = new GaussianBlur(context);
            scale = new Scale(context);
            shadow = new Shadow(context);
            effectsCreated = true;
        }
        catch
        {
            shadow?.Dispose();
            scale?.Dispose();
            gaussianBlur?.Dispose();
            shadow = null;
            scale = null;
            gaussianBlur = null;
        }

        lock (_stateLock)
        {
            // Releasing here also drops the watermark bitmap and its attempt flag, so the next
            // frame reloads it on this context.
            ReleaseDeviceResourcesLocked();
            _textBrush = text;
            _textShadowBrush = textShadow;
            _badgeBackgroundBrush = badgeBg;
            _badgeBorderBrush = badgeBorder;
            _glassTintBrush = glassTint;
            _glassBorderBrush = glassBorder;
            _badgeShadowOuterBrush = shadowOuter;
            _badgeShadowInnerBrush = shadowInner;
            _progressTrackBrush = progressTrack;
            _progressFillBrush = progressFill;
            _glassBlurEffect = gaussianBlur;
            _watermarkScaleEffect = scale;
            _watermarkShadowEffect = shadow;
            Interlocked.Increment(ref _brushSetCreationCount);
            if (effectsCreated)
            {
                Interlocked.Increment(ref _effectSetCreationCount);
            }
        }
    }

    /// <summary>
    /// Releases effects first with their inputs detached, then the backdrop, geometry, watermark
    /// and brushes. DirectWrite objects are not device objects and are kept.
    /// </summary>
    private void ReleaseDeviceResourcesLocked()
    {
        if (_watermarkShadowEffect is not null)
        {
            _watermarkShadowEffect.SetInput(0, null, true);
            _watermarkShadowEffect.Dispose();
            _watermarkShadowEffect = null;
        }

        if (_watermarkScaleEffect is not null)
        {
            _watermarkScaleEffect.SetInput(0, null, true);
            _watermarkScaleEffect.Dispose();
            _watermarkScaleEffect = null;
        }

        if (_glassBlurEffect is not null)
        {
            _glassBlurEffect.SetInput(0, null, true);
            _glassBlurEffect.Dispose();
            _glassBlurEffect = null;
        }

        _glassBackdropBitmap?.Dispose();
        _glassBackdropBitmap = null;
        _glassBackdropWidth = 0;
        _glassBackdropHeight = 0;
        _glassBackdropDpiX = 0f;
        _glassBackdropDpiY = 0f;

        _cachedBadgeGeometry?.Dispose();
        _cachedBadgeGeometry = null;
        _cachedBadgeGeoWidth = 0f;
        _cachedBadgeGeoHeight = 0f;

        _watermarkBitmap?.Dispose();
        _watermarkBitmap = null;
        _loadedWatermarkPath = null;
        _watermarkLoadAttempted = false;
        _watermarkPixelWidth = 0;
        _watermarkPixelHeight = 0;

        _progressFillBrush?.Dispose();
        _progressFillBrush = null;
        _progressTrackBrush?.Dispose();
        _progressTrackBrush = null;
        _badgeShadowInnerBrush?.Dispose();
        _badgeShadowInnerBrush = null;
        _badgeShadowOuterBrush?.Dispose();
        _badgeShadowOuterBrush = null;
        _glassBorderBrush?.Dispose();
        _glassBorderBrush = null;
        _glassTintBrush?.Dispose();
        _glassTintBrush = null;
        _badgeBorderBrush?.Dispose();
        _badgeBorderBrush = null;
        _badgeBackgroundBrush?.Dispose();
        _badgeBackgroundBrush = null;
        _textShadowBrush?.Dispose();
        _textShadowBrush = null;
        _textBrush?.Dispose();
        _textBrush = null;
    }

    /// <summary>
    /// Releases device objects plus the DirectWrite layouts, format and factory, and clears the
    /// toast text; used by Dispose and by a failed constructor.
    /// </summary>
    private void ReleaseAllResources()
    {
        lock (_stateLock)
        {
            ReleaseDeviceResourcesLocked();
            _cachedTextLayout?.Dispose();
            _cachedTextLayout = null;
            _cachedTextContent = null;
            _cachedToastLayout?.Dispose();
            _cachedToastLayout = null;
            _cachedToastLayoutText = null;
            _activeTrackToastText = null;
            _cachedTextFormat?.Dispose();
            _cachedTextFormat = null;
            _cachedFormatFontSize = 0f;
            _dwriteFactory?.Dispose();
            _dwriteFactory = null;
        }
    }

    /// <summary>
    /// Joins lines with '\n' in a fixed order: date in "yyyy-MM-dd HH:mm" with the invariant
    /// culture, GPS, then file name or attribution. The file name is left out whenever an
    /// attribution exists. It returns null when metadata is null or nothing was appended.
    /// </summary>
    private static string? FormatExifTextCore(
        PhotoMetadata? metadata,
        bool showDate,
        bool showGps,
        bool showFileName,
        bool showOnlineAttribution = true,
        Func<string, string?>? onlineAttributionLookup = null)
    {
        if (metadata is null)
        {
            return null;
        }

        // Attribution is resolved first because it decides whether there is anything to show and
        // whether the file name line is dropped.
        string? onlineAttribution = showOnlineAttribution
            ? ResolveOnlineAttribution(metadata, onlineAttributionLookup)
            : null;
        if (!showDate && !showGps && !showFileName && string.IsNullOrEmpty(onlineAttribution))
        {
            return null;
        }

        StringBuilder? builder = null;

        if (showDate && metadata.DateTaken is not null)
        {
            builder ??= new StringBuilder(64);
            builder.Append(metadata.DateTaken.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        }

        if (showGps)
        {
            string? formattedGps = metadata.FormatGpsDms();
            if (!string.IsNullOrEmpty(formattedGps))
            {
                builder ??= new StringBuilder(64);
                if (builder.Length > 0)
                {
                    builder.Append('\n');
                }
                builder.Append(formattedGps);
            }
        }

        if (showFileName && !string.IsNullOrWhiteSpace(metadata.FileName) && string.IsNullOrEmpty(onlineAttribution))
        {
            builder ??= new StringBuilder(64);
            if (builder.Length > 0)
            {
                builder.Append('\n');
            }
            builder.Append(metadata.FileName);
        }

        if (!string.IsNullOrEmpty(onlineAttribution))
        {
            builder ??= new StringBuilder(64);
            if (builder.Length > 0)
            {
                builder.Append('\n');
            }
            builder.Append(onlineAttribution);
        }

        // For example, only showDate with no DateTaken appends nothing and returns null.
        return builder is { Length: > 0 } ? builder.ToString() : null;
    }

    /// <summary>
    /// Prefers the metadata's own attribution text, trimmed, then the lookup on FilePath. A
    /// whitespace result, a missing path or no lookup gives null.
    /// </summary>
    private static string? ResolveOnlineAttribution(
        PhotoMetadata metadata,
        Func<string, string?>? onlineAttributionLookup)
    {
        if (!string.IsNullOrWhiteSpace(metadata.AttributionText))
        {
            return metadata.AttributionText.Trim();
        }

        if (onlineAttributionLookup is not null && !string.IsNullOrWhiteSpace(metadata.FilePath))
        {
            try
            {
                string? attribution = onlineAttributionLookup(metadata.FilePath);
                if (!string.IsNullOrWhiteSpace(attribution))
                {
                    return attribution.Trim();
                }
            }
            catch
            {
                // Attribution lookup is optional; never block OSD rendering.
            }
        }

        return null;
    }

    /// <summary>
    /// Clamps t to 0 through 1 and returns 1 − (1 − t)³: 0.2 gives 0.488 and 0.5 gives 0.875.
    /// </summary>
    private static float EaseOutCubic(float t)
    {
        float clamped = Math.Clamp(t, 0f, 1f);
        float inverse = 1f - clamped;
        return 1f - inverse * inverse * inverse;
    }

    /// <summary>
    /// Progress from 0.999 counts as finished, so the final 0.55 ms of the entrance draws without
    /// the layer.
    /// </summary>
    internal static bool ShouldAnimateExifEntrance(ExifEntranceEffect effect, float progress) =>
        effect != ExifEntranceEffect.None && progress < 0.999f;

    /// <summary>
    /// Clip starts at the text origin, is textWidth × fade wide and 2 px taller than the text; a
    /// negative size becomes 0.
    /// </summary>
    internal static Rect ComputeDecodeRevealClipRect(
        float originX,
        float originY,
        float textWidth,
        float textHeight,
        float fade)
    {
        float clampedFade = Math.Clamp(fade, 0f, 1f);
        float clipWidth = MathF.Max(0f, textWidth * clampedFade);
        float clipHeight = MathF.Max(0f, textHeight + 2f);
        return new Rect(originX, originY, clipWidth, clipHeight);
    }

    /// <summary>
    /// Elapsed Stopwatch ticks converted to seconds over 0.55 s, clamped to 0 through 1; 0.275 s
    /// gives 0.5.
    /// </summary>
    private static float ComputeEntranceProgress(long startTimestamp)
    {
        double elapsed = (Stopwatch.GetTimestamp() - startTimestamp) / (double)Stopwatch.Frequency;
        return (float)Math.Clamp(elapsed / EntranceDurationSeconds, 0d, 1d);
    }

    /// <summary>
    /// A null config gives defaults: date and progress bar on, GPS and file name off, glass and
    /// drop shadow on, opacity 0.6 and no entrance effect. Otherwise, non-finite opacity becomes
    /// 0.6 and other values are clamped to 0 through 1. A blank path becomes null, an undefined
    /// position becomes bottom-right and the size scale is clamped to the OsdConfig range. The
    /// entrance effect is copied unchanged.
    /// </summary>
    private static OsdSnapshot SnapshotFrom(OsdConfig? config)
    {
        if (config is null)
        {
            return new OsdSnapshot(
                ShowDate: true,
                ShowGps: false,
                ShowFileName: false,
                ShowProgressBar: true,
                WatermarkImagePath: null,
                ShowProductWatermark: false,
                WatermarkPosition: WatermarkPosition.BottomRight,
                WatermarkSizeScale: OsdConfig.DefaultWatermarkSizeScale,
                WatermarkOpacity: 0.6f,
                EnableGlassEffect: true,
                EnableDropShadow: true,
                ExifEntranceEffect: ExifEntranceEffect.None);
        }

        float opacity = float.IsFinite(config.WatermarkOpacity)
            ? Math.Clamp(config.WatermarkOpacity, 0f, 1f)
            : 0.6f;

        string? watermarkPath = string.IsNullOrWhiteSpace(config.WatermarkImagePath)
            ? null
            : config.WatermarkImagePath.Trim();

        WatermarkPosition watermarkPosition = Enum.IsDefined(config.WatermarkPosition)
            ? config.WatermarkPosition
            : WatermarkPosition.BottomRight;

        float watermarkSizeScale = float.IsFinite(config.WatermarkSizeScale)
            ? Math.Clamp(config.WatermarkSizeScale, OsdConfig.MinWatermarkSizeScale, OsdConfig.MaxWatermarkSizeScale)
            : OsdConfig.DefaultWatermarkSizeScale;

        return new OsdSnapshot(
            config.ShowDate,
            config.ShowGps,
            config.ShowFileName,
            config.ShowProgressBar,
            watermarkPath,
            config.ShowProductWatermark,
            watermarkPosition,
            watermarkSizeScale,
            opacity,
            config.EnableGlassEffect,
            config.EnableDropShadow,
            config.ExifEntranceEffect);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
    }

    /// <summary>
    /// Only the first call releases anything; later calls see the flag already set and return.
    /// After it, setters throw and Render returns without drawing.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        ReleaseAllResources();
        if (_ownsImageLoader)
        {
            (_imageLoader as IDisposable)?.Dispose();
        }
    }
}
