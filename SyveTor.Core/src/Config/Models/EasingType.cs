using System.Text.Json.Serialization;

namespace SyveTor.Core.Config.Models;

/// <summary>
/// 缓动曲线枚举。用于控制照片在 Ken Burns 缓流期间的运动节奏。
/// Out 家族对应 CSS / WPF / Direct2D 同名曲线；Linear 表示匀速直线插值。
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<EasingType>))]
public enum EasingType
{
    /// <summary>线性插值，匀速运动。</summary>
    Linear = 0,

    /// <summary>二次缓出：起步快、末段缓，适合日常慢速巡游（默认）。</summary>
    OutQuad = 1,

    /// <summary>三次缓出：比 <see cref="OutQuad"/> 更明显的"刹停"感，适合开场或结尾让图片"停稳"。</summary>
    OutCubic = 2,

    /// <summary>指数缓出：起步动作明显、末段几乎静止，最符合"稳稳停下"的视觉预期。</summary>
    OutExpo = 3,

    /// <summary>回弹缓出：末段略微越过终点后回落。</summary>
    OutBack = 4,

    /// <summary>弹性缓出：末段带衰减振荡。</summary>
    OutElastic = 5,
}
