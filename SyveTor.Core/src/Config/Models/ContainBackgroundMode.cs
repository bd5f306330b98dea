using System.Text.Json.Serialization;

namespace SyveTor.Core.Config.Models;

/// <summary>
/// Contain 模式下，图片周围留白区域的背景表现。
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ContainBackgroundMode>))]
public enum ContainBackgroundMode
{
    /// <summary>纯黑背景。</summary>
    Black = 0,

    /// <summary>高斯模糊毛玻璃背景。</summary>
    BlurredGlass = 1,
}
