using System.Numerics;
using SyveTor.Core.Config.Models;

namespace SyveTor.App.Rendering.Transitions;

/// <summary>
/// The compact shader selector.  This keeps the GPU constant buffer fixed-size while
/// allowing a few coherent transition families to share presentation code.
/// </summary>
public enum TransitionShaderKind
{
    /// <summary>Homogeneous inside/outside transforms and masks.</summary>
    Geometry = 0,
    /// <summary>Prism-like reflected/refracted ray transport.</summary>
    Refraction = 1,
    /// <summary>Layered slabs with parallax and lag.</summary>
    Depth = 2,
    /// <summary>Motion displacement with channel separation.</summary>
    Distortion = 3,
    /// <summary>Interval tournament with movable ranks.</summary>
    Tournament = 4,
    /// <summary>Controlled inventory replacement and stage-gate orchestration.</summary>
    Architecture = 5,
}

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
