using System.Text.Json.Serialization;

namespace SyveTor.Core.Config.Models;

/// <summary>
/// 调色 LUT 预设。
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ColorLutPreset>))]
public enum ColorLutPreset
{
    /// <summary>不调色。</summary>
    None = 0,

    /// <summary>
    /// Stored by member name, so renaming a member makes saved values fail to deserialize.
    /// </summary>
    CinematicTealOrange = 1,

    WarmVintage = 2,

    SoftMatte = 3,

    NoirMono = 4,

    /// <summary>自定义 .cube 文件。</summary>
    CustomCube = 5,

    StyleRecipe = 6,
}
