using System.Text.Json.Serialization;

namespace SyveTor.Core.Config.Models;

/// <summary>
/// 转场效果枚举。所有转场单向推/擦，斯塔克/Rondo 主流做法。
/// 选取顺序在 UI 呈现上对称（PushUp/Down/Left/Right 即对标 Rondo 四方向）。
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<TransitionType>))]
public enum TransitionType
{
    /// <summary>纯交叉淡化（不依赖 Pixel Shader）。</summary>
    CrossFade = 0,

    /// <summary>推入（从下而上覆盖）。</summary>
    PushUp = 1,

    /// <summary>推入（从上而下覆盖）。</summary>
    PushDown = 2,

    /// <summary>推入（从右而左覆盖）。</summary>
    PushLeft = 3,

    /// <summary>推入（从左而右覆盖）。</summary>
    PushRight = 4,

    /// <summary>推入（上下左右随机）。</summary>
    PushRandom = 5,

    /// <summary>覆盖（从下而上滑入新图 + 旧图同步上滑淡出）。</summary>
    OverUp = 6,

    /// <summary>覆盖（从上而下滑入新图 + 旧图同步下滑淡出）。</summary>
    OverDown = 7,

    /// <summary>覆盖（从右而左滑入新图 + 旧图同步右滑淡出）。</summary>
    OverLeft = 8,

    /// <summary>覆盖（从左而右滑入新图 + 旧图同步左滑淡出）。</summary>
    OverRight = 9,

    /// <summary>覆盖（二维随机方向，下/上/右/左）。</summary>
    OverRandom = 10,

    /// <summary>覆盖（新图中心向外放大显示，旧图不动）。缩放进入。</summary>
    ZoomIn = 11,

    /// <summary>覆盖（新图缩至中心，旧图不动）。缩放离开。</summary>
    ZoomOut = 12,

    /// <summary>擦出（蒙版自下而上擦除）。</summary>
    WipeUp = 13,

    /// <summary>擦出（蒙版自上而下擦除）。</summary>
    WipeDown = 14,

    /// <summary>擦出（蒙版自右而左擦除）。</summary>
    WipeLeft = 15,

    /// <summary>擦出（蒙版自左而右擦除）。</summary>
    WipeRight = 16,

    /// <summary>擦出（上下左右浪花蒙版随机）。</summary>
    WipeRandom = 17,

    /// <summary>胶片烧灼（火焰/灰烬蒙版 + 烧焦余辉）。</summary>
    FilmBurn = 18,

    /// <summary>3D 真翻转（旧图绕 Y 轴 0→90° 翻走，新图 90→0° 翻入，背面不显示新图）。</summary>
    Flip3D = 19,

    /// <summary>3D 立方体轮转（旧图绕 Y 轴立方体 4 面轮转，新图展开为下一面）。</summary>
    Cube3D = 20,

    /// <summary>光漏（中央闪光扩散模糊）。</summary>
    LightLeak = 21,

    /// <summary>摄影机快门（垂直栅条开闭）。</summary>
    CameraShutter = 22,

    /// <summary>鞭摇（方向水平短暂过渡，背景运动模糊）。</summary>
    WhipPan = 23,

    /// <summary>光学变焦（放大 + bokeh 径向模糊）。</summary>
    OpticalZoom = 24,

    /// <summary>水波纹（水面径向震荡）。</summary>
    Ripple = 25,

    /// <summary>像素溶解（2 像素方块噪波消失/出现）。</summary>
    PixelDissolve = 26,

    /// <summary>分子玻璃（子级喷嘴射出分子移动）。</summary>
    GlassRefraction = 27,

    /// <summary>故障效果（数字 glitch：错乱分离 + 闪白闪黑错切）。</summary>
    Glitch = 28,

    /// <summary>随机转场（每次重新抽取一种具体转场使用）。</summary>
    Random = 29,
}
