namespace SyveTor.App.Services;

/// <summary>
/// Time since the last user input. IsAvailable is false when the system could not report it.
/// </summary>
public readonly record struct UserIdleSample(TimeSpan IdleTime, bool IsAvailable);
