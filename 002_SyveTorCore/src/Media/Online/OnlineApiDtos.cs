using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyveTor.Core.Media.Online {
    // ==========================================
    // The Met Museum API DTOs
    // ==========================================
    public class MetSearchResponse {
        /// <summary>
        /// Stays null, not empty, when the response omits objectIDs or sends null for it.
        /// </summary>
        [JsonPropertyName("objectIDs")]
        public List<int> ObjectIds { get; set; }
    }

    public class MetObjectDto {
        [JsonPropertyName("objectID")]
        public int ObjectId { get; set; }
        /// <summary>
        /// A missing field reads as false, so an absent flag counts as not public domain.
        /// </summary>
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

    /// <summary>
    /// Written with the C# property names as keys, since OnlineApiJsonContext sets no naming
    /// policy. Any new top-level type handed to the serializer needs its own JsonSerializable entry
    /// there.
    /// </summary>
    public class OnlineCacheIndexDocument {
        public System.DateTime LastRefreshed { get; set; }
        /// <summary>
        /// Case-insensitive reading covers property names only, so catalog keys still match
        /// case-sensitively.
        /// </summary>
        public Dictionary<string, List<OnlineCacheEntry>> Catalogs { get; set; }
    }

    public class OnlineCacheEntry {
        public string OriginProvider { get; set; }
        public string ExternalId { get; set; }
        public string ImageUrl { get; set; }
        public string PreviewUrl { get; set; }
        public string PhotographerName { get; set; }
        public string SourceLink { get; set; }
        public string DecoratedImagePath { get; set; }
        public bool IsPublicDomain { get; set; }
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
