using System.Text.Json.Serialization;

namespace SyveTor.Core.Config.Models;

/// <summary>
/// 背景音乐播放顺序。
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<MusicPlayOrder>))]
public enum MusicPlayOrder
{
    /// <summary>顺序播放。</summary>
    Sequential = 0,

    /// <summary>随机播放。</summary>
    Shuffle = 1,

    /// <summary>单曲循环。</summary>
    RepeatOne = 2,
}
