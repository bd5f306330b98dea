using System.Text.Json.Serialization;

namespace SyveTor.Core.Config.Models;

/// <summary>定格期的缩放模式。与 <see cref="KenBurnsMotionMode"/>（运镜方向）正交组合。</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ScaleMode>))]
public enum ScaleMode
{
    /// <summary>
    /// Cover（裁剪填满）：等比缩放至完全填满越范围矩形，溢出部分居中裁剪。
    /// 默认模式，等同于 v0.1 的运镜行为。🚀 传统照片浏览模式。
    /// </summary>
    Cover = 0,

    /// <summary>
    /// Contain（等比完整显示）：保证整张图完整落在范围矩形内，有留白区。
    /// 背景留白由 <see cref="SlideshowConfig.ContainBackground"/> 控制（黑 / 模糊）。
    /// </summary>
    Contain = 1,
}
