using System;
using UnityEngine;

namespace HaldorWagonMod
{
    // ---------- Articulated suspension ----------
    // The bellows mesh follows the moving deck: vertices near the wrap ring
    // around the roll centre travel with the deck, those farther out stay at
    // their rest position, driven only by the measured separation between the
    // deck and this fixed part.
    [DefaultExecutionOrder(100)]
    public sealed class NomadSuspension : MonoBehaviour
    {
        public Transform Moving;
        public Vector3 Anchor;
        public Vector3 RollCenter;
        public float WrapRadius;
        private Mesh mesh;
        private Vector3[] rest, normals, vertices, deformedNormals;
        private float[] pinned;

        private void Start()
        {
            mesh = GetComponent<MeshFilter>().mesh; mesh.MarkDynamic(); rest = mesh.vertices; normals = mesh.normals;
            vertices = new Vector3[rest.Length]; deformedNormals = new Vector3[rest.Length]; pinned = new float[rest.Length];
            Vector2 anchor = new Vector2(Anchor.y - RollCenter.y, Anchor.z - RollCenter.z);
            float travel = anchor.magnitude;
            for (int i = 0; i < rest.Length; i++)
            {
                Vector2 d = new Vector2(rest[i].y - RollCenter.y, rest[i].z - RollCenter.z);
                float distance = d.magnitude;
                // Hold the deck-side wrap ring as it is drawn underneath, and
                // release the rest so a small rise unwraps the bellows.
                pinned[i] = Mathf.Clamp01((distance - WrapRadius - 0.032f) / Mathf.Max(0.04f, travel - WrapRadius - 0.05f));
            }
        }

        private void LateUpdate()
        {
            if (mesh == null || Moving == null) return;
            // The matrix maps rest positions through the deck's current pose into this object's
            // space. A weight of 0 follows the deck fully.
            Matrix4x4 local = transform.worldToLocalMatrix * Moving.localToWorldMatrix;
            for (int i = 0; i < rest.Length; i++)
            {
                vertices[i] = Vector3.Lerp(local.MultiplyPoint3x4(rest[i]), rest[i], pinned[i]);
                // Pinned vertices keep their rest normal and the others blend
                // toward the deck's own orientation, so the seam shades
                // continuously from one rigid part to the other.
                deformedNormals[i] = Vector3.Lerp(local.MultiplyVector(normals[i]), normals[i], pinned[i]).normalized;
            }
            mesh.vertices = vertices;
            mesh.normals = deformedNormals;
            // Bounds are recalculated so culling uses the deformed shape.
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Reading MeshFilter.mesh created a per-instance copy, so this component destroys that
        /// copy itself.
        /// </summary>
        private void OnDestroy() { if (mesh != null) UnityEngine.Object.Destroy(mesh); }
    }

    // ---------- Surface classification ----------
    // A renderer tagged with the kind of part it belongs to.
    [Serializable]
    public sealed class NomadSurface
    {
        public MeshRenderer Renderer;
        public string Kind;
    }
}
