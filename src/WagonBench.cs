/*
 * Builds a raised seat for the wagon by copying the readable body mesh and keeping only the
 * triangles of its front platform. Vertices are moved between mesh space and wagon-local space so
 * the selection box and the lift are measured against the wagon, then written back in mesh space.
 * The copy goes on a new child of the body's mesh object, with the body's materials and a box
 * collider fitted to the moved vertices. Only the first matching mesh is used, and the method
 * throws if none matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    internal static class WagonBench
    {
        internal static void Build(GameObject wagon)
        {
            // The search includes inactive children, so the body is found even while the visual is
            // hidden.
            var filters = wagon.transform.Find("HaldorWagonVisual").GetComponentsInChildren<MeshFilter>(true);
            foreach (var filter in filters)
            {
                if (filter.sharedMesh == null || !filter.sharedMesh.isReadable || filter.sharedMesh.name != "LoxWagon_Body") continue;
                var source = filter.sharedMesh;
                // Each vertex goes mesh → world → wagon-local, so the platform box below is tested
                // in wagon space whatever transforms sit between the mesh and the wagon root.
                var points = source.vertices.Select(p => wagon.transform.InverseTransformPoint(filter.transform.TransformPoint(p))).ToArray();
                // Holds one index list per submesh, so the copy keeps each submesh's material
                // slot.
                var groups = new List<int>[source.subMeshCount];
                int selected = 0;
                for (int sub = 0; sub < groups.Length; sub++)
                {
                    groups[sub] = new List<int>();
                    var triangles = source.GetTriangles(sub);
                    for (int i = 0; i < triangles.Length; i += 3)
                    {
                        bool platform = true;
                        // A triangle is kept only if all three corners fall inside the box, so
                        // triangles that straddle its edge are left out.
                        for (int j = 0; j < 3; j++)
                        {
                            var p = points[triangles[i + j]];
                            platform &= p.y >= 1.95f && p.y <= 2.14f && p.z >= -3.03f && p.z <= -2.12f && Mathf.Abs(p.x) <= 1.31f;
                        }
                        if (!platform) continue;
                        groups[sub].AddRange(new[] { triangles[i], triangles[i + 1], triangles[i + 2] });
                        selected++;
                    }
                }
                // The count is of triangles, not vertices. A result outside 8–80 means the box
                // caught the wrong geometry, and the build stops before any object is created.
                if (selected < 8 || selected > 80) throw new Exception("Unexpected front platform selection: " + selected);
                var bench = UnityEngine.Object.Instantiate(source); bench.name = "LoxWagon_RaisedBench";
                // Starts from every source vertex, so the indices in the kept triangles still
                // point at the right entries.
                var changed = source.vertices;
                // Distinct stops a vertex shared by several triangles from being raised more than
                // once.
                var benchVertices = groups.SelectMany(a => a).Distinct().ToArray();
                Bounds collisionBounds = default(Bounds);
                bool first = true;
                foreach (var vertex in benchVertices)
                {
                    var local = points[vertex];
                    local.y += 0.51f;
                    // Squeezes depth into a shorter span, with InverseLerp clamping to 0–1: z =
                    // -3.016679 maps to -2.78 and z = -2.132553 maps to -2.135.
                    local.z = Mathf.Lerp(-2.78f, -2.135f, Mathf.InverseLerp(-3.016679f, -2.132553f, local.z));
                    // Converts back to mesh space. The bounds gathered here are in the same space
                    // as the new child, which keeps an identity local transform under the filter.
                    changed[vertex] = filter.transform.InverseTransformPoint(wagon.transform.TransformPoint(local));
                    if (first) { collisionBounds = new Bounds(changed[vertex], Vector3.zero); first = false; }
                    else collisionBounds.Encapsulate(changed[vertex]);
                }
                bench.vertices = changed;
                // Passing false skips bound recalculation, because the bounds are set by hand on
                // the next line.
                for (int sub = 0; sub < groups.Length; sub++) bench.SetTriangles(groups[sub].ToArray(), sub, false);
                bench.bounds = collisionBounds; bench.RecalculateNormals(); bench.RecalculateTangents();
                var rise = new GameObject("RaisedFrontBench"); rise.transform.SetParent(filter.transform, false); rise.layer = filter.gameObject.layer;
                rise.AddComponent<MeshFilter>().sharedMesh = bench;
                rise.AddComponent<MeshRenderer>().sharedMaterials = filter.GetComponent<MeshRenderer>().sharedMaterials;
                // The collider uses the same bounds, so it covers only the raised vertices and not
                // the whole copied mesh.
                var collider = rise.AddComponent<BoxCollider>(); collider.center = collisionBounds.center; collider.size = collisionBounds.size; collider.isTrigger = false;
                HaldorWagonPlugin.Log.LogDebug($"Front bench sitting board raised 0.51m; seat anchors and foot platform retained; triangles={selected}");
                return;
            }
            throw new Exception("Readable merchant body not found for raised bench");
        }
    }
}
