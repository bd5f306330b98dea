using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyveTor.Core.Media.Online;

// 基于 System.Text.Json 源生成器的轻量级序列化上下文 (Lightweight Serialization Context based on System.Text.Json Source Generator)
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, WriteIndented = false)]
[JsonSerializable(typeof(OnlineCacheIndexDocument))]
[JsonSerializable(typeof(OnlineCacheEntry))]
[JsonSerializable(typeof(MetSearchResponse))]
[JsonSerializable(typeof(MetObjectDto))]
[JsonSerializable(typeof(ClevelandSearchResponse))]
[JsonSerializable(typeof(UnsplashSearchResponse))]
[JsonSerializable(typeof(List<UnsplashPhotoDto>))]
[JsonSerializable(typeof(PexelsSearchResponse))]
public sealed partial class OnlineApiJsonContext : JsonSerializerContext;
