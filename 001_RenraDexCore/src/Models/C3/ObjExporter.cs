using System;
using System.Globalization;
using System.IO;
using System.Text;


namespace RenraDex.Core.Models.C3
{
    /// <summary>
    /// Exports C3 models to Wavefront OBJ format.
    /// </summary>
    public class ObjExporter
    {
        /// <summary>
        /// Set only when Export fails and never cleared, so after a later successful export it
        /// still holds the previous message.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Export a C3 model to OBJ format.
        /// </summary>
        /// <param name="model">The model to export.</param>
        /// <param name="outputPath">Output file path (.obj).</param>
        /// <returns>True if export succeeded.</returns>
        public bool Export(C3Model model, string outputPath)
        {
            try
            {
                // ASCII encoding replaces non-ASCII characters in mesh names with '?', so such
                // names do not survive the export.
                using var writer = new StreamWriter(outputPath, false, Encoding.ASCII);

                // Write material library reference if we have a texture
                string mtlPath = Path.GetFileNameWithoutExtension(outputPath) + ".mtl";
                // The header lines are always written, even when the model has no meshes.
                writer.WriteLine("# Conquer Online C3 Model");
                writer.WriteLine("# Exported by C3ModelConverter");
                writer.WriteLine();

                if (!string.IsNullOrEmpty(model.TexturePath))
                {
                    // Only the bare file name is referenced, because the .mtl file is written next
                    // to the .obj file.
                    writer.WriteLine($"mtllib {mtlPath}");
                    writer.WriteLine();
                }

                // OBJ indices are global across the whole file, so each mesh's local face indices
                // are shifted by the number of vertices written before it.
                int vertexOffset = 0;
                int uvOffset = 0;
                int normalOffset = 0;

                foreach (var mesh in model.Meshes)
                {
                    writer.WriteLine($"# Mesh: {mesh.Name}");
                    writer.WriteLine($"o {mesh.Name}");
                    writer.WriteLine();

                    // Write vertices
                    foreach (var vertex in mesh.Vertices)
                    {
                        // Invariant culture keeps '.' as the decimal separator whatever the
                        // machine locale is, which OBJ readers require.
                        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"v {vertex.Position.X:F6} {vertex.Position.Y:F6} {vertex.Position.Z:F6}"));
                    }
                    writer.WriteLine();

                    // Write texture coordinates
                    foreach (var vertex in mesh.Vertices)
                    {
                        // Exactly one UV is written per vertex, so the UV index of a face corner
                        // equals its vertex index and the same offset arithmetic applies.
                        writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"vt {vertex.UV.X:F6} {vertex.UV.Y:F6}"));
                    }
                    writer.WriteLine();

                    // Write normals (if type 32 XYZ_NORMAL)
                    if (mesh.Subtype == 32)
                    {
                        // Normals are written per vertex only for subtype 32, so the normal index
                        // follows its own offset.
                        foreach (var vertex in mesh.Vertices)
                        {
                            writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"vn {vertex.Normal.X:F6} {vertex.Normal.Y:F6} {vertex.Normal.Z:F6}"));
                        }
                        writer.WriteLine();
                    }

                    // Write faces
                    if (!string.IsNullOrEmpty(model.TexturePath))
                    {
                        // The material name must match the "newmtl" line in WriteMtlFile.
                        writer.WriteLine("usemtl material_default");
                    }

                    // Enable smoothing for normal calculation
                    writer.WriteLine("s 1");

                    // Face indices are not range-checked; an out-of-range index produces an OBJ
                    // line that points past the end of the vertex list.
                    foreach (var face in mesh.Faces)
                    {
                        // OBJ indices are 1-based
                        int v1 = face.V1 + 1 + vertexOffset;
                        // For example, with 120 vertices already written, a local index of 5
                        // becomes 5 + 1 + 120 = 126.
                        int v2 = face.V2 + 1 + vertexOffset;
                        int v3 = face.V3 + 1 + vertexOffset;

                        int vt1 = face.V1 + 1 + uvOffset;
                        int vt2 = face.V2 + 1 + uvOffset;
                        int vt3 = face.V3 + 1 + uvOffset;

                        // The normal index has its own offset, because only subtype-32 meshes
                        // write normals, one per vertex in vertex order.
                        if (mesh.Subtype == 32)
                        {
                            // with normals
                            writer.WriteLine($"f {v1}/{vt1}/{face.V1 + 1 + normalOffset} {v2}/{vt2}/{face.V2 + 1 + normalOffset} {v3}/{vt3}/{face.V3 + 1 + normalOffset}");
                        }
                        else
                        {
                            // without normals
                            writer.WriteLine($"f {v1}/{vt1} {v2}/{vt2} {v3}/{vt3}");
                        }
                    }
                    // Both offsets advance by the vertex count, because vertices and UVs are
                    // always emitted in equal numbers.
                    writer.WriteLine();

                    vertexOffset += mesh.Vertices.Count;
                    uvOffset += mesh.Vertices.Count;
                    if (mesh.Subtype == 32)
                    {
                        normalOffset += mesh.Vertices.Count;
                    }
                }

                // Write material file
                if (!string.IsNullOrEmpty(model.TexturePath))
                {
                    // The .mtl file is written after the .obj writer has finished the meshes, so a
                    // failure here still makes Export return false.
                    string mtlFullPath = Path.Combine(Path.GetDirectoryName(outputPath) ?? ".", mtlPath);
                    WriteMtlFile(mtlFullPath, model.TexturePath);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any I/O or model exception is reported through LastError instead of being
                // thrown; a partially written file may remain on disk.
                LastError = $"Error exporting OBJ: {ex.Message}";
                return false;
            }
        }

        private void WriteMtlFile(string mtlPath, string texturePath)
        {
            // Overwrites any existing .mtl file with the same name.
            using var writer = new StreamWriter(mtlPath, false, Encoding.ASCII);

            writer.WriteLine("# Conquer Online C3 Material");
            writer.WriteLine("# Exported by C3ModelConverter");
            writer.WriteLine();

            writer.WriteLine("newmtl material_default");
            writer.WriteLine("Ka 1.0 1.0 1.0");  // Ambient color
            writer.WriteLine("Kd 1.0 1.0 1.0");  // Diffuse color
            writer.WriteLine("Ks 0.0 0.0 0.0");  // Specular color
            writer.WriteLine("Ns 0.0");          // Specular exponent
            writer.WriteLine("d 1.0");            // Alpha
            writer.WriteLine("illum 1");          // Illumination model
            // The texture path is written exactly as stored on the model, relative or absolute.
            writer.WriteLine($"map_Kd {texturePath}");
        }
    }
}
