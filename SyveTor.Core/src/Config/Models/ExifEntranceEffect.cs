using System.Text.Json.Serialization;

namespace SyveTor.Core.Config.Models;

/// <summary>
/// EXIF 是否随图片入场做动画（独立于默认停留期的 <see cref="ExifOverlayConfig.StyleId"/>）。
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ExifEntranceEffect>))]
public enum ExifEntranceEffect
{
    /// <summary>无额外入场效果（兼容 v0.1 行为）。</summary>
    None = 0,

    /// <summary>先模糊后清晰，与照片入场节奏一致。</summary>
    BlurReveal = 1,

    /// <summary>Pro 解码揭示：保持 Frosted Glass 不变，将参数文稿从模糊逐步显形为清晰文字。</summary>
    DecodeReveal = 2,
}
