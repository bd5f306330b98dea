using System.Text.Json.Serialization;

namespace SyveTor.Core.Config.Models;

/// <summary>
/// Ken Burns 运镜方向枚举。决定照片在缓流期间的缩放趋势。
/// 枚举值持久化为字符串；UI 层面显示"中文 + 英文"双语（见 <see cref="Ui.Localization.LocalizationService"/>）。
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<KenBurnsMotionMode>))]
public enum KenBurnsMotionMode
{
    /// <summary>
    /// 逐渐变大：从当前统一起始比例缩至明确结束比例。
    /// </summary>
    ZoomIn = 0,

    /// <summary>
    /// 逐渐变小：从当前统一起始比例放至明确结束比例（默认）。
    /// </summary>
    ZoomOut = 1,

    /// <summary>
    /// 随机：与静止照片相同的统一起始比例，结束比例在两个方向之间随机采样。
    /// </summary>
    Random = 2,
}
