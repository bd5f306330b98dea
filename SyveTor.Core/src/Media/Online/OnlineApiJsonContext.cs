using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyveTor.Core.Media.Online;

[JsonSerializable(typeof(OnlineCacheIndexDocument))]
[JsonSerializable(typeof(OnlineCacheEntry))]
[JsonSerializable(typeof(MetSearchResponse))]
[JsonSerializable(typeof(MetObjectDto))]
[JsonSerializable(typeof(ClevelandSearchResponse))]
[JsonSerializable(typeof(UnsplashSearchResponse))]
[JsonSerializable(typeof(List<UnsplashPhotoDto>))]
[JsonSerializable(typeof(PexelsSearchResponse))]
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, WriteIndented = false)]
public sealed partial class OnlineApiJsonContext : JsonSerializerContext;
