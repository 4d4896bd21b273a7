/*
 * Switches the wagon's child mesh renderers between dry and snowy copies of their materials.
 * Gather runs on the first LateUpdate after Refresh. It puts back the original materials, marks
 * each renderer as sheltered or exposed, and builds cached Dry/Snow variant arrays. Every 0.35
 * seconds, LateUpdate checks the biome and the cover setting. It then assigns the matching array
 * and sets _SnowCover and _SnowLevel through a property block. Renderers carrying the canopy snow
 * material are shown only while cold and covered. OnDestroy destroys every variant copy.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    public sealed class NomadWeather : MonoBehaviour
    {
        // Renderers under the canopy stay dry while it is closed; exposed
        // renderers get snowy variants while the wagon is in a cold biome.
        private readonly List<Surface> surfaces = new List<Surface>();
        /// <summary>
        /// Each original maps to one variant pair shared by all renderers using it. Gather also
        /// uses this map to turn variants back into originals.
        /// </summary>
        private readonly Dictionary<Material, Pair> materials = new Dictionary<Material, Pair>();
        private NomadCustomization settings;
        private float nextCheck;
        private bool refresh = true;
        /// <summary>
        /// True if the biome flags include Mountain or DeepNorth, alone or combined with others.
        /// </summary>
        internal static bool SnowBiome(Heightmap.Biome biome)
        {
            return (biome & (Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth)) != 0;
        }
        internal static bool SnowAllowed(bool cold, bool covered, bool sheltered)
        {
            // Not cold means no snow. When cold, snow falls unless the cover is on and the
            // renderer is sheltered.
            return cold && (!covered || !sheltered);
        }
        /// <summary>
        /// Rebuilding is deferred to the next LateUpdate.
        /// </summary>
        internal void Refresh() { refresh = true; }
        /// <summary>
        /// settings may be null; LateUpdate then treats the cover as on.
        /// </summary>
        private void Start() { settings = GetComponent<NomadCustomization>(); Refresh(); }

        // Borrow the snow material of a native wood piece; otherwise fall back
        // to a matte surface.
        internal static Material CanopyMaterial()
        {
            // The first listed object with a snow renderer material wins. It is copied so later
            // edits don't alter that shared material.
            foreach (string prefab in new[] { "wood_roof", "wood_floor", "wood_floor_1x1" }) {
                var obj = ExpeditionGeometry.Find(prefab);
                var wear = obj == null ? null : obj.GetComponent<WearNTear>();
                if (wear != null && wear.m_snow != null && wear.m_snow.sharedMaterial != null) {
                    return new Material(wear.m_snow.sharedMaterial) { name = "Nomad_NativeCanopySnow" };
                }
            }
            // Shader.Find returns null when a shader is missing, so "Standard" is used instead.
            var fallback = new Material(Shader.Find("Custom/StaticRock") ?? Shader.Find("Standard")) { name = "Nomad_CanopySnowFallback" };
            fallback.color = new Color(0.83f, 0.87f, 0.88f);
            if (fallback.HasProperty("_Glossiness")) fallback.SetFloat("_Glossiness", .05f);
            HaldorWagonPlugin.Log.LogWarning("Nomad canopy snow: native snow material unavailable; matte surface retained.");
            return fallback;
        }
        private static void SnowSwitch(Material material, bool enabled)
        {
            // The keyword is turned off even when the material lacks _AddSnow.
            if (enabled && material.HasProperty("_AddSnow")) { material.EnableKeyword("_ADDSNOW_ON"); material.SetFloat("_AddSnow", 1f); }
            else { material.DisableKeyword("_ADDSNOW_ON"); if (material.HasProperty("_AddSnow")) material.SetFloat("_AddSnow", 0f); }
            if (material.HasProperty("_SnowCover")) material.SetFloat("_SnowCover", enabled ? 1f : 0f);
        }
        private Pair Variants(Material original)
        {
            Pair pair;
            if (materials.TryGetValue(original, out pair)) return pair;
            pair = new Pair { Dry = new Material(original), Snow = new Material(original) };
            pair.Dry.name = original.name + "_NomadSheltered";
            pair.Snow.name = original.name + "_NomadExposed";
            SnowSwitch(pair.Dry, false);
            SnowSwitch(pair.Snow, true);
            materials.Add(original, pair);
            return pair;
        }
        private void Gather()
        {
            // Originals are restored before the list is cleared. Otherwise the next pass would
            // treat variants as originals and build variants of variants.
            foreach (var entry in surfaces)
                if (entry.Renderer != null && entry.Dry != null) {
                    var restored = entry.Renderer.sharedMaterials;
                    for (int i = 0; i < restored.Length; i++)
                        foreach (var pair in materials)
                            if (restored[i] == pair.Value.Dry || restored[i] == pair.Value.Snow) { restored[i] = pair.Key; break; }
                    entry.Renderer.sharedMaterials = restored;
                }
            surfaces.Clear();
            foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true)) {
                var c = transform.InverseTransformPoint(renderer.bounds.center);
                // A NomadSheltered_ or NomadExposed_ name prefix decides directly. Otherwise the
                // local-space centre must have |x| < 1.68, z between -2.22 and 3.29, and y at
                // least 0.04 below the roof height at that x.
                bool sheltered = renderer.name.StartsWith("NomadSheltered_", System.StringComparison.Ordinal) ||
                    renderer.name.StartsWith("NomadExposed_", System.StringComparison.Ordinal)
                    ? renderer.name.StartsWith("NomadSheltered_", System.StringComparison.Ordinal)
                    : Mathf.Abs(c.x) < 1.68f && c.z > -2.22f && c.z < 3.29f && c.y < ExpeditionStructure.Roof(c.x) - .04f;
                var originals = renderer.sharedMaterials;
                // These names match the materials CanopyMaterial creates.
                bool snowCanopy = originals.Any(m => m != null && m.name.StartsWith("Nomad_NativeCanopySnow", System.StringComparison.Ordinal) || m != null && m.name == "Nomad_CanopySnowFallback");
                var dry = new Material[originals.Length]; var snow = new Material[originals.Length];
                // Empty material slots stay null in both arrays.
                for (int i = 0; i < originals.Length; i++) if (originals[i] != null) { var pair = Variants(originals[i]); dry[i] = pair.Dry; snow[i] = pair.Snow; }
                surfaces.Add(new Surface { Renderer = renderer, Sheltered = sheltered,
                    SnowLayer = snowCanopy, Dry = dry, Snow = snow }); }
            refresh = false;
        }
        private void LateUpdate()
        {
            if (refresh) Gather();
            // Limits the snow check to once every 0.35 seconds.
            if (Time.time < nextCheck) return; nextCheck = Time.time + .35f;
            bool cold = SnowBiome(Heightmap.FindBiome(transform.position));
            bool covered = settings == null || settings.CoverOn;
            var block = new MaterialPropertyBlock();
            foreach (var entry in surfaces) {
                if (entry.Renderer == null) continue;
                bool snow = SnowAllowed(cold, covered, entry.Sheltered);
                entry.Renderer.sharedMaterials = snow ? entry.Snow : entry.Dry;
                // Reads the existing block so other properties survive. Clearing it afterwards
                // keeps one renderer's values from carrying into the next.
                entry.Renderer.GetPropertyBlock(block);
                block.SetFloat("_SnowCover", snow ? 1f : 0f);
                // The canopy snow layer ignores shelter and always uses level 0.65 while it is
                // visible.
                if (entry.SnowLayer) {
                    entry.Renderer.enabled = cold && covered;
                    block.SetFloat("_SnowLevel", .65f);
                } else block.SetFloat("_SnowLevel", snow ? .65f : 0f);
                entry.Renderer.SetPropertyBlock(block); block.Clear(); }
        }
        private void OnDestroy()
        { foreach (var pair in materials.Values) { Object.Destroy(pair.Dry); Object.Destroy(pair.Snow); } materials.Clear(); }
        private sealed class Surface { internal MeshRenderer Renderer; internal bool Sheltered, SnowLayer; internal Material[] Dry, Snow; }
        private sealed class Pair { internal Material Dry, Snow; }
    }
}
