using System;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    internal static class NomadWorkbenchTexture
    {
        /// <summary>
        /// Like NomadWoodTexture.Create, but the crop comes from the largest flat, upward-facing
        /// top of each donor in turn. lengthIsU stays false on fallback.
        /// </summary>
        internal static unsafe Material Create(Material fallback, out bool lengthIsU, params string[] sources)
        {
            lengthIsU = false;
            // The texture path uses ReadPixels, which is unavailable in the
            // headless driver. Preserve Valheim's already-mapped native material.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return fallback;
            // With no sources given, the workbench is tried first and then the wood floor.
            if (sources.Length == 0) sources = new[] { "piece_workbench", "wood_floor_1x1" };
            foreach (string source in sources)
            try
            {
                var donor = ExpeditionGeometry.Find(source); if (donor == null) continue;
                var triangles = NomadNativeMesh.Read(donor, false);
                var bounds = NomadNativeMesh.Bounds(triangles);
                var island = NomadNativeMesh.Islands(triangles.Where(t =>
                {
                    var n = Vector3.Cross(t.B.Position - t.A.Position, t.C.Position - t.A.Position).normalized;
                    // A face is kept when its normal points within about 23° of up and its
                    // centroid lies above 52% of the donor's height, which selects the tabletop
                    // faces.
                    return n.y > .92f && (t.A.Position.y + t.B.Position.y + t.C.Position.y) / 3 > bounds.min.y + bounds.size.y * .52f;
                }).ToList()).OrderByDescending(q => q.Triangles.Sum(t => Vector3.Cross(t.B.Position - t.A.Position, t.C.Position - t.A.Position).magnitude)).FirstOrDefault();
                if (island == null) continue;
                // Only the most common material on that island is used, so the UV range comes from
                // a single texture.
                var group = island.Triangles.GroupBy(t => t.Material).OrderByDescending(q => q.Count()).First(); var vertices = group.SelectMany(t => t.Vertices).ToArray();
                float minU = vertices.Min(v => v.UV.x), maxU = vertices.Max(v => v.UV.x), minV = vertices.Min(v => v.UV.y), maxV = vertices.Max(v => v.UV.y); if (maxU - minU < .01f || maxV - minV < .01f) continue;
                // Plank length is assumed along the longer of the island's X and Z extents.
                int axis = island.Bounds.size.x > island.Bounds.size.z ? 0 : 2; var average = vertices.Average(v => v.Position[axis]); var meanU = vertices.Average(v => v.UV.x); var meanV = vertices.Average(v => v.UV.y);
                float scoreU = 0, scoreV = 0; foreach (var v in vertices) { float d = v.Position[axis] - average; scoreU += d * (v.UV.x - meanU); scoreV += d * (v.UV.y - meanV); }
                lengthIsU = Mathf.Abs(scoreU) > Mathf.Abs(scoreV);
                var planks = NomadMaterials.RigidMaterial(group.Key); planks.name = "Nomad_NativeWorkbenchPlank";
                var rect = new Rect(minU + (maxU - minU) * .01f, minV + (maxV - minV) * .01f, (maxU - minU) * .98f, (maxV - minV) * .98f);
                foreach (var id in new[] { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_MetalTex" })
                    if (planks.HasProperty(id) && planks.GetTexture(id) != null)
                    {
                        var scale = planks.GetTextureScale(id); var offset = planks.GetTextureOffset(id);
                        planks.SetTexture(id, NomadWoodTexture.Crop(planks.GetTexture(id), new Rect(rect.x * scale.x + offset.x, rect.y * scale.y + offset.y, rect.width * scale.x, rect.height * scale.y), id != "_MainTex", planks.name + id));
                        planks.SetTextureScale(id, Vector2.one); planks.SetTextureOffset(id, Vector2.zero);
                    }
                // The near-zero smoothness keeps the cropped planks matte.
                if (planks.HasProperty("_Glossiness")) planks.SetFloat("_Glossiness", .03f); HaldorWagonPlugin.Log.LogDebug("Nomad workbench grain: " + source + " / " + group.Key.name + " UV=" + rect);
                return planks;
            }
            catch (Exception ex) { HaldorWagonPlugin.Log.LogWarning("Nomad workbench atlas " + source + ": " + ex.Message); }
            HaldorWagonPlugin.Log.LogWarning("Nomad workbench top retained its fallback wood material; native top atlas unavailable."); return fallback;
        }
    }
}
