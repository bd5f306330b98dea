using System.Text.Json.Nodes;

namespace SyveTor.Core.Config;

/// <summary>
/// A single schema step that upgrades the raw configuration JSON from one version to the next.
/// </summary>
public interface IConfigMigration
{
    int FromVersion { get; }

    int ToVersion { get; }

    /// <summary>
    /// Edits rootNode in place; nothing is returned.
    /// </summary>
    void Migrate(JsonObject rootNode);
}
