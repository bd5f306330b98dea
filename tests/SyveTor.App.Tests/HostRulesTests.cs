/*
 * Checks the static rules AppRuntimeHost uses to decide whether a screen's photo pipeline runs,
 * and the licence-based downgrade that turns a saved screen config into the one used for playback.
 * Pipeline rules are tested per source mode against folders and online sources. The downgrade is
 * reached through reflection on an uninitialized host, and it must work on a copy, leaving the
 * source config unchanged.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using SyveTor.App.Core;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;
using SyveTor.Core.Styles;
using Xunit;

namespace SyveTor.App.Tests;

public sealed class HostRulesTests : IDisposable
{
    /// <summary>
    /// An absolute path, because relative folder paths are not counted as valid sources.
    /// </summary>
    private static readonly string ValidFolder = Path.Combine(Path.GetTempPath(), "photos");

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "syvetor-host-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    /// <summary>
    /// Builds a screen with at most one folder and one default online source, so each case varies
    /// only the mode, the sources and the enabled flag.
    /// </summary>
    private static ScreenConfig Screen(ScreenPhotoSourceMode mode, string? folder, bool online, bool enabled = true) => new()
    {
        Enabled = enabled,
        SourceMode = mode,
        Folders = folder is null ? [] : [new FolderSource { Path = folder }],
        OnlineSources = online ? [new OnlineGallerySourceConfig()] : [],
    };

    /// <summary>
    /// LocalOnly needs a folder, OnlineSingle needs an online source, and Mixed accepts either one
    /// but fails with neither.
    /// </summary>
    [Theory]
    [InlineData(ScreenPhotoSourceMode.LocalOnly, true, false, true)]
    [InlineData(ScreenPhotoSourceMode.LocalOnly, false, true, false)]
    [InlineData(ScreenPhotoSourceMode.OnlineSingle, false, true, true)]
    [InlineData(ScreenPhotoSourceMode.OnlineSingle, true, false, false)]
    [InlineData(ScreenPhotoSourceMode.Mixed, true, false, true)]
    [InlineData(ScreenPhotoSourceMode.Mixed, false, true, true)]
    [InlineData(ScreenPhotoSourceMode.Mixed, false, false, false)]
    public void ShouldRunPipeline_NeedsTheSourcesOfItsMode(ScreenPhotoSourceMode mode, bool folder, bool online, bool expected)
    {
        Assert.Equal(expected, AppRuntimeHost.ShouldRunPipeline(Screen(mode, folder ? ValidFolder : null, online)));
        // The same expectations hold with the screen disabled, so HasValidSourcesForMode looks
        // only at sources, while ShouldRunPipeline also checks Enabled.
        Assert.Equal(expected, AppRuntimeHost.HasValidSourcesForMode(Screen(mode, folder ? ValidFolder : null, online, enabled: false)));
    }

    [Fact]
    public void ShouldRunPipeline_DisabledScreen_DoesNotRun()
    {
        Assert.False(AppRuntimeHost.ShouldRunPipeline(Screen(ScreenPhotoSourceMode.Mixed, ValidFolder, online: true, enabled: false)));
    }

    [Fact]
    public void HasValidPhotoFolders_SkipsDisabledBlankAndRelativeFolders()
    {
        // Neither the relative path, the blank path nor the disabled folder counts, so only the
        // absolute enabled folder added afterwards makes the check pass.
        var screen = Screen(ScreenPhotoSourceMode.LocalOnly, "relative/photos", online: false);
        screen.Folders.Add(new FolderSource { Path = " " });
        screen.Folders.Add(new FolderSource { Path = ValidFolder, IsEnabled = false });
        Assert.False(AppRuntimeHost.HasValidPhotoFolders(screen));

        screen.Folders.Add(new FolderSource { Path = ValidFolder });
        Assert.True(AppRuntimeHost.HasValidPhotoFolders(screen));
    }

    [Fact]
    public void HasValidOnlineSources_IgnoresNullAndDisabledEntries()
    {
        var screen = Screen(ScreenPhotoSourceMode.OnlineSingle, null, online: false);
        // A null entry must be skipped, not throw, and the disabled entry does not count.
        screen.OnlineSources = [null!, new OnlineGallerySourceConfig { IsEnabled = false }];

        Assert.False(AppRuntimeHost.HasValidOnlineSources(screen));
    }

    /// <summary>Pro settings on every gated field, with a locked provider first and two open ones after it.</summary>
    private static ScreenConfig ProScreen()
    {
        var screen = Screen(ScreenPhotoSourceMode.Mixed, ValidFolder, online: false);
        screen.TransitionType = TransitionType.PushUp;
        screen.DisplayMode = GalleryDisplayMode.CoverFlow3D;
        screen.ContainBackground = ContainBackgroundMode.BlurredGlass;
        screen.PostEffects.VignetteStrength = 0.5f;
        screen.PostEffects.FilmGrainStrength = 0.5f;
        screen.PostEffects.ParticleMode = ParticleEffectMode.Snowfall;
        screen.PostEffects.LutPreset = ColorLutPreset.CustomCube;
        screen.PostEffects.CustomLutPath = Path.Combine(ValidFolder, "look.cube");
        screen.OnlineSources =
        [
            new OnlineGallerySourceConfig { ProviderKind = OnlineGalleryProviderKind.Unsplash, Query = "sea" },
            new OnlineGallerySourceConfig { ProviderKind = OnlineGalleryProviderKind.MetropolitanMuseum, Query = "sea" },
            new OnlineGallerySourceConfig { ProviderKind = OnlineGalleryProviderKind.ClevelandMuseumOfArt },
        ];
        return screen;
    }

    /// <summary>
    /// BuildEffectivePlaybackConfig is a private instance method of a WPF class: it is reached on an
    /// uninitialized host holding only the licence manager and the style store it reads.
    /// </summary>
    private ScreenConfig BuildEffective(LicenseManager license, ScreenConfig source)
    {
        // GetUninitializedObject runs no constructor, so no WPF setup happens. The fields and the
        // method are looked up by name, so renaming any of them makes these lookups return null.
        var host = RuntimeHelpers.GetUninitializedObject(typeof(AppRuntimeHost));
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        typeof(AppRuntimeHost).GetField("_licenseManager", Private)!.SetValue(host, license);
        // The style store file sits in the per-test folder, which Dispose deletes.
        typeof(AppRuntimeHost).GetField("_userStyleStore", Private)!.SetValue(host, new UserStyleStore(Path.Combine(_folder, "styles.json")));
        return (ScreenConfig)typeof(AppRuntimeHost).GetMethod("BuildEffectivePlaybackConfig", Private)!.Invoke(host, [source])!;
    }

    /// <summary>
    /// A free licence with no store and no online activation, keeping its state in the per-test
    /// folder.
    /// </summary>
    private LicenseManager FreeLicense() =>
        new(new StaticMachineFingerprintProvider("host-tests"), NullStoreLicenseProvider.Instance, NullOnlineActivationClient.Instance, _folder);

    [Fact]
    public void EffectivePlaybackConfig_Free_DowngradesEveryProSettingOnACopy()
    {
        using var license = FreeLicense();
        var source = ProScreen();

        var effective = BuildEffective(license, source);

        // On free, the watermark is forced on and every gated setting falls back to its basic
        // value: cross-fade, no Ken Burns motion, flat 2D, black background, no vignette, grain,
        // particles or LUT.
        Assert.True(effective.Osd.ShowProductWatermark);
        Assert.Equal(TransitionType.CrossFade, effective.TransitionType);
        Assert.False(effective.EnableKenBurnsMotion);
        Assert.Equal(GalleryDisplayMode.Standard2D, effective.DisplayMode);
        Assert.Equal(ContainBackgroundMode.Black, effective.ContainBackground);
        Assert.Equal(0f, effective.PostEffects.VignetteStrength);
        Assert.Equal(0f, effective.PostEffects.FilmGrainStrength);
        Assert.Equal(ParticleEffectMode.None, effective.PostEffects.ParticleMode);
        Assert.Equal(ColorLutPreset.None, effective.PostEffects.LutPreset);
        Assert.Null(effective.PostEffects.CustomLutPath);
        // Mixed becomes LocalOnly, and of the three online sources only one is kept, with its
        // query cleared.
        Assert.Equal(ScreenPhotoSourceMode.LocalOnly, effective.SourceMode);
        var kept = Assert.Single(effective.OnlineSources);
        Assert.Equal(OnlineGalleryProviderKind.MetropolitanMuseum, kept.ProviderKind);
        Assert.Null(kept.Query);

        // The saved config keeps what the user chose.
        Assert.Equal(ScreenPhotoSourceMode.Mixed, source.SourceMode);
        Assert.Equal(ColorLutPreset.CustomCube, source.PostEffects.LutPreset);
        Assert.Equal("sea", source.OnlineSources[1].Query);
    }

    [Fact]
    public void EffectivePlaybackConfig_ProTrial_KeepsTheChosenSettings()
    {
        using var license = FreeLicense();
        // StartProTrial returns a state that already reports Pro, so the effective config below is
        // built under the trial.
        Assert.True(license.StartProTrial().IsPro);

        var effective = BuildEffective(license, ProScreen());

        // Under Pro the watermark is off and every chosen value passes through, including all
        // three sources and the first source's query.
        Assert.False(effective.Osd.ShowProductWatermark);
        Assert.Equal(GalleryDisplayMode.CoverFlow3D, effective.DisplayMode);
        Assert.Equal(ContainBackgroundMode.BlurredGlass, effective.ContainBackground);
        Assert.Equal(ColorLutPreset.CustomCube, effective.PostEffects.LutPreset);
        Assert.NotNull(effective.PostEffects.CustomLutPath);
        Assert.Equal(ScreenPhotoSourceMode.Mixed, effective.SourceMode);
        Assert.Equal(3, effective.OnlineSources.Count);
        Assert.Equal("sea", effective.OnlineSources[0].Query);
    }
}
