using System.Text.Json.Serialization;

namespace SyveTor.Core.Config.Models;

/// <summary>
/// 全局外观模式：随系统 / 强制浅色 / 强制深色。
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AppTheme>))]
public enum AppTheme
{
    /// <summary>跟随 Windows 当前 Light/Dark（默认）。</summary>
    System = 0,

    /// <summary>强制浅色。</summary>
    Light = 1,

    /// <summary>强制深色。</summary>
    Dark = 2,
}
