/*
 * Reads a skin offset from JSON and, each frame, scales a small fixed displacement by how the two
 * thigh joints are posed relative to the pelvis. The constructor checks every field and throws
 * InvalidDataException on any missing or out-of-range value. CurrentVector then combines those
 * checked values with the current bone matrices. The record structs are value carriers for cloth
 * constraints, triangles, tethers and collision capsules.
 */
using System;
using System.IO;
using System.Text.Json;
using Microsoft.Xna.Framework;
namespace RenraDex.Game.Rendering.Cloth;
internal sealed class ClothSkinOffset
{
    private readonly int _owner,_left,_right,_offsetJoint; private readonly Vector3 _vector; private readonly (double,double) _flex,_difference,_tilt;
    internal readonly float[] Mask;
    internal ClothSkinOffset(JsonElement spec,int jointCount,int vertexCount)
    {
        JsonElement K(string name)=>spec.ValueKind==JsonValueKind.Object&&spec.TryGetProperty(name,out var v)?v:throw new InvalidDataException("Missing skin offset field: "+name);
        // The uint cast also rejects negatives in one comparison, since -1 becomes 4294967295,
        // which is never below jointCount.
        int J(string name){var v=K(name);return v.ValueKind==JsonValueKind.Number&&v.TryGetInt32(out var i)&&(uint)i<jointCount?i:throw new InvalidDataException("Invalid skin offset joint: "+name);}
        JsonElement A(string name,int count){var v=K(name);return v.ValueKind==JsonValueKind.Array&&v.GetArrayLength()==count?v:throw new InvalidDataException("Invalid skin offset array: "+name);}
        (double,double) R(string name,double min,double max){var v=A(name,2);double a=Num(v[0],min,max),b=Num(v[1],min,max);return a<b?(a,b):throw new InvalidDataException("Invalid skin offset range: "+name);}
        _owner=J("ownerJoint");_left=J("leftJoint");_right=J("rightJoint");_offsetJoint=J("offsetJoint");
        // The offset must follow one of the two thighs, and owner, left and right must all differ.
        if(_owner==_left||_owner==_right||_left==_right||(_offsetJoint!=_left&&_offsetJoint!=_right))throw new InvalidDataException("Skin offset requires a pelvis and two distinct thighs.");
        var vector=A("vector",3);double x=Num(vector[0],-.03,.03),y=Num(vector[1],-.03,.03),z=Num(vector[2],-.03,.03);
        // Each axis alone may reach 0.03, so the length is checked too: (0.03, 0.03, 0) has length
        // about 0.042 and is rejected.
        if(Math.Sqrt(x*x+y*y+z*z)>.03)throw new InvalidDataException("Skin offset exceeds 30 mm.");
        _vector=new((float)x,(float)y,(float)z);_flex=R("flexRange",-Math.PI,Math.PI);_difference=R("differenceRange",0,Math.PI*2);_tilt=R("leftTiltRange",-Math.PI/2,Math.PI/2);
        var mask=A("mask",vertexCount);Mask=new float[vertexCount];int m=0;foreach(var v in mask.EnumerateArray())Mask[m++]=(float)Num(v,0,1);
    }
    /// <summary>
    /// R guarantees Item1 &lt; Item2, so the division never hits zero. A value halfway through the
    /// range gives t = 0.5 and returns 0.5.
    /// </summary>
    private static double Smooth((double,double) range,double value){double t=Math.Clamp((value-range.Item1)/(range.Item2-range.Item1),0,1);return t*t*(3-2*t);}
    internal Vector3 CurrentVector(Matrix[] bones)
    {
        // Checked before Invert so a collapsed pelvis matrix fails loudly instead of yielding
        // meaningless angles.
        var pelvis=bones[_owner];if(MathF.Abs(pelvis.Determinant())<1e-8f)throw new InvalidDataException("Singular skin offset pelvis matrix.");
        var inv=Matrix.Invert(pelvis);var ra=bones[_right]*inv;var la=bones[_left]*inv;
        double flex=-Math.Atan2(ra.M23,ra.M22),left=-Math.Atan2(la.M23,la.M22);
        double tilt=Math.Atan2(la.M21,Math.Sqrt((double)la.M22*la.M22+(double)la.M23*la.M23));
        // The weight reaches 1 only when both thighs are past the flex range, their flex angles
        // nearly match, and the left tilt is below its range.
        double weight=Smooth(_flex,Math.Min(flex,left))*(1.0-Smooth(_difference,Math.Abs(flex-left)))*(1.0-Smooth(_tilt,tilt));
        // TransformNormal applies the joint's rotation and scale but not its translation.
        return weight==0?Vector3.Zero:(float)weight*Vector3.TransformNormal(_vector,bones[_offsetJoint]);
    }
    internal static double Num(JsonElement v,double min,double max){double d;return v.ValueKind==JsonValueKind.Number&&v.TryGetDouble(out d)&&double.IsFinite(d)&&min<=d&&d<=max?d:throw new InvalidDataException("Invalid skin offset value.");}
}
public readonly record struct ClothDistanceConstraint(int A,int B,float RestLength,float Compliance=0f,bool MeasureStretch=true);
public readonly record struct ClothAngularBend(int A,int B,int C,int D,float RestAngle,float Compliance);
public readonly record struct ClothTriangle(int A,int B,int C);
public readonly record struct ClothTether(int Particle,int Anchor,float MaxDistance,float Compliance=0f);
/// <summary>
/// Enabled and ContinuousCollision default to true, and the other init properties default to zero.
/// </summary>
public readonly record struct ClothCapsule(Vector3 A,Vector3 B,float Radius){public bool Enabled{get;init;}=true;public bool ContinuousCollision{get;init;}=true;public float RadiusU{get;init;}public float RadiusV{get;init;}public Vector3 AxisU{get;init;}}
