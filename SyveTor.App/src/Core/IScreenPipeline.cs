using System;
using System.Collections.Generic;
using SyveTor.App.Rendering;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Display;

namespace SyveTor.App.Core;

#nullable enable

/// <summary>
/// Framework-agnostic factory abstraction for creating screen pipelines.
/// </summary>
public interface IScreenPipelineFactory : IDisposable
{
    IScreenPipeline CreatePipeline(
        ScreenInfo screen,
        ScreenConfig screenConfig,
        GlobalConfig globalConfig,
        ScreenPipelineCallbacks callbacks);

    void UpdateVramBudgetMb(int budgetMb);

    /// <summary>
    /// The empty add and remove drop every handler, so unless a factory overrides this event,
    /// subscribing is harmless and the event is never raised.
    /// </summary>
    event EventHandler<DeviceLostEventArgs>? DeviceLost
    {
        add { }
        remove { }
    }

    event EventHandler<GpuDeviceRecoveryEventArgs>? DeviceRecovered
    {
        add { }
        remove { }
    }

    /// <summary>
    /// By default the device is always reported healthy.
    /// </summary>
    bool CheckDeviceHealth() => true;

    /// <summary>
    /// By default recovery always reports failure and leaves the pipelines untouched.
    /// </summary>
    bool TryRecoverDevice(IReadOnlyList<IScreenPipeline> activePipelines) => false;

    GraphicsAdapterInfo? GetGraphicsAdapterInfo() => null;

    TextureCacheStats? GetTextureCacheStats() => null;
}

/// <summary>
/// Framework-agnostic screen pipeline interface.
/// Manages one Direct2D window and its associated renderer.
/// </summary>
public interface IScreenPipeline : IGpuRecoverableTarget, IDisposable
{
    ScreenInfo Screen { get; }
    IScreenPlaybackTarget PlaybackTarget { get; }
    SlideSessionController Session { get; }

    void ApplyScreenBounds(ScreenInfo updatedScreen);
    void ApplyConfigChange(
        ScreenConfig updatedConfig,
        ViewModels.ScreenConfigChangeKind changeKind);
    void ApplyGlobalPerformance(int maxDecodeDimension);

    /// <summary>
    /// Toggle the per-screen online attribution overlay visibility.
    /// </summary>
    /// <param name="show">Whether to render the attribution text (subject to master toggle).</param>
    void ApplyOnlineAttributionVisibility(bool show)
    {
    }

    /// <summary>
    /// These explicit defaults do nothing and are callable only through an IGpuRecoverableTarget
    /// reference, so pipelines without GPU resources need no reset code.
    /// </summary>
    void IGpuRecoverableTarget.DetachForDeviceReset()
    {
    }

    void IGpuRecoverableTarget.ResetForNewDevice(D3D11Device newDevice)
    {
    }

    void IGpuRecoverableTarget.ReattachAfterDeviceReset()
    {
    }
}

/// <summary>
/// Callbacks that a screen pipeline uses to notify its host about events.
/// </summary>
public sealed record ScreenPipelineCallbacks(
    Action OnDisplaySettingsChanged,
    Action<string> OnCloseScreenRequested,
    Action OnPlayPauseRequested,
    Action OnScreensaverInputDetected,
    Action? OnDeviceLost = null,
    Action<HotKeyAction>? OnLocalShortcutTriggered = null);
