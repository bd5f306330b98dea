using System.Text.Json.Serialization.Metadata;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;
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
[JsonSerializable(typeof(SyveTor.Core.Styles.ColorStyleRecipe))]
[JsonSerializable(typeof(SyveTor.Core.Styles.ColorStylePack))]
[JsonSerializable(typeof(SyveTor.Core.Licensing.LicensePayload))]
[JsonSerializable(typeof(SyveTor.Core.Licensing.LicenseEnvelope))]
[JsonSerializable(typeof(SyveTor.Core.Licensing.OnlineActivationRequest))]
[JsonSerializable(typeof(SyveTor.Core.Licensing.OnlineActivationResponse))]
[JsonSerializable(typeof(SyveTor.Core.Licensing.OnlineDeactivationRequest))]
[JsonSerializable(typeof(SyveTor.Core.Licensing.OnlineDeactivationResponse))]
[JsonSerializable(typeof(SyveTor.Core.Licensing.TrialRecord))]
[JsonSerializable(typeof(SyveTor.Core.Updates.UpdateManifest))]
public sealed partial class LuminaJsonContext : JsonSerializerContext
{
}
