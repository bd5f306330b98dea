/*
 * String-serialized enum with three values: LocalOnly, OnlineSingle and Mixed.
 */
using System.Text.Json.Serialization;

namespace SyveTor.Core.Config.Models;

[JsonConverter(typeof(JsonStringEnumConverter<ScreenPhotoSourceMode>))]
public enum ScreenPhotoSourceMode
{
    LocalOnly = 0,
    OnlineSingle = 1,
    Mixed = 2,
}
