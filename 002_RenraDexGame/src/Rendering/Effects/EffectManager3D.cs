/*
 * Plain data types for 3D effects with no logic of their own. An EffectTemplate groups a
 * definition with its list of layers, and each EffectLayerData carries a texture, sub-models, a
 * blend mode pair and a scale. An ActiveEffect3D references its template and holds the
 * per-instance placement, orientation, timing and loop state.
 */
using System.Collections.Generic;
using RenraDex.Core;
using RenraDex.Core.Models.C3;
using RenraDex.Game;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering.Effects;

internal class EffectTemplate
{
    /// <summary>
    /// Starts true, so a new template counts as ready unless something clears it, while IsFailed
    /// starts false.
    /// </summary>
    public bool IsReady { get; set; } = true;
    public bool IsFailed { get; set; }
    public EffectDefinition Definition { get; set; }
    /// <summary>
    /// Get-only and created empty with the template, so layers are added to this list rather than
    /// by replacing it.
    /// </summary>
    public List<EffectLayerData> Layers { get; } = new List<EffectLayerData>();

    public Vector3 ProjectileRootMotionPerFrame { get; set; }
    public int ProjectileRootMotionFrames { get; set; }
}

internal class EffectLayerData
{
    public Texture2D Texture { get; set; }
    public List<LoadedModel> SubModels { get; set; } = new List<LoadedModel>();
    public BlendMode SourceBlend { get; set; }
    public BlendMode DestBlend { get; set; }
    /// <summary>
    /// Defaults to 1 rather than 0, so a layer that never sets it keeps a neutral scale.
    /// </summary>
    public float Scale { get; set; } = 1.0f;
}

internal class ActiveEffect3D
{
    public EffectTemplate Template { get; set; }
    public uint EntityUID { get; set; }
    public ushort WorldX { get; set; }
    public ushort WorldY { get; set; }
    public float WorldPixelX { get; set; }
    public float WorldPixelY { get; set; }
    public bool UseWorldPixels { get; set; }
    public float ProjectileYaw { get; set; }
    public float ChoreographyYaw { get; set; }
    public float EntityYaw { get; set; }
    public float ProjectileDirectionX { get; set; }
    public float ProjectileDirectionY { get; set; }
    public float PendingElapsedMs { get; set; }
    public bool PreparedThisUpdate { get; set; }
    public bool ProjectileOwnsLifetime { get; set; }
    public float ElapsedMs { get; set; }
    public float DelayRemainingMs { get; set; }
    public int CurrentLoop { get; set; }
    public bool IsFinished { get; set; }
    public int EffectId { get; set; }
}
