/*
 * Builds six board materials for the wagon floor by cutting single boards out of the textures used
 * on the top faces of the "wood_floor" and "wood_floor_1x1" objects. The first loop reads each
 * object's mesh. It keeps upward-facing patches and records each patch's UV rectangle, its
 * dominant material and whether the board's length runs along U or V. The second loop hands out
 * those planks in turn to the six slots and crops each plank's textures once. It then gives every
 * slot its own tinted, low-gloss copy. When no graphics device exists or no plank is found, every
 * slot copies the fallback material. The lengthIsU output runs parallel to the returned array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    internal static class NomadTimberTexture
    {
        // Extract genuine source boards from the native floor's texture atlas,
        // including their source UV orientation. Each board gets its own cropped
        // rectangle and tone.
        internal static Material[] Create(Material fallback, out bool[] lengthIsU)
        {
            // Slots keep false wherever the fallback material ends up being used.
            lengthIsU = new bool[6];
            Material[] materials = new Material[6];
            List<Plank> planks = new List<Plank>();
            // Keys stop the same atlas region, reached through either object, from being added
            // twice.
            HashSet<string> added = new HashSet<string>();
            // With a Null graphics device, extraction is skipped, so planks stays empty and all
            // six slots use the fallback.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                foreach (string prefab in new[] { "wood_floor", "wood_floor_1x1" })
                    try {
                        var source = ExpeditionGeometry.Find(prefab);
                        if (source == null) continue;
                        var raw = NomadNativeMesh.Read(source, false);
                        var bounds = NomadNativeMesh.Bounds(raw);
                        // Keeps triangles whose normal is within about 23 degrees of straight up
                        // and whose centroid sits above the mesh centre. Ordering by XZ footprint
                        // puts the largest patches at the lowest plank indices.
                        var upper = NomadNativeMesh.Islands(raw.Where(t =>
                            Vector3.Cross(t.B.Position - t.A.Position, t.C.Position - t.A.Position).normalized.y > 0.92f &&
                            (t.A.Position.y + t.B.Position.y + t.C.Position.y) / 3f > bounds.center.y).ToList())
                            .OrderByDescending(p => p.Bounds.size.x * p.Bounds.size.z);
                        foreach (var patch in upper) {
                            // A patch may mix materials, so only the material with the most
                            // triangles is measured.
                            var group = patch.Triangles.GroupBy(t => t.Material)
                                .OrderByDescending(g => g.Count()).First();
                            var vertices = group.SelectMany(t => t.Vertices).ToArray();
                            float u0 = vertices.Min(v => v.UV.x), u1 = vertices.Max(v => v.UV.x);
                            float v0 = vertices.Min(v => v.UV.y), v1 = vertices.Max(v => v.UV.y);
                            // Skips regions under 0.01 wide in U or V, which are too thin to crop.
                            if (u1 - u0 < 0.01f || v1 - v0 < 0.01f) continue;
                            // Bounds are rounded to four decimals, so regions that differ only
                            // past that rounding count as duplicates.
                            string key = group.Key.name + ":" + u0.ToString("F4") + ":" + u1.ToString("F4") + ":" +
                                v0.ToString("F4") + ":" + v1.ToString("F4");
                            if (!added.Add(key)) continue;
                            // Index 0 or 2 picks x or z, whichever horizontal extent is longer, as
                            // the board's length axis.
                            int axis = patch.Bounds.size.x > patch.Bounds.size.z ? 0 : 2;
                            float average = vertices.Average(v => v.Position[axis]);
                            float meanU = vertices.Average(v => v.UV.x), meanV = vertices.Average(v => v.UV.y);
                            // Covariance of position along the length axis with each UV
                            // coordinate. For example, if U rises with position while V stays
                            // constant, scoreV is 0, scoreU is not, and LengthIsU becomes true.
                            float scoreU = 0f, scoreV = 0f;
                            foreach (var v in vertices) {
                                scoreU += (v.Position[axis] - average) * (v.UV.x - meanU);
                                scoreV += (v.Position[axis] - average) * (v.UV.y - meanV);
                            }
                            planks.Add(new Plank { Material = group.Key,
                                UV = new Rect(u0, v0, u1 - u0, v1 - v0),
                                LengthIsU = Mathf.Abs(scoreU) > Mathf.Abs(scoreV) });
                        }
                    } catch (Exception ex) { HaldorWagonPlugin.Log.LogWarning(
                        "Nomad floor-board atlas " + prefab + ": " + ex.Message); }
            // Keyed by plank index, so with fewer than six planks the repeats reuse one cropped
            // material instead of cropping again.
            var cropCache = new Dictionary<int, Material>();
            // One brightness factor per slot, so neighbouring boards differ slightly.
            float[] tones = { .94f, 1f, .9f, .97f, .92f, .985f };
            for (int i = 0; i < 6; i++) {
            Material source = fallback;
            if (planks.Count > 0) {
                // With two planks, slots map to planks 0, 1, 0, 1, 0, 1.
                int index = i % planks.Count;
                var plank = planks[index];
                if (!cropCache.TryGetValue(index, out source))
                try { source = NomadMaterials.RigidMaterial(plank.Material);
                    // Shrinks the rectangle by 2.5% on each side. For example, x 0.2 and width 0.4
                    // become x 0.21 and width 0.38, which keeps the crop inside the region's
                    // edges.
                    var rect = plank.UV; rect = new Rect(rect.x + rect.width * 0.025f, rect.y + rect.height * 0.025f,
                        rect.width * .95f, rect.height * .95f);
                    // Read the source UV scale/offset immediately before each crop.
                    foreach (string p in new[] { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_MetalTex" })
                        if (source.HasProperty(p) && source.GetTexture(p) != null) {
                            // Converts mesh UVs into texture space using the material's tiling.
                            // With scale 2 and offset 0.1, x 0.21 becomes 0.52.
                            Vector2 s = source.GetTextureScale(p), o = source.GetTextureOffset(p);
                            source.SetTexture(p, NomadWoodTexture.Crop(source.GetTexture(p), new Rect(
                                rect.x * s.x + o.x, rect.y * s.y + o.y, rect.width * s.x, rect.height * s.y),
                                p != "_MainTex", "Nomad_FloorPlank" + index + p));
                            // The tiling is already baked into the crop, so it is reset to
                            // identity to avoid applying it twice.
                            source.SetTextureScale(p, Vector2.one); source.SetTextureOffset(p, Vector2.zero); }
                } catch (Exception ex) { source = fallback; plank.LengthIsU = false;
                    HaldorWagonPlugin.Log.LogWarning("Nomad floor-board crop retained fallback: " + ex.Message); }
                cropCache[index] = source;
                lengthIsU[i] = plank.LengthIsU;
            }
            // A per-slot copy lets the tint differ without changing the cached material shared by
            // repeated slots.
            var m = new Material(source) { name = "Nomad_FloorAndDividerWood" + i };
            // Tint each board slightly and keep its gloss low.
            if (m.HasProperty("_Color")) { Color c = m.GetColor("_Color"); m.SetColor("_Color",
                new Color(c.r * tones[i], c.g * tones[i], c.b * tones[i], c.a)); }
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", .03f);
            materials[i] = m; }
            // Warns only when a graphics device existed but no usable region was found.
            if (planks.Count == 0 && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                HaldorWagonPlugin.Log.LogWarning(
                    "Nomad timber retained fallback wood: native floor-board regions unavailable.");
            return materials;
        }
        private sealed class Plank { internal Material Material; internal Rect UV; internal bool LengthIsU; }
    }
}
