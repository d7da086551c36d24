/*
 * Wraps a vertex buffer and a 32-bit index buffer as one disposable GPU mesh, together with its
 * bounds, triangle count and estimated byte size. One constructor adopts buffers that already
 * exist. The other builds them from a vertex array and first compacts that array into indexed form
 * when no indices are given.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace RenraDex.Game.Rendering.IndependentWorld3D
{
internal static class IndependentPalaceEnvironmentRenderer
{
    internal sealed class GpuMesh:IDisposable
    {
        public VertexBuffer Vertices { get; }
        public IndexBuffer Indices { get; }
        public BoundingBox Bounds { get; }
        public int Triangles { get; }
        public long Bytes { get; }
        internal GpuMesh(VertexBuffer vertices,IndexBuffer indices,BoundingBox bounds)
        {
            Vertices=vertices;
            Indices=indices;
            Bounds=bounds;
            Triangles=indices.IndexCount/3;
            // Counts 44 bytes per vertex and 4 per 32-bit index. For example, 100 vertices and 300
            // indices give 4400 + 1200 = 5600.
            Bytes=vertices.VertexCount*44L+indices.IndexCount*4L;
        }

        public GpuMesh(GraphicsDevice device,LoginCityWorldVertex[] vertices,int[]indices=null)
        {
            // Starting from the extreme opposite values lets the first vertex set both corners. An
            // empty array leaves an inverted box.
            Vector3 minimum=new(float.MaxValue),maximum=new(float.MinValue);
            foreach(var vertex in vertices)
            {
                minimum=Vector3.Min(minimum,vertex.Position);
                maximum=Vector3.Max(maximum,vertex.Position);
            }
            Bounds=new BoundingBox(minimum,maximum);
            int count=vertices.Length;
            if(indices==null)
            {
                // Compact fills one index per input vertex and returns how many distinct vertices
                // remain. Only that many are uploaded.
                indices=new int[vertices.Length];
                count=LoginCityIndexedMesh.Compact(vertices,indices);
            }
            Vertices=new VertexBuffer(device,LoginCityWorldVertex.Declaration,count,BufferUsage.WriteOnly);
            try
            {
                Vertices.SetData(vertices,0,count);
                Indices=new IndexBuffer(device,IndexElementSize.ThirtyTwoBits,indices.Length,BufferUsage.WriteOnly);
                Indices.SetData(indices);
            }
            catch
            {
                Vertices.Dispose();
                Indices?.Dispose();throw;
            }
            Triangles=indices.Length/3;
            Bytes=count*44L+indices.Length*4L;
        }
        public void Dispose(){Vertices.Dispose();Indices.Dispose();}
    }
}
}
