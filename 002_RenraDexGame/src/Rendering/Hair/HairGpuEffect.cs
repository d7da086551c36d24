/*
 * Draws hair meshes through embedded shaders that copy every stock BasicEffect or AlphaTestEffect
 * parameter and add skinning and hair inputs. The constructor loads the shaders only when the
 * policy is on and the device is HiDef. Load checks each shader against its stock effect and
 * records one copy action per shared parameter, and each draw replays these after the stock effect
 * has filled its own parameters. Any exception in loading or drawing disposes the shaders, so
 * Available turns false and callers fall back to the CPU path. HairGpuFrame carries the published
 * pose, and it can build a CPU pose from that pose once per publication.
 */
namespace RenraDex.Game.Rendering.Hair;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.IO;
using Color = Microsoft.Xna.Framework.Color;

/// <summary>
/// Makes the protected OnApply callable, so the stock effect writes its property values into its
/// own parameters without a pass being applied.
/// </summary>
internal sealed class PreparedAlphaTestEffect : AlphaTestEffect
{
    public PreparedAlphaTestEffect(GraphicsDevice device) : base(device) { }
    internal void PrepareParameters() => base.OnApply();
}

internal sealed class HairGpuEffect : IDisposable
{
    private readonly GraphicsDevice _device;
    private readonly PreparedBasicEffect _basic;
    private readonly PreparedAlphaTestEffect? _alpha;
    private Effect? _basicGpu;
    private Effect? _alphaGpu;
    private readonly List<Action> _basicCopy = [];
    private readonly List<Action> _alphaCopy = [];
    /// <summary>
    /// False after Fail or Dispose, because both shader references are then null; the alpha shader
    /// is required only when a stock alpha effect was supplied.
    /// </summary>
    public bool Available => _basicGpu is { IsDisposed: false }
        && (_alpha is null || _alphaGpu is { IsDisposed: false });
    public long DrawCalls { get; private set; }
    public long VertexCount { get; private set; }
    public string? Failure { get; private set; }

    internal HairGpuEffect(GraphicsDevice device, PreparedBasicEffect basic,
        PreparedAlphaTestEffect? alpha = null)
    {
        _device = device;
        _basic = basic;
        _alpha = alpha;
        // Leaving both shaders null here makes Available false, so every CanPrepare overload
        // answers false.
        if (!HairGpuPolicy.Enabled || device.GraphicsProfile != GraphicsProfile.HiDef) return;
        try
        {
            _basicGpu = Load("HairBasic.mgfxo", basic, _basicCopy);
            if (alpha is not null) _alphaGpu = Load("HairAlpha.mgfxo", alpha, _alphaCopy);
        }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// Any mismatch throws, and the new Effect is disposed before the exception reaches the
    /// constructor's catch.
    /// </summary>
    private Effect Load(string name, Effect source, List<Action> copies)
    {
        using Stream s = typeof(HairGpuEffect).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidDataException("Embedded hair shader missing: " + name);
        using MemoryStream ms = new(); s.CopyTo(ms);
        Effect e = new(_device, ms.ToArray());
        try
        {
            // The array sizes must be exactly 384 and 32; the 32 matches the Offsets array that
            // HairGpuFrame allocates.
            if (e.Parameters["SkinBones"]?.Elements.Count != 384
                || e.Parameters["HairOffsets"]?.Elements.Count != 32)
                throw new InvalidDataException("Hair shader capability mismatch.");
            // Skin- and Hair-prefixed parameters are set per draw, so they are skipped here; every
            // other parameter must exist in the stock effect with the same type and shape.
            foreach (EffectParameter dest in e.Parameters)
            {
                if (dest.Name.StartsWith("Skin", StringComparison.Ordinal)
                    || dest.Name.StartsWith("Hair", StringComparison.Ordinal)) continue;
                EffectParameter original = source.Parameters[dest.Name]
                    ?? throw new InvalidDataException("Unknown stock parameter: " + dest.Name);
                if (original.ParameterType != dest.ParameterType
                    || original.RowCount != dest.RowCount
                    || original.ColumnCount != dest.ColumnCount)
                    throw new InvalidDataException("Stock parameter shape mismatch: " + dest.Name);
                // Each closure captures one stock and one shader parameter, so replaying the list
                // copies the current stock values without any further name lookups.
                if (dest.ParameterClass == EffectParameterClass.Matrix)
                    copies.Add(() => ModernSkin8Effect.CopyMatrixParameter(original, dest));
                else if (dest.ParameterType == EffectParameterType.Texture2D)
                    copies.Add(() => dest.SetValue(original.GetValueTexture2D()));
                else if (dest.ParameterType == EffectParameterType.Single)
                {
                    switch (dest.ColumnCount)
                    {
                        case 1: copies.Add(() => dest.SetValue(original.GetValueSingle())); break;
                        case 2: copies.Add(() => dest.SetValue(original.GetValueVector2())); break;
                        case 3: copies.Add(() => dest.SetValue(original.GetValueVector3())); break;
                        case 4: copies.Add(() => dest.SetValue(original.GetValueVector4())); break;
                        default: throw new InvalidDataException("Unsupported stock vector.");
                    }
                }
                else throw new InvalidDataException("Unsupported stock parameter: " + dest.Name);
            }
            // Each stock technique name must exist in the shader, because TryDrawFrame chooses the
            // shader technique by the stock effect's current technique name.
            foreach (EffectTechnique technique in source.Techniques)
                if (e.Techniques[technique.Name] is null)
                    throw new InvalidDataException("Stock technique mismatch.");
            return e;
        }
        catch { e.Dispose(); throw; }
    }

    /// <summary>
    /// The null-conditional comparison also makes this false when the mesh has no cached hair
    /// buffer.
    /// </summary>
    internal bool CanPrepare(LoadedMesh mesh, int bones)
        => HairGpuPolicy.Enabled && Available && !mesh.VertexCacheActive && mesh.CachedHairGpu?.Matches(mesh, bones, _device) == true;
    /// <summary>
    /// HairRigidLocal is optional in the shaders: the draw sets it only when it is present, but
    /// rigid frames need it in each loaded shader.
    /// </summary>
    internal bool CanPrepareRigid(LoadedMesh mesh)
        => CanPrepare(mesh, 1) && _basicGpu!.Parameters["HairRigidLocal"] is not null
            && (_alpha is null || _alphaGpu!.Parameters["HairRigidLocal"] is not null);

    /// <summary>
    /// True only if at least one mesh belongs to the hair, directly or through its LOD source, and
    /// every such mesh can prepare; a list with none of them gives false, and so does realtime or
    /// failed hair.
    /// </summary>
    internal bool CanPrepare(HairMotionInstance? hair,
        IReadOnlyList<LoadedMesh> meshes)
    {
        if (hair is null || hair.Realtime || hair.FailureReason != null
            || !HairGpuPolicy.Enabled || !Available) return false;
        bool routed = false;
        foreach (LoadedMesh mesh in meshes)
            if (ReferenceEquals(mesh, hair.SourceMesh)
                || ReferenceEquals(mesh.LodSourceMesh, hair.SourceMesh))
            {
                routed = true;
                if (!CanPrepare(mesh, hair.BoneCount)) return false;
            }
        return routed;
    }

    internal bool TryDraw(LoadedMesh mesh, ModernPoseGeometry pose, bool alphaTest, bool litAlpha,
        Vector4 uvFlags, Vector4 uvScaleOffset, Vector3 ambient = default, Vector3 key = default,
        Vector3 keyDirection = default, Vector3 fill = default, Vector3 fillDirection = default)
    {
        HairGpuFrame? f = pose.HairFrame;
        return f is not null && TryDrawFrame(mesh, f, alphaTest, litAlpha, uvFlags,
            uvScaleOffset, ambient, key, keyDirection, fill, fillDirection);
    }

    internal bool TryDrawFrame(LoadedMesh mesh, HairGpuFrame frame, bool alphaTest, bool litAlpha,
        Vector4 uvFlags, Vector4 uvScaleOffset, Vector3 ambient = default,
        Vector3 key = default, Vector3 keyDirection = default, Vector3 fill = default,
        Vector3 fillDirection = default)
    {
        // A frame whose CPU pose has already been materialized for this publication is not drawn
        // on the GPU. Non-alpha draws are refused when the basic effect has vertex colours
        // enabled.
        if (!frame.IsReady || frame.CpuReady || !CanPrepare(mesh, frame.Palette.Length)
            || (frame.RigidLocal && !CanPrepareRigid(mesh))
            || (alphaTest ? _alphaGpu is null : _basic.VertexColorEnabled)) return false;
        bool drew = false;
        try
        {
            Effect effect;
            Effect configured;
            List<Action> copies;
            if (alphaTest)
            {
                // Set before PrepareParameters so the prepared stock values reflect the lit or
                // unlit choice.
                _alpha!.VertexColorEnabled = litAlpha;
                _alpha.PrepareParameters();
                effect = _alphaGpu!; configured = _alpha!; copies = _alphaCopy;
            }
            else { _basic.PrepareParameters(); effect = _basicGpu!; configured = _basic; copies = _basicCopy; }
            // The stock values are copied first; the hair and skin parameters set after them are
            // not covered by the copy list.
            foreach (Action copy in copies) copy();
            effect.CurrentTechnique = effect.Techniques[configured.CurrentTechnique.Name];
            effect.Parameters["SkinBones"].SetValue(frame.Palette);
            effect.Parameters["SkinUvFlags"].SetValue(uvFlags);
            effect.Parameters["SkinUvScaleOffset"].SetValue(uvScaleOffset);
            effect.Parameters["HairOffsets"].SetValue(frame.Offsets);
            effect.Parameters["HairCapsuleA"].SetValue(frame.CapsuleA);
            effect.Parameters["HairCapsuleB"].SetValue(frame.CapsuleB);
            effect.Parameters["HairStrandUp"].SetValue(new Vector4(frame.StrandUp, 0));
            effect.Parameters["HairGradientTransform"].SetValue(frame.GradientTransform);
            // 1 only for alpha-blended meshes that do not use an alpha mask.
            effect.Parameters["HairCpuSkinning"].SetValue(mesh.NeedsAlphaBlend && !mesh.UsesAlphaMask ? 1f : 0f);
            effect.Parameters["HairRigidLocal"]?.SetValue(frame.RigidLocal ? 1f : 0f);
            if (alphaTest && litAlpha)
            {
                // The normal matrix is the inverse transpose of the basic effect's World, even
                // when drawing with the alpha effect.
                effect.Parameters["HairNormalWorld"].SetValue(
                    Matrix.Transpose(Matrix.Invert(_basic.World)));
                effect.Parameters["HairAmbient"].SetValue(ambient);
                effect.Parameters["HairKeyColor"].SetValue(key);
                effect.Parameters["HairKeyDirection"].SetValue(keyDirection);
                effect.Parameters["HairFillColor"].SetValue(fill);
                effect.Parameters["HairFillDirection"].SetValue(fillDirection);
            }
            _device.SetVertexBuffer(mesh.CachedHairGpu!.Buffer);
            _device.Indices = mesh.IndexBuffer;
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Once a pass is applied, a later exception still returns true, so the caller
                // knows drawing already began.
                drew = true;
                _device.DrawIndexedPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList,
                    0, 0, mesh.PrimitiveCount);
            }
            // The counters grow once per call, after all passes succeed, not once per pass.
            DrawCalls++; VertexCount += mesh.SourceVertices.Length;
            return true;
        }
        catch (Exception ex) { Fail(ex); return drew; }
    }

    /// <summary>
    /// After this runs, Available stays false for the life of the object.
    /// </summary>
    private void Fail(Exception e)
    {
        Failure = e.ToString(); Dispose(); RenraDex.Core.LogFile.Write("[HAIR-GPU] CPU fallback: " + Failure);
    }
    /// <summary>
    /// Clearing the copy lists drops closures that point at parameters of the disposed shaders; the
    /// stock effects passed in are never disposed here.
    /// </summary>
    public void Dispose()
    {
        _basicGpu?.Dispose(); _alphaGpu?.Dispose();
        _basicGpu = _alphaGpu = null;
        _basicCopy.Clear(); _alphaCopy.Clear();
    }
}

public static class HairGpuPolicy
{
    /// <summary>
    /// Round-trips the value through an 8-bit-per-channel Color, so lights are limited to byte
    /// precision within the 0–1 range.
    /// </summary>
    public static Vector3 QuantizeLight(Vector3 value) => new Color(value).ToVector3();

    /// <summary>
    /// Only the starting value comes from the environment; it can be changed at runtime, and every
    /// CanPrepare call reads it again.
    /// </summary>
    public static bool Enabled { get; set; } = ModernSkin8Policy.DefaultEnabled(
        Environment.GetEnvironmentVariable("FORGECONQUER_COMPANION_GPU_HAIR"));
}

/// <summary>Published body and hair pose for one prepared avatar state.</summary>
internal sealed class HairGpuFrame
{
    /// <summary>
    /// Without an owner the frame can only be drawn on the GPU; MaterializeCpuPose throws.
    /// </summary>
    private HairMotionInstance? owner;

    public HairGpuFrame(HairMotionInstance? owner,
        LoadedMesh sourceMesh, Matrix[] palette)
    {
        this.owner = owner;
        SourceMesh = sourceMesh;
        Palette = palette;
        // 32 offsets match the shader's HairOffsets array, and there are three capsule end pairs.
        Offsets = new Vector4[32];
        CapsuleA = new Vector4[3];
        CapsuleB = new Vector4[3];
        GradientTransform = Matrix.Identity;
    }

    internal LoadedMesh SourceMesh { get; }
    internal Matrix[] Palette { get; }
    internal Vector4[] Offsets { get; }
    internal Vector4[] CapsuleA { get; }
    internal Vector4[] CapsuleB { get; }
    internal Vector3 StrandUp { get; set; }
    internal Matrix GradientTransform { get; set; }
    internal bool RigidLocal { get; init; }
    internal bool IsReady { get; private set; }
    internal bool CpuReady { get; private set; }
    internal ModernPoseOverride? BodyPose { get; set; }
    internal long PublicationSerial { get; private set; }

    /// <summary>
    /// Resetting CpuReady lets the next CPU request evaluate the new publication, and it lets
    /// TryDrawFrame accept the frame again.
    /// </summary>
    internal void Publish()
    {
        PublicationSerial++;
        IsReady = true;
        CpuReady = false;
    }

    /// <summary>
    /// PublicationSerial is left unchanged; only the ready flags and the body pose are cleared.
    /// </summary>
    internal void Invalidate()
    {
        IsReady = false;
        CpuReady = false;
        BodyPose = null;
    }

    /// <summary>
    /// A mesh matches when it is the source mesh, or when its LOD or secondary-motion source is the
    /// source mesh.
    /// </summary>
    internal bool Matches(LoadedMesh mesh) => ReferenceEquals(mesh, SourceMesh)
        || ReferenceEquals(mesh.LodSourceMesh, SourceMesh)
        || ReferenceEquals(mesh.SecondaryMotionSourceMesh, SourceMesh);

    /// <summary>Evaluates this exact frame's CPU path on first demand.</summary>
    internal ModernPoseOverride MaterializeCpuPose()
    {
        if (!IsReady || owner is null)
            throw new InvalidOperationException("Hair snapshot has no CPU pose.");
        // The evaluation runs once per publication; later calls reuse the owner's pose but still
        // apply the body pose below.
        if (!CpuReady)
        {
            owner.EvaluateCachedGpuFallback(this);
            CpuReady = true;
        }
        owner.Pose.UseFallback(BodyPose);
        return owner.Pose;
    }
}
