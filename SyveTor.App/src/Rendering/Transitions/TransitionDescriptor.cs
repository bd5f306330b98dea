using System.Numerics;
using SyveTor.Core.Config.Models;

namespace SyveTor.App.Rendering.Transitions;

/// <summary>
/// GPU-facing transition intent.  The values are deliberately mathematical rather
/// than photographic: Direction points toward the incoming image when applicable.
/// </summary>
public readonly record struct TransitionDescriptor(
    TransitionType ConcreteType,
    TransitionShaderKind ShaderKind,
    Vector2 Direction,
    float Param0,
    float Param1,
    bool IsPro,
    bool SupportsSpatialOvershoot)
{
    /// <summary>
    /// Exact four float payload consumed by the HLSL auxiliary constant buffer.
    /// </summary>
    public Vector4 DirectionAndParams => new(Direction.X, Direction.Y, Param0, Param1);
}
