/*
 * Works out the rotation that turns a native tankard mesh so its flat base faces down. It reads
 * the mesh triangles, scores six axis directions by flat area, and rotates the winning direction
 * onto down.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HaldorWagonMod
{
    // The recognizable part of a tankard is its flat circular base; find that base axis
    // from native triangles and turn it to face down.
    internal static class NomadPropOrientation
    {
        internal static Quaternion Tankard(GameObject source)
        {
            Vector3 normal = FindBottom(NomadNativeMesh.Read(source));
            HaldorWagonPlugin.Log.LogDebug("Nomad tankard base normal: " + normal);
            // The rotation maps the detected base normal onto world down.
            return Quaternion.FromToRotation(normal, Vector3.down);
        }

        internal static Vector3 FindBottom(List<NomadTriangle> triangles)
        {
            Bounds bounds = NomadNativeMesh.Bounds(triangles);
            float largest = 0f; Vector3 normal = Vector3.down;
            for (int axis = 0; axis < 3; axis++)
            {
                // Each of the six axis-aligned directions is scored by the area of the triangles
                // that face it and sit at that end of the bounds.
                foreach (int sign in new[] { -1, 1 })
                {
                    Vector3 candidate = Vector3.zero; candidate[axis] = sign;
                    float area = 0f;
                    float end = sign < 0 ? bounds.min[axis] : bounds.max[axis];
                    foreach (NomadTriangle triangle in triangles)
                    {
                        Vector3 cross = Vector3.Cross(triangle.B.Position - triangle.A.Position,
                            triangle.C.Position - triangle.A.Position);
                        float triangleArea = cross.magnitude * 0.5f;
                        Vector3 point = (triangle.A.Position + triangle.B.Position + triangle.C.Position) / 3f;
                        // The 0.94 dot threshold accepts normals within about 20 degrees of the
                        // candidate. Each centroid must lie within 8% of the extent from that face
                        // of the bounds.
                        if (triangleArea > 0f && Vector3.Dot(cross.normalized, candidate) > 0.94f
                            && Mathf.Abs(point[axis] - end) < bounds.size[axis] * 0.08f) area += triangleArea;
                    }
                    // The comparison is strict, so on a tie the first direction tested is kept.
                    if (area > largest) { largest = area; normal = candidate; }
                }
            }
            if (largest <= 0f) throw new InvalidOperationException("Native tankard has no recognizable flat base");
            return normal;
        }
    }
}
