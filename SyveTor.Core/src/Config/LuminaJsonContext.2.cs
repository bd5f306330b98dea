using System.Text.Json;
using System.Text.Json.Serialization;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;
using SyveTor.Core.Styles;
using SyveTor.Core.Updates;

namespace SyveTor.Core.Config;

[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true)]
[JsonSerializable(typeof(AppConfig))]
[JsonSerializable(typeof(GlobalConfig))]
[JsonSerializable(typeof(BackgroundMusicConfig))]
[JsonSerializable(typeof(OnlineGalleryGlobalConfig))]
[JsonSerializable(typeof(ScreenConfig))]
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
