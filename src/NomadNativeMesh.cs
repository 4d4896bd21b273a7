/*
 * Pulls triangles out of a source object's renderers into a flat list expressed in the source's
 * local space. Other static methods then work on that list: they measure its bounds, cut it at a
 * height, group it into connected islands, or rebuild it as a renderable mesh. Read takes
 * attributes and indices from the managed Mesh API when the mesh is readable. Otherwise it gets
 * vertex channels through NomadWoodTexture.Attribute and decodes raw bytes from the GPU index
 * buffer. Render creates one submesh per distinct material. Because of this, materials carried on
 * each triangle survive clipping and island splitting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorWagonMod
{
    internal static class NomadNativeMesh
    {
        // Skinned meshes are baked; unreadable meshes are read from their native vertex
        // and index buffers. All geometry is expressed relative to the source object.
        internal static List<NomadTriangle> Read(GameObject source, bool bannerOnly = false)
        {
            List<NomadTriangle> output = new List<NomadTriangle>();
            // Which renderers are visited, and whether banner filtering applies, is decided by
            // ExpeditionDonors.SelectRenderers.
            foreach (Renderer renderer in ExpeditionDonors.SelectRenderers(source, false, bannerOnly))
            {
                Mesh mesh = null;
                bool temporary = false;
                try
                {
                    SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                    if (skinned != null)
                    {
                        // Baking captures the skinned mesh in its current pose into a new Mesh.
                        // temporary makes the finally block destroy it, and that also happens on
                        // continue or on an exception.
                        mesh = new Mesh();
                        skinned.BakeMesh(mesh);
                        temporary = true;
                    }
                    else
                    {
                        MeshFilter filter = renderer.GetComponent<MeshFilter>();
                        if (filter != null) mesh = filter.sharedMesh;
                    }
                    if (mesh == null || mesh.vertexCount == 0) continue;
                    // Maps renderer-local coordinates into the source object's local space.
                    Matrix4x4 toNomad = source.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                    // The inverse transpose keeps normals perpendicular to surfaces under
                    // non-uniform scale.
                    Matrix4x4 normalMatrix = toNomad.inverse.transpose;
                    Dictionary<int, byte[]> nativeBuffers = new Dictionary<int, byte[]>();
                    // Returns null for channels the mesh lacks, so the per-vertex fallbacks below
                    // take over.
                    Func<VertexAttribute, int, float[]> attribute = (attr, components) =>
                        mesh.HasVertexAttribute(attr)
                            ? NomadWoodTexture.Attribute(mesh, attr, components, nativeBuffers) : null;
                    Vector3[] positionArray = null, normalArray = null;
                    Vector2[] uvArray = null, uv2Array = null;
                    Color[] colorArray = null; Vector4[] tangentArray = null;
                    float[] packedPositions = null, packedNormals = null;
                    float[] packedUvs = null, packedUv2s = null;
                    float[] packedColors = null, packedTangents = null;
                    if (mesh.isReadable)
                    {
                        positionArray = mesh.vertices; normalArray = mesh.normals;
                        uvArray = mesh.uv; uv2Array = mesh.uv2;
                        colorArray = mesh.colors; tangentArray = mesh.tangents;
                    }
                    else
                    {
                        packedPositions = attribute(VertexAttribute.Position, 3);
                        packedNormals = attribute(VertexAttribute.Normal, 3);
                        packedUvs = attribute(VertexAttribute.TexCoord0, 2);
                        packedUv2s = attribute(VertexAttribute.TexCoord1, 2);
                        packedColors = attribute(VertexAttribute.Color, 4);
                        packedTangents = attribute(VertexAttribute.Tangent, 4);
                    }
                    NomadVertex[] vertices = new NomadVertex[mesh.vertexCount];
                    for (int i = 0; i < vertices.Length; i++)
                    {
                        NomadVertex vertex = new NomadVertex();
                        vertex.Position = toNomad.MultiplyPoint3x4(positionArray != null
                            ? positionArray[i] : new Vector3(packedPositions[i * 3], packedPositions[i * 3 + 1], packedPositions[i * 3 + 2]));
                        // The Length > i checks cover the empty arrays the Mesh API returns for
                        // absent channels. Missing normals fall back to up, UVs to zero, colour to
                        // white, and tangents to (1,0,0,1).
                        Vector3 normal = normalMatrix.MultiplyVector(normalArray != null && normalArray.Length > i
                            ? normalArray[i] : packedNormals != null ? new Vector3(packedNormals[i * 3], packedNormals[i * 3 + 1], packedNormals[i * 3 + 2]) : Vector3.up);
                        vertex.Normal = normal.normalized;
                        vertex.UV = uvArray != null && uvArray.Length > i ? uvArray[i]
                            : packedUvs != null ? new Vector2(packedUvs[i * 2], packedUvs[i * 2 + 1]) : Vector2.zero;
                        vertex.UV2 = uv2Array != null && uv2Array.Length > i ? uv2Array[i]
                            : packedUv2s != null ? new Vector2(packedUv2s[i * 2], packedUv2s[i * 2 + 1]) : Vector2.zero;
                        vertex.Color = colorArray != null && colorArray.Length > i ? colorArray[i]
                            : packedColors != null ? new Color(packedColors[i * 4], packedColors[i * 4 + 1], packedColors[i * 4 + 2], packedColors[i * 4 + 3]) : Color.white;
                        Vector4 sourceTangent = tangentArray != null && tangentArray.Length > i
                            ? tangentArray[i]
                            : packedTangents != null
                                ? new Vector4(packedTangents[i * 4], packedTangents[i * 4 + 1], packedTangents[i * 4 + 2], packedTangents[i * 4 + 3])
                                : new Vector4(1f, 0f, 0f, 1f);
                        Vector3 tangent = toNomad.MultiplyVector(new Vector3(sourceTangent.x, sourceTangent.y, sourceTangent.z));
                        Vector3 normalizedTangent = tangent.normalized;
                        // A negative determinant means the transform mirrors geometry. The tangent
                        // w sign is flipped so the bitangent keeps its handedness.
                        vertex.Tangent = new Vector4(normalizedTangent.x, normalizedTangent.y, normalizedTangent.z,
                            sourceTangent.w * (toNomad.determinant < 0f ? -1 : 1));
                        vertices[i] = vertex;
                    }
                    byte[] rawIndices = null;
                    if (!mesh.isReadable)
                    {
                        GraphicsBuffer buffer = mesh.GetIndexBuffer();
                        try
                        {
                            // Index data larger than 8 MiB, or an unavailable buffer, throws. The
                            // buffer is still disposed and any baked mesh destroyed, and the
                            // exception leaves Read.
                            if (buffer == null || buffer.count * buffer.stride > 8 * 1024 * 1024)
                                throw new InvalidOperationException("Native index buffer unavailable or too large");
                            rawIndices = new byte[buffer.count * buffer.stride];
                            buffer.GetData(rawIndices);
                        }
                        finally { if (buffer != null) buffer.Dispose(); }
                    }
                    Material[] materials = renderer.sharedMaterials;
                    for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
                    {
                        if (submesh >= materials.Length || !ExpeditionDonors.IsSurface(materials[submesh])) continue;
                        // In banner mode a submesh survives only if its material name contains
                        // "banner" or its shader name contains "cloth", ignoring case.
                        if (bannerOnly && materials[submesh].name.IndexOf("banner", StringComparison.OrdinalIgnoreCase) < 0
                            && materials[submesh].shader.name.IndexOf("cloth", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        SubMeshDescriptor descriptor = mesh.GetSubMesh(submesh);
                        if (descriptor.topology != MeshTopology.Triangles) continue;
                        // For native meshes each index is decoded from its byte offset. For
                        // example, with UInt16, indexStart 30 and i 0, the index is read at byte
                        // 60. baseVertex is then added to give an absolute vertex index.
                        int[] indices = mesh.isReadable ? mesh.GetIndices(submesh) : new int[descriptor.indexCount];
                        if (rawIndices != null)
                        {
                            for (int i = 0; i < indices.Length; i++)
                                indices[i] = (int)(mesh.indexFormat == IndexFormat.UInt16
                                    ? BitConverter.ToUInt16(rawIndices, (descriptor.indexStart + i) * 2)
                                    : BitConverter.ToUInt32(rawIndices, (descriptor.indexStart + i) * 4)) + descriptor.baseVertex;
                        }
                        // Trailing indices that do not complete a triangle are ignored.
                        for (int i = 0; i + 2 < indices.Length; i += 3)
                        {
                            NomadVertex a = vertices[indices[i]];
                            NomadVertex b = vertices[indices[i + 1]];
                            NomadVertex c = vertices[indices[i + 2]];
                            // A mirrored transform reverses the winding, so b and c are swapped to
                            // restore the original front face.
                            if (toNomad.determinant < 0f)
                            {
                                NomadVertex swap = b; b = c; c = swap;
                            }
                            Vector3 normal = Vector3.Cross(b.Position - a.Position, c.Position - a.Position);
                            // Drops degenerate triangles whose area is below roughly 5e-8 square
                            // units.
                            if (normal.sqrMagnitude < 1e-14f) continue;
                            output.Add(new NomadTriangle { A = a, B = b, C = c, Material = materials[submesh] });
                        }
                    }
                }
                finally
                {
                    if (temporary && mesh != null) UnityEngine.Object.DestroyImmediate(mesh);
                }
            }
            return output;
        }

        internal static Bounds Bounds(IEnumerable<NomadTriangle> triangles)
        {
            // The bounds start from the first vertex rather than the default, which would wrongly
            // include the origin. Empty input returns a zero-size box at the origin.
            Bounds output = new Bounds();
            bool first = true;
            foreach (NomadTriangle triangle in triangles)
                foreach (NomadVertex vertex in triangle.Vertices)
                    if (first) { output = new Bounds(vertex.Position, Vector3.zero); first = false; }
                    else output.Encapsulate(vertex.Position);
            return output;
        }

        // Keeps only the part of each triangle at or below the given height.
        internal static List<NomadTriangle> ClipBelow(IEnumerable<NomadTriangle> input, float height)
        {
            List<NomadTriangle> output = new List<NomadTriangle>();
            foreach (NomadTriangle triangle in input)
            {
                NomadVertex[] source = { triangle.A, triangle.B, triangle.C };
                List<NomadVertex> polygon = new List<NomadVertex>();
                // Walks each edge and keeps vertices at or below the plane, inserting an
                // interpolated vertex wherever an edge crosses it. The divisor cannot be zero,
                // because the two ends lie on opposite sides.
                for (int i = 0; i < 3; i++)
                {
                    NomadVertex current = source[i], next = source[(i + 1) % 3];
                    bool inside = current.Position.y <= height;
                    bool nextInside = next.Position.y <= height;
                    if (inside) polygon.Add(current);
                    if (inside != nextInside)
                        polygon.Add(NomadVertex.Lerp(current, next,
                            (height - current.Position.y) / (next.Position.y - current.Position.y)));
                }
                // The clipped polygon has 0, 3 or 4 vertices and is fan-triangulated: one vertex
                // above gives a quad and two triangles, and all vertices above give nothing.
                for (int i = 1; i + 1 < polygon.Count; i++)
                    output.Add(new NomadTriangle { A = polygon[0], B = polygon[i], C = polygon[i + 1], Material = triangle.Material });
            }
            return output;
        }

        internal static List<NomadMeshIsland> Islands(List<NomadTriangle> triangles)
        {
            // Union-find over triangle indices. Triangles that share any vertex position end up in
            // the same set.
            int[] parent = Enumerable.Range(0, triangles.Count).ToArray();
            Dictionary<Vector3Int, int> owner = new Dictionary<Vector3Int, int>();
            Func<int, int> root = null;
            // The recursive root lookup compresses paths as it returns, so later lookups are
            // short.
            root = i => parent[i] == i ? i : parent[i] = root(parent[i]);
            for (int i = 0; i < triangles.Count; i++)
            {
                foreach (NomadVertex vertex in triangles[i].Vertices)
                {
                    // Positions are quantized to 1e-4 units, so vertices that differ by float
                    // noise still count as shared.
                    Vector3Int key = new Vector3Int(Mathf.RoundToInt(vertex.Position.x * 10000f),
                        Mathf.RoundToInt(vertex.Position.y * 10000f), Mathf.RoundToInt(vertex.Position.z * 10000f));
                    int previous;
                    if (owner.TryGetValue(key, out previous)) parent[root(i)] = root(previous);
                    else owner[key] = i;
                }
            }
            Dictionary<int, NomadMeshIsland> result = new Dictionary<int, NomadMeshIsland>();
            for (int i = 0; i < triangles.Count; i++)
            {
                int group = root(i);
                NomadMeshIsland island;
                if (!result.TryGetValue(group, out island)) island = result[group] = new NomadMeshIsland();
                island.Triangles.Add(triangles[i]);
            }
            // Bounds are computed once per island after all triangles are assigned.
            foreach (var island in result.Values) island.Bounds = Bounds(island.Triangles);
            return result.Values.ToList();
        }

        // Native materials stay with their triangles.
        internal static GameObject Render(Transform parent, string name, List<NomadTriangle> triangles,
            Func<Vector3, Vector3> position = null)
        {
            GameObject output = ExpeditionGeometry.New(parent, name);
            // Distinct materials define the submesh order, and the renderer's material array
            // follows the same order.
            Material[] materials = triangles.Select(t => t.Material).Distinct().ToArray();
            List<Vector3> verticesList = new List<Vector3>(), normalsList = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>(), uv2s = new List<Vector2>();
            List<Color> colors = new List<Color>();
            List<Vector4> tangents = new List<Vector4>();
            List<int>[] submeshes = materials.Select(m => new List<int>()).ToArray();
            foreach (NomadTriangle triangle in triangles)
            {
                List<int> indices = submeshes[Array.IndexOf(materials, triangle.Material)];
                foreach (NomadVertex vertex in triangle.Vertices)
                {
                    // Every triangle gets three fresh vertices, so nothing is shared or welded and
                    // the vertex count is three times the triangle count.
                    indices.Add(verticesList.Count);
                    // The optional position delegate changes positions only; normals and tangents
                    // are copied unchanged.
                    verticesList.Add(position != null ? position(vertex.Position) : vertex.Position);
                    normalsList.Add(vertex.Normal); uvs.Add(vertex.UV); uv2s.Add(vertex.UV2);
                    colors.Add(vertex.Color); tangents.Add(vertex.Tangent);
                }
            }
            // Above 65535 vertices, 16-bit indices cannot address every vertex, so 32-bit indices
            // are used.
            Mesh mesh = new Mesh { name = name, indexFormat = verticesList.Count > 65535
                ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            mesh.SetVertices(verticesList); mesh.SetNormals(normalsList);
            mesh.SetUVs(0, uvs); mesh.SetUVs(1, uv2s); mesh.SetColors(colors); mesh.SetTangents(tangents);
            mesh.subMeshCount = materials.Length;
            for (int i = 0; i < submeshes.Length; i++) mesh.SetTriangles(submeshes[i], i);
            mesh.RecalculateBounds();
            output.AddComponent<MeshFilter>().sharedMesh = mesh;
            output.AddComponent<MeshRenderer>().sharedMaterials = materials;
            return output;
        }
    }
}
