/*
 * Bends a banner mesh every frame so it hangs along a smoothed direction made from gravity minus a
 * share of the carrier's acceleration. Rest vertices are captured once in Start. Each frame, every
 * vertex keeps its x and z, and its depth below y = 0 is laid out along that direction in local
 * space.
 */
using UnityEngine;

namespace HaldorWagonMod;

[DefaultExecutionOrder(90)]
public sealed class NomadBannerGravity : MonoBehaviour
{
    private Mesh mesh;
    private Vector3[] rest;
    private Vector3[] vertices;
    private Rigidbody body;
    private Vector3 lastVelocity;
    private Vector3 acceleration;
    private Vector3 direction;
    private Vector3 directionSpeed;
    private Vector3 lastPosition;
    private bool initialized;

    /// <summary>
    /// Example: rest (0.2, -1, 0.1) with down (0.6, -0.8, 0) becomes (0.8, -0.8, 0.1).
    /// </summary>
    internal static Vector3 DeformVertex(Vector3 rest, Vector3 down) =>
        new Vector3(rest.x, 0f, rest.z) + down * (-rest.y);

    private void Start()
    {
        // MeshFilter.mesh gives this object its own mesh copy, which OnDestroy frees.
        mesh = GetComponent<MeshFilter>().mesh;
        mesh.MarkDynamic();
        rest = mesh.vertices;
        vertices = new Vector3[rest.Length];
        body = GetComponentInParent<Rigidbody>();
    }

    private void OnEnable()
    {
        initialized = false;
    }

    private void LateUpdate()
    {
        if (mesh == null)
            return;

        float dt = Time.deltaTime;
        if (dt <= 0f)
            return;

        Vector3 position = transform.position;
        Vector3 velocity = body != null && !body.isKinematic
            ? body.GetPointVelocity(position)
            : (initialized ? (position - lastPosition) / dt : Vector3.zero);

        // The first frame, a re-enable, a frame over 0.2 s or a jump over 4 m snaps the direction
        // back to plain gravity instead of reading the jump as acceleration.
        if (!initialized || dt > 0.2f || (position - lastPosition).sqrMagnitude > 16f)
        {
            direction = Physics.gravity.normalized;
            directionSpeed = acceleration = Vector3.zero;
            lastVelocity = velocity;
            initialized = true;
        }

        // Low-pass filter on acceleration clamped to 12; at 60 fps each frame moves about 11%
        // toward the new value.
        acceleration = Vector3.Lerp(acceleration,
            Vector3.ClampMagnitude((velocity - lastVelocity) / Mathf.Max(0.001f, dt), 12f),
            1f - Mathf.Exp(-7f * dt));
        // Subtracting acceleration makes the cloth trail opposite to the way the carrier speeds
        // up.
        Vector3 wanted = (Physics.gravity - acceleration * 0.8f).normalized;
        direction = Vector3.SmoothDamp(direction, wanted, ref directionSpeed,
            0.22f, 20f, Mathf.Min(dt, 0.1f)).normalized;
        Vector3 local = transform.InverseTransformDirection(direction).normalized;
        for (int i = 0; i < rest.Length; i++)
            vertices[i] = DeformVertex(rest[i], local);
        mesh.vertices = vertices;
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        Bounds bounds = mesh.bounds;
        bounds.Expand(0.45f);
        mesh.bounds = bounds;
        lastVelocity = velocity;
        lastPosition = position;
    }

    private void OnDestroy()
    {
        if (mesh != null)
            Destroy(mesh);
    }
}
