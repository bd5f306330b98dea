using System.Text.Json.Serialization;

namespace SyveTor.Core.Config.Models;

/// <summary>
/// 图片方向匹配策略。
/// <list type="bullet">
///   <item><description><see cref="AutoMatch"/>：屏幕为横向(宽≥高)时只选横向（宽≥高）
///     图片，竖屏(高&gt;宽)时只选竖向（高&gt;宽）图片，类似 Rondo 智能匹配；若无对应方向
///     图片则按"混合"处理。</description></item>
///   <item><description><see cref="Any"/>：横向竖向混合；按当前缓动组合偏好（横向片段生成
///     横向位移、竖向片段生成竖向位移）。</description></item>
/// </list>
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<OrientationMatchMode>))]
public enum OrientationMatchMode
{
    /// <summary>按 WxH 自动匹配方向（默认）。</summary>
    AutoMatch = 0,

    /// <summary>横向竖向混合。</summary>
    Any = 1,
}
