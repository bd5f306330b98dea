namespace SyveTor.Core.Config;

/// <summary>
/// Outcome of loading the configuration file.
/// </summary>
public enum ConfigLoadStatus
{
    Loaded = 0,
    CreatedDefault = 1,
    Migrated = 2,
    RecoveredFromBackup = 3,
    ResetFromCorrupt = 4,
}
