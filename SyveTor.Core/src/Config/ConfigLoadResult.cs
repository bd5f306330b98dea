using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Config;

/// <summary>
/// The loaded configuration and how it was obtained. Config is the same instance as
/// <see cref="ConfigManager.Current"/> after the load.
/// </summary>
public sealed record ConfigLoadResult(AppConfig Config, ConfigLoadStatus Status);
