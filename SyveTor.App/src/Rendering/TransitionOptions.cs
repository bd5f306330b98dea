using System;
using System.Collections.Generic;
using System.Linq;
using SyveTor.Core.Config.Models;

namespace SyveTor.App.Rendering;

/// <summary>
/// 过渡配置选项
/// </summary>
public sealed record TransitionOptions
{
    /// <summary>
    /// 是否启用随机停留时长
    /// </summary>
    public bool UseRandomStayDuration { get; init; }

    /// <summary>
    /// 是否启用停留期间缓慢运镜
    /// </summary>
    public bool EnableKenBurnsMotion { get; init; }

    /// <summary>
    /// 运镜模式
    /// </summary>
    public KenBurnsMotionMode KenBurnsMode { get; init; }

    /// <summary>
    /// 运镜强度
    /// </summary>
    public double KenBurnsIntensity { get; init; } = ScreenConfig.DefaultKenBurnsIntensity;

    /// <summary>
    /// 固定停留时长（秒）
    /// </summary>
    public double StayDurationSeconds { get; init; } = ScreenConfig.DefaultStayDurationSeconds;

    /// <summary>
    /// 最小停留时长（秒）
    /// </summary>
    public double StayDurationMinSeconds { get; init; } = 8.0;

    /// <summary>
    /// 最大停留时长（秒）
    /// </summary>
    public double StayDurationMaxSeconds { get; init; } = 20.0;

    /// <summary>
    /// 过渡方式
    /// </summary>
    public TransitionType TransitionType { get; init; }

    /// <summary>
    /// 过渡时长（秒）
    /// </summary>
    public double TransitionDurationSeconds { get; init; } = ScreenConfig.DefaultTransitionDurationSeconds;

    /// <summary>
    /// 缓动类型
    /// </summary>
    public EasingType EasingType { get; init; } = EasingType.OutCubic;

    /// <summary>
    /// 按过渡方式独立保存的高级参数配置。
    /// </summary>
    public IReadOnlyDictionary<TransitionType, TransitionTuningProfile> TransitionProfiles { get; init; } = new Dictionary<TransitionType, TransitionTuningProfile>();

    /// <summary>
    /// 画面显示模式
    /// </summary>
    public GalleryDisplayMode DisplayMode { get; init; }

    /// <summary>
    /// 图片缩放模式。
    /// </summary>
    public ScaleMode ScaleMode { get; init; }

    /// <summary>
    /// 留白显示模式的背景处理。
    /// </summary>
    public ContainBackgroundMode ContainBackground { get; init; }

    /// <summary>
    /// 渲染节拍内的后期素材快照。
    /// </summary>
    public PostEffectFrameSettings PostEffects { get; init; } = PostEffectFrameSettings.Default;

    /// <summary>
    /// Builds the options for one screen from its ScreenConfig.
    /// </summary>
    public static TransitionOptions FromScreenConfig(ScreenConfig config)
    {
        // A null config throws ArgumentNullException before any field is read.
        ArgumentNullException.ThrowIfNull(config);

        // A null or empty profile map gets a freshly built default set, so TransitionProfiles is
        // never left empty. A non-empty map is rebuilt entry by entry through Clone, and a null
        // entry becomes a new default TransitionTuningProfile. The top-level duration is handed to
        // the defaults only when HasLegacyTransitionDurationOverride accepts it. Easing is handed
        // over only when it is not OutCubic.
        var transitionProfiles = config.TransitionProfiles is { Count: > 0 }
            ? config.TransitionProfiles.ToDictionary(pair => pair.Key, pair => pair.Value?.Clone() ?? new TransitionTuningProfile())
            : ScreenConfig.CreateDefaultTransitionProfiles(
                ScreenConfig.HasLegacyTransitionDurationOverride(config.TransitionDurationSeconds)
                    ? config.TransitionDurationSeconds
                    : null,
                config.EasingType == EasingType.OutCubic
                    ? null
                    : config.EasingType);

        // The top-level duration and easing are set here even when per-type profiles came from the
        // config.
        return new TransitionOptions
        {
            UseRandomStayDuration = config.UseRandomStayDuration,
            EnableKenBurnsMotion = config.EnableKenBurnsMotion,
            KenBurnsMode = config.KenBurnsMode,
            KenBurnsIntensity = config.KenBurnsIntensity,
            StayDurationSeconds = config.StayDurationSeconds,
            StayDurationMinSeconds = config.StayDurationMinSeconds,
            StayDurationMaxSeconds = config.StayDurationMaxSeconds,
            TransitionType = config.TransitionType,
            TransitionDurationSeconds = config.TransitionDurationSeconds,
            EasingType = config.EasingType,
            TransitionProfiles = transitionProfiles,
            DisplayMode = config.DisplayMode,
            ScaleMode = config.ScaleMode,
            ContainBackground = config.ContainBackground,
            PostEffects = PostEffectFrameSettings.FromConfig(config.PostEffects, 0f, 0f)
        };
    }
}
