/*
 * Checks the game's rendering pieces one at a time, building every input in memory. The inputs are
 * an MCM model written byte by byte, keyframe tracks, level-of-detail tables, legacy animation
 * path plans, a DXT1 block, skin packing, the animation state machine, companion jump sync, an
 * equipment skeleton check, weapon typing and hair texture paths. Only the returned values and the
 * objects' state are asserted.
 */
using System.Numerics;
using System.Text;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core.Models.C3;
using RenraDex.Game.Content;
using RenraDex.Game.Rendering;
using Xunit;

namespace RenraDex.Tests.Game;

public class RenderingTests
{
    /// <summary>
    /// Writes a string as a ushort byte count followed by its UTF-8 bytes, the form Mcm uses for
    /// every name.
    /// </summary>
    private static void Str(BinaryWriter w, string s) { var b = Encoding.UTF8.GetBytes(s); w.Write((ushort)b.Length); w.Write(b); }
    /// <summary>
    /// Writes a vector as three floats, x then y then z.
    /// </summary>
    private static void V3(BinaryWriter w, float x, float y, float z) { w.Write(x); w.Write(y); w.Write(z); }

    /// <summary>An MCM file with one triangle, one bone and a two-key clip; lastIndex 3 points past the vertices.</summary>
    private static byte[] Mcm(ushort lastIndex)
    {
        // The field order written here must match what McmImporter reads, since the test checks
        // the importer against this layout alone.
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(0x314D434Du); w.Write(1u); Str(w, "tri"); w.Write((int)ModelCategory.Body);
        w.Write((byte)3); w.Write((int)BlendMode.SrcAlpha); w.Write((int)BlendMode.One);
        w.Write(1); Str(w, "m0"); w.Write(7); w.Write(3);
        // Vertex i sits at (i, 2i, -i), so for i from 0 to 2 the bounds run from (0, 0, -2) to (2,
        // 4, 0), the values asserted below.
        for (int i = 0; i < 3; i++) { V3(w, i, 2 * i, -i); V3(w, 0, 1, 0); w.Write(0f); w.Write(1f); w.Write(0); w.Write(0); w.Write(1f); w.Write(0f); }
        // Writes three indices, 0, 1 and lastIndex; with three vertices the highest valid index is
        // 2, so Mcm(3) gives the out-of-range case.
        w.Write(3); w.Write((ushort)0); w.Write((ushort)1); w.Write(lastIndex);
        w.Write(1); w.Write(0); Str(w, "root"); w.Write(-1);
        // Sixteen floats with ones where i % 5 is 0, at positions 0, 5, 10 and 15, which is a 4x4
        // identity matrix.
        for (int i = 0; i < 16; i++) w.Write(i % 5 == 0 ? 1f : 0f);
        V3(w, 0, 0, 0); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f); V3(w, 1, 1, 1);
        w.Write(1); Str(w, "walk"); w.Write(1f); w.Write(30f); w.Write((byte)1);
        w.Write(1); w.Write(0); w.Write(2);
        // Two keys at times 0 and 1, with x moving from 0 to 10; this is the same track the
        // interpolation test builds by hand.
        foreach (float t in new[] { 0f, 1f }) { w.Write(t); V3(w, 10 * t, 0, 0); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f); V3(w, 1, 1, 1); }
        return ms.ToArray();
    }

    [Fact]
    public void McmImporter_ReadsMeshSkeletonAndClip_AndRejectsBadIndex()
    {
        var importer = new McmImporter();
        var model = importer.Import(Mcm(2));
        Assert.NotNull(model);
        var mesh = Assert.Single(model!.Meshes);
        Assert.Equal(new ushort[] { 0, 1, 2 }, mesh.Indices);
        Assert.Equal(new Vector3(2, 4, 0), mesh.Bounds.Max);
        Assert.Equal(new Vector3(0, 0, -2), mesh.Bounds.Min);
        Assert.True(model.HasSkeleton);
        Assert.True(model.RenderProperties.TwoSided && model.RenderProperties.Additive);
        Assert.Equal(BlendMode.One, model.RenderProperties.DestBlend);
        Assert.Equal(2, model.Animations[0].BoneAnimations[0].Keyframes.Count);

        // Index 3 with three vertices must fail the whole import, return null and leave a message
        // in LastError; three arbitrary bytes must fail too.
        Assert.Null(importer.Import(Mcm(3)));
        Assert.Contains("past 3 vertices", importer.LastError);
        Assert.Null(importer.Import(new byte[] { 1, 2, 3 }));
    }

    [Fact]
    public void BoneTrack_InterpolatesBetweenKeys_AndHoldsTheLastPose()
    {
        var track = new LoadedBoneAnimation();
        track.Keyframes.Add(new LoadedKeyframe { Time = 0f, Position = Microsoft.Xna.Framework.Vector3.Zero, Rotation = Microsoft.Xna.Framework.Quaternion.Identity, Scale = Microsoft.Xna.Framework.Vector3.One });
        track.Keyframes.Add(new LoadedKeyframe { Time = 1f, Position = new Microsoft.Xna.Framework.Vector3(10, 0, 0), Rotation = Microsoft.Xna.Framework.Quaternion.Identity, Scale = Microsoft.Xna.Framework.Vector3.One });
        // At 0.25 between keys at 0 and 1, x has moved a quarter of the way from 0 to 10, giving
        // 2.5; at 5, past the last key, it holds at 10.
        Assert.Equal(2.5f, track.GetTransformAtTime(0.25f).position.X, 3);
        Assert.Equal(10f, track.GetTransformAtTime(5f).position.X, 3);
        // An earlier time after playing past the end interpolates again.
        Assert.Equal(1f, track.GetTransformAtTime(0.1f).position.X, 3);
    }

    [Fact]
    public void LodChoice_TakesHighestLevelNotAboveRequest()
    {
        var model = new LoadedModel();
        var level1 = new List<LoadedMesh> { new() };
        var level3 = new List<LoadedMesh> { new() };
        model.LodMeshes[1] = level1;
        model.LodMeshes[3] = level3;
        // Request 2 falls to level 1 because 3 is above it; request 9 takes level 3, the highest
        // present; request 0 has no level at or below it and returns the base Meshes list.
        Assert.Same(level1, model.GetMeshesForLod(2));
        Assert.Same(level3, model.GetMeshesForLod(9));
        Assert.Same(model.Meshes, model.GetMeshesForLod(0));
    }

    [Fact]
    public void LegacyAnimationPlan_OrdersFallbacks_AndStopsAtEmbeddedClip()
    {
        // The key combines the 3, 5 and 401 passed to Create below into 3005401, so the mapped
        // path comes first.
        var motions = new Dictionary<int, string> { [3 * 1000000 + 5 * 1000 + 401] = "motion/attack.c3" };
        var player = LegacyAnimationPlan.Create(1003, 3, 5, null, AnimationType.Attack1, 401, 120, false, motions);
        Assert.Equal("motion/attack.c3", player.Paths[0]);
        // After the mapped path comes the folder path built from the same numbers, padded to four
        // and three digits.
        Assert.Equal("0003/005/401.c3", player.Paths[1]);
        Assert.Contains("0003/000/100.c3", player.Paths);

        // For a monster the plan tries 130 and then 110, each in the plain folder and then the N
        // folder, and Embedded is the last path, so nothing is tried after it.
        var monster = LegacyAnimationPlan.Create(12, 0, 0, null, AnimationType.Jump, 130, 120, true, motions);
        Assert.Equal(new[] { "monster/12/130.c3", "monster/12N/130.c3", "monster/12/110.c3", "monster/12N/110.c3", LegacyAnimationPlan.Embedded }, monster.Paths);
    }

    [Fact]
    public void TextureDecode_ExpandsDxt1Block_AndReportsAlpha()
    {
        // One DXT1 block: colour0 pure red, colour1 black, every texel index 1 (black) but texel 0 (red).
        var block = new byte[] { 0x00, 0xF8, 0x00, 0x00, 0x54, 0x55, 0x55, 0x55 };
        var rgba = TextureLoader.DecompressDxt(block, 4, 4, SurfaceFormat.Dxt1);
        // Texel 0 decodes to opaque red and texel 1 to opaque black, four RGBA bytes each.
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, rgba[..4]);
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, rgba[4..8]);
        var opaque = new PreparedTextureData { Width = 4, Height = 4, Format = SurfaceFormat.Dxt1, Data = block };
        // The DXT1 block is reported fully opaque, while a one-pixel Color texture whose alpha
        // byte is 128 is not.
        Assert.True(TextureLoader.EffectTextureIsFullyOpaque(opaque));
        var clear = new PreparedTextureData { Width = 1, Height = 1, Format = SurfaceFormat.Color, Data = new byte[] { 9, 9, 9, 128 } };
        Assert.False(TextureLoader.EffectTextureIsFullyOpaque(clear));
    }

    [Fact]
    public void DirectionHelper_MapsArrowKeysToIsometricFacings()
    {
        // The first flag alone gives NorthWest, the first with the fourth gives North, and the
        // first with the second gives no facing.
        Assert.Equal(RenraDex.Core.Models.Entities.ConquerAngle.NorthWest, RenraDex.Core.Models.Entities.DirectionHelper.FromArrowKeys(true, false, false, false));
        Assert.Equal(RenraDex.Core.Models.Entities.ConquerAngle.North, RenraDex.Core.Models.Entities.DirectionHelper.FromArrowKeys(true, false, false, true));
        Assert.Null(RenraDex.Core.Models.Entities.DirectionHelper.FromArrowKeys(true, true, false, false));
    }

    [Fact]
    public void Skin8Pack_DropsInvalidInfluences_RenormalisesWeights_AndRejectsUnskinnedVertex()
    {
        static LoadedMesh Mesh(params VertexSkinInfluences[] influences) => new()
        {
            IsModern = true, UseFullSkinning = true, FullSkinInfluences = influences,
            SourceVertices = influences.Select(_ => new VertexPositionNormalTextureSkinned { Normal = Microsoft.Xna.Framework.Vector3.Up }).ToArray(),
        };
        // Joint 9 is outside a 4-bone skeleton and a negative weight is dropped; 0.5 and 1.5 become 0.25 and 0.75.
        var mixed = new VertexSkinInfluences(new(1, 9, 2, 3), new(0.5f, 4f, 1.5f, -1f), Microsoft.Xna.Framework.Vector4.Zero, Microsoft.Xna.Framework.Vector4.Zero);
        // Packing for a 4-bone skeleton keeps joints 1 and 2, and the dropped slots come out as
        // joint 0 with weight 0.
        var packed = Assert.Single(ModernSkin8Policy.Pack(Mesh(mixed), 4));
        Assert.Equal(new Microsoft.Xna.Framework.Vector4(1, 0, 2, 0), packed.Joints0);
        Assert.Equal(new Microsoft.Xna.Framework.Vector4(0.25f, 0, 0.75f, 0), packed.Weights0);
        var none = new VertexSkinInfluences(Microsoft.Xna.Framework.Vector4.Zero, Microsoft.Xna.Framework.Vector4.Zero, Microsoft.Xna.Framework.Vector4.Zero, Microsoft.Xna.Framework.Vector4.Zero);
        // A vertex whose joints and weights are all zero has no influence, and packing throws for
        // it.
        Assert.Throws<ArgumentException>(() => ModernSkin8Policy.Pack(Mesh(none), 4));
    }

    [Fact]
    public void AnimationController_ImmediateStateDuringFade_IsNotOverriddenWhenFadeEnds()
    {
        var controller = new AnimationController(new SkeletonAnimator(new LoadedSkeleton()));
        foreach (var name in new[] { "idle", "walk", "run" })
            controller.RegisterAnimation(name, new LoadedAnimation { Name = name, Duration = 1f });
        // walk starts a fade; run is then set at once while that fade is running, and half a
        // second of Update must not let the ending fade bring walk back.
        controller.SetState("walk");
        controller.SetState("run", immediate: true);
        controller.Update(new Microsoft.Xna.Framework.GameTime(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(0.5)));
        Assert.Equal("run", controller.CurrentState);
    }

    [Fact]
    public void CompanionBillboard_PlayerJumpEnd_ReturnsCompanionToIdle()
    {
        using var companions = new CompanionBillboardSystem();
        // Companion 7 follows the player into a jump, so its explicit action becomes Jump; the
        // second call, with false, clears it back to none.
        companions.SyncJumpFromPlayer(7, true, 0.5f, 1f);
        Assert.Equal(CompanionAnim.Jump, companions.GetExplicitAction(7));
        companions.SyncJumpFromPlayer(7, false, 0f, 0f);
        Assert.Null(companions.GetExplicitAction(7));
    }

    [Fact]
    public void EquipmentRig_AcceptsFarBindWhoseFloatInverseRoundsPastAbsoluteTolerance()
    {
        // A joint far from the origin: re-inverting its float inverse-bind misses the bind
        // translation by more than 1e-5 through float rounding alone.
        var bone = new LoadedBone
        {
            Index = 0, Name = "root",
            LocalPosition = new Microsoft.Xna.Framework.Vector3(1234.567f, -876.543f, 345.678f),
            LocalRotation = Microsoft.Xna.Framework.Quaternion.Normalize(new Microsoft.Xna.Framework.Quaternion(0.3f, 0.5f, 0.1f, 0.8f)),
        };
        // The bind pose and its float inverse are built directly from the bone, so any mismatch
        // between them comes only from float rounding at this distance.
        bone.BindPose = RenraDex.Game.Rendering.ModernAssets.ModernEquipmentRigBinding.Local(bone);
        bone.InverseBindPose = Microsoft.Xna.Framework.Matrix.Invert(bone.BindPose);
        var skeleton = new LoadedSkeleton();
        skeleton.Bones.Add(bone);
        // ValidateSkeleton must return one entry for the one bone, so the rounding error is
        // tolerated.
        Assert.Single(RenraDex.Game.Rendering.ModernAssets.ModernEquipmentRigBinding.ValidateSkeleton(skeleton));
    }

    [Fact]
    public void GetWeaponType_KeepsPrayerBeadsApartFromBacksword()
    {
        // Item types follow the core's numbering: 610 prayer beads, 421 backsword.
        Assert.Equal(WeaponType.Beads, CharacterEquipmentSystem.GetWeaponType(610001));
        // 421001 must not come back as Beads.
        Assert.NotEqual(WeaponType.Beads, CharacterEquipmentSystem.GetWeaponType(421001));
    }

    [Fact]
    public void LegacyHairTexture_FollowsTheMeshStyleFromItsLastTwoDigits()
    {
        // Mesh 1119342 is color 3, style 42: hair 342 takes its own texture, then the 300 series.
        Assert.Equal("hair/001119342.dds", LegacyHairSelection.TexturePath("c3/hair/1119342.c3", 342, 2001, true));
        // The default path for the same mesh must land on the same texture.
        Assert.Equal("hair/001119342.dds", LegacyHairSelection.DefaultTexturePath("c3/hair/1119342.c3", 342, 2001, true));
    }
}
