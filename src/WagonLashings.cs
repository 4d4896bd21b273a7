/*
 * Builds rope meshes over the wagon's cargo cover: four straps across it, each with a spiral wrap
 * on the rail at both ends. Initialize must run first to clone a rope material, either from the
 * vanilla cart's LineRenderer or from any loaded material named rope. Tube throws if no material
 * was found. Build reads the cover as columns of 25 points, maps them through
 * WagonRugSurface.LashingPoint and turns each polyline into a tube mesh parented under the given
 * transform.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod;

// Cross-load rope strapping: an axle strap across the cargo cover,
// wrapped onto each freight rail.
internal static class WagonLashings
{
    /// <summary>
    /// One clone shared by every tube. It stays null if no source material was found.
    /// </summary>
    private static Material material;

    internal static void Initialize(GameObject vanillaCart)
    {
        // Later calls keep the first clone.
        if (material != null) return;
        // A vanilla LineRenderer may retain a null material in headless/partially
        // realized prefab graphs. Never return one as a rope material: every
        // mesh child must receive a complete, independently owned material.
        var vanillaRenderer = vanillaCart.GetComponentsInChildren<LineRenderer>(true)
            .FirstOrDefault(r => r.sharedMaterial != null && r.sharedMaterial.shader != null);
        var vanilla = vanillaRenderer != null ? vanillaRenderer.sharedMaterial : null;
        if (vanilla == null)
        {
            // Fall back to any loaded material whose name marks it as rope.
            vanilla = Resources.FindObjectsOfTypeAll<Material>()
                .FirstOrDefault(m => m != null && m.shader != null &&
                    m.name.ToLowerInvariant().Contains("rope"));
        }
        if (vanilla == null)
        {
            // A partially-built headless asset has no valid material. Render no
            // lashings at all rather than create renderers without a material.
            HaldorWagonPlugin.Log.LogWarning("Lashings: no loaded vanilla rope material; no incomplete renderers created.");
            return;
        }
        // The copy gets its own name, so the vanilla asset is not changed through it.
        material = new Material(vanilla) { name = "LoxWagon_NativeRope" };
        HaldorWagonPlugin.Log.LogDebug($"Lashings: cloned complete vanilla material {vanilla.name} shader={vanilla.shader.name}");
    }

    /// <summary>
    /// Sweeps a ring of sides+1 vertices around each point. The first and last vertex of a ring
    /// coincide so v can run from 0 to 1 without wrapping. For example, 27 points give 243 vertices
    /// and 26×8×2 = 416 triangles. Fewer than two points produce no triangles.
    /// </summary>
    internal static void Tube(Transform parent, string name, List<Vector3> points, float radius)
    {
        if (material == null) throw new System.InvalidOperationException("Vanilla rope material unavailable");
        const int sides = 8;
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var triangles = new List<int>();
        float length = 0f;
        for (int i = 0; i < points.Count; i++)
        {
            if (i > 0) length += Vector3.Distance(points[i - 1], points[i]);
            // Central difference between neighbours, one-sided at either end.
            var tangent = (points[Mathf.Min(i + 1, points.Count - 1)] -
                           points[Mathf.Max(0, i - 1)]).normalized;
            // Keep each ring perpendicular to the rope direction.
            var side = Vector3.Cross(tangent, Vector3.forward).normalized;
            // Falls back to up when the tangent is nearly parallel to forward and the first cross
            // product collapses.
            if (side.sqrMagnitude < 0.01f) side = Vector3.Cross(tangent, Vector3.up).normalized;
            var binormal = Vector3.Cross(tangent, side).normalized;
            for (int n = 0; n <= sides; n++)
            {
                float a = n * 2f * Mathf.PI / sides;
                var offset = side * Mathf.Cos(a) + binormal * Mathf.Sin(a);
                vertices.Add(points[i] + offset * radius);
                normals.Add(offset);
                // U advances 6 per unit of rope length so the texture repeats along it, and v runs
                // around the circumference.
                uvs.Add(new Vector2(length * 6f, n / (float)sides));
                if (i > 0 && n < sides)
                {
                    // Ring i starts at index i×9. Each quad joins ring i−1 to ring i with two
                    // triangles.
                    int current = i * (sides + 1) + n, previous = current - (sides + 1);
                    triangles.AddRange(new[] { previous, previous + 1, current,
                                               previous + 1, current + 1, current });
                }
            }
        }
        var mesh = new Mesh { name = name };
        mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.colors = Enumerable.Repeat(Color.white, vertices.Count).ToArray();
        mesh.RecalculateTangents(); mesh.RecalculateBounds();
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        child.AddComponent<MeshFilter>().sharedMesh = mesh;
        child.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// Cover is indexed as column×25+row. Using column 45 needs at least 1150 points, and a shorter
    /// array throws, which is caught for that strap.
    /// </summary>
    internal static void Build(Transform parent, Vector3[] cover, Vector3[] normals)
    {
        WagonRugSurface.PrepareSurface(cover);
        int built = 0;
        foreach (var col in new[] { 3, 17, 32, 45 })
        {
            try
            {
                // The first point of the column fixes the z plane of the strap and of both wraps.
                float z = cover[col * 25].z;
                // Fixed end anchors at x ±1.735, height 3.037, bracket the 25 sampled cover
                // points.
                var axle = new List<Vector3> { new Vector3(-1.735f, 3.037f, z) };
                for (int r = 0; r < 25; r++)
                    axle.Add(WagonRugSurface.LashingPoint(cover, cover[col * 25 + r]));
                axle.Add(new Vector3(1.735f, 3.037f, z));
                Tube(parent, $"HempLashing{col}", axle, 0.022f);

                foreach (var side in new[] { -1, 1 })
                {
                    var wrap = new List<Vector3>();
                    // A small spiral wrapped around the top rail.
                    for (int i = 0; i <= 32; i++)
                    {
                        // Two full turns (4π) over 33 points around (±1.72, 2.957), with radii
                        // 0.10 and 0.08. Z rises 0.065 so the coils do not meet.
                        float a = i / 32f * 4f * Mathf.PI;
                        wrap.Add(new Vector3(
                            side * (1.72f + 0.10f * Mathf.Sin(a)),
                            2.957f + 0.08f * Mathf.Cos(a),
                            z + (i / 32f) * 0.065f));
                    }
                    Tube(parent, $"RailWrap{col}_{side}", wrap, 0.019f);
                }
                built++;
            }
            catch (System.Exception e)
            {
                // One failing strap does not stop the others. A strap tube built before a failed
                // wrap stays in place and is not counted.
                HaldorWagonPlugin.Log.LogWarning($"Lashing {col} failed independently: {e.Message}");
            }
        }
        HaldorWagonPlugin.Log.LogDebug($"Lashings ready: {built}/4 cross-load ropes with rail wraps.");
    }
}
