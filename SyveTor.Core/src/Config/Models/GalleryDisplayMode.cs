using System.Text.Json.Serialization;

namespace SyveTor.Core.Config.Models;

/// <summary>幻灯片画廊的展示形式（对标 Rondo 3D）。</summary>
[JsonConverter(typeof(JsonStringEnumConverter<GalleryDisplayMode>))]
public enum GalleryDisplayMode
{
    /// <summary>平面 Ken Burns 轮播（v0.1 默认）。</summary>
    Standard2D = 0,

    /// <summary>中央大图 + 左右 3D 透视倒影（参照 Rondo 3D Cover Flow）。</summary>
    CoverFlow3D = 1,

    /// <summary>电影屏 3D 照片墙（参照 Rondo 3D 电影片尾效果）。</summary>
    PhotoWall3D = 2,
}
