/*
 * Tracks, for each vertex of a triangle mesh, the rotation from its rest-pose frame to its current
 * frame, so points and normals attached to triangles can follow the deforming mesh. The
 * constructor stores triangles and deduplicated neighbours, precomputes per-edge weights from the
 * rest pose, and builds reference frames. Each Update copies new positions, rebuilds current
 * frames and stores rotations; Transfer blends one triangle's three corner rotations. Frames are
 * nine doubles per vertex holding tangent, bitangent and normal as rows, and the vertex count is
 * fixed at construction.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace RenraDex.Game.Rendering.Cloth;

/// <summary>Area-weighted per-vertex rotation field.</summary>
public sealed class ClothVertexRotationField
{
    private const double Epsilon=1e-12;
    private readonly Vector3[] _positions;
    /// <summary>
    /// _offsets indexes _neighbors and _weights: vertex v's entries run from _offsets[v] up to
    /// _offsets[v+1].
    /// </summary>
    private readonly int[] _triangles,_offsets,_neighbors;
    private readonly double[] _weights,_normals,_referenceFrames,_currentFrames,_rotations;
    public int VertexCount=>_positions.Length;
    public ClothVertexRotationField(Vector3[] reference,int[][] triangles)
    {
        ArgumentNullException.ThrowIfNull(reference);ArgumentNullException.ThrowIfNull(triangles);
        if(reference.Length==0)throw new ArgumentException("Reference must have vertices.");ValidatePositions(reference);
        _positions=(Vector3[])reference.Clone();_triangles=new int[checked(triangles.Length*3)];
        var neighbors=new List<int>[reference.Length];
        for(int i=0;i<neighbors.Length;i++)neighbors[i]=[];
        for(int t=0;t<triangles.Length;t++)
        {
            var triangle=triangles[t];
            if(triangle==null||triangle.Length!=3)throw new ArgumentException("Expected triangle indices.");
            for(int v=0;v<3;v++)
            {
                if((uint)triangle[v]>=reference.Length)throw new ArgumentOutOfRangeException(nameof(triangles));
                _triangles[t*3+v]=triangle[v];
            }
            // Every triangle edge is recorded in both directions; the local Add skips neighbours
            // already present.
            Add(triangle[0],triangle[1]);Add(triangle[0],triangle[2]);Add(triangle[1],triangle[0]);
            Add(triangle[1],triangle[2]);Add(triangle[2],triangle[0]);Add(triangle[2],triangle[1]);
        }
        _normals=new double[reference.Length*3];_referenceFrames=new double[reference.Length*9];
        _currentFrames=new double[reference.Length*9];_rotations=new double[reference.Length*9];
        _offsets=new int[reference.Length+1];var flatNeighbors=new List<int>();var weights=new List<double>();
        MakeNormals(reference);
        for(int v=0;v<reference.Length;v++)
        {
            _offsets[v]=flatNeighbors.Count;int q=v*3;
            double nx=_normals[q],ny=_normals[q+1],nz=_normals[q+2],l=Length(nx,ny,nz);
            // A vertex with no summed area, such as one used by no triangle, falls back to +Z.
            if(l<Epsilon){nx=0;ny=0;nz=1;l=1;}nx/=l;ny/=l;nz/=l;
            Tangent(nx,ny,nz,out double tx,out double ty,out double tz);l=Length(tx,ty,tz);tx/=l;ty/=l;tz/=l;
            foreach(int neighbor in neighbors[v])
            {
                double dx=reference[neighbor].X-reference[v].X,dy=reference[neighbor].Y-reference[v].Y,dz=reference[neighbor].Z-reference[v].Z;
                // Weight is the edge's projection on a fixed rest tangent divided by its squared
                // length; e.g. edge (2,0,0) with tangent (1,0,0) gets 2/4 = 0.5, giving (1,0,0).
                // The weighted sum's component along that tangent is never negative, so it anchors
                // the frame's tangent direction.
                flatNeighbors.Add(neighbor);weights.Add((dx*tx+dy*ty+dz*tz)/Math.Max(Epsilon,dx*dx+dy*dy+dz*dz));
            }
        }
        _offsets[reference.Length]=flatNeighbors.Count;_neighbors=flatNeighbors.ToArray();_weights=weights.ToArray();
        // Current frames start as copies of the reference ones so a vertex degenerate on the first
        // Update keeps its rest frame; Update(reference) then leaves every rotation at about
        // identity.
        MakeFrames(reference,_referenceFrames);Array.Copy(_referenceFrames,_currentFrames,_referenceFrames.Length);Update(reference);

        void Add(int vertex,int other){if(!neighbors[vertex].Contains(other))neighbors[vertex].Add(other);}
    }
    public void Update(Vector3[] positions)
    {
        // Nonfinite coordinates throw before any state changes, and the caller's array is copied,
        // so it may be reused after the call.
        ArgumentNullException.ThrowIfNull(positions);if(positions.Length!=VertexCount)throw new ArgumentException("Proxy vertex count changed.");
        ValidatePositions(positions);Array.Copy(positions,_positions,positions.Length);MakeFrames(_positions,_currentFrames);
        for(int v=0;v<VertexCount;v++)
        {
            int q=v*9;
            // Rotation is the transposed current-frame matrix times the reference-frame matrix: a
            // vector is expressed in rest-frame coordinates and rebuilt from the current axes.
            for(int row=0;row<3;row++)for(int col=0;col<3;col++)
                _rotations[q+row*3+col]=_currentFrames[q+row]*_referenceFrames[q+col]+
                    _currentFrames[q+3+row]*_referenceFrames[q+3+col]+
                    _currentFrames[q+6+row]*_referenceFrames[q+6+col];
        }
    }
    /// <summary>
    /// Barycentric weights are used as given, without range or sum checks.
    /// </summary>
    public void Transfer(int triangle,Vector3 barycentric,Vector3 referenceOffset,Vector3 referenceNormal,out Vector3 position,out Vector3 normal)
    {
        if((uint)triangle>=_triangles.Length/3)throw new ArgumentOutOfRangeException(nameof(triangle));
        double cpx=0,cpy=0,cpz=0,cnx=0,cny=0,cnz=0;
        for(int corner=0;corner<3;corner++)
        {
            int vertex=_triangles[triangle*3+corner];int q=vertex*9;
            double weight=corner==0?barycentric.X:corner==1?barycentric.Y:barycentric.Z;
            cpx+=weight*_positions[vertex].X;cpy+=weight*_positions[vertex].Y;cpz+=weight*_positions[vertex].Z;
            // Each corner adds its weight times its current position plus its rotated offset;
            // rotations are blended linearly, not re-orthogonalized.
            cpx+=weight*_rotations[q]*referenceOffset.X+weight*_rotations[q+1]*referenceOffset.Y+weight*_rotations[q+2]*referenceOffset.Z;
            cpy+=weight*_rotations[q+3]*referenceOffset.X+weight*_rotations[q+4]*referenceOffset.Y+weight*_rotations[q+5]*referenceOffset.Z;
            cpz+=weight*_rotations[q+6]*referenceOffset.X+weight*_rotations[q+7]*referenceOffset.Y+weight*_rotations[q+8]*referenceOffset.Z;
            cnx+=weight*_rotations[q]*referenceNormal.X+weight*_rotations[q+1]*referenceNormal.Y+weight*_rotations[q+2]*referenceNormal.Z;
            cny+=weight*_rotations[q+3]*referenceNormal.X+weight*_rotations[q+4]*referenceNormal.Y+weight*_rotations[q+5]*referenceNormal.Z;
            cnz+=weight*_rotations[q+6]*referenceNormal.X+weight*_rotations[q+7]*referenceNormal.Y+weight*_rotations[q+8]*referenceNormal.Z;
        }
        position=new Vector3((float)cpx,(float)cpy,(float)cpz);double l=Length(cnx,cny,cnz);
        normal=l>Epsilon?new Vector3((float)(cnx/l),(float)(cny/l),(float)(cnz/l)):Vector3.UnitZ;
    }
    private void MakeNormals(Vector3[] positions)
    {
        Array.Clear(_normals);
        for(int t=0;t<_triangles.Length;t+=3)
        {
            int a=_triangles[t],b=_triangles[t+1],c=_triangles[t+2];
            double ux=positions[b].X-positions[a].X,uy=positions[b].Y-positions[a].Y,uz=positions[b].Z-positions[a].Z;
            double vx=positions[c].X-positions[a].X,vy=positions[c].Y-positions[a].Y,vz=positions[c].Z-positions[a].Z;
            // Unnormalized cross product whose length is twice the triangle's area, so larger
            // triangles weigh more in each vertex's normal sum; winding order sets its direction.
            double nx=uy*vz-uz*vy,ny=uz*vx-ux*vz,nz=ux*vy-uy*vx;
            for(int corner=0;corner<3;corner++)
            {
                int q=_triangles[t+corner]*3;_normals[q]+=nx;_normals[q+1]+=ny;_normals[q+2]+=nz;
            }
        }
    }
    private void MakeFrames(Vector3[] positions,double[] output)
    {
        MakeNormals(positions);
        for(int v=0;v<VertexCount;v++)
        {
            int q=v*3,qq=v*9;
            double nx=_normals[q],ny=_normals[q+1],nz=_normals[q+2],l=Length(nx,ny,nz);
            double dx=0,dy=0,dz=0;
            if(l<Epsilon)
            {
                // A zero-area vertex keeps the frame already in output when one exists (normal row
                // longer than 0.5); otherwise it uses +Z.
                if(Length(output[qq+6],output[qq+7],output[qq+8])>.5)continue;
                nx=0;ny=0;nz=1;l=1;
            }
            nx/=l;ny/=l;nz/=l;
            for(int e=_offsets[v];e<_offsets[v+1];e++)
            {
                int o=_neighbors[e];double w=_weights[e];
                dx+=(positions[o].X-positions[v].X)*w;dy+=(positions[o].Y-positions[v].Y)*w;dz+=(positions[o].Z-positions[v].Z)*w;
            }
            // Projects the weighted edge sum into the tangent plane; if nothing remains, the fixed
            // perpendicular from Tangent is used.
            double n=dx*nx+dy*ny+dz*nz;dx-=nx*n;dy-=ny*n;dz-=nz*n;l=Length(dx,dy,dz);
            if(l<Epsilon){Tangent(nx,ny,nz,out dx,out dy,out dz);l=Length(dx,dy,dz);if(l==0)l=1;}
            dx/=l;dy/=l;dz/=l;
            output[qq]=dx;output[qq+1]=dy;output[qq+2]=dz;
            // Bitangent is normal × tangent, completing a right-handed orthonormal frame.
            output[qq+3]=ny*dz-nz*dy;output[qq+4]=nz*dx-nx*dz;output[qq+5]=nx*dy-ny*dx;
            output[qq+6]=nx;output[qq+7]=ny;output[qq+8]=nz;
        }
    }
    private static void Tangent(double nx,double ny,double nz,out double tx,out double ty,out double tz)
    {bool x=Math.Abs(ny)<.9;tx=x?nz:0;ty=x?0:-nz;tz=x?-nx:ny;}
    private static double Length(double x,double y,double z)=>Math.Sqrt(x*x+y*y+z*z);
    private static void ValidatePositions(Vector3[] positions)
    {foreach(var p in positions)if(!float.IsFinite(p.X)||!float.IsFinite(p.Y)||!float.IsFinite(p.Z))throw new ArgumentException("Nonfinite proxy position.");}
}
