/*
 * Value types shared by equipment effects code: the action context, a point light, emission output
 * tagged with a rigid group, and a trail vertex buffer.
 */
using RenraDex.Core.Modern;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
namespace RenraDex.Game.Rendering.ModernAssets;
public readonly record struct ModernEquipmentEffectsContext(string Action,ulong ActionSequence,float DistanceMeters,bool HighQuality);
public readonly record struct ModernEquipmentPointLight(Vector3 Position,Vector3 Color,float Radius);
public readonly record struct ModernEquipmentEmissionOutput(LoadedMesh Mesh,Vector3 Color)
{public ModernEquipmentRigidGroup Group{get;init;}}
/// <summary>
/// The buffer is fixed at 31*2*3 = 186 vertices; only this assembly can set VertexCount.
/// </summary>
public sealed class ModernEquipmentTrailGeometry
{public VertexPositionColor[] Vertices{get;}=new VertexPositionColor[31*2*3];public int VertexCount{get;internal set;}}
