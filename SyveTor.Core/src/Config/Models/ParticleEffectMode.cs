using System.Text.Json.Serialization;

namespace SyveTor.Core.Config.Models;

/// <summary>
/// 氛围粒子特效类型。
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ParticleEffectMode>))]
public enum ParticleEffectMode
{
    /// <summary>不渲染粒子（预设值，兼容早期版本）。</summary>
    None = 0,

    /// <summary>尘埃光斑——暖黄色光点缓慢悬浮飘动。</summary>
    DustMotes = 1,

    /// <summary>焦外光斑——多个半透明大光球漂浮闪烁。</summary>
    BokehOrbs = 2,

    /// <summary>飘雪效果——白色雪花缓缓飘落（预留）。</summary>
    Snowfall = 3,
}
