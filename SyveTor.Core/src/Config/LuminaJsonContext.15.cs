using System.Text.Json.Serialization;
using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Config;

/// <summary>
/// Source-generated JSON context. Drives both serialization and
/// deserialization without any reflection at runtime.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented             = true,
    PropertyNamingPolicy      = JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true,
    ReadCommentHandling       = System.Text.Json.JsonCommentHandling.Skip,
    AllowTrailingCommas       = true)]
[JsonSerializable(typeof(AppConfig))]
[JsonSerializable(typeof(GlobalConfig))]
[JsonSerializable(typeof(BackgroundMusicConfig))]
[JsonSerializable(typeof(OnlineGalleryGlobalConfig))]
[JsonSerializable(typeof(ScreenConfig))]
[JsonSerializable(typeof(FolderSource))]
[JsonSerializable(typeof(OnlineGallerySourceConfig))]
[JsonSerializable(typeof(TransitionTuningProfile))]
[JsonSerializable(typeof(SyveTor.Core.Styles.ColorStyleRecipe))]
[JsonSerializable(typeof(SyveTor.Core.Styles.ColorStylePack))]
[JsonSerializable(typeof(SyveTor.Core.Config.Models.OsdConfig))]
[JsonSerializable(typeof(SyveTor.Core.Config.Models.PostEffectConfig))]
[JsonSerializable(typeof(Licensing.LicensePayload))]
[JsonSerializable(typeof(Licensing.LicenseEnvelope))]
[JsonSerializable(typeof(Licensing.OnlineActivationRequest))]
[JsonSerializable(typeof(Licensing.OnlineActivationResponse))]
[JsonSerializable(typeof(Licensing.OnlineDeactivationRequest))]
[JsonSerializable(typeof(Licensing.OnlineDeactivationResponse))]
[JsonSerializable(typeof(Licensing.TrialRecord))]
[JsonSerializable(typeof(Updates.UpdateManifest))]
public sealed partial class LuminaJsonContext : JsonSerializerContext { }
