/*
 * Provides capsule collision queries and a pose-driven heel deformer for cloth. EllipseMetric
 * turns a capsule with an elliptical cross-section into one with a circular Radius, so every query
 * becomes a distance from the axis segment A..B. Results go back to world space through FromMetric
 * and Gradient, and each gap is divided by the gradient length to approximate a world distance.
 * EdgeDelta feeds all of the edge queries. HeelGuide checks its JSON once and throws on bad input;
 * its Pose must get Update with the frame's joint palette before Apply bends vertices below a
 * pivot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Cloth;

/// <summary>
/// Affine capsule-to-sphere mapping. Measuring in this space reports the actual
/// surface distance while avoiding non-invertible spherical blending at joins.
/// </summary>
internal readonly struct EllipseMetric
{
    /// <summary>
    /// U and V are made orthonormal with Axis; U is the capsule's AxisU with its axial part
    /// removed.
    /// </summary>
    public readonly Vector3 A, B, Axis, U, V;
    public readonly float Length, Radius, Ru, Rv, MaximumMetricScale;

    public EllipseMetric(ClothCapsule c, float thickness)
    {
        A = c.A; B = c.B; Length = (B - A).Length();
        // A zero-length capsule falls back to Vector3.Up as its axis, so the frame still exists.
        Axis = Length > 0.00000001f ? (B - A) / Length : Vector3.Up;
        var u = c.AxisU - Axis * Vector3.Dot(c.AxisU, Axis);
        // If AxisU is parallel to the axis, nothing is left after the projection, so a
        // perpendicular is built by crossing with Z or X, whichever is less aligned.
        if (u.LengthSquared() < 0.000000000001f)
            u = Vector3.Cross(Axis, MathF.Abs(Axis.Z) < .8f ? Vector3.UnitZ : Vector3.Right);
        U = Vector3.Normalize(u); V = Vector3.Normalize(Vector3.Cross(Axis, U));
        Radius = c.Radius + thickness;
        // A RadiusU or RadiusV of zero or less means circular in that direction; thickness pads
        // every radius equally.
        Ru = (c.RadiusU > 0 ? c.RadiusU : c.Radius) + thickness;
        Rv = (c.RadiusV > 0 ? c.RadiusV : c.Radius) + thickness;
        // Bounds how far ToMetric can stretch a displacement; the axis is never scaled, so the
        // bound is at least 1. Example: Radius 0.1, Ru 0.05, Rv 0.2 give ratios 2 and 0.5, so 2.
        MaximumMetricScale = MathF.Max(1, MathF.Max(Radius / Ru, Radius / Rv));
    }
    /// <summary>
    /// Keeps the axial coordinate and rescales U and V to Radius; FromMetric inverts it, so the
    /// surface becomes the points at Radius from A..B.
    /// </summary>
    public Vector3 ToMetric(Vector3 p) { var d = p - A; return A + Axis * Vector3.Dot(d, Axis) + U * (Vector3.Dot(d, U) * Radius / Ru) + V * (Vector3.Dot(d, V) * Radius / Rv); }
    public Vector3 FromMetric(Vector3 p) { var d = p - A; return A + Axis * Vector3.Dot(d, Axis) + U * (Vector3.Dot(d, U) * Ru / Radius) + V * (Vector3.Dot(d, V) * Rv / Radius); }
    /// <summary>
    /// Applies the same diagonal scaling to a metric direction, giving the world gradient of metric
    /// distance; its length converts metric gaps to world gaps.
    /// </summary>
    public Vector3 Gradient(Vector3 metricNormal) => Axis * Vector3.Dot(metricNormal, Axis) + U * (Vector3.Dot(metricNormal, U) * Radius / Ru) + V * (Vector3.Dot(metricNormal, V) * Radius / Rv);
    /// <summary>
    /// Metric and world agree along the axis, so a clamped projection onto A..B is enough.
    /// </summary>
    public Vector3 ClosestMetric(Vector3 p) => A + Axis * Math.Clamp(Vector3.Dot(p - A, Axis), 0, Length);
    /// <summary>
    /// Negative inside, positive outside; on the axis, U stands in for the undefined direction.
    /// </summary>
    public float PointGap(Vector3 p) { var m = ToMetric(p); var d = m - ClosestMetric(m); float l = d.Length(); var n = l > 0.00000001f ? d / l : U; return (l - Radius) / Gradient(n).Length(); }
    public bool ProjectPoint(Vector3 p, out Vector3 result, out Vector3 normal)
    {
        var m = ToMetric(p); var q = ClosestMetric(m); var d = m - q; float l = d.Length();
        result = p; normal = Vector3.Zero;
        // Points on or outside the surface are left unchanged.
        if (l >= Radius) return false;
        var n = l > 0.00000001f ? d / l : U;
        normal = Vector3.Normalize(Gradient(n));
        result = FromMetric(q + n * Radius); return true;
    }
    /// <summary>
    /// Moves a point attached to an old capsule onto this one: clamped axial position scales with
    /// length, overhang past an end scales by the radius ratio, and U/V offsets by their own
    /// ratios. Example: old length 2, new 3, axial 2.5 gives 3 plus 0.5·Radius/old.Radius.
    /// </summary>
    public Vector3 TransportFrom(Vector3 p, in EllipseMetric old)
    {
        var d = p - old.A; float axial = Vector3.Dot(d, old.Axis), c = Math.Clamp(axial, 0, old.Length);
        float newAxial = old.Length > 0.00000001f ? c * Length / old.Length : 0;
        return A + Axis * (newAxial + (axial - c) * Radius / old.Radius)
            + U * (Vector3.Dot(d, old.U) * Ru / old.Ru)
            + V * (Vector3.Dot(d, old.V) * Rv / old.Rv);
    }
    public bool SweepPoint(Vector3 start, Vector3 end, out Vector3 projected, out Vector3 normal, out float time)
    {
        projected = end; normal = Vector3.Zero; time = float.PositiveInfinity;
        var s = ToMetric(start); var e = ToMetric(end);
        var dStart = s - ClosestMetric(s); float lStart = dStart.Length();
        // A start deeper than 0.0001 inside is not swept and returns false.
        if (lStart < Radius - 0.0001f) return false;
        var travel = e - s; if (travel.LengthSquared() < 0.0000000000000001f) return false;
        Vector3 normalStart;
        // A start within tolerance of the surface counts as touching at time 0, but only while
        // moving inward.
        if (lStart <= Radius + 0.00001f && lStart > 0.00000001f)
        {
            normalStart = dStart / lStart;
            if (Vector3.Dot(travel, normalStart) >= 0) return false;
            time = 0;
        }
        else
        {
            if (Length > 0.00000001f)
            {
                // Quadratic sweep: the point's distance to the capsule centerline
                // is invariant along a cylinder's linear end-cap coordinate.
                var q = s - A;
                float s0 = Vector3.Dot(q, Axis), v = Vector3.Dot(travel, Axis);
                var radial = q - Axis * s0; var radialVelocity = travel - Axis * v;
                float qa = radialVelocity.LengthSquared();
                float qb = Vector3.Dot(radial, radialVelocity);
                float qc = radial.LengthSquared() - Radius * Radius;
                // Roots of |radial + t·radialVelocity|² = Radius²; the smaller root is entry, kept
                // only within the move and the axial span.
                float disc = qb * qb - qa * qc;
                if (qa > 0.0000000000000001f && disc >= 0)
                {
                    float candidate = (-qb - MathF.Sqrt(disc)) / qa;
                    float along = s0 + candidate * v;
                    if (candidate >= 0 && candidate <= 1 && along >= 0 && along <= Length)
                        time = candidate;
                }
            }
            // Sphere sweeps are deliberately kept as a safe envelope for the
            // end caps and overlapping start states.
            time = MathF.Min(time, SphereEntry(s, travel, A, Radius));
            time = MathF.Min(time, SphereEntry(s, travel, B, Radius));
            if (!float.IsFinite(time)) return false;
            var swept = s + travel * time;
            var d = swept - ClosestMetric(swept); float l = d.Length();
            // A swept point on the axis has no normal, so no contact is reported.
            if (l < 0.00000001f) return false;
            normalStart = d / l;
        }
        // Snaps the hit radially onto the surface to remove drift from the root solve.
        var hit = s + travel * time; hit = ClosestMetric(hit) + normalStart * Radius;
        var oldPoint = FromMetric(hit); normal = Vector3.Normalize(Gradient(normalStart));
        var delta = end - oldPoint;
        // Removes only the into-surface part of the remaining motion, so the point slides, then
        // adds a 0.00001 outward offset.
        projected = oldPoint + delta - normal * MathF.Min(0, Vector3.Dot(delta, normal)) + normal * 0.00001f;
        return true;
    }
    static float SphereEntry(Vector3 start, Vector3 travel, Vector3 center, float radius)
    {
        var q = start - center;
        float a = travel.LengthSquared(), b = Vector3.Dot(q, travel), c = q.LengthSquared() - radius * radius;
        float disc = b * b - a * c;
        if (a < 0.0000000000000001f || disc < 0) return float.PositiveInfinity;
        float t = (-b - MathF.Sqrt(disc)) / a;
        // A start inside the sphere gives a negative root and so counts as no entry.
        return t >= 0 && t <= 1 ? t : float.PositiveInfinity;
    }

    // Segment-segment distance in the capsule's affine coordinates.
    public Vector3 EdgeDelta(Vector3 worldA, Vector3 worldB, out float edgeT)
    {
        // The closest-point solve runs in double to reduce cancellation for nearly parallel
        // segments.
        static double Dot(Vector3 x, Vector3 y) => (double)x.X * y.X + (double)x.Y * y.Y + (double)x.Z * y.Z;
        // s runs along the edge, t along the axis; d2 needs no mapping because ToMetric leaves
        // axial vectors unchanged.
        var o=ToMetric(worldA); var d1=ToMetric(worldB)-o; var d2=B-A; var r=o-A;
        double a=Dot(d1,d1),e=Dot(d2,d2),f=Dot(d1,d2),c=Dot(d1,r),g=Dot(d2,r),s,t;
        if(a<=1e-16){s=0;t=e<=1e-16?0:Math.Clamp(g/e,0,1);}
        else if(e<=1e-16){t=0;s=Math.Clamp(-c/a,0,1);}
        else{
            // Nearly parallel segments start at s = 0; t is then solved for s, and if it leaves
            // [0,1] it is clamped and s re-solved.
            double den=a*e-f*f; s=den>1e-14*a*e?Math.Clamp((f*g-c*e)/den,0,1):0;
            t=(f*s+g)/e;
            if(t<0){t=0;s=Math.Clamp(-c/a,0,1);}
            else if(t>1){t=1;s=Math.Clamp((f-c)/a,0,1);}
        }
        edgeT=(float)s;
        return o+d1*edgeT-(A+d2*(float)t);
    }
    public float EdgeGap(Vector3 a,Vector3 b){var d=EdgeDelta(a,b,out _);float l=d.Length();var n=l>1e-8f?d/l:U;return (l-Radius)/Gradient(n).Length();}
    // Metric projection for segment union participation.  The returned gap is
    // the actual projection depth along that world normal in the original
    // capsule; the PBD solver linearizes only within this current pass.
    public bool EdgeDiscrete(Vector3 a,Vector3 b,out float t,out Vector3 normal,out float depth)
    {
        // Degenerate or deep cases are handled below; l at or beyond Radius means no contact.
        var d=EdgeDelta(a,b,out t);float l=d.Length();normal=Vector3.Zero;depth=0;
        if(l>=Radius)return false;
        Vector3 n;
        if(l>1e-8f)n=d/l;
        else{n=Vector3.Cross(ToMetric(b)-ToMetric(a),Axis);if(n.LengthSquared()<1e-12f)n=U;n=Vector3.Normalize(n);}
        var g=Gradient(n);float gl=g.Length();normal=g/gl;depth=(Radius-l)/gl;return true;
    }
    public bool SweepEdge(Vector3 startA,Vector3 startB,Vector3 endA,Vector3 endB,
        out float edgeT,out Vector3 normal,out float depth,out float time,out Vector3 hitPoint)
    {
        edgeT=0;normal=Vector3.Zero;depth=0;time=0;hitPoint=Vector3.Zero;
        var travelA=endA-startA;var travelB=endB-startB;
        // Points on a linearly moving segment travel no farther than its farther endpoint, so this
        // bounds metric speed and gap/metricProgress cannot step past the surface.
        float metricProgress=MathF.Max(travelA.Length(),travelB.Length())*MaximumMetricScale;
        if(metricProgress<=1e-8f)return false;
        // A point is a zero-length segment, so this TOI path is shared by all
        // four point-vs-segment cases.  Ray marching follows the capsule
        // boundary; a fixed endpoint projection can stab through a thin capsule.
        for(int iteration=0;iteration<24;iteration++)
        {
            // Conservative advancement over at most 24 steps; running out of steps reports no hit.
            var pointA=startA+travelA*time;var pointB=startB+travelB*time;
            var delta=EdgeDelta(pointA,pointB,out edgeT);float length=delta.Length();
            // Non-finite or zero distances, and an edge already deeper than 0.0001 at time 0, give
            // no hit.
            if(!float.IsFinite(length)||length<=1e-8f||(time==0&&length<Radius-.0001f))return false;
            var direction=delta/length;
            // Recovers the closest axis point in metric space, then the world surface point along
            // the separating direction.
            var closestMetric=ToMetric(Vector3.Lerp(pointA,pointB,edgeT))-delta;
            var closest=FromMetric(closestMetric+direction*Radius);
            normal=Vector3.Normalize(Gradient(direction));
            // Positive projection of both endpoints is a rigorous CCD proof of
            // separation for this affine capsule distance field.
            float na=Vector3.Dot(endA-closest,normal),nb=Vector3.Dot(endB-closest,normal);
            if(MathF.Min(na,nb)>=1e-5f)return false;
            float gap=length-Radius;
            // Within 2e-6 counts as contact; depth is how far the end pose at edgeT lies below the
            // tangent plane plus a 1e-5 margin.
            if(gap<=2e-6f)
            {
                depth=1e-5f-Vector3.Dot(Vector3.Lerp(endA,endB,edgeT)-closest,normal);
                hitPoint=Vector3.Lerp(pointA,pointB,edgeT);return depth>1e-6f;
            }
            time+=gap/metricProgress;
            // Passing the end of the step without contact means no hit.
            if(time>1)return false;
        }
        return false;
    }
}

/// <summary>Pose-driven unilateral collider for the shared flexed heel.</summary>
internal sealed class HeelGuide
{
    internal readonly record struct Influence(int Joint, float Weight);
    internal sealed record Probe(Vector3 Position, Influence[] Influences);
    private readonly int ownerJoint;
    /// <summary>
    /// pivotY is the owner-space height where bending starts, fixAboveY the rest height above which
    /// vertices stay put, bendLength the depth over which the angle ramps in.
    /// </summary>
    private readonly float pivotY, fixAboveY, bendLength;
    /// <summary>
    /// stations maps owner X to a reference Z; response maps probe angle in degrees to bend angle
    /// in degrees.
    /// </summary>
    private readonly Vector2[] stations, response;
    private readonly Probe[] probes;

    internal HeelGuide(JsonElement json, int jointCount)
    {
        Require(json.ValueKind==JsonValueKind.Object);
        ownerJoint=Joint(json.GetProperty("ownerJoint"),jointCount);
        pivotY=Number(json.GetProperty("pivotY"),-5,5);
        // fixAboveY must lie no more than 0.25 above the pivot.
        fixAboveY=Number(json.GetProperty("fixAboveY"),pivotY,pivotY+.25f);
        bendLength=Number(json.GetProperty("bendLength"),.025f,1);
        stations=Points(json,"stations",-5,5,-5,5,false);response=Points(json,"response",-90,90,0,65,true);
        Require(response[0].Y==0);
        var result=new List<Probe>();
        foreach(var item in Array(json.GetProperty("probes"),1,256).EnumerateArray())
        {
            var position=Array(item.GetProperty("position"),3,3);
            var p=new Vector3(Number(position[0],-5,5),Number(position[1],-5,5),Number(position[2],-5,5));
            var influences=new List<Influence>();float total=0;
            foreach(var itemInfluence in Array(item.GetProperty("influences"),1,8).EnumerateArray())
            {
                int bone=Joint(itemInfluence.GetProperty("joint"), jointCount);
                float w=Number(itemInfluence.GetProperty("weight"),0,1);
                // Weights must be positive, and each joint may appear only once per probe.
                Require(w>0 && !influences.Any(b=>b.Joint==bone));
                influences.Add(new Influence(bone,w));total+=w;
            }
            // Weights must sum to 1 within 0.001.
            Require(MathF.Abs(total-1)<.001f);
            result.Add(new Probe(p,influences.ToArray()));
        }
        probes=result.ToArray();
    }

    internal static void Require(bool valid)
    {
        if(!valid)throw new InvalidDataException("Invalid heel guide geometry or joint.");
    }
    internal static float Number(JsonElement value,float min,float max)
    {
        Require(value.ValueKind==JsonValueKind.Number && value.TryGetSingle(out _));
        var result=value.GetSingle();Require(float.IsFinite(result)&&result>=min&&result<=max);return result;
    }
    internal static JsonElement Array(JsonElement value,int min,int max)
    {
        Require(value.ValueKind==JsonValueKind.Array && value.GetArrayLength()>=min && value.GetArrayLength()<=max);
        return value;
    }
    private static int Joint(JsonElement value,int jointCount)
    {
        Require(value.ValueKind==JsonValueKind.Number && value.TryGetInt32(out _));
        // The unsigned cast rejects negative indices and indices at or past jointCount in one
        // compare.
        var result=value.GetInt32();Require((uint)result<jointCount);return result;
    }
    private static Vector2[] Points(JsonElement json,string key,float xmin,float xmax,float ymin,float ymax,bool monotone)
    {
        var result=new List<Vector2>();
        foreach(var item in Array(json.GetProperty(key),2,128).EnumerateArray())
        {
            Array(item,2,2);var value=new Vector2(Number(item[0],xmin,xmax),Number(item[1],ymin,ymax));
            // X must rise strictly, which keeps Sample's divisor nonzero; when monotone, Y may not
            // fall.
            Require(result.Count==0||(value.X>result[^1].X && (!monotone||value.Y>=result[^1].Y)));
            result.Add(value);
        }
        return result.ToArray();
    }
    private static float Sample(Vector2[] curve,float x)
    {
        // Piecewise-linear, held flat past both ends. Example: (0,0),(10,20) at x = 5 gives 10.
        if(x<=curve[0].X)return curve[0].Y;if(x>=curve[^1].X)return curve[^1].Y;
        int lo=0,hi=curve.Length-1;
        while(hi-lo>1){int m=(lo+hi)/2;if(x<curve[m].X)hi=m;else lo=m;}
        return MathHelper.Lerp(curve[lo].Y,curve[hi].Y,(x-curve[lo].X)/(curve[hi].X-curve[lo].X));
    }

    /// <summary>Evaluate the pose once per frame from the driven helper palette.</summary>
    internal sealed class Pose
    {
        private HeelGuide spec;
        private const int Segments=64;
        /// <summary>
        /// Bent centerline at Segments+1 depths; index 0 is never written and stays at the pivot.
        /// </summary>
        private readonly float[] arcY=new float[Segments+1],arcZ=new float[Segments+1];
        private Matrix owner,inverse;private float angle;
        /// <summary>
        /// Until Update runs, angle is 0, so Apply changes nothing.
        /// </summary>
        public Pose(HeelGuide spec){this.spec=spec;}
        internal void Update(Matrix[] palette)
        {
            owner=palette[spec.ownerJoint];float det=owner.Determinant();
            // A singular or non-finite owner transform throws instead of giving a broken inverse.
            if(!float.IsFinite(det)||MathF.Abs(det)<=1e-8f)throw new InvalidDataException("Invalid heel guide owner transform.");
            inverse=Matrix.Invert(owner);
            // atan2 with a positive second argument stays within (-90, 90), so starting at -90
            // lets any probe win the maximum.
            float a=-90;
            foreach(var p in spec.probes)
            {
                var sum=Vector3.Zero;foreach(var b in p.Influences)sum+=Vector3.Transform(p.Position,palette[b.Joint])*b.Weight;
                var shin=Vector3.Transform(sum,inverse);
                // The depth is floored at 0.06 so probes at or above the pivot give no extreme
                // angle; the steepest probe drives the bend.
                a=MathF.Max(a,MathHelper.ToDegrees(MathF.Atan2(Sample(spec.stations,shin.X)-shin.Z,
                    MathF.Max(.06f,spec.pivotY-shin.Y))));
            }
            angle=MathHelper.ToRadians(Sample(spec.response,a));
            // With no bend the arc tables are left stale; Apply returns early in that case.
            if(angle==0)return;
            float oldD=1,olds=0,h=spec.bendLength/Segments;
            for(int i=1;i<=Segments;i++)
            {
                // The bend angle follows smoothstep from 0 to angle over bendLength; the
                // centerline is integrated with the trapezoid rule.
                float t=(float)i/Segments,b=angle*t*t*(3-2*t),bd=MathF.Cos(b),bs=MathF.Sin(b);
                arcY[i]=arcY[i-1]+.5f*h*(oldD+bd);arcZ[i]=arcZ[i-1]+.5f*h*(olds+bs);
                oldD=bd;olds=bs;
            }
        }
        internal void Apply(float restY,ref Vector3 position,ref Vector3 normal)
        {
            // Rest vertices at or above fixAboveY, and every vertex when unbent, are skipped.
            if(angle==0||restY>=spec.fixAboveY)return;
            var local=Vector3.Transform(position,inverse);float depth=spec.pivotY-local.Y;
            if(depth<=0)return;
            float t=MathF.Min(1f,depth/spec.bendLength),b=angle*t*t*(3-2*t);
            float d=MathF.Cos(b),s=MathF.Sin(b);
            float q=t*Segments;int lo=Math.Min(Segments-1,(int)q);
            // Past bendLength the centerline continues straight along its final direction.
            float baseDepth=MathF.Max(0,depth-spec.bendLength);
            float cy=MathHelper.Lerp(arcY[lo],arcY[lo+1],q-lo)+baseDepth*d;
            float cz=MathHelper.Lerp(arcZ[lo],arcZ[lo+1],q-lo)+baseDepth*s;
            float current=HeelGuide.Sample(spec.stations,local.X),radial=local.Z-current;
            // Rotates the Z offset from the station curve by b about the bent centerline; with b =
            // 0 the original Y and Z come back.
            local.Y=spec.pivotY-cy-radial*s;local.Z=current-cz+radial*d;
            position=Vector3.Transform(local,owner);
            var nv=Vector3.TransformNormal(normal,inverse);float old=nv.Y;
            // The normal gets the same YZ rotation in owner space, then returns to world and is
            // renormalized unless degenerate.
            nv.Y=d*old-s*nv.Z;nv.Z=s*old+d*nv.Z;normal=Vector3.TransformNormal(nv,owner);
            if(normal.LengthSquared()>1e-12f)normal.Normalize();
        }
    }
}
