using System.Text.Json.Serialization;

namespace SyveTor.Core.Config.Models;

/// <summary>
/// 照片播放顺序枚举。
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<PlayOrder>))]
public enum PlayOrder
{
    /// <summary>顺序播放（按原始列表顺序）。</summary>
    Sequential = 0,

    /// <summary>逆序播放（与 <see cref="Sequential"/> 对称）。</summary>
    Reverse = 1,

    /// <summary>乱序播放（加密 RNG Fisher-Yates 后播放）。</summary>
    Shuffle = 2,
}
