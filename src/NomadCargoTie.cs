/*
 * Each frame blends every vertex between its rest position in this object's space and the same
 * coordinates carried over from FixedFrame's space, so heavily weighted vertices follow
 * FixedFrame.
 */
using UnityEngine;

namespace HaldorWagonMod;

[DefaultExecutionOrder(110)]
public sealed class NomadCargoTie : MonoBehaviour
{
    public Transform FixedFrame;
    public bool FixedHitch;
    private Mesh mesh;
    private Vector3[] rest, normals, vertices, deformedNormals;
    private float[] weight;

    private void Start()
    {
        // Takes an instance copy of the mesh, freed in OnDestroy.
        mesh = GetComponent<MeshFilter>().mesh;
        mesh.MarkDynamic();
        rest = mesh.vertices;
        normals = mesh.normals;
        vertices = new Vector3[rest.Length];
        deformedNormals = new Vector3[rest.Length];
        weight = new float[rest.Length];
        Vector2[] uv = mesh.uv;
        for (int i = 0; i < rest.Length; i++)
            weight[i] = FixedHitch ? 1f : Mathf.SmoothStep(0f, 1f, uv[i].x);
    }

    private void LateUpdate()
    {
        if (mesh == null || FixedFrame == null)
            return;

        Matrix4x4 toFixed = transform.worldToLocalMatrix * FixedFrame.localToWorldMatrix;
        // The inverse transpose keeps normals perpendicular under non-uniform scale.
        Matrix4x4 normalMatrix = toFixed.inverse.transpose;
        for (int i = 0; i < rest.Length; i++)
        {
            vertices[i] = Vector3.Lerp(rest[i], toFixed.MultiplyPoint3x4(rest[i]), weight[i]);
            deformedNormals[i] = Vector3.Lerp(normals[i], normalMatrix.MultiplyVector(normals[i]), weight[i]).normalized;
        }
        mesh.vertices = vertices;
        mesh.normals = deformedNormals;
        mesh.RecalculateBounds();
    }

    private void OnDestroy()
    {
        if (mesh != null)
            Destroy(mesh);
    }
}
