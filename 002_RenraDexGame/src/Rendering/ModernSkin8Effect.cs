/*
 * Draws eligible skinned meshes on the GPU with an embedded shader that mirrors a prepared
 * BasicEffect and adds an eight-influence bone palette. The constructor loads the shader only when
 * the policy is enabled and the device is HiDef. It checks the palette size, each parameter's
 * shape and the technique names against the source effect, and records one copy action per shared
 * parameter. TryDraw has the source prepare its parameters, replays the copies, sets the Skin
 * parameters and draws. Any exception goes to Fail, which leaves Available false so later calls
 * decline and the CPU path is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenraDex.Game.Rendering;

internal sealed class ModernSkin8Effect : IDisposable {
	readonly GraphicsDevice _device;
	readonly PreparedBasicEffect _source;
	/// <summary>
	/// One closure per non-Skin shader parameter, built once and replayed before every draw;
	/// cleared whenever the shader is dropped.
	/// </summary>
	readonly List<Action> _copyParameters = new();
	Effect? _effect;
	public bool Available => _effect is { IsDisposed: false };
	public long DrawCalls { get; private set; }
	public long VertexCount { get; private set; }
	public string? Failure { get; private set; }

	public ModernSkin8Effect(GraphicsDevice device, PreparedBasicEffect source) {
		_device = device;
		_source = source;
		if (!ModernSkin8Policy.Enabled || device.GraphicsProfile != GraphicsProfile.HiDef) return;
		try {
			using Stream? stream = typeof(ModernSkin8Effect).Assembly.GetManifestResourceStream("ModernSkin8.mgfxo") ?? throw new InvalidDataException("Embedded skin8 shader missing.");
			using var buffer = new MemoryStream();
			stream.CopyTo(buffer);
			_effect = new Effect(device, buffer.ToArray());
			// The palette length must equal MaxBones exactly; joint indices below boneCount, which
			// is at most MaxBones, index into it.
			if (_effect.Parameters["SkinBones"]?.Elements.Count != ModernSkin8Policy.MaxBones)
				throw new InvalidDataException("Skin8 palette capability mismatch.");
			foreach (EffectParameter destination in _effect.Parameters) {
				// Skin-prefixed parameters have no counterpart in the source effect; TryDraw sets
				// them directly.
				if (destination.Name.StartsWith("Skin", StringComparison.Ordinal)) continue;
				EffectParameter original = _source.Parameters[destination.Name] ?? throw new InvalidDataException("Unknown BasicEffect parameter: " + destination.Name);
				if (original.ParameterType != destination.ParameterType || original.RowCount != destination.RowCount || original.ColumnCount != destination.ColumnCount)
					throw new InvalidDataException("BasicEffect parameter shape mismatch: " + destination.Name);
				if (destination.ParameterClass == EffectParameterClass.Matrix) _copyParameters.Add(() => CopyMatrixParameter(original, destination));
				else if (destination.ParameterType == EffectParameterType.Texture2D) _copyParameters.Add(() => destination.SetValue(original.GetValueTexture2D()));
				else if (destination.ParameterType == EffectParameterType.Single && destination.ColumnCount == 1) _copyParameters.Add(() => destination.SetValue(original.GetValueSingle()));
				else if (destination.ParameterType == EffectParameterType.Single && destination.ColumnCount == 2) _copyParameters.Add(() => destination.SetValue(original.GetValueVector2()));
				else if (destination.ParameterType == EffectParameterType.Single && destination.ColumnCount == 3) _copyParameters.Add(() => destination.SetValue(original.GetValueVector3()));
				else if (destination.ParameterType == EffectParameterType.Single && destination.ColumnCount == 4) _copyParameters.Add(() => destination.SetValue(original.GetValueVector4()));
				else if (destination.ParameterType == EffectParameterType.Single) throw new InvalidDataException("Unsupported BasicEffect vector.");
				else throw new InvalidDataException("Unsupported BasicEffect parameter: " + destination.Name);
			}
			// Each source technique must exist by name here, because TryDraw selects the technique
			// by the source's current technique name.
			foreach (EffectTechnique technique in source.Techniques)
				if (_effect.Techniques[technique.Name] is null) throw new InvalidDataException("BasicEffect technique mismatch.");
		} catch (Exception error) { Fail(error); }
	}
	internal bool CanPrepare(LoadedMesh mesh, int boneCount, bool hasOverride)
		=> ModernSkin8Policy.Enabled && Available && ModernSkin8Policy.CanUse(mesh, boneCount, hasOverride, _device.GraphicsProfile == GraphicsProfile.HiDef)
			&& mesh.ModernSkin8 is { } g && g.Matches(mesh, boneCount, _device);
	internal bool TryDraw(LoadedMesh mesh, ModernPoseGeometry pose, Vector4 uvFlags, Vector4 uvScaleOffset) {
		// Returns false without drawing if the shader is unusable, the pose has no current
		// palette, the source has vertex colour enabled, or the mesh's uploaded geometry does not
		// match this bone count and device.
		if (!ModernSkin8Policy.Enabled || !Available || !pose.HasCurrentSkin8Palette || _source.VertexColorEnabled || mesh.ModernSkin8?.Matches(mesh, pose.Skin8BoneCount, _device) != true) return false;
		bool hasLayer = false;
		try {
			// Runs before the copies, which read the source's parameter values.
			_source.PrepareParameters();
			foreach (Action copy in _copyParameters) copy();
			_effect!.CurrentTechnique = _effect.Techniques[_source.CurrentTechnique.Name];
			_effect.Parameters["SkinBones"]!.SetValue(pose.Skin8Palette);
			_effect.Parameters["SkinUvFlags"]!.SetValue(uvFlags);
			_effect.Parameters["SkinUvScaleOffset"]!.SetValue(uvScaleOffset);
			_device.SetVertexBuffer(mesh.ModernSkin8!.Buffer);
			_device.Indices = mesh.IndexBuffer;
			foreach (EffectPass pass in _effect.CurrentTechnique.Passes) {
				pass.Apply();
				// Set once the first pass is applied: a failure before that returns false, a
				// failure after it returns true, and either way Fail disables the shader.
				hasLayer = true;
				_device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, mesh.PrimitiveCount);
			}
			// Counters advance once per call, not once per pass.
			DrawCalls++; VertexCount += pose.VertexCount; return true;
		} catch (Exception error) { Fail(error); return hasLayer; }
	}
	internal static void CopyMatrixParameter(EffectParameter original, EffectParameter destination) {
		// A 3x3 source is read as nine floats and widened to 4x4 with an identity last row and
		// column; the shader's first row is v[0], v[3], v[6], so the array is transposed (v = 0..8
		// gives rows 0,3,6 / 1,4,7 / 2,5,8).
		if (original.RowCount == 3 && original.ColumnCount == 3) {
			float[] v = original.GetValueSingleArray();
			destination.SetValue(new Matrix(v[0], v[3], v[6], 0, v[1], v[4], v[7], 0, v[2], v[5], v[8], 0, 0, 0, 0, 1));
			return;
		}
		destination.SetValue(original.GetValueMatrix());
	}
	void Fail(Exception e) {
		Failure = e.ToString();
		// Dropping the shader and the closures makes Available false, so later TryDraw calls
		// return false at once.
		_effect?.Dispose(); _effect = null; _copyParameters.Clear();
		RenraDex.Core.LogFile.Write("[MODERN-SKIN8] Shader unavailable; CPU fallback: " + Failure);
	}
	public void Dispose() { _effect?.Dispose(); _effect = null; _copyParameters.Clear(); }
}
