/*
 * Bends a mesh each frame so that its upper vertices follow a point fixed in another transform
 * while its lower vertices stay with this object. On Start the mesh is copied as dynamic, and each
 * vertex gets a blend weight from its rest height. LateUpdate, run late through execution order
 * 110, blends positions and normals between rest and the fixed-frame pose, then writes them back.
 * The copied mesh is destroyed along with the component.
 */
using UnityEngine;

namespace HaldorWagonMod
{
    [DefaultExecutionOrder(110)]
    public sealed class NomadHangingAttachment : MonoBehaviour
    {
        public NomadMotion Motion;
        public Transform FixedFrame;
        public Vector3 FixedAnchor;
        private Mesh mesh;
        private Vector3[] rest, vertices, normals, workNormals;
        private float[] weights;
        private Matrix4x4 restMatrix;

        private void Start()
        {
            MeshFilter f = GetComponent<MeshFilter>(); if (!f) return;
            mesh = f.mesh; mesh.MarkDynamic();
            rest = mesh.vertices; normals = mesh.normals;
            vertices = new Vector3[rest.Length]; workNormals = new Vector3[rest.Length]; weights = new float[rest.Length];
            // Pose the mesh would have if it sat at FixedAnchor inside FixedFrame with this
            // transform's own rotation and scale.
            restMatrix = Matrix4x4.TRS(FixedAnchor, transform.localRotation, transform.localScale);
            // Heights of -0.025 and above get weight 1 and follow the frame fully, heights of
            // -0.14 and below get 0 and stay at rest; y = -0.0825 sits midway and gets 0.5.
            for (int i=0; i<rest.Length; i++) weights[i] = Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(-0.14f,-0.025f,rest[i].y));
        }

        private void LateUpdate()
        {
            if (!mesh || !FixedFrame) return;
            // Maps rest-space points through FixedFrame into world space, then back into this
            // object's local space.
            Matrix4x4 local = transform.worldToLocalMatrix * FixedFrame.localToWorldMatrix * restMatrix;
            // The inverse transpose keeps normals perpendicular to the surface under non-uniform
            // scale.
            Matrix4x4 normalMatrix = local.inverse.transpose;
            for (int i=0; i<rest.Length; i++)
            {
                vertices[i] = Vector3.Lerp(rest[i], local.MultiplyPoint3x4(rest[i]), weights[i]);
                workNormals[i] = Vector3.Lerp(normals[i], normalMatrix.MultiplyVector(normals[i]), weights[i]).normalized;
            }
            mesh.vertices = vertices; mesh.normals = workNormals; mesh.RecalculateBounds();
        }

        /// <summary>
        /// MeshFilter.mesh made a per-instance copy in Start, so this component owns it and frees
        /// it.
        /// </summary>
        private void OnDestroy() { if (mesh) UnityEngine.Object.Destroy(mesh); }
    }
}
