/*
 * String-serialized enum with three values: Mute, Pause and Continue.
 */
using System.Text.Json.Serialization;

namespace SyveTor.Core.Config.Models;

[JsonConverter(typeof(JsonStringEnumConverter<MusicScreensaverBehavior>))]
public enum MusicScreensaverBehavior
{
    Mute = 0,
    Pause = 1,
    Continue = 2,
}
