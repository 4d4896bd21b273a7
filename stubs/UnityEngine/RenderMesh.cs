// Stand-in for UnityEngine: Mesh data (channels, submeshes, readability, recalculations) and its raw GPU buffers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Triangles is the only topology in this stub, so GetTopology and GetSubMesh always report it,
    /// whereas Unity's MeshTopology also has Quads, Lines, LineStrip and Points and reports each
    /// submesh's own topology.
    /// </summary>
    public enum MeshTopology { Triangles = 0 }

    // Byte copy of a mesh buffer as the GPU would hold it.
    public sealed class GraphicsBuffer : IDisposable
    {
        readonly byte[] data; bool disposed;
        public int count { get; }
        public int stride { get; }
        internal GraphicsBuffer(byte[] data, int count, int stride) { this.data = data; this.count = count; this.stride = stride; }
        public void GetData(Array destination)
        {
            if (disposed) throw new ObjectDisposedException(nameof(GraphicsBuffer));
            Buffer.BlockCopy(data, 0, destination, 0, Math.Min(data.Length, Buffer.ByteLength(destination)));
        }
        public void Dispose() => disposed = true;
    }

    // Layout: one interleaved stream 0 of Float32 attributes in VertexAttribute order
    // (position, normal, tangent, color, uv0..7), present channels only.
    public sealed class Mesh : Object
    {
        sealed class Sub { internal int[] idx = Array.Empty<int>(); internal int max = -1; }
        static Sub S(int[] idx) => new Sub { idx = (int[])idx.Clone(), max = idx.Length > 0 ? idx.Max() : -1 };
        Vector3[] pos = Array.Empty<Vector3>(), nrm;
        Vector4[] tan; Color[] col;
        Vector4[][] uvs = new Vector4[8][];
        int[] uvDim = new int[8];
        List<Sub> subs = new() { new Sub() };
        IndexFormat fmt;
        Bounds box;
        bool readable = true;
        internal MeshFilter stubOwner;

        public Mesh() { }

        protected internal override Object StubClone() { var m = new Mesh { name = name }; m.CopyFrom(this); m.readable = readable; return m; }
        // Deep copy of the data (readable; SkinnedMeshRenderer.BakeMesh and clones).
        internal void CopyFrom(Mesh s)
        {
            pos = (Vector3[])s.pos.Clone(); nrm = (Vector3[])s.nrm?.Clone(); tan = (Vector4[])s.tan?.Clone(); col = (Color[])s.col?.Clone();
            uvs = s.uvs.Select(u => (Vector4[])u?.Clone()).ToArray(); uvDim = (int[])s.uvDim.Clone();
            subs = s.subs.Select(x => S(x.idx)).ToList();
            fmt = s.fmt; box = s.box; readable = true;
        }

        bool Access(string what)
        {
            if (readable) return true;
            Debug.LogError("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
            return false;
        }
        bool Fits(int n, string what)
        {
            if (n == pos.Length) return true;
            Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }
        T[] Get<T>(T[] a, string what) => Access(what) && a != null ? (T[])a.Clone() : Array.Empty<T>();
        // null/empty removes the channel; a wrong length is refused.
        void Set<T>(ref T[] field, T[] v, string what)
        {
            if (!Access(what)) return;
            if (v == null || v.Length == 0) { field = null; return; }
            if (Fits(v.Length, what)) field = (T[])v.Clone();
        }

        public bool isReadable => readable;
        public int vertexCount => pos.Length;
        public IndexFormat indexFormat
        {
            get => fmt;
            set
            {
                if (value == IndexFormat.UInt16 && pos.Length > 65535) { Debug.LogError("Mesh '" + name + "' has more than 65535 vertices and needs 32 bit indices."); return; }
                fmt = value;
            }
        }
        public Bounds bounds { get => box; set => box = value; }

        public Vector3[] vertices
        {
            get => Get(pos, "vertices");
            set
            {
                if (!Access("vertices")) return;
                value ??= Array.Empty<Vector3>();
                if (fmt == IndexFormat.UInt16 && value.Length > 65535)
                { Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices with 16 bit indices."); return; }
                if (subs.Any(s => s.max >= value.Length))
                { Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array."); return; }
                int n = value.Length;
                if (n != pos.Length)
                {
                    if (nrm != null) Array.Resize(ref nrm, n);
                    if (tan != null) Array.Resize(ref tan, n);
                    if (col != null) Array.Resize(ref col, n);
                    for (int i = 0; i < 8; i++) if (uvs[i] != null) Array.Resize(ref uvs[i], n);
                }
                pos = (Vector3[])value.Clone();
            }
        }
        public Vector3[] normals { get => Get(nrm, "normals"); set => Set(ref nrm, value, "normals"); }
        public Vector4[] tangents { get => Get(tan, "tangents"); set => Set(ref tan, value, "tangents"); }
        public Color[] colors { get => Get(col, "colors"); set => Set(ref col, value, "colors"); }
        public Vector2[] uv { get => UV(0); set => SetUV(0, value); }
        public Vector2[] uv2 { get => UV(1); set => SetUV(1, value); }
        Vector2[] UV(int ch) => Get(uvs[ch], "uv").Select(v => new Vector2(v.x, v.y)).ToArray();
        void SetUV(int ch, IEnumerable<Vector2> v) => SetUV(ch, v?.Select(p => new Vector4(p.x, p.y, 0f, 0f)).ToArray(), 2);
        void SetUV(int ch, Vector4[] v, int dim)
        {
            if (ch < 0 || ch > 7) throw new ArgumentOutOfRangeException(nameof(ch));
            Set(ref uvs[ch], v, "uv");
            uvDim[ch] = uvs[ch] == null ? 0 : dim;
        }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetTangents(List<Vector4> v) => tangents = v.ToArray();
        public void SetColors(List<Color> v) => colors = v.ToArray();
        public void SetUVs(int channel, List<Vector2> v) => SetUV(channel, v);
        public void SetUVs(int channel, List<Vector4> v) => SetUV(channel, v.ToArray(), 4);
        public void GetUVs(int channel, List<Vector4> output)
        {
            output.Clear();
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel));
            output.AddRange(Get(uvs[channel], "uv"));
        }

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                if (value < 0) { Debug.LogError("Mesh.subMeshCount can't be negative"); return; }
                while (subs.Count > value) subs.RemoveAt(subs.Count - 1);
                while (subs.Count < value) subs.Add(new Sub());
            }
        }
        bool SubOk(int s, string what)
        {
            if (s >= 0 && s < subs.Count) return true;
            Debug.LogError("Failed " + what + ". Submesh index is out of bounds.");
            return false;
        }
        public int[] triangles
        {
            get => Access("triangles") ? subs.SelectMany(s => s.idx).ToArray() : Array.Empty<int>();
            set
            {
                if (!Access("triangles") || !ValidIndices(value ?? Array.Empty<int>())) return;
                subs = new() { S(value ?? Array.Empty<int>()) };
                RecalculateBounds();
            }
        }
        public int[] GetTriangles(int submesh) =>
            Access("triangles") && SubOk(submesh, "getting triangles") ? (int[])subs[submesh].idx.Clone() : Array.Empty<int>();
        public int[] GetIndices(int submesh) => Access("indices") && SubOk(submesh, "getting indices") ? (int[])subs[submesh].idx.Clone() : Array.Empty<int>();
        public MeshTopology GetTopology(int submesh) { SubOk(submesh, "getting topology"); return MeshTopology.Triangles; }
        bool ValidIndices(int[] t)
        {
            if (t.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (int i in t)
                if (i < 0 || i >= pos.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + t.Length + ", VertexCount: " + pos.Length); return false; }
            return true;
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (!Access("triangles") || !SubOk(submesh, "setting triangles") || !ValidIndices(triangles)) return;
            subs[submesh] = S(triangles);
            if (calculateBounds) RecalculateBounds();
        }
        public SubMeshDescriptor GetSubMesh(int index)
        {
            if (index < 0 || index >= subs.Count) throw new IndexOutOfRangeException("Specified submesh (" + index + ") is out of range. Must be less than subMeshCount (" + subs.Count + ").");
            Sub s = subs[index];
            return new SubMeshDescriptor { indexStart = subs.Take(index).Sum(x => x.idx.Length), indexCount = s.idx.Length, topology = MeshTopology.Triangles };
        }

        public void Clear()
        {
            pos = Array.Empty<Vector3>(); nrm = null; tan = null; col = null;
            uvs = new Vector4[8][]; uvDim = new int[8];
            subs = new() { new Sub() }; box = default;
        }
        // A hint for frequent updates in the engine; nothing to prepare here.
        public void MarkDynamic() { }
        // The data now lives on the GPU only; markNoLongerReadable drops the CPU access.
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) readable = false; }

        public void RecalculateBounds()
        {
            if (pos.Length == 0) { box = default; return; }
            Vector3 lo = pos[0], hi = pos[0];
            foreach (var p in pos) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
            box = Geo.MinMax(lo, hi);
        }

        IEnumerable<int[]> Tris() =>
            subs.SelectMany(s => Enumerable.Range(0, s.idx.Length / 3).Select(t => new[] { s.idx[t * 3], s.idx[t * 3 + 1], s.idx[t * 3 + 2] }));
        static Vector3 Unit(Vector3 v) { float m = (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z); return m > 1e-20f ? v / m : Vector3.zero; }
        // Area-weighted face normals summed per vertex index (split vertices stay split).
        Vector3[] FaceNormals()
        {
            var n = new Vector3[pos.Length];
            foreach (var t in Tris())
            {
                Vector3 f = Vector3.Cross(pos[t[1]] - pos[t[0]], pos[t[2]] - pos[t[0]]);
                n[t[0]] += f; n[t[1]] += f; n[t[2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = Unit(n[i]);
            return n;
        }
        public void RecalculateNormals() { if (Access("normals") && pos.Length > 0) nrm = FaceNormals(); }
        // Per-triangle UV derivatives accumulated per vertex, orthogonalised against the normal;
        // w carries the bitangent handedness.
        public void RecalculateTangents()
        {
            if (!Access("tangents") || pos.Length == 0) return;
            Vector3[] n = nrm ?? FaceNormals();
            Vector4[] uv = uvs[0] ?? new Vector4[pos.Length];
            var sd = new Vector3[pos.Length]; var td = new Vector3[pos.Length];
            foreach (var t in Tris())
            {
                Vector3 e1 = pos[t[1]] - pos[t[0]], e2 = pos[t[2]] - pos[t[0]];
                float s1 = uv[t[1]].x - uv[t[0]].x, s2 = uv[t[2]].x - uv[t[0]].x, t1 = uv[t[1]].y - uv[t[0]].y, t2 = uv[t[2]].y - uv[t[0]].y;
                float det = s1 * t2 - s2 * t1;
                if (Math.Abs(det) < 1e-12f) continue;
                float r = 1f / det;
                Vector3 s = (e1 * t2 - e2 * t1) * r, d = (e2 * s1 - e1 * s2) * r;
                foreach (int i in t) { sd[i] += s; td[i] += d; }
            }
            tan = new Vector4[pos.Length];
            for (int i = 0; i < tan.Length; i++)
            {
                Vector3 t = Unit(sd[i] - n[i] * Vector3.Dot(n[i], sd[i]));
                if (t == Vector3.zero) t = Unit(Vector3.Cross(n[i], Math.Abs(n[i].y) < 0.99f ? Vector3.up : Vector3.right));
                if (t == Vector3.zero) t = Vector3.right;
                tan[i] = new Vector4(t.x, t.y, t.z, Vector3.Dot(Vector3.Cross(n[i], t), td[i]) < 0f ? -1f : 1f);
            }
        }

        // Vertex attribute layout of the GPU copy.
        int Dim(VertexAttribute a) => a switch
        {
            VertexAttribute.Position => pos.Length > 0 ? 3 : 0,
            VertexAttribute.Normal => nrm != null ? 3 : 0,
            VertexAttribute.Tangent => tan != null ? 4 : 0,
            VertexAttribute.Color => col != null ? 4 : 0,
            >= VertexAttribute.TexCoord0 and <= VertexAttribute.TexCoord7 => uvDim[a - VertexAttribute.TexCoord0],
            _ => 0
        };
        static readonly VertexAttribute[] Layout = Enumerable.Range(0, 12).Select(i => (VertexAttribute)i).ToArray();
        public bool HasVertexAttribute(VertexAttribute attr) => Dim(attr) > 0;
        public int GetVertexAttributeDimension(VertexAttribute attr) => Dim(attr);
        /// <summary>
        /// This stub stores every channel as 32-bit floats and always answers Float32, whereas
        /// Unity reports each attribute's stored format, which can also be Float16 or a normalised
        /// integer type.
        /// </summary>
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeStream(VertexAttribute attr) => Dim(attr) > 0 ? 0 : -1;
        public int GetVertexAttributeOffset(VertexAttribute attr) => Dim(attr) > 0 ? Layout.TakeWhile(a => a != attr).Sum(a => Dim(a) * 4) : -1;
        public int GetVertexBufferStride(int stream) => stream == 0 ? Layout.Sum(a => Dim(a) * 4) : 0;
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0 || pos.Length == 0) throw new ArgumentOutOfRangeException(nameof(index), "Mesh '" + name + "' has no vertex stream " + index);
            int stride = GetVertexBufferStride(0) / 4;
            var f = new float[pos.Length * stride];
            for (int v = 0, k = 0; v < pos.Length; v++)
            {
                f[k++] = pos[v].x; f[k++] = pos[v].y; f[k++] = pos[v].z;
                if (nrm != null) { f[k++] = nrm[v].x; f[k++] = nrm[v].y; f[k++] = nrm[v].z; }
                if (tan != null) { f[k++] = tan[v].x; f[k++] = tan[v].y; f[k++] = tan[v].z; f[k++] = tan[v].w; }
                if (col != null) { f[k++] = col[v].r; f[k++] = col[v].g; f[k++] = col[v].b; f[k++] = col[v].a; }
                for (int c = 0; c < 8; c++)
                    if (uvDim[c] > 0) { Vector4 u = uvs[c][v]; float[] q = { u.x, u.y, u.z, u.w }; for (int j = 0; j < uvDim[c]; j++) f[k++] = q[j]; }
            }
            var bytes = new byte[f.Length * 4];
            Buffer.BlockCopy(f, 0, bytes, 0, bytes.Length);
            return new GraphicsBuffer(bytes, pos.Length, stride * 4);
        }
        public GraphicsBuffer GetIndexBuffer()
        {
            int[] all = subs.SelectMany(s => s.idx).ToArray();
            int size = fmt == IndexFormat.UInt16 ? 2 : 4;
            var bytes = new byte[all.Length * size];
            if (size == 4) Buffer.BlockCopy(all, 0, bytes, 0, bytes.Length);
            else Buffer.BlockCopy(all.Select(i => (ushort)i).ToArray(), 0, bytes, 0, bytes.Length);
            return new GraphicsBuffer(bytes, all.Length, size);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16 }
    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex;
        public MeshTopology topology;
    }
}
