using System;

namespace SyveTor.App.Rendering;

/// <summary>
/// 一次渲染节拍结束后的过渡状态。
/// </summary>
public readonly record struct TransitionTickResult(
    SlidePlaybackPhase Phase,
    bool NeedsRender,
    bool StayExpired,
    bool TransitionCompleted,
    TimeSpan NextWakeDelay);
