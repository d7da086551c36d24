/*
 * Reads a tabard guide from JSON and checks every joint index, point, weight and range, throwing
 * InvalidDataException at the first bad field. Each frame it turns the bone matrices into one
 * parent matrix for the panel. CurrentFrame works in the owner joint's space and turns the forward
 * offset of each knee into a 0-to-1 blend, where 0 is the right thigh and 1 the left. With
 * thighContact, the nested guide builds the frame from Gaussian-weighted correctives. With neither
 * thighContact nor hinge, the two thigh matrices are lerped. With a hinge, the panel pitches about
 * X, optionally damped by foot lift.
 */
using Microsoft.Xna.Framework;
using System.Text;

namespace RenraDex.Game.Rendering.Cloth;

/// Custom skirt guide contract.
internal sealed class TabardGuide
{
    /// <summary>
    /// Each index lies in [0, jointCount), and the three must differ; Owner supplies the reference
    /// space and the final parent transform.
    /// </summary>
    internal readonly int Owner, Left, Right;
    /// <summary>
    /// Rest-pose knee points in each thigh bone's space; CurrentFrame measures how far their Z has
    /// moved in owner space.
    /// </summary>
    internal readonly Vector3 LeftKnee, RightKnee;
    /// <summary>
    /// Knee advance, in owner units, that swings the blend from the even mix at 0.5 fully to one
    /// thigh; the lower bound of 0.02 keeps the division in CurrentFrame away from zero.
    /// </summary>
    internal readonly float Transition;
    /// <summary>
    /// One weight in [0, 1] per visible panel vertex, in JSON array order.
    /// </summary>
    internal readonly float[] Free;
    /// <summary>
    /// Null unless a hinge block is given; only its presence selects the hinge branch of
    /// CurrentFrame.
    /// </summary>
    readonly Vector3? _hingePivot;
    readonly float _maxHingeAngle;
    /// <summary>
    /// False means a front hinge, with pitch clamped to [-max, 0]; true means a rear hinge, clamped
    /// to [0, max], and also flips the sign of the knee advance.
    /// </summary>
    readonly bool _rearHinge;
    readonly ThighContactGuide _thighContact;
    /// <summary>
    /// -1 means no strideSupport was configured; CurrentFrame tests only _leftFoot.
    /// </summary>
    readonly int _leftFoot, _rightFoot;
    readonly Vector3 _leftFootPoint, _rightFootPoint;
    /// <summary>
    /// Foot-lift range for the stride blend: at or below _restLift the hinge pitch becomes zero,
    /// and at or above _strideLift it is kept whole.
    /// </summary>
    readonly float _restLift, _strideLift;
    /// <summary>
    /// Checked as start &lt; end, each in [-5, 5]; stays null when absent.
    /// </summary>
    internal readonly Vector2? PelvisRamp;
    internal TabardGuide(
        System.Text.Json.JsonElement json,
        int jointCount,
        int vertexCount)
    {
        // Accepts only a three-number array with each component in [-5, 5].
        static Vector3 Point(System.Text.Json.JsonElement v)
        {
            if (v.ValueKind != System.Text.Json.JsonValueKind.Array ||
                v.GetArrayLength() != 3)
            {
                throw new InvalidDataException(
                    "Invalid tabard guide point.");
            }

            return new(Value(v[0], -5, 5),
                Value(v[1], -5, 5),
                Value(v[2], -5, 5));
        }

        // Set first so the values stand when no strideSupport block follows.
        _leftFoot = -1;
        _rightFoot = -1;
        Owner = Integer("ownerJoint");
        Left = Integer("leftJoint");
        Right = Integer("rightJoint");
        if (Owner == Left || Owner == Right || Left == Right)
        {
            throw new InvalidDataException(
                "Tabard guide requires distinct joints.");
        }
        LeftKnee = Point(json.GetProperty("leftKnee"));
        RightKnee = Point(json.GetProperty("rightKnee"));
        Transition = Value(json.GetProperty("transition"), 0.02f, 0.5f);
        if (json.TryGetProperty("hinge", out var hinge))
        {
            if (hinge.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !hinge.TryGetProperty("pivot", out var pivot) ||
                !hinge.TryGetProperty("maxAngle", out var maxAngle))
            {
                throw new InvalidDataException(
                    "Invalid tabard hinge.");
            }
            _hingePivot = Point(pivot);
            // Positive lower bound, so a hinge can always swing at least a little.
            _maxHingeAngle = Value(maxAngle, .001f, 2);
            if (hinge.TryGetProperty("strideSupport", out var gate))
            {
                // These joints come from the strideSupport object, not the root, but share the
                // same bound check.
                _leftFoot = Integer("leftJoint", gate);
                _rightFoot = Integer("rightJoint", gate);
                _leftFootPoint = Point(gate.GetProperty("leftAnkle"));
                _rightFootPoint = Point(gate.GetProperty("rightAnkle"));
                if (gate.TryGetProperty("pelvisRamp", out var ramp))
                {
                    if (ramp.ValueKind !=
                            System.Text.Json.JsonValueKind.Array ||
                        ramp.GetArrayLength() != 2)
                    {
                        throw new InvalidDataException(
                            "Invalid pelvis support ramp.");
                    }

                    var start = Value(ramp[0], -5, 5);
                    var end = Value(ramp[1], -5, 5);
                    if (end <= start)
                    {
                        throw new InvalidDataException(
                            "Invalid pelvis support ramp.");
                    }

                    PelvisRamp = new(start, end);
                }
                _restLift = Value(gate.GetProperty("restLift"), 0, 1);
                _strideLift = Value(gate.GetProperty("strideLift"), 0, 1);
                // A stride lift above the rest lift keeps the divisor in CurrentFrame positive.
                if (_strideLift <= _restLift || _leftFoot == _rightFoot ||
                    _leftFoot == Owner || _rightFoot == Owner)
                {
                    throw new InvalidDataException(
                        "Invalid stride support range.");
                }
            }
            if (hinge.TryGetProperty("direction", out var direction) &&
                (direction.ValueKind !=
                    System.Text.Json.JsonValueKind.String ||
                 direction.GetString() is not "front" and not "rear"))
            {
                throw new InvalidDataException(
                    "Invalid tabard hinge direction.");
            }
            // When direction is absent, TryGetProperty leaves a default element whose kind is not
            // String, so the hinge stays a front hinge.
            if (direction.ValueKind ==
                System.Text.Json.JsonValueKind.String)
            {
                _rearHinge = direction.GetString() == "rear";
            }
        }
        // The hinge is parsed above, so this check already sees _hingePivot.
        if (json.TryGetProperty("thighContact", out var contact))
        {
            if (_hingePivot != null)
                throw new InvalidDataException(
                    "Thigh contact and hinge are mutually exclusive.");
            _thighContact = new(contact);
        }
        var free = json.GetProperty("free");
        if (free.ValueKind != System.Text.Json.JsonValueKind.Array ||
            free.GetArrayLength() != vertexCount)
        {
            throw new InvalidDataException(
                "Tabard guide weights must match the visible panel.");
        }
        // Runs only after the length check, so Free always matches vertexCount.
        Free = free.EnumerateArray().Select(
            v => Value(v, 0, 1)).ToArray();

        // Reads a joint index from the root, or from the strideSupport object when gate is given.
        // The unsigned cast makes a negative index fail the same bound test as one past the end. A
        // missing key throws from GetProperty before this check runs.
        int Integer(string key, System.Text.Json.JsonElement? gate = null)
        {
            var source = gate ?? json;
            if (!source.GetProperty(key).TryGetInt32(out var joint) ||
                (uint)joint >= jointCount)
            {
                throw new InvalidDataException(gate == null
                    ? "Invalid tabard guide joint."
                    : "Invalid stride support joint.");
            }

            return joint;
        }
    }

    /// <summary>
    /// Returns the panel's parent matrix for the current pose. strideBlend reports the foot-lift
    /// factor applied to the hinge pitch, and stays 1 on the thigh-contact and plain-lerp paths and
    /// when no stride support is set. bones must be indexable by every configured joint.
    /// </summary>
    internal Matrix CurrentFrame(Matrix[] bones,
        out float strideBlend)
    {
        strideBlend = 1;
        var owner = bones[Owner];
        // A near-singular owner cannot be inverted, and every later step works in its local space.
        if (MathF.Abs(owner.Determinant()) < 1e-8f)
        {
            throw new InvalidDataException(
                "Invalid tabard pelvis transform.");
        }
        var inverse = Matrix.Invert(owner);
        // Expresses the thigh in owner space; atan2(M23, M22) recovers the angle about X, because
        // an X rotation by a puts sin a in M23 and cos a in M22.
        float RawPitch(Matrix thigh)
        {
            var local = thigh * inverse;
            return MathF.Atan2(local.M23, local.M22);
        }
        float ClampPitch(float pitch)
        {
            return _rearHinge
                ? MathHelper.Clamp(pitch, 0, _maxHingeAngle)
                : MathHelper.Clamp(pitch, -_maxHingeAngle, 0);
        }
        // Height gained in owner Y by a rest-pose point after its joint's current transform.
        float Lift(int joint, Vector3 point)
        {
            var p = Vector3.Transform(
                Vector3.Transform(point, bones[joint]), inverse);
            return p.Y - point.Y;
        }

        var left = Vector3.Transform(
            Vector3.Transform(LeftKnee, bones[Left]), inverse);
        var right = Vector3.Transform(
            Vector3.Transform(RightKnee, bones[Right]), inverse);
        // Positive when the left knee has moved further along Z than the right from rest, or the
        // reverse for a rear hinge.
        var advance = (_rearHinge
            ? (right.Z - RightKnee.Z) - (left.Z - LeftKnee.Z)
            : (left.Z - LeftKnee.Z) - (right.Z - RightKnee.Z));
        // Example: with Transition 0.1 and advance 0.025, raw is 0.75 and smoothstep gives
        // 0.84375. Equal advances give raw 0.5 and an even mix.
        var raw = MathHelper.Clamp(.5f + advance / Transition, 0, 1);
        var blend = raw * raw * (3 - 2 * raw);
        if (_thighContact != null)
            return _thighContact.Frame(bones[Right], bones[Left],
                blend, owner, inverse);
        if (_hingePivot.HasValue == false)
        {
            // Element-wise blend of the two thigh matrices, 0 giving the right and 1 the left.
            return Matrix.Lerp(bones[Right], bones[Left], blend);
        }
        var pivot = _hingePivot.GetValueOrDefault();
        var rightPitch = RawPitch(bones[Right]);
        var leftPitch = RawPitch(bones[Left]);
        // Each thigh's pitch is clamped to the hinge side first, so a thigh swinging the other way
        // adds nothing.
        var pitch = MathHelper.Lerp(
            ClampPitch(rightPitch), ClampPitch(leftPitch),
            blend);
        if (_leftFoot >= 0)
        {
            // The higher of the two foot lifts drives the damping.
            var supportLift = MathF.Max(
                Lift(_leftFoot, _leftFootPoint),
                Lift(_rightFoot, _rightFootPoint));
            // Example: restLift 0.1, strideLift 0.3 and a lift of 0.2 give liftBlend 0.5, whose
            // smoothstep is 0.5, halving the pitch.
            var liftBlend = MathHelper.Clamp(
                (supportLift - _restLift) /
                    (_strideLift - _restLift), 0, 1);
            strideBlend = liftBlend * liftBlend *
                (3 - 2 * liftBlend);
            pitch *= strideBlend;
        }
        // Row-vector order: move the pivot to the origin, rotate about X, move it back, then apply
        // the owner transform.
        return Matrix.CreateTranslation(-pivot)
            * Matrix.CreateRotationX(pitch) *
            Matrix.CreateTranslation(pivot) * owner;
    }
    /// <summary>
    /// Accepts only a finite JSON number inside [min, max], bounds included; anything else throws,
    /// including a string holding digits.
    /// </summary>
    internal static float Value(
        System.Text.Json.JsonElement element,
        float min,
        float max)
    {
        if (element.ValueKind != System.Text.Json.JsonValueKind.Number ||
            !element.TryGetSingle(out var output) ||
            !float.IsFinite(output) ||
            output < min || output > max)
        {
            throw new InvalidDataException(
                "Invalid tabard guide value.");
        }
        return output;
    }

    /// <summary>
    /// Places the panel from both thigh flex angles. It sums Gaussian-weighted corrective angles
    /// and offsets about a pivot, then anchors the result to a weighted mount point or to the
    /// blended position the thighs carry the pivot to.
    /// </summary>
    sealed class ThighContactGuide
    {
        /// <summary>
        /// Flex centres and radii per thigh, right first, plus the offset and angles the corrective
        /// adds at full weight.
        /// </summary>
        readonly record struct Corrective(
            double RightFlex, double LeftFlex,
            double RightRadius, double LeftRadius,
            Vector3 Offset,
            double Yaw, double Pitch, double Roll);
        readonly Vector3 _pivot;
        readonly Vector3? _mountWeights;
        /// <summary>
        /// True when the JSON frame is "owner"; Frame then skips blending the thigh rotations into
        /// the result.
        /// </summary>
        readonly bool _ownerFrame;
        readonly Corrective[] _correctives;

        /// <summary>
        /// Checks every field and throws InvalidDataException at the first bad one: the pivot
        /// within ±5, offsets within ±0.15, and corrective angles within ±π/2.
        /// </summary>
        internal ThighContactGuide(
            System.Text.Json.JsonElement contact)
        {
            _pivot = Point(contact, "pivot", 5);
            if (contact.TryGetProperty("frame", out var frame))
            {
                if (frame.ValueKind !=
                        System.Text.Json.JsonValueKind.String ||
                    frame.GetString() != "owner")
                {
                    throw new InvalidDataException(
                        "Invalid thigh contact frame.");
                }
                _ownerFrame = true;
            }
            // Stored as X for left, Y for owner and Z for right; the three must sum to 1 within
            // 1e-5, as in 0.25, 0.5, 0.25.
            if (contact.TryGetProperty("mountWeights", out var mount))
            {
                var values = Array(contact, "mountWeights", 3);
                var left = Number(values[0], 0, 1);
                var middle = Number(values[1], 0, 1);
                var right = Number(values[2], 0, 1);
                var sum = left + middle + right;
                if (sum < .99999 || sum > 1.00001)
                {
                    throw new InvalidDataException(
                        "Invalid thigh contact mount weights.");
                }
                _mountWeights = new(
                    (float)left, (float)middle, (float)right);
            }
            // At most 16 entries; an empty array is allowed and leaves Frame with no rotation or
            // offset.
            var items = Field(contact, "correctives");
            if (items.ValueKind !=
                    System.Text.Json.JsonValueKind.Array ||
                items.GetArrayLength() > 16)
            {
                throw new InvalidDataException(
                    "Invalid thigh contact correctives.");
            }
            _correctives = new Corrective[items.GetArrayLength()];
            var index = 0;
            foreach (var entry in items.EnumerateArray())
            {
                var flex = Array(entry, "flex", 2);
                var radius = Array(entry, "radius", 2);
                var rightRadius = Number(
                    radius[0], 0, Math.PI);
                var leftRadius = Number(
                    radius[1], 0, Math.PI);
                // A zero radius would divide by zero in Frame, so the lower bound is made
                // exclusive here.
                if (rightRadius <= 0 || leftRadius <= 0)
                {
                    throw new InvalidDataException(
                        "Invalid thigh contact radius.");
                }
                _correctives[index++] = new(
                    Number(flex[0], -Math.PI, Math.PI),
                    Number(flex[1], -Math.PI, Math.PI),
                    rightRadius,
                    leftRadius,
                    Point(entry, "offset", .15),
                    Number(Field(entry, "yaw"), -Math.PI / 2,
                        Math.PI / 2),
                    Number(Field(entry, "pitch"), -Math.PI / 2,
                        Math.PI / 2),
                    entry.TryGetProperty("roll", out var roll)
                        ? Number(roll, -Math.PI / 2,
                            Math.PI / 2)
                        : 0);
            }
        }

        /// <summary>
        /// blend is the 0-to-1 value from CurrentFrame, 0 meaning right and 1 left; owner and
        /// inverseOwner must be mutual inverses.
        /// </summary>
        internal Matrix Frame(Matrix rightBone, Matrix leftBone,
            float blend, Matrix owner, Matrix inverseOwner)
        {
            var rightLocal = rightBone * inverseOwner;
            var leftLocal = leftBone * inverseOwner;
            // Negated relative to the hinge pitch in CurrentFrame, so the flex centres in the data
            // use the opposite sign.
            var rightFlex = -Math.Atan2(
                (double)rightLocal.M23,
                (double)rightLocal.M22);
            var leftFlex = -Math.Atan2(
                (double)leftLocal.M23,
                (double)leftLocal.M22);
            var yaw = 0.0;
            var pitch = 0.0;
            var roll = 0.0;
            var offset = Vector3.Zero;
            foreach (var correct in _correctives)
            {
                var rightX = (rightFlex - correct.RightFlex)
                    / correct.RightRadius;
                var leftX = (leftFlex - correct.LeftFlex)
                    / correct.LeftRadius;
                // Example: a flex at both centres gives weight 1, and one radius off on one thigh
                // gives exp(-0.5), about 0.61. Weights are not normalized, so overlapping
                // correctives add up.
                var weight = Math.Exp(-.5 * (
                    rightX * rightX + leftX * leftX));
                yaw += weight * correct.Yaw;
                pitch += weight * correct.Pitch;
                roll += weight * correct.Roll;
                offset += (float)weight * correct.Offset;
            }
            // Moves the pivot to the origin and never adds it back; the later translation to the
            // mount point or to the blended point sets where it lands.
            var delta = Matrix.CreateTranslation(-_pivot);
            // Skipped at zero, so correctives without roll keep the plain yaw-then-pitch order.
            if (roll != 0)
            {
                delta *= Matrix.CreateRotationZ((float)roll);
            }
            delta *= Matrix.CreateRotationY((float)yaw)
                * Matrix.CreateRotationX((float)pitch)
                * Matrix.CreateTranslation(offset);
            if (_ownerFrame == false)
            {
                // Scale is discarded; only each thigh's rotation and translation in owner space
                // are kept.
                if (rightLocal.Decompose(out _, out var rightRotation,
                        out var rightTranslation) == false ||
                    leftLocal.Decompose(out _, out var leftRotation,
                        out var leftTranslation) == false)
                {
                    throw new InvalidDataException(
                        "Invalid thigh contact transform.");
                }
                // Each rotation is normalized before mixing with the same blend used for the
                // knees.
                var rotation = Quaternion.Lerp(
                    Quaternion.Normalize(rightRotation),
                    Quaternion.Normalize(leftRotation), blend);
                delta *= Matrix.CreateFromQuaternion(rotation);
            }
            // Matrix is a struct, so this changes only the local copy. Owner's rotation is kept,
            // and its origin becomes the weighted sum of the pivot's world positions under owner,
            // left and right.
            if (_mountWeights is { } weights)
            {
                owner.Translation =
                    Vector3.Transform(_pivot, owner) * weights.Y +
                    Vector3.Transform(_pivot, leftBone) * weights.X +
                    Vector3.Transform(_pivot, rightBone) * weights.Z;
                return delta * owner;
            }
            // The pivot as carried by each thigh in owner space, blended right-to-left, becomes
            // the origin before the owner transform.
            var point = Vector3.Lerp(
                Vector3.Transform(_pivot, rightLocal),
                Vector3.Transform(_pivot, leftLocal), blend);
            return delta * Matrix.CreateTranslation(point) * owner;
        }
        /// <summary>
        /// Requires an object with the key and names the missing key in the exception.
        /// </summary>
        internal static System.Text.Json.JsonElement Field(
            System.Text.Json.JsonElement entry, string key)
        {
            if (entry.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !entry.TryGetProperty(key, out var value))
            {
                throw new InvalidDataException(
                    "Missing thigh contact field: " + key);
            }
            return value;
        }
        /// <summary>
        /// Requires an array of exactly length entries under the key.
        /// </summary>
        internal static System.Text.Json.JsonElement Array(
            System.Text.Json.JsonElement entry, string key,
            int length)
        {
            var value = Field(entry, key);
            if (value.ValueKind !=
                    System.Text.Json.JsonValueKind.Array ||
                value.GetArrayLength() != length)
            {
                throw new InvalidDataException(
                    "Invalid thigh contact array: " + key);
            }
            return value;
        }
        /// <summary>
        /// Double counterpart of Value, with inclusive bounds and a finite value required.
        /// </summary>
        internal static double Number(
            System.Text.Json.JsonElement value,
            double min,
            double max)
        {
            if (value.ValueKind != System.Text.Json.JsonValueKind.Number ||
                value.TryGetDouble(out var number) == false ||
                double.IsFinite(number) == false ||
                number < min || number > max)
            {
                throw new InvalidDataException(
                    "Invalid thigh contact value.");
            }
            return number;
        }
        /// <summary>
        /// Three numbers each within ±limit, narrowed to float.
        /// </summary>
        internal static Vector3 Point(
            System.Text.Json.JsonElement entry, string key,
            double limit)
        {
            var values = Array(entry, key, 3);
            return new(
                (float)Number(values[0], -limit, limit),
                (float)Number(values[1], -limit, limit),
                (float)Number(values[2], -limit, limit));
        }
    }
}
