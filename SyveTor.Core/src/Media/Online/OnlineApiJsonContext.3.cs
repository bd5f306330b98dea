using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyveTor.Core.Media.Online;

/// <summary>
/// System.Text.Json contract-based source generation for online API DTOs and cache index file.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    WriteIndented = false)]
[JsonSerializable(typeof(OnlineCacheIndexDocument))]
[JsonSerializable(typeof(OnlineCacheEntry))]
[JsonSerializable(typeof(MetSearchResponse))]
[JsonSerializable(typeof(MetObjectDto))]
[JsonSerializable(typeof(ClevelandSearchResponse))]
[JsonSerializable(typeof(UnsplashSearchResponse))]
[JsonSerializable(typeof(List<UnsplashPhotoDto>))]
[JsonSerializable(typeof(PexelsSearchResponse))]
public sealed partial class OnlineApiJsonContext : JsonSerializerContext;
