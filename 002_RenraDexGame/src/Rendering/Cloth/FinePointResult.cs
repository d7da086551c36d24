/*
 * Immutable value record holding a position with its correction, iteration count and residual;
 * omitted face and component indices default to -1.
 */
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

internal readonly record struct FinePointResult(
    Vector3 Position,
    float Correction,
    int Iterations,
    float Residual,
    int FirstFace = -1,
    int FirstComponent = -1,
    float InitialResidual = 0f);
