/*
 * Blends a skinning palette between two skeleton poses. It interpolates each bone's local scale,
 * rotation and translation, then builds world matrices again down the hierarchy. The constructor
 * checks the parent array and inverse bind matrices and stores an order that puts parents before
 * children. SetEndpoints must succeed before Evaluate is called. Evaluate then writes inverse bind
 * times world into a caller span for any fraction from 0 to 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

internal sealed class ClothArticulatedPosePath
{
    private readonly int[] _parents;
    /// <summary>
    /// Bone indices ordered so each parent comes before its children, letting Evaluate read a
    /// parent's world matrix already computed in the same pass.
    /// </summary>
    private readonly int[] _order;
    private readonly Matrix[] _inverseBind;
    private readonly Matrix[] _fromPalette;
    private readonly Matrix[] _toPalette;
    /// <summary>
    /// Scratch world matrices reused by every Evaluate call.
    /// </summary>
    private readonly Matrix[] _world;
    private readonly Vector3[] _fromScale;
    private readonly Vector3[] _toScale;
    private readonly Vector3[] _fromTranslation;
    private readonly Vector3[] _toTranslation;
    private readonly Quaternion[] _fromRotation;
    private readonly Quaternion[] _toRotation;
    private bool _ready;

    internal ClothArticulatedPosePath(
        ReadOnlySpan<int> parents, ReadOnlySpan<Matrix> inverseBind)
    {
        int count = parents.Length;
        // Bone counts outside 1 to 4096 are rejected.
        bool countInvalid = count < 1 || count > 4096;
        if (countInvalid || inverseBind.Length != count)
            throw new InvalidDataException(
                "Invalid articulated cloth skeleton dimensions.");
        _parents = parents.ToArray();
        _inverseBind = inverseBind.ToArray();
        _order = new int[count];
        _fromPalette = new Matrix[count];
        _toPalette = new Matrix[count];
        _world = new Matrix[count];
        _fromScale = new Vector3[count];
        _toScale = new Vector3[count];
        _fromTranslation = new Vector3[count];
        _toTranslation = new Vector3[count];
        _fromRotation = new Quaternion[count];
        _toRotation = new Quaternion[count];
        // 0 = unvisited, 1 = on the chain now being walked, 2 = already ordered.
        byte[] state = new byte[count];
        int[] stack = new int[count];
        int topologicalCount = 0;
        for (int start = 0; start < count; start++)
        {
            int node = start;
            int depth = 0;
            // Walks from start up through its parents until it reaches a root (-1) or a bone
            // already visited, pushing each new bone.
            while (node >= 0 && state[node] == 0)
            {
                state[node] = 1;
                stack[depth++] = node;
                int parent = _parents[node];
                bool invalid = parent < -1 || parent >= count ||
                    !Finite(_inverseBind[node]);
                if (invalid)
                    throw new InvalidDataException(
                        "Invalid articulated cloth parent or inverse bind.");
                node = parent;
            }
            // Reaching a bone still marked 1 means the chain looped back onto itself.
            if (node >= 0 && state[node] == 1)
                throw new InvalidDataException(
                    "Cyclic articulated cloth skeleton.");
            // Popping emits the topmost ancestor first. Example: parents [1, -1, 1] give the order
            // [1, 0, 2].
            while (depth > 0)
            {
                node = stack[--depth];
                state[node] = 2;
                _order[topologicalCount++] = node;
            }
        }
    }

    internal void SetEndpoints(
        ReadOnlySpan<Matrix> fromLocal, ReadOnlySpan<Matrix> toLocal,
        ReadOnlySpan<Matrix> fromPalette, ReadOnlySpan<Matrix> toPalette)
    {
        // Cleared first so a call that throws leaves the path unusable rather than half updated.
        _ready = false;
        int count = _parents.Length;
        if (fromLocal.Length != count || toLocal.Length != count ||
            fromPalette.Length != count || toPalette.Length != count)
            throw new InvalidDataException(
                "Articulated cloth pose dimensions differ.");
        for (int i = 0; i < count; i++)
        {
            Decompose(fromLocal[i], out _fromScale[i], out _fromRotation[i],
                out _fromTranslation[i]);
            Decompose(toLocal[i], out _toScale[i], out _toRotation[i],
                out _toTranslation[i]);
            if (!Finite(fromPalette[i]) || !Finite(toPalette[i]))
                throw new InvalidDataException(
                    "Nonfinite articulated cloth endpoint.");
        }
        fromPalette.CopyTo(_fromPalette);
        toPalette.CopyTo(_toPalette);
        _ready = true;
    }

    internal void Evaluate(float fraction, Span<Matrix> output)
    {
        bool fractionInvalid = !_ready || output.Length != _parents.Length ||
            !float.IsFinite(fraction) || fraction < 0f || fraction > 1f;
        if (fractionInvalid)
            throw new InvalidDataException(
                "Invalid articulated cloth path evaluation.");
        // The endpoints return the stored palettes exactly, avoiding rounding from decomposing and
        // recomposing.
        if (fraction == 0f)
        {
            _fromPalette.CopyTo(output);
            return;
        }
        if (fraction == 1f)
        {
            _toPalette.CopyTo(output);
            return;
        }
        foreach (int node in _order)
        {
            // Scale and translation blend linearly and rotation by slerp; with XNA row vectors the
            // product applies scale, then rotation, then translation.
            Matrix local =
                Matrix.CreateScale(Vector3.Lerp(
                    _fromScale[node], _toScale[node], fraction)) *
                Matrix.CreateFromQuaternion(Quaternion.Normalize(
                    Quaternion.Slerp(
                        _fromRotation[node], _toRotation[node], fraction))) *
                Matrix.CreateTranslation(Vector3.Lerp(
                    _fromTranslation[node], _toTranslation[node], fraction));
            // Parents come earlier in _order, so _world of the parent already holds this pass's
            // value.
            _world[node] = _parents[node] < 0
                ? local : local * _world[_parents[node]];
            output[node] = _inverseBind[node] * _world[node];
            if (!Finite(output[node])) 
                throw new InvalidDataException("Articulated cloth pose overflow.");
        }
    }

    private static void Decompose(
        Matrix value, out Vector3 scale, out Quaternion rotation,
        out Vector3 translation)
    {
        // Matrices that fail to decompose, or that yield a near-zero quaternion, are rejected
        // before slerp can produce NaN rotations.
        if (!Finite(value) ||
            !value.Decompose(out scale, out rotation, out translation) ||
            !float.IsFinite(rotation.LengthSquared()) ||
            rotation.LengthSquared() < 1e-12f)
            throw new InvalidDataException(
                "Articulated cloth requires finite local TRS transforms.");
        rotation = Quaternion.Normalize(rotation);
    }

    private static bool Finite(Matrix m) =>
        float.IsFinite(m.M11) && float.IsFinite(m.M12) && float.IsFinite(m.M13) && float.IsFinite(m.M14) &&
        float.IsFinite(m.M21) && float.IsFinite(m.M22) && float.IsFinite(m.M23) && float.IsFinite(m.M24) &&
        float.IsFinite(m.M31) && float.IsFinite(m.M32) && float.IsFinite(m.M33) && float.IsFinite(m.M34) &&
        float.IsFinite(m.M41) && float.IsFinite(m.M42) && float.IsFinite(m.M43) && float.IsFinite(m.M44);
}
