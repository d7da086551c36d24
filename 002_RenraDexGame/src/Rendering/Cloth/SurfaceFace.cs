/*
 * Value type holding three int fields, A, B and C, for one surface face.
 */
namespace RenraDex.Game.Rendering.Cloth;

readonly record struct SurfaceFace(int A, int B, int C);
