namespace SyveTor.App.Rendering;

/// <summary>
/// How <see cref="D3D11Device.Create"/> builds the device. No caller sets an option yet.
/// </summary>
public sealed record D3D11DeviceOptions;
