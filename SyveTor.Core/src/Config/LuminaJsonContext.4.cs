using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;
using SyveTor.Core.Styles;
using SyveTor.Core.Updates;
using System.Text.Json.Serialization;

namespace SyveTor.Core.Config;

/// <summary>
/// System.Text.Json source-generated context for all config models.
/// Required for AOT-compatible serialization.
/// Every type passed to JsonSerializer.Serialize/Deserialize MUST have a
/// <see cref="JsonSerializableAttribute"/> declaration here.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true)]
// AppConfig
[JsonSerializable(typeof(AppConfig))]
// GlobalConfig (top-level)
[JsonSerializable(typeof(GlobalConfig))]
[JsonSerializable(typeof(BackgroundMusicConfig))]
[JsonSerializable(typeof(OnlineGalleryGlobalConfig))]
// ScreenConfig (top-level)
[JsonSerializable(typeof(ScreenConfig))]
// Nested types used within ScreenConfig
[JsonSerializable(typeof(FolderSource))]
[JsonSerializable(typeof(OnlineGallerySourceConfig))]
[JsonSerializable(typeof(TransitionTuningProfile))]
[JsonSerializable(typeof(OsdConfig))]
[JsonSerializable(typeof(PostEffectConfig))]
[JsonSerializable(typeof(ColorStyleRecipe))]
[JsonSerializable(typeof(ColorStylePack))]
[JsonSerializable(typeof(LicensePayload))]
[JsonSerializable(typeof(LicenseEnvelope))]
[JsonSerializable(typeof(OnlineActivationRequest))]
[JsonSerializable(typeof(OnlineActivationResponse))]
[JsonSerializable(typeof(OnlineDeactivationRequest))]
[JsonSerializable(typeof(OnlineDeactivationResponse))]
[JsonSerializable(typeof(TrialRecord))]
[JsonSerializable(typeof(UpdateManifest))]
public sealed partial class LuminaJsonContext : JsonSerializerContext;
