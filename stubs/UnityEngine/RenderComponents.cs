// Stand-in for UnityEngine: renderer components (Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer), MeshFilter, Light, LODGroup.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = Array.Empty<Material>();
        [SerializeField] ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        Dictionary<int, StubProps> blocks;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }

        // Local-space box of what is drawn; null when nothing is.
        internal virtual Bounds? StubLocalBounds() => null;
        // World AABB of the local box.
        public virtual Bounds bounds
        {
            get
            {
                Bounds? local = StubLocalBounds();
                return local == null ? new Bounds(transform.position, Vector3.zero) : Geo.Box(transform.localToWorldMatrix, local.Value.center, local.Value.extents);
            }
        }

        // Property blocks: per renderer (-1) or per material slot; Get replaces the block's contents.
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (blocks != null && blocks.TryGetValue(materialIndex, out StubProps p)) properties.props.CopyFrom(p);
            else properties.Clear();
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            blocks ??= new();
            if (properties == null) { blocks.Remove(materialIndex); return; }
            var p = new StubProps(); p.CopyFrom(properties.props); blocks[materialIndex] = p;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? StubLocalBounds() { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : null; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh m_Mesh;
        /// <summary>
        /// Read-only in this stub, unlike Unity, where sharedMesh can also be assigned.
        /// </summary>
        public Mesh sharedMesh => m_Mesh;
        internal override Bounds? StubLocalBounds() => m_Mesh != null ? m_Mesh.bounds : null;
        // No bones are animated here, so the current pose is the shared mesh's rest pose.
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (m_Mesh != null) mesh.CopyFrom(m_Mesh); else mesh.Clear();
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        // The first access gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null) m_Mesh = new Mesh { stubOwner = this };
                else if (m_Mesh.stubOwner != this) { var m = (Mesh)m_Mesh.StubClone(); m.name = m_Mesh.name + " Instance"; m.stubOwner = this; m_Mesh = m; }
                return m_Mesh;
            }
        }
    }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        [field: SerializeField] public float startWidth { get; set; } = 1f;
        [field: SerializeField] public float endWidth { get; set; } = 1f;
        [field: SerializeField] public bool useWorldSpace { get; set; } = true;
        [field: SerializeField] public int numCapVertices { get; set; }
        [field: SerializeField] public int numCornerVertices { get; set; }

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            m_Positions[index] = position;
        }
        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, m_Positions, Math.Min(m_Positions.Length, positions.Length));
        }
        public Vector3 GetPosition(int index) => index >= 0 && index < m_Positions.Length ? m_Positions[index] : Vector3.zero;

        public override Bounds bounds
        {
            get
            {
                if (m_Positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Vector3 W(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);
                var b = new Bounds(W(m_Positions[0]), Vector3.zero);
                foreach (var p in m_Positions) b.Encapsulate(W(p));
                return new Bounds(b.center, b.size + Vector3.one * Math.Max(startWidth, endWidth));
            }
        }
    }

    /// <summary>
    /// Only Point exists here, and it is 0; Unity also has Spot, Directional and area types and
    /// numbers Point as 2.
    /// </summary>
    public enum LightType { Point }
    /// <summary>
    /// Unity also has Hard between None and Soft, so Soft is 2 there but 1 here.
    /// </summary>
    public enum LightShadows { None, Soft }
    /// <summary>
    /// Unity also has ForceVertex, which this stub lacks.
    /// </summary>
    public enum LightRenderMode { Auto, ForcePixel }

    public sealed class Light : Behaviour
    {
        [field: SerializeField] public LightType type { get; set; } = LightType.Point;
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public float range { get; set; } = 10f;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public bool useColorTemperature { get; set; }
        [field: SerializeField] public float colorTemperature { get; set; } = 6570f;
        [field: SerializeField] public LightShadows shadows { get; set; }
        [field: SerializeField] public float shadowStrength { get; set; } = 1f;
        [field: SerializeField] public float bounceIntensity { get; set; } = 1f;
        [field: SerializeField] public LightRenderMode renderMode { get; set; }
        [field: SerializeField] public int cullingMask { get; set; } = -1;
    }

    /// <summary>
    /// Unity's LOD also carries fadeTransitionWidth, which this stub neither stores nor returns.
    /// </summary>
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    public sealed class LODGroup : Component
    {
        // Kept as plain arrays so Instantiate re-points the renderers into the copy.
        [SerializeField] float[] m_Heights = Array.Empty<float>();
        [SerializeField] Renderer[][] m_Renderers = Array.Empty<Renderer[]>();
        public LOD[] GetLODs() => m_Heights.Select((h, i) => new LOD(h, (Renderer[])m_Renderers[i].Clone())).ToArray();
        public void SetLODs(LOD[] lods)
        {
            m_Heights = lods.Select(l => l.screenRelativeTransitionHeight).ToArray();
            m_Renderers = lods.Select(l => (Renderer[])(l.renderers ?? Array.Empty<Renderer>()).Clone()).ToArray();
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Unity also has ShadowsOnly, which this stub lacks.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided }
}
