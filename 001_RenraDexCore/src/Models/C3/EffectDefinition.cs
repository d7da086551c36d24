using System.Numerics;

namespace RenraDex.Core.Models.C3;

/// <summary>
/// One [section] of the 3D effect ini: timing and placement for the whole effect and its layers.
/// </summary>
public class EffectDefinition
{
    /// <summary>Section name.</summary>
    public string EffectId { get; set; } = string.Empty;
    /// <summary>Declared layer count.</summary>
    public int Amount { get; set; }
    /// <summary>Delay before the first frame, in milliseconds.</summary>
    public int Delay { get; set; }
    /// <summary>Number of loops; 0 loops without end.</summary>
    public int LoopTime { get; set; }
    /// <summary>Milliseconds per frame; 0 lets the renderer pick its default.</summary>
    public int FrameInterval { get; set; }
    /// <summary>Pause between loops, in milliseconds.</summary>
    public int LoopInterval { get; set; }
    /// <summary>Model-space offset.</summary>
    public Vector3 Offset { get; set; }
    /// <summary>Whether vertex colour is applied.</summary>
    public bool ColorEnable { get; set; }
    /// <summary>The Lev key.</summary>
    public int Level { get; set; }
    /// <summary>Whether the effect faces the camera.</summary>
    public bool Billboard { get; set; }
    /// <summary>Layers by index (EffectId0, TextureId0, ...).</summary>
    public List<EffectLayer> Layers { get; } = new();
}

/// <summary>
/// One layer of an effect: a mesh, its texture, blend states and scale.
/// </summary>
public class EffectLayer
{
    /// <summary>Effect mesh id (EffectIdN).</summary>
    public int EffectMeshId { get; set; }
    /// <summary>Texture id (TextureIdN).</summary>
    public int TextureId { get; set; }
    /// <summary>Source blend (ASBN).</summary>
    public BlendMode SourceBlend { get; set; }
    /// <summary>Destination blend (ADBN).</summary>
    public BlendMode DestBlend { get; set; }
    /// <summary>Scale in percent (ScaleN); 100 is full size.</summary>
    public int Scale { get; set; } = 100;
}
