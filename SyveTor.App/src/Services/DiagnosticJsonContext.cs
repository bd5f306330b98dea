using System.Text.Json.Serialization;

namespace SyveTor.App.Services;

/// <summary>
/// Source-generated JSON metadata for diagnostics snapshots. Avoids
/// reflection-based serialization at runtime so trimming stays viable.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(DiagnosticRuntimeSnapshot))]
[JsonSerializable(typeof(DiagnosticGpuSnapshot))]
[JsonSerializable(typeof(DiagnosticDisplaysSnapshot))]
[JsonSerializable(typeof(DiagnosticDisplayItem))]
internal sealed partial class DiagnosticJsonContext : JsonSerializerContext;
