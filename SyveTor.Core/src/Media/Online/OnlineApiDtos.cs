/*
 * Holds the JSON shapes for the Met Museum search and object endpoints and for an index of locally
 * cached downloaded images. A source-generated serializer context registers these types along with
 * other providers' response types. Reads through that context match property names
 * case-insensitively and accept comments and trailing commas, while writes produce compact JSON.
 * The cache index document wraps a versioned list of entries, one per downloaded image.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyveTor.Core.Config.Models;

namespace SyveTor.Core.Media.Online {
    // ==========================================
    // The Met Museum API DTOs
    // ==========================================
    public class MetSearchResponse {
        /// <summary>
        /// There is no initializer, so a response without this key deserializes with a null list
        /// rather than an empty one.
        /// </summary>
        [JsonPropertyName("objectIDs")]
        public List<int> ObjectIds { get; set; }
    }

    /// <summary>
    /// The string properties have no initializers, so any key missing from the response leaves its
    /// property null.
    /// </summary>
    public class MetObjectDto {
        [JsonPropertyName("objectID")]
        public int ObjectId { get; set; }
        [JsonPropertyName("isPublicDomain")]
        public bool IsPublicDomain { get; set; }
        [JsonPropertyName("primaryImage")]
        public string PrimaryImage { get; set; }
        [JsonPropertyName("primaryImageSmall")]
        public string PrimaryImageSmall { get; set; }
        [JsonPropertyName("title")]
        public string Title { get; set; }
        [JsonPropertyName("artistDisplayName")]
        public string ArtistDisplayName { get; set; }
        [JsonPropertyName("objectURL")]
        public string ObjectUrl { get; set; }
    }

    public class OnlineCacheIndexDocument {
        public int Version { get; set; }
        /// <summary>
        /// Entries is nullable, so an index file without this key deserializes with null Entries,
        /// and readers must handle that case.
        /// </summary>
        public List<OnlineCacheEntry>? Entries { get; set; }
    }

    /// <summary>
    /// One downloaded image. RelativeFileName is a bare file name inside the cache directory.
    /// </summary>
    public class OnlineCacheEntry {
        /// <summary>
        /// Non-null strings default to empty, so JSON that omits them deserializes as empty text
        /// rather than null.
        /// </summary>
        public string CacheKey { get; set; } = string.Empty;
        public OnlineGalleryProviderKind Provider { get; set; }
        public string RemoteId { get; set; } = string.Empty;
        public string RelativeFileName { get; set; } = string.Empty;
        public long FileSizeBytes { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string? AttributionText { get; set; }
        public string? AuthorName { get; set; }
        public string? SourceProviderName { get; set; }
        public string? SourcePageUrl { get; set; }
        /// <summary>
        /// If either timestamp is absent from the JSON, it stays at default(DateTimeOffset), which
        /// is DateTimeOffset.MinValue.
        /// </summary>
        public System.DateTimeOffset DownloadedUtc { get; set; }
        public System.DateTimeOffset LastAccessedUtc { get; set; }
    }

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
    public sealed partial class OnlineApiJsonContext : JsonSerializerContext {
    }
}
