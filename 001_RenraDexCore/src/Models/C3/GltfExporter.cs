/*
 * Converts an in-memory model into a glTF 2.0 pair: an indented JSON file at outputPath, plus a
 * .bin file with the same base name in the same directory. A first pass over the meshes writes
 * each vertex attribute and index stream back-to-back into one memory stream. For every stream it
 * appends a matching bufferView and accessor. A second pass over the meshes recomputes those
 * accessor indices in the same order, so the two loops must stay in step. Nodes, the skin and its
 * inverse bind matrices follow, and the matrices go into the same binary stream after all mesh
 * data. Exceptions are caught and reported through LastError with a false return.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenraDex.Core.Models.C3;

/// <summary>
/// Exports C3 models to GLTF format with proper skeleton and skinning support
/// </summary>
public class GltfExporter
{
    /// <summary>
    /// Only the catch block sets this, and a successful Export does not clear it, so a message from
    /// an earlier failed call can remain.
    /// </summary>
    public string LastError { get; private set; }

    /// <summary>
    /// Export C3Model to GLTF 2.0 format
    /// </summary>
    public bool Export(C3Model model, string outputPath)
    {
        try
        {
            var root = new JsonObject();
            
            var asset = new JsonObject
            {
                ["version"] = "2.0",
                ["generator"] = "C3ModelConverter"
            };
            root["asset"] = asset;

            // Build binary data
            using var binStream = new MemoryStream();
            // BinaryWriter always writes little-endian values, which matches the byte order glTF
            // expects in its binary buffer.
            using var binWriter = new BinaryWriter(binStream);

            var bufferViews = new JsonArray();
            var accessors = new JsonArray();
            // Running byte position in binStream. It must equal the stream length each time a
            // bufferView is created, so every write has to be matched by adding its byte size
            // here.
            int bufferViewOffset = 0;
            int accessorIndex = 0;

            // Process meshes
            foreach (var mesh in model.Meshes)
            {
                // Each mesh produces its accessors in this fixed order: POSITION, TEXCOORD_0,
                // NORMAL (Textured3D only), indices, then JOINTS_0 and WEIGHTS_0 (skeleton only).
                // That is 3 to 6 accessors; a textured, skinned mesh uses 6.
                int vertexCount = mesh.Vertices.Count;
                int faceCount = mesh.Faces.Count;

                // Calculate bounds
                float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
                // glTF requires min and max on POSITION accessors. If a mesh has no vertices,
                // these stay at float.MaxValue and float.MinValue and are written unchanged.
                float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
                
                foreach (var v in mesh.Vertices)
                {
                    minX = Math.Min(minX, v.Position.X);
                    minY = Math.Min(minY, v.Position.Y);
                    minZ = Math.Min(minZ, v.Position.Z);
                    maxX = Math.Max(maxX, v.Position.X);
                    maxY = Math.Max(maxY, v.Position.Y);
                    maxZ = Math.Max(maxZ, v.Position.Z);
                }

                // Position data
                int posSize = vertexCount * 3 * 4;
                // Positions take 12 bytes per vertex, so 100 vertices give 1200 bytes, matching
                // posSize.
                foreach (var v in mesh.Vertices)
                {
                    binWriter.Write(v.Position.X);
                    binWriter.Write(v.Position.Y);
                    binWriter.Write(v.Position.Z);
                }

                bufferViews.Add(new JsonObject
                {
                    ["buffer"] = 0,
                    ["byteOffset"] = bufferViewOffset,
                    ["byteLength"] = posSize,
                    ["target"] = 34962 // ARRAY_BUFFER
                });

                // bufferViews.Count - 1 is the view added just above, so each view must be added
                // before its accessor.
                accessors.Add(new JsonObject
                {
                    ["bufferView"] = bufferViews.Count - 1,
                    ["byteOffset"] = 0,
                    ["componentType"] = 5126, // FLOAT
                    ["count"] = vertexCount,
                    ["type"] = "VEC3",
                    ["min"] = new JsonArray { minX, minY, minZ },
                    ["max"] = new JsonArray { maxX, maxY, maxZ }
                });
                accessorIndex++;
                bufferViewOffset += posSize;

                // UV data
                int uvSize = vertexCount * 2 * 4;
                // UVs take 8 bytes per vertex, which keeps the running offset a multiple of 4 for
                // the next stream.
                foreach (var v in mesh.Vertices)
                {
                    binWriter.Write(v.UV.X);
                    binWriter.Write(v.UV.Y);
                }

                bufferViews.Add(new JsonObject
                {
                    ["buffer"] = 0,
                    ["byteOffset"] = bufferViewOffset,
                    ["byteLength"] = uvSize,
                    ["target"] = 34962
                });

                accessors.Add(new JsonObject
                {
                    ["bufferView"] = bufferViews.Count - 1,
                    ["byteOffset"] = 0,
                    ["componentType"] = 5126,
                    ["count"] = vertexCount,
                    ["type"] = "VEC2"
                });
                accessorIndex++;
                bufferViewOffset += uvSize;

                // Normal data (if present)
                if (mesh.Subtype == C3MeshSubtype.Textured3D)
                {
                    // Normals are written only for Textured3D meshes. The second mesh loop tests
                    // the same condition to decide whether a NORMAL accessor slot exists.
                    int normalSize = vertexCount * 3 * 4;
                    foreach (var v in mesh.Vertices)
                    {
                        binWriter.Write(v.Normal.X);
                        binWriter.Write(v.Normal.Y);
                        binWriter.Write(v.Normal.Z);
                    }

                    bufferViews.Add(new JsonObject
                    {
                        ["buffer"] = 0,
                        ["byteOffset"] = bufferViewOffset,
                        ["byteLength"] = normalSize,
                        ["target"] = 34962
                    });

                    accessors.Add(new JsonObject
                    {
                        ["bufferView"] = bufferViews.Count - 1,
                        ["byteOffset"] = 0,
                        ["componentType"] = 5126,
                        ["count"] = vertexCount,
                        ["type"] = "VEC3"
                    });
                    accessorIndex++;
                    bufferViewOffset += normalSize;
                }

                // Index data
                int indexCount = faceCount * 3;
                // Two bytes per index, which assumes V1, V2 and V3 each write 2 bytes. For
                // example, 3 faces give 9 indices and 18 bytes.
                int indexSize = indexCount * 2;
                foreach (var f in mesh.Faces)
                {
                    binWriter.Write(f.V1);
                    binWriter.Write(f.V2);
                    binWriter.Write(f.V3);
                }

                bufferViews.Add(new JsonObject
                {
                    ["buffer"] = 0,
                    ["byteOffset"] = bufferViewOffset,
                    ["byteLength"] = indexSize,
                    ["target"] = 34963 // ELEMENT_ARRAY_BUFFER
                });

                accessors.Add(new JsonObject
                {
                    ["bufferView"] = bufferViews.Count - 1,
                    ["byteOffset"] = 0,
                    ["componentType"] = 5123, // UNSIGNED_SHORT
                    ["count"] = faceCount * 3,
                    ["type"] = "SCALAR"
                });
                accessorIndex++;
                bufferViewOffset += indexSize;
                // Pad to a 4-byte boundary so the following float data stays aligned.
                if (indexSize % 4 != 0)
                {
                    binWriter.Write((ushort)0);
                    // The pad bytes belong to no bufferView; only the running offset moves. With
                    // 18 index bytes, the next view starts at offset 20 instead of 18.
                    bufferViewOffset += 2;
                }

                // Skinning data (if skeleton exists)
                if (model.HasSkeleton)
                {
                    // Joints (bone indices)
                    int jointsSize = vertexCount * 4 * 2; // 4 joints x 2 bytes per vertex
                    // Four unsigned shorts per vertex: the first two come from the vertex's bone
                    // indices and the last two are zero. The zero slots carry zero weight below,
                    // so they have no effect.
                    foreach (var v in mesh.Vertices)
                    {
                        binWriter.Write((ushort)v.BoneIndex1);
                        binWriter.Write((ushort)v.BoneIndex2);
                        binWriter.Write((ushort)0);
                        binWriter.Write((ushort)0);
                    }

                    bufferViews.Add(new JsonObject
                    {
                        ["buffer"] = 0,
                        ["byteOffset"] = bufferViewOffset,
                        ["byteLength"] = jointsSize,
                        ["target"] = 34962
                    });

                    accessors.Add(new JsonObject
                    {
                        ["bufferView"] = bufferViews.Count - 1,
                        ["byteOffset"] = 0,
                        ["componentType"] = 5123, // UNSIGNED_SHORT
                        ["count"] = vertexCount,
                        ["type"] = "VEC4"
                    });
                    accessorIndex++;
                    bufferViewOffset += jointsSize;

                    // Weights
                    int weightsSize = vertexCount * 4 * 4; // 4 weights x 4 bytes per vertex
                    foreach (var v in mesh.Vertices)
                    {
                        // Normalize weights to 0-1 range
                        float w1 = v.Weight1;
                        float w2 = v.Weight2;
                        // Rescales the two weights so they sum to 1. For example, 30 and 10 become
                        // 0.75 and 0.25.
                        float total = w1 + w2;
                        if (total > 0)
                        {
                            w1 /= total;
                            w2 /= total;
                        }
                        else
                        {
                            // When the sum is not positive, the first bone gets full weight and w2
                            // is written as it was.
                            w1 = 1.0f; // Default to first bone
                        }
                        
                        binWriter.Write(w1);
                        binWriter.Write(w2);
                        binWriter.Write(0.0f);
                        binWriter.Write(0.0f);
                    }

                    bufferViews.Add(new JsonObject
                    {
                        ["buffer"] = 0,
                        ["byteOffset"] = bufferViewOffset,
                        ["byteLength"] = weightsSize,
                        ["target"] = 34962
                    });

                    accessors.Add(new JsonObject
                    {
                        ["bufferView"] = bufferViews.Count - 1,
                        ["byteOffset"] = 0,
                        ["componentType"] = 5126, // FLOAT
                        ["count"] = vertexCount,
                        ["type"] = "VEC4"
                    });
                    accessorIndex++;
                    bufferViewOffset += weightsSize;
                }
            }

            // These JsonArray instances are extended later by the skin section, and those later
            // additions still appear in the output.
            root["bufferViews"] = bufferViews;
            root["accessors"] = accessors;

            // Meshes
            var meshes = new JsonArray();
            // Replays the first loop's accessor numbering. Across meshes it must advance by
            // exactly as many slots as that loop created.
            int meshAccessorIndex = 0;
            foreach (var mesh in model.Meshes)
            {
                var meshDef = new JsonObject
                {
                    ["name"] = mesh.Name,
                    ["primitives"] = new JsonArray
                    {
                        new JsonObject
                        {
                            // POSITION and TEXCOORD_0 take the next two slots. The indices slot is
                            // computed ahead: for a Textured3D mesh starting at 0, NORMAL is 2 and
                            // indices is 3; otherwise indices is 2.
                            ["attributes"] = new JsonObject
                            {
                                ["POSITION"] = meshAccessorIndex++,
                                ["TEXCOORD_0"] = meshAccessorIndex++
                            },
                            ["indices"] = meshAccessorIndex + (mesh.Subtype == C3MeshSubtype.Textured3D ? 1 : 0),
                            ["mode"] = 4 // TRIANGLES
                        }
                    }
                };

                if (mesh.Subtype == C3MeshSubtype.Textured3D)
                {
                    ((JsonObject)((JsonArray)meshDef["primitives"])[0])["attributes"]["NORMAL"] = meshAccessorIndex++;
                }

                // Steps past the indices accessor that was already assigned above.
                meshAccessorIndex++; // Skip indices

                // Skin accessors come after the indices. A textured, skinned first mesh therefore
                // uses slots 0 to 5, and the next mesh starts at 6.
                if (model.HasSkeleton)
                {
                    ((JsonObject)((JsonArray)meshDef["primitives"])[0])["attributes"]["JOINTS_0"] = meshAccessorIndex++;
                    ((JsonObject)((JsonArray)meshDef["primitives"])[0])["attributes"]["WEIGHTS_0"] = meshAccessorIndex++;
                }

                meshes.Add(meshDef);
            }
            root["meshes"] = meshes;

            // Nodes
            var nodes = new JsonArray();
            var meshesInNodes = new JsonArray();
            
            // Node i refers to mesh i, so mesh nodes occupy the first model.Meshes.Count node
            // indices. With a skeleton, each of them points to skin 0.
            for (int i = 0; i < model.Meshes.Count; i++)
            {
                var node = new JsonObject
                {
                    ["name"] = model.Meshes[i].Name,
                    ["mesh"] = i
                };
                if (model.HasSkeleton)
                {
                    node["skin"] = 0;
                }
                nodes.Add(node);
                meshesInNodes.Add(i);
            }

            // Index of the first bone node, because bones are appended directly after the mesh
            // nodes. With 2 meshes, the bones start at node 2.
            int rootNodeIndex = nodes.Count;

            // Add skeleton bones as nodes
            if (model.HasSkeleton && model.Skeleton != null)
            {
                foreach (var bone in model.Skeleton.Bones)
                {
                    // Each bone node carries only a translation. Bones get no parent links to one
                    // another; all of them become children of the Armature node.
                    nodes.Add(new JsonObject
                    {
                        ["name"] = bone.Name,
                        ["translation"] = new JsonArray { bone.Position.X, bone.Position.Y, bone.Position.Z }
                    });
                }

                // Create armature root node
                var boneChildren = new JsonArray();
                for (int i = 0; i < model.Skeleton.Bones.Count; i++)
                {
                    boneChildren.Add(rootNodeIndex + i);
                }
                // The Armature node is appended after every bone. With 2 meshes and 3 bones, the
                // bones are nodes 2 to 4 and Armature is node 5.
                nodes.Add(new JsonObject
                {
                    ["name"] = "Armature",
                    ["children"] = boneChildren
                });

                // The scene's root nodes are the mesh nodes plus Armature; bone nodes are reached
                // only through Armature's children.
                meshesInNodes.Add(nodes.Count - 1);
            }

            root["nodes"] = nodes;

            // Skins
            if (model.HasSkeleton && model.Skeleton != null)
            {
                // Joints list the bone nodes in bone order. A JOINTS_0 value j therefore selects
                // the node for Skeleton.Bones[j].
                var joints = new JsonArray();
                for (int i = 0; i < model.Skeleton.Bones.Count; i++)
                {
                    joints.Add(rootNodeIndex + i);
                }

                // Inverse bind matrices (column-major): each undoes its bone's translation.
                int ibmSize = model.Skeleton.Bones.Count * 16 * 4;
                foreach (var bone in model.Skeleton.Bones)
                {
                    // In column-major layout, the last four floats form the translation column. A
                    // bone at (1, 2, 3) gets translation (-1, -2, -3).
                    float[] m =
                    {
                        1f, 0f, 0f, 0f,
                        0f, 1f, 0f, 0f,
                        0f, 0f, 1f, 0f,
                        -bone.Position.X, -bone.Position.Y, -bone.Position.Z, 1f
                    };
                    foreach (float f in m)
                    {
                        binWriter.Write(f);
                    }
                }

                // This view has no target because the matrices are not vertex data. It starts
                // right after all mesh streams and holds 64 bytes per bone.
                bufferViews.Add(new JsonObject
                {
                    ["buffer"] = 0,
                    ["byteOffset"] = bufferViewOffset,
                    ["byteLength"] = ibmSize
                });

                accessors.Add(new JsonObject
                {
                    ["bufferView"] = bufferViews.Count - 1,
                    ["byteOffset"] = 0,
                    ["componentType"] = 5126, // FLOAT
                    ["count"] = model.Skeleton.Bones.Count,
                    ["type"] = "MAT4"
                });
                accessorIndex++;
                bufferViewOffset += ibmSize;

                // inverseBindMatrices points to the accessor added just above, the last one in the
                // list. The skeleton field is the first bone node.
                root["skins"] = new JsonArray
                {
                    new JsonObject
                    {
                        ["name"] = "Armature",
                        ["inverseBindMatrices"] = accessors.Count - 1,
                        ["joints"] = joints,
                        ["skeleton"] = rootNodeIndex
                    }
                };
            }

            // Scene
            root["scenes"] = new JsonArray
            {
                new JsonObject
                {
                    ["name"] = "Scene",
                    ["nodes"] = meshesInNodes
                }
            };
            root["scene"] = 0;

            // Write JSON
            byte[] binData = binStream.ToArray();
            // The .bin name comes from the output name, so "hero.gltf" becomes "hero.bin". It is
            // referenced by a relative uri, so the file is written beside the JSON.
            string binFileName = Path.GetFileNameWithoutExtension(outputPath) + ".bin";

            root["buffers"] = new JsonArray
            {
                new JsonObject
                {
                    // Taken from the actual stream length, so any index padding bytes are
                    // included.
                    ["byteLength"] = binData.Length,
                    ["uri"] = binFileName
                }
            };

            using var jsonStream = new MemoryStream();
            // Leaving this block disposes the writer and flushes it, which has to happen before
            // jsonStream.ToArray below.
            using (var writer = new Utf8JsonWriter(jsonStream, new JsonWriterOptions { Indented = true }))
            {
                root.WriteTo(writer);
            }
            File.WriteAllBytes(outputPath, jsonStream.ToArray());
            // The JSON file is written first. If this second write throws, the JSON file stays on
            // disk and Export returns false.
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(outputPath) ?? ".", binFileName), binData);

            return true;
        }
        catch (Exception ex)
        {
            // Only the exception message is kept; the exception itself is not rethrown.
            LastError = $"Error exporting GLTF: {ex.Message}";
            return false;
        }
    }
}
