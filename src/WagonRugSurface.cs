/*
 * Builds a fur layer over a wagon cover by draping lox rug hides onto the cover mesh. Build finds
 * loaded rug objects, takes their readable rug-shader meshes and hands them to Warp, which
 * re-tessellates every triangle and wraps four rotated, shifted copies over an arc-length
 * parameterisation of the cover. If no rug warps, MaterialShells drapes flat grids carrying the
 * rug materials instead. PrepareSurface fills the static row and longitude paths that
 * SurfacePoint, Drape and LashingPoint read, so it must run on the cover's vertices before any of
 * them. The resulting surfaces are cached statically and reused by every later tarp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorWagonMod
{
    // The rug is a UV-mapped mesh whose placement is baked into its vertices.
    // Bring those vertices into the rug's local frame, then tessellate each
    // triangle according to its real size before draping it over the cover.
    internal static class WagonRugSurface
    {
        /// <summary>
        /// One renderable piece of a source rug, kept with the matrix that takes its mesh-local
        /// vertices into the rug root's local frame.
        /// </summary>
        private sealed class Part
        {
            internal Mesh Mesh;
            internal Matrix4x4 ToRug;
            internal Material[] Materials;
        }

        /// <summary>
        /// A finished draped mesh plus the materials its renderer gets, one entry per submesh.
        /// </summary>
        private sealed class Surface
        {
            internal Mesh Mesh;
            internal Material[] Materials;
        }

        // Polyline with cumulative lengths; At() samples it by arc length
        // measured from the middle of the line.
        private sealed class ArcPath
        {
            internal Vector3[] Points;
            internal float[] Distances;

            /// <summary>
            /// Distances[i] is the running length from Points[0] to Points[i], so the last entry is
            /// the whole length and Distances[0] stays 0.
            /// </summary>
            internal ArcPath(Vector3[] points)
            {
                Points = points;
                Distances = new float[points.Length];
                for (int i = 1; i < points.Length; i++)
                    Distances[i] = Distances[i - 1] + Vector3.Distance(points[i - 1], points[i]);
            }

            /// <summary>
            /// Finds the first segment whose end lies at or beyond the requested length and
            /// interpolates within it. LerpUnclamped lets the first and last segments extrapolate
            /// past the ends. Example: cumulative distances 0, 1, 3 and At(0) give middle 1.5,
            /// segment 2 and t = (1.5 - 1) / 2 = 0.25.
            /// </summary>
            internal Vector3 At(float distance)
            {
                float middle = distance + Distances[Distances.Length - 1] * 0.5f;
                int segment = 1;
                while (segment < Points.Length - 1 && Distances[segment] < middle) segment++;
                return Vector3.LerpUnclamped(Points[segment - 1], Points[segment],
                    (middle - Distances[segment - 1]) / (Distances[segment] - Distances[segment - 1]));
            }
        }
        /// <summary>
        /// Filled once by the first Build call that succeeds and shared by every tarp afterwards,
        /// even though it was warped over that first tarp's cover mesh.
        /// </summary>
        private static Surface[] cached;
        /// <summary>
        /// Written only by PrepareSurface; SurfacePoint reads them, so they describe whichever
        /// cover was prepared most recently.
        /// </summary>
        private static ArcPath[] rows, longitudes;

        private static bool IsRug(GameObject p)
        {
            // A rug is recognised either by its object name or by its Piece display token; the
            // null check lets the Resources scan pass unloaded entries safely.
            return p != null && (p.name == "rug_fur" || (p.GetComponent<Piece>() != null && p.GetComponent<Piece>().m_name == "$piece_rug_lox"));
        }
        internal static void Build(Renderer tarp)
        {
            // The holder child marks a tarp as already dressed, so repeated calls on the same tarp
            // add nothing.
            if (tarp.transform.Find("NativeLoxFur") != null) return;
            Mesh cover = tarp.GetComponent<MeshFilter>().sharedMesh;
            if (cached == null)
            {
                // Objects named rug_fur are sorted ahead of the other matches, so they are tried
                // first.
                GameObject[] rugs = Resources.FindObjectsOfTypeAll<GameObject>().Where(IsRug).OrderBy(p => p.name == "rug_fur" ? 0 : 1).ToArray();
                foreach (GameObject r in rugs)
                {
                    var renderers = r.GetComponentsInChildren<MeshRenderer>(true);
                    var l = r.GetComponentInChildren<LODGroup>(true);
                    if (l != null)
                    {
                        // With an LOD group, only the first LOD level that has any mesh renderer
                        // is used, so lower-detail copies are not warped on top of the main one.
                        var close = l.GetLODs().Select(x => x.renderers.OfType<MeshRenderer>().Where(m => m != null).ToArray()).FirstOrDefault(a => a.Length > 0);
                        if (close != null) renderers = close;
                    }

                    var parts = new List<Part>(); bool unreadable = false;
                    foreach (MeshRenderer mr in renderers)
                    {
                        var source = mr.GetComponent<MeshFilter>();
                        if (source == null || source.sharedMesh == null) continue;
                        if (!mr.sharedMaterials.Any(m => m != null && m.shader.name == "Custom/Rug")) continue;
                        Mesh mesh = source.sharedMesh;
                        HaldorWagonPlugin.Log.LogDebug("Lox rug surface source: " + r.name + "/" + mr.name + " mesh=" + mesh.name + " vertices=" + mesh.vertexCount + " readable=" + mesh.isReadable + " bounds=" + mesh.bounds);
                        // One unreadable mesh marks the whole rug unusable, because its vertices
                        // could not be read to warp it.
                        if (!mesh.isReadable) { unreadable = true; continue; }
                        // The product maps a vertex from the renderer's local space through world
                        // space into the rug root's local frame, so every part shares one
                        // coordinate system.
                        parts.Add(new Part { Mesh = mesh, ToRug = r.transform.worldToLocalMatrix * mr.transform.localToWorldMatrix, Materials = mr.sharedMaterials });
                    }
                    if (parts.Count > 0 && !unreadable)
                    {
                        // A failed warp, such as a missing UV set or an odd bounding box, moves on
                        // to the next rug; the first success ends the search.
                        try { cached = Warp(parts, cover); } catch (Exception e) { HaldorWagonPlugin.Log.LogWarning("Native rug mesh warp unavailable: " + e.Message); continue; }
                        break;
                    }
                }
                // If MaterialShells throws, cached stays null, so the next Build call searches
                // again.
                if (cached == null) cached = MaterialShells(cover, rugs);
            }
            if (cached == null || cached.Length == 0) throw new Exception("No usable native lox rug surface; opaque backing retained");
            GameObject holder = new GameObject("NativeLoxFur");
            holder.transform.SetParent(tarp.transform, false);
            for (int i = 0; i < cached.Length; i++)
            {
                GameObject child = new GameObject("RugSurface" + i);
                child.transform.SetParent(holder.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = cached[i].Mesh;
                var fr = child.AddComponent<MeshRenderer>(); fr.sharedMaterials = cached[i].Materials; fr.shadowCastingMode = ShadowCastingMode.TwoSided;
            }
            HaldorWagonPlugin.Log.LogDebug("Native lox fur surface ready: " + cached.Length + " render parts; four proportionally scaled overlapping hides; original rug shader, alpha and normal maps retained");
        }
        /// <summary>
        /// Treats the cover as a 25 by 49 vertex grid and interpolates position and normal inside
        /// one of the two triangles of the cell under (u, v). Example: u = 0.5, v = 0.25 gives x =
        /// 12, y = 12, cell (12, 12), fx = fy = 0, so the result is vertex 12 * 25 + 12. u or v of
        /// 1 lands on the last cell with a fraction of 1.
        /// </summary>
        private static void Sample(Mesh cover, Vector3[] vertices, Vector3[] normals, float u, float v, out Vector3 p, out Vector3 n)
        {
            const int columns = 24, rows = 48;
            float x = Mathf.Clamp01(u) * columns;
            float y = Mathf.Clamp01(v) * rows;
            int c = Mathf.Min((int)x, columns - 1), r = Mathf.Min((int)y, rows - 1);
            float fx = x - c, fy = y - r;
            int i0 = r * (columns + 1) + c, i1 = i0 + 1, i2 = i0 + columns + 1, i3 = i2 + 1;
            if (fx + fy <= 1f) { p = vertices[i0] * (1 - fx - fy) + vertices[i1] * fx + vertices[i2] * fy; n = normals[i0] * (1 - fx - fy) + normals[i1] * fx + normals[i2] * fy; }
            else { p = vertices[i3] * (fx + fy - 1) + vertices[i2] * (1 - fx) + vertices[i1] * (1 - fy); n = normals[i3] * (fx + fy - 1) + normals[i2] * (1 - fx) + normals[i1] * (1 - fy); }
            n.Normalize();
        }

        /// <summary>
        /// Expects 49 rows of 25 vertices. Each longitude joins, across all 49 rows, the points at
        /// the same arc-length offset from each row's middle, from -4 to +4 in 0.05 steps, giving
        /// 161 lines that run along the cover.
        /// </summary>
        internal static void PrepareSurface(Vector3[] cv)
        {
            rows = new ArcPath[49]; var crown = new Vector3[49];
            for (int row = 0; row < 49; row++)
            {
                var pts = new Vector3[25];
                Array.Copy(cv, row * 25, pts, 0, 25);
                rows[row] = new ArcPath(pts);
                crown[row] = pts[12];
            }
            longitudes = new ArcPath[161];
            for (int across = 0; across < 161; across++)
            {
                var pts = new Vector3[49];
                for (int row = 0; row < 49; row++) pts[row] = rows[row].At((across - 80) * 0.05f);
                longitudes[across] = new ArcPath(pts);
            }
        }
        /// <summary>
        /// Across and along are arc lengths: across picks two neighbouring longitudes to
        /// interpolate between, and along is measured along them from their middle. Beyond ±1.9 the
        /// extra length continues straight, moving 0.968246 in z and falling 0.25 in y per unit;
        /// those two make a unit vector. ci is capped at 159 so ci + 1 stays a valid longitude, and
        /// outside the grid cell - ci leaves the 0 to 1 range and extrapolates.
        /// </summary>
        private static Vector3 SurfacePoint(Vector3[] cv, float across, float along)
        {
            float cell = across / 0.05f + 80f;
            int ci = Mathf.Clamp(Mathf.FloorToInt(cell), 0, 159);
            float focus = Mathf.Clamp(along, -1.9f, 1.9f);
            float settle = along - focus;
            Vector3 p = Vector3.LerpUnclamped(longitudes[ci].At(focus), longitudes[ci + 1].At(focus), cell - ci)
                + new Vector3(0f, -Mathf.Abs(settle) * 0.25f, settle * 0.968246f);
            // Inside the cover's footprint, keep the point just above the cover's own height.
            const float halfX = 1.62f, front = -1.73f, back = 2.86f;
            // The box spans 3.24 in x and 4.59 in z; the height is read with the same two-triangle
            // split as Sample.
            if (p.x >= -halfX && p.x <= halfX && p.z >= front && p.z <= back)
            {
                float u = (p.x + halfX) / (halfX * 2f) * 24f, v = (p.z - front) / (back - front) * 48f;
                int c = Mathf.Min((int)u, 23), r = Mathf.Min((int)v, 47);
                float fu = u - c, fv = v - r;
                int i = r * 25 + c;
                float bed = fu + fv <= 1f ? cv[i].y * (1 - fu - fv) + cv[i + 1].y * fu + cv[i + 25].y * fv : cv[i + 26].y * (fu + fv - 1) + cv[i + 25].y * (1 - fu) + cv[i + 1].y * (1 - fv);
                p.y = Mathf.Max(p.y, bed + 0.003f);
            }
            return p;
        }
        /// <summary>
        /// The normal comes from central differences 0.01 apart along both surface directions and
        /// is turned to point upward, so offsets along it lift away from the cover.
        /// </summary>
        private static void Drape(Vector3[] cv, float across, float along, out Vector3 p, out Vector3 n)
        {
            const float d = 0.01f;
            p = SurfacePoint(cv, across, along);
            Vector3 across2 = SurfacePoint(cv, across + d, along) - SurfacePoint(cv, across - d, along);
            Vector3 along2 = SurfacePoint(cv, across, along + d) - SurfacePoint(cv, across, along - d);
            n = Vector3.Cross(along2, across2).normalized;
            if (n.y < 0f) n = -n;
        }

        // Finds the point of the draped surface above the target and lifts it
        // slightly along the surface normal.
        internal static Vector3 LashingPoint(Vector3[] cv, Vector3 target)
        {
            // Starts from the target's x and its z shifted back by 0.565 as a guess for the
            // surface coordinates; the target's y is not used.
            float a = target.x, f = target.z - 0.565f;
            for (int i = 0; i < 10; i++)
            {
                const float h = 0.002f;
                // Forward differences of size 0.002 approximate how the surface point's x and z
                // change with each coordinate.
                Vector3 p = SurfacePoint(cv, a, f), ua = (SurfacePoint(cv, a + h, f) - p) / h, ub = (SurfacePoint(cv, a, f + h) - p) / h;
                float dx = target.x - p.x, dz = target.z - p.z, det = ua.x * ub.z - ub.x * ua.z;
                // A near-zero determinant means the two directions are almost parallel in the
                // ground plane, so the solve would blow up; the last estimate is kept.
                if (Mathf.Abs(det) < 0.001f) break;
                // Cramer's rule solves the 2 by 2 Newton step that closes the x and z gap; each
                // step is capped at 0.5 so a poor start cannot jump far off the cover.
                a += Mathf.Clamp((dx * ub.z - dz * ub.x) / det, -0.5f, 0.5f);
                f += Mathf.Clamp((dz * ua.x - dx * ua.z) / det, -0.5f, 0.5f);
            }
            Vector3 pos, n;
            Drape(cv, a, f, out pos, out n);
            // The final point is lifted 0.028 along the draped normal.
            return pos + n * 0.028f;
        }
        private static Surface[] Warp(List<Part> parts, Mesh cover)
        {
            Vector3[] source = parts.SelectMany(part => part.Mesh.vertices.Select(v => part.ToRug.MultiplyPoint3x4(v))).ToArray();
            Bounds b = new Bounds(source[0], Vector3.zero); foreach (Vector3 p in source) b.Encapsulate(p);
            // A rug must lie flat in its own frame: at least 0.2 across in x and z and at most 1.0
            // thick. Throwing here sends Build on to the next rug.
            if (b.size.x < 0.2f || b.size.z < 0.2f || b.size.y > 1.0f) throw new Exception("Unexpected rug orientation/thickness " + b);
            Vector3[] cv = cover.vertices;
            var surfaces = new List<Surface>();
            PrepareSurface(cv);
            // Scales the rug so its larger horizontal side becomes 3.75; a 2.5-wide rug gets 1.5.
            float meshScale = 3.75f / Mathf.Max(b.size.x, b.size.z);
            // Each of the four hides uses the angle and offset at the same index, so the copies
            // overlap at different turns across the cover.
            float[] angles = { -12f, 15f, 10f, -17f };
            Vector2[] shifts = { new Vector2(-.72f,-.82f), new Vector2(.73f,-.74f), new Vector2(-.71f,.92f), new Vector2(.74f,.98f) };
            for (int layer = 0; layer < 4; layer++)
            {
            foreach (Part part in parts)
            {
                Mesh mesh = part.Mesh;
                Vector3[] v = mesh.vertices; Vector2[] u = mesh.uv; Color[] c = mesh.colors;
                if (u.Length != v.Length) throw new Exception("Rug has no primary UVs");
                var tv = new List<Vector3>(); var tn = new List<Vector3>(); var tu = new List<Vector2>(); var tc = new List<Color>();
                var tris = new List<int>[mesh.subMeshCount];
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    tris[s] = new List<int>();
                    int[] ti = mesh.GetTriangles(s);
                    for (int t = 0; t < ti.Length; t += 3)
                    {
                        int aIndex = ti[t], bIndex = ti[t + 1], cIndex = ti[t + 2];
                        Vector3 va = part.ToRug.MultiplyPoint3x4(v[aIndex]), vb = part.ToRug.MultiplyPoint3x4(v[bIndex]), vc = part.ToRug.MultiplyPoint3x4(v[cIndex]);
                        float longest = Mathf.Max(Vector3.Distance(va, vb), Vector3.Distance(va, vc), Vector3.Distance(vb, vc));
                        // Subdivision count follows the triangle's scaled size, aiming at about
                        // 0.13 per step. Example: a 0.5 edge with scale 1.5 gives ceil(0.75 /
                        // 0.13) = 6 steps, that is 28 vertices and 36 triangles.
                        int steps = Mathf.Clamp(Mathf.CeilToInt(longest * meshScale / 0.13f), 1, 48);
                        // Keys i * 100 + j stay unique because j never exceeds 48. Each source
                        // triangle gets its own vertices, so neighbouring triangles do not share
                        // edge vertices.
                        var map = new Dictionary<int, int>();
                        for (int i = 0; i <= steps; i++) for (int j = 0; j <= steps - i; j++)
                        {
                            float wb = (float)i / steps, wc = (float)j / steps, wa = 1 - wb - wc;
                            Vector3 p = va * wa + vb * wb + vc * wc;
                            Vector2 local = new Vector2(p.x - b.center.x, p.z - b.center.z) * meshScale;
                            float angle = angles[layer] * Mathf.Deg2Rad;
                            // The rug-plane point, centred on the bounds and scaled, is rotated by
                            // the hide's angle and then shifted; the result is used as across and
                            // along coordinates on the cover.
                            Vector2 l = new Vector2(local.x * Mathf.Cos(angle) - local.y * Mathf.Sin(angle), local.x * Mathf.Sin(angle) + local.y * Mathf.Cos(angle)) + shifts[layer];
                            Vector3 pos, nrm; Drape(cv, l.x, l.y, out pos, out nrm);
                            // Height above the cover is the source vertex's height over the rug's
                            // lowest point, capped at 0.30 and scaled, plus 0.014 and 9 mm more
                            // per hide, so later hides sit slightly higher. The z of the draped
                            // point is turned into a 0 to 1 value along the 4.59 footprint.
                            float height = CompressedHeight((pos.z + 1.73f) / 4.59f, Mathf.Clamp(p.y - b.min.y, 0f, 0.30f) * meshScale + 0.014f + layer * 0.009f);
                            map[i * 100 + j] = tv.Count;
                            tv.Add(pos + nrm * height);
                            tn.Add(nrm);
                            tu.Add(u[aIndex] * wa + u[bIndex] * wb + u[cIndex] * wc);
                            tc.Add(c.Length == v.Length ? c[aIndex] * wa + c[bIndex] * wb + c[cIndex] * wc : Color.white);
                        }
                        for (int i = 0; i < steps; i++) for (int j = 0; j < steps - i; j++)
                        {
                            // Walking i toward b and j toward c keeps each small triangle wound
                            // like the source a, b, c. The second triangle fills the rest of a
                            // cell only where that cell lies inside the big triangle.
                            tris[s].AddRange(new[] { map[i * 100 + j], map[(i + 1) * 100 + j], map[i * 100 + j + 1] });
                            if (j + i < steps - 1) tris[s].AddRange(new[] { map[(i + 1) * 100 + j], map[(i + 1) * 100 + j + 1], map[i * 100 + j + 1] });
                        }
                    }
                }
                // The limit applies to each warped part and hide on its own; the 32-bit index
                // format set next allows more than 65535 vertices.
                if (tv.Count > 500000) throw new Exception("Rug tessellation exceeds budget");
                Mesh warped = new Mesh { name = "LoxWagon_NativeRugWarp_Hide" + layer, indexFormat = IndexFormat.UInt32 };
                warped.SetVertices(tv); warped.SetNormals(tn); warped.SetUVs(0, tu); warped.SetColors(tc); warped.subMeshCount = tris.Length;
                for (int s = 0; s < tris.Length; s++) warped.SetTriangles(tris[s], s, false);
                warped.RecalculateTangents(); warped.RecalculateBounds();
                // Each surface gets its own copies of the materials, so later edits to them do not
                // reach the rug prefab.
                surfaces.Add(new Surface { Mesh = warped, Materials = part.Materials.Select(m => m != null ? new Material(m) : null).ToArray() });
                HaldorWagonPlugin.Log.LogDebug("Lox rug native geometry warped: " + mesh.name + " -> " + tv.Count + " vertices; source thickness=" + b.size.y);
            }
            }
            return surfaces.ToArray();
        }

        // Near the cover's fold bands the hide height is pressed down to a thin
        // minimum, rising back to the full height a short distance away.
        private static float CompressedHeight(float v, float height)
        {
            float bandDistance = 100f;
            // Bands sit at rows 3, 17, 32 and 45 of 48; multiplying by 4.59 turns the gap in v
            // into a distance along the cover.
            foreach (int band in new[] { 3, 17, 32, 45 }) bandDistance = Mathf.Min(bandDistance, Mathf.Abs(v - band / 48f) * 4.59f);
            // Within 0.04 of a band the height is 0.004; it rises linearly and reaches the full
            // height 0.13 away. Example: 0.085 from band 17 gives halfway between 0.004 and
            // height.
            return Mathf.Lerp(0.004f, height, Mathf.Clamp01((bandDistance - 0.04f) / 0.09f));
        }

        private static Surface[] MaterialShells(Mesh cover, GameObject[] rugs)
        {
            // Takes rug-shader materials from the rug objects and from every loaded material,
            // without duplicates, so a match can be found even when no rug mesh was usable.
            Material[] materials = rugs.SelectMany(r => r.GetComponentsInChildren<Renderer>(true)).SelectMany(r => r.sharedMaterials).Concat(Resources.FindObjectsOfTypeAll<Material>()).Where(m => m != null && m.shader != null && m.shader.name == "Custom/Rug").Distinct().ToArray();
            var surfaces = new List<Surface>(); Vector3[] cv = cover.vertices; PrepareSurface(cv);
            float[] angles = { -12f, 15f, 10f, -17f }; Vector2[] shifts = { new Vector2(-.72f,-.82f), new Vector2(.73f,-.74f), new Vector2(-.71f,.92f), new Vector2(.74f,.98f) };
            string[] layers = { "rug_fur", "rug_fur_l2" };
            for (int layer = 0; layer < layers.Length; layer++)
            {
                string name = layers[layer];
                // Matches the exact name or the name followed by " (", which is how Unity names
                // material copies.
                Material source = materials.FirstOrDefault(m => m.name == name || m.name.StartsWith(name + " ("));
                if (source == null) { HaldorWagonPlugin.Log.LogWarning("Lox hide layer not found: " + name); continue; }
                for (int hide = 0; hide < 4; hide++)
                {
                    var v = new List<Vector3>(); var n = new List<Vector3>(); var u = new List<Vector2>(); var tri = new List<int>();
                    float angle = angles[hide] * Mathf.Deg2Rad;
                    for (int r = 0; r <= 32; r++) for (int c = 0; c <= 32; c++)
                    {
                        float uu = c / 32f, vv = r / 32f;
                        // A 33 by 33 grid covering a 3.75 square, centred on zero, with UVs
                        // running 0 to 1 across it; it is then turned and shifted like the Warp
                        // hides.
                        Vector2 o = new Vector2(uu - .5f, vv - .5f) * 3.75f;
                        Vector2 l = new Vector2(o.x * Mathf.Cos(angle) - o.y * Mathf.Sin(angle), o.x * Mathf.Sin(angle) + o.y * Mathf.Cos(angle)) + shifts[hide];
                        Vector3 p, nn; Drape(cv, l.x, l.y, out p, out nn);
                        // The rug_fur layer rests at 0.025 and the other layer at 0.075, each hide
                        // 9 mm higher than the one before, pressed down near the fold bands.
                        float height = CompressedHeight((p.z + 1.73f) / 4.59f, (name == "rug_fur" ? 0.025f : 0.075f) + hide * 0.009f);
                        v.Add(p + nn * height); n.Add(nn); u.Add(new Vector2(uu, vv));
                        if (c < 32 && r < 32)
                        {
                            int i = r * 33 + c;
                            // Each cell gets both triangles twice, once in each winding, so the
                            // shell shows from both sides.
                            tri.AddRange(new[] { i, i + 33, i + 1, i + 1, i + 33, i + 34, i + 1, i + 33, i, i + 34, i + 33, i + 1 });
                        }
                    }
                    Mesh fur = new Mesh { name = "LoxWagon_RugMaterial_" + name + "_" + hide };
                    fur.SetVertices(v); fur.SetNormals(n); fur.SetUVs(0, u); fur.SetTriangles(tri, 0); fur.colors = Enumerable.Repeat(Color.white, v.Count).ToArray(); fur.RecalculateTangents(); fur.RecalculateBounds();
                    surfaces.Add(new Surface { Mesh = fur, Materials = new[] { new Material(source) } });
                }
                HaldorWagonPlugin.Log.LogDebug("Lox hides: GPU-only compatible layer " + name + "; four hides; shader=" + source.shader.name);
            }
            // Throwing with no surfaces makes Build fail and leaves the cache empty for a later
            // retry.
            if (surfaces.Count == 0) throw new Exception("Native rug materials not available yet");
            return surfaces.ToArray();
        }
    }
}
