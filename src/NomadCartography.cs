/*
 * Builds a wagon map table by scaling a table mesh to the box given in the donor data. It prefers
 * Hildir's camp map table and falls back to the native cartography table. It attaches a MapTable
 * whose read switch covers the tabletop and whose write switch sits on a red ink bowl found by
 * colour sampling. If Build had to fall back, Start retries every 3 seconds, up to ten times, and
 * swaps in the Hildir mesh once it appears, reusing fittedSize so the new mesh fills the same box.
 * A Harmony patch makes MapTable.Start on these tables take the wagon's ZNetView, and skips Start
 * while that view is missing or invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace HaldorWagonMod;

public sealed class NomadCartography : MonoBehaviour
{
    /// <summary>
    /// Camp location whose prefab HildirTable loaded; while non-null, that load reference is still
    /// held.
    /// </summary>
    private static ZoneSystem.ZoneLocation retainedCamp;
    /// <summary>
    /// Set by Build when the native model stood in; Start reads it to begin retries, and
    /// SerializeField keeps it on clones made with Instantiate.
    /// </summary>
    [SerializeField] private bool awaitingHildir;
    /// <summary>
    /// Box size from the donor data that TryHildir scales a late-arriving model to.
    /// </summary>
    [SerializeField] private Vector3 fittedSize;
    /// <summary>
    /// Shared count of missing models and failed retries; TryHildir stops at 10.
    /// </summary>
    private int attempts;

    internal static void ReleaseAssets()
    {
        // Clearing retainedCamp lets a later HildirTable call load the prefab again, and a second
        // call does nothing.
        if (retainedCamp != null) { retainedCamp.m_prefab.Release(); retainedCamp = null; }
    }

    /// <summary>
    /// Uses the loaded Hildir_camp object if one exists, otherwise the zone location prefab, and
    /// returns null when neither gives a table.
    /// </summary>
    private static GameObject HildirTable()
    {
        var root = ExpeditionGeometry.Find("Hildir_camp");
        if (root == null && ZoneSystem.instance != null)
        {
            var location = ZoneSystem.instance.m_locations.FirstOrDefault(l =>
                l.m_prefabName == "Hildir_camp" || l.m_name == "Hildir_camp");
            // Loading the prefab asset keeps a reference, taken once; retainedCamp records it for
            // ReleaseAssets.
            if (location != null) { if (retainedCamp == null) { location.m_prefab.Load(); retainedCamp = location; } root = location.m_prefab.Asset; }
        }
        if (root == null) return null;
        var table = root.GetComponentsInChildren<Vegvisir>(true).FirstOrDefault(v =>
            v.m_name != null && v.m_name.IndexOf("maptable", StringComparison.OrdinalIgnoreCase) >= 0);
        if (table != null)
        {
            // Walks up from the table toward the camp root but stops below it, so the whole camp
            // is never returned; the first ancestor with 1 to 12 renderers and bounds of 0.3 to
            // 2.5 tall and 0.3 to 3 wide and deep wins.
            for (var t = table.transform; t != null && t != root.transform; t = t.parent)
            {
                var r = ExpeditionDonors.SelectRenderers(t.gameObject, false, false);
                if (r.Length == 0 || r.Length > 12) continue;
                var b = NomadNativeMesh.Bounds(NomadNativeMesh.Read(t.gameObject, false));
                if (b.size.y > 0.3f && b.size.y < 2.5f && b.size.x > 0.3f && b.size.x < 3f && b.size.z > 0.3f && b.size.z < 3f)
                    return t.gameObject;
            }
        }
        // Name fallback: "Hildir_Map Table" becomes "HildirMapTable" and matches without regard to
        // case.
        var named = root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t =>
            t.name.Replace("_", "").Replace(" ", "").IndexOf("hildirmaptable", StringComparison.OrdinalIgnoreCase) >= 0);
        return named == null ? null : named.gameObject;
    }

    /// <summary>
    /// Returns the finished host, or null with reason set; on any exception the partly built host
    /// is destroyed.
    /// </summary>
    internal static GameObject Build(Transform parent, NomadDonor data, out string reason)
    {
        GameObject host = null;
        reason = null;
        try
        {
            var nativeTable = ExpeditionGeometry.Find("piece_cartographytable");
            var map = nativeTable != null ? nativeTable.GetComponent<MapTable>() : null;
            // The native table is still needed in the Hildir case for its name, write effects and
            // switch settings.
            if (map == null) throw new InvalidOperationException("native MapTable is unavailable");
            var model = HildirTable();
            var ready = model != null;
            if (!ready) { model = nativeTable; HaldorWagonPlugin.Log.LogWarning("Nomad Hildir table model unavailable; fitted native cartography table retained."); }
            var source = NomadNativeMesh.Read(model, false);
            var local = NomadNativeMesh.Bounds(source);
            // The 0.1 minimum also keeps the per-axis division below away from zero.
            if (source.Count == 0 || local.size.y < 0.1f || local.size.x < 0.1f || local.size.z < 0.1f)
                throw new InvalidOperationException("empty map table model");
            var want = ExpeditionStructure.V(data.size);
            // Non-uniform fit: bounds 2×1×1 with a wanted size of 1.5×0.9×1 give a scale of (0.75,
            // 0.9, 1).
            var scale = new Vector3(want.x / local.size.x, want.y / local.size.y, want.z / local.size.z);
            // Moves the bounds centre to the host origin, then scales.
            Func<Vector3, Vector3> fit = v => Vector3.Scale(v - local.center, scale);
            host = ExpeditionGeometry.New(parent, data.id);
            host.transform.localPosition = ExpeditionStructure.V(data.center);
            host.transform.localRotation = Quaternion.Euler(ExpeditionStructure.V(data.angles));
            NomadMaterials.RigidProp(NomadNativeMesh.Render(host.transform, "HildirMapTableNative", source, fit));
            var cartography = host.AddComponent<NomadCartography>();
            cartography.awaitingHildir = !ready;
            cartography.fittedSize = want;
            var nativeMap = host.AddComponent<MapTable>();
            nativeMap.m_name = map.m_name;
            nativeMap.m_writeEffects = map.m_writeEffects;
            var top = TableTop(source, local);
            Vector3 bowl;
            // In the fallback the bowl comes from the native write switch, converted into the
            // model's local space.
            if (!ready && map.m_writeSwitch != null) bowl = model.transform.InverseTransformPoint(map.m_writeSwitch.transform.position);
            else if (!FindInk(source, top, out bowl))
            {
                // Rear bowl guess: centre 0 and size 1×1 give (-0.28, top+0.035, 0.29).
                bowl = new Vector3(local.center.x - local.size.x * 0.28f, top + 0.035f, local.center.z + local.size.z * 0.29f);
                HaldorWagonPlugin.Log.LogWarning("Nomad Hildir ink bowl could not be sampled; rear bowl interaction position retained.");
            }
            var tableTop = fit(new Vector3(0f, top, 0f)).y;
            var read = Hotspot(host.transform, "ReadSharedMap", new Vector3(0f, tableTop + 0.015f, 0f), new Vector3(want.x, 0.065f, want.z), map.m_readSwitch);
            // Small 15 cm trigger over the bowl, 1.5 cm above it.
            var write = Hotspot(host.transform, "RecordDiscoveries", fit(bowl) + Vector3.up * 0.015f, new Vector3(0.15f, 0.13f, 0.15f), map.m_writeSwitch);
            nativeMap.m_readSwitch = read;
            nativeMap.m_writeSwitch = write;
            var contact = ExpeditionGeometry.New(host.transform, "TableTopContact").AddComponent<BoxCollider>();
            // With centre tableTop-0.04 and height 0.07, the solid top face sits 5 mm below the
            // tabletop.
            contact.center = new Vector3(0f, tableTop - 0.04f, 0f);
            contact.size = new Vector3(want.x, 0.07f, want.z);
            HaldorWagonPlugin.Log.LogDebug("Nomad cartography: " + model.name + ", native switches, bowl=" + fit(bowl) + ", permanent wagon save data.");
            return host;
        }
        catch (Exception e)
        {
            if (host != null) UnityEngine.Object.DestroyImmediate(host);
            reason = e.GetType().Name + ": " + e.Message;
            return null;
        }
    }

    private void Start()
    {
        // First try after 0.5 s, then every 3 s.
        if (awaitingHildir) InvokeRepeating(nameof(TryHildir), 0.5f, 3f);
    }

    private void OnDestroy() { CancelInvoke(); }

    /// <summary>
    /// Unlike Build, a missing ink bowl here counts as a failed attempt instead of falling back to
    /// a guessed position. The new render is made under a temporary name, the switches and contact
    /// are moved, then the old render is destroyed and the new one takes its name, so Find keeps
    /// seeing a single "HildirMapTableNative".
    /// </summary>
    private void TryHildir()
    {
        GameObject found = null;
        try
        {
            var model = HildirTable();
            // A missing model counts toward the 10 attempts without logging.
            if (model == null) { if (++attempts >= 10) CancelInvoke(); return; }
            var source = NomadNativeMesh.Read(model, false);
            var local = NomadNativeMesh.Bounds(source);
            if (source.Count == 0 || local.size.x < 0.1f || local.size.y < 0.1f || local.size.z < 0.1f)
                throw new InvalidOperationException("empty Hildir table model");
            var scale = new Vector3(fittedSize.x / local.size.x, fittedSize.y / local.size.y, fittedSize.z / local.size.z);
            Func<Vector3, Vector3> fit = v => Vector3.Scale(v - local.center, scale);
            var top = TableTop(source, local);
            if (!FindInk(source, top, out var bowl)) throw new InvalidOperationException("Hildir ink bowl was not located");
            var tableTop = fit(new Vector3(0f, top, 0f)).y;
            found = NomadNativeMesh.Render(transform, "HildirMapTableReady", source, fit);
            NomadMaterials.RigidProp(found);
            var map = GetComponent<MapTable>();
            map.m_readSwitch.transform.localPosition = new Vector3(0f, tableTop + 0.015f, 0f);
            map.m_writeSwitch.transform.localPosition = fit(bowl) + Vector3.up * 0.015f;
            transform.Find("TableTopContact").GetComponent<BoxCollider>().center = new Vector3(0f, tableTop - 0.04f, 0f);
            UnityEngine.Object.DestroyImmediate(transform.Find("HildirMapTableNative").gameObject);
            found.name = "HildirMapTableNative";
            // Cleared so the catch below cannot destroy the render that is now installed.
            found = null;
            awaitingHildir = false;
            CancelInvoke();
            var weather = GetComponentInParent<NomadWeather>();
            if (weather != null) weather.Refresh();
            HaldorWagonPlugin.Log.LogDebug("Nomad Hildir table native model ready after location load.");
        }
        catch (Exception e)
        {
            if (found != null) UnityEngine.Object.DestroyImmediate(found);
            // Warns only on the first and the tenth failure.
            if (++attempts == 1 || attempts == 10) HaldorWagonPlugin.Log.LogWarning("Nomad Hildir table retry: " + e.Message);
            if (attempts >= 10) CancelInvoke();
        }
    }

    /// <summary>
    /// Trigger box with a Switch; without a donor only the "$piece_maptable" name is set.
    /// </summary>
    private static Switch Hotspot(Transform parent, string name, Vector3 point, Vector3 size, Switch donor)
    {
        var go = ExpeditionGeometry.New(parent, name);
        go.transform.localPosition = point;
        var box = go.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = size;
        var sw = go.AddComponent<Switch>();
        sw.m_name = donor != null ? donor.m_name : "$piece_maptable";
        if (donor != null)
        {
            sw.m_hoverOffset = donor.m_hoverOffset;
            sw.m_hoverText = donor.m_hoverText;
            sw.m_holdRepeatInterval = donor.m_holdRepeatInterval;
        }
        return sw;
    }

    /// <summary>
    /// Bins up-facing triangles (normal y ≥ 0.85) with centroids in the top 40% into 64 height
    /// bins, weighted by cross-product magnitude. It returns the weighted mean height of the
    /// heaviest bin. Example: min 0 and size 1 put a centroid at 0.8 in bin floor(0.8·63)=50. If no
    /// triangle qualifies, the result is max minus 8% of the height, for example 0.92.
    /// </summary>
    internal static float TableTop(List<NomadTriangle> triangles, Bounds bounds)
    {
        var area = new float[64];
        var height = new float[64];
        foreach (var t in triangles)
        {
            var n = Vector3.Cross(t.B.Position - t.A.Position, t.C.Position - t.A.Position);
            var p = (t.A.Position + t.B.Position + t.C.Position) / 3f;
            if (n.normalized.y < 0.85f || p.y < bounds.min.y + bounds.size.y * 0.6f) continue;
            int bin = Mathf.Clamp(Mathf.FloorToInt((p.y - bounds.min.y) / bounds.size.y * 63f), 0, 63);
            float weight = n.magnitude;
            area[bin] += weight;
            height[bin] += p.y * weight;
        }
        // On ties IndexOf picks the lowest bin.
        int best = Array.IndexOf(area, area.Max());
        return area[best] <= 0f ? bounds.max.y - bounds.size.y * 0.08f : height[best] / area[best];
    }

    /// <summary>
    /// Keeps triangles no lower than 2.5 cm below the top that face at least partly upward and
    /// whose material colour, times the texture sampled at the centroid UV, is red. For example,
    /// (0.5, 0.2, 0.25) passes because 0.5 &gt; 0.4 and 0.5 &gt; 0.425. The point is the bounds
    /// centre of the largest island of such triangles. It returns false with the zero vector when
    /// there is none.
    /// </summary>
    internal static bool FindInk(List<NomadTriangle> triangles, float top, out Vector3 point)
    {
        // Each texture is wrapped only once, however many triangles use it.
        var textures = new Dictionary<Texture, NomadTexturePixels>();
        var ink = new List<NomadTriangle>();
        foreach (var t in triangles)
        {
            var p = (t.A.Position + t.B.Position + t.C.Position) / 3f;
            var n = Vector3.Cross(t.B.Position - t.A.Position, t.C.Position - t.A.Position);
            if (p.y < top - 0.025f || n.normalized.y < 0.3f) continue;
            var material = t.Material;
            var color = material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white;
            var texture = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
            if (texture != null)
            {
                if (!textures.TryGetValue(texture, out var pixels))
                {
                    pixels = new NomadTexturePixels(texture);
                    textures.Add(texture, pixels);
                }
                var uv = Vector2.Scale((t.A.UV + t.B.UV + t.C.UV) / 3f, material.mainTextureScale) + material.mainTextureOffset;
                color *= pixels.At(uv);
            }
            if (color.r > 0.12f && color.r > color.g * 2f && color.r > color.b * 1.7f) ink.Add(t);
        }
        var island = NomadNativeMesh.Islands(ink).OrderByDescending(g => g.Triangles.Sum(t => Vector3.Cross(t.B.Position - t.A.Position, t.C.Position - t.A.Position).magnitude)).FirstOrDefault();
        point = island != null ? island.Bounds.center : Vector3.zero;
        return island != null;
    }

    internal static bool IsSwitch(GameObject go)
    {
        return go != null && go.GetComponent<Switch>() != null && go.GetComponentInParent<NomadCartography>() != null;
    }

    /// <summary>
    /// Target of the transpiler below, so its name, static non-public binding and (Component) to
    /// ZNetView shape must stay; wagon tables search from themselves upward.
    /// </summary>
    internal static ZNetView NetworkView(Component table)
    {
        return table.GetComponent<NomadCartography>() != null ? table.GetComponentInParent<ZNetView>() : table.GetComponent<ZNetView>();
    }

    [HarmonyPatch(typeof(MapTable), "Start")]
    private static class UseWagonSave
    {
        private static bool Prefix(MapTable __instance)
        {
            // Ordinary map tables run Start unchanged.
            if (__instance.GetComponent<NomadCartography>() == null) return true;
            var nview = NetworkView(__instance);
            return nview != null && nview.IsValid();
        }

        /// <summary>
        /// Rewrites MapTable.Start's single GetComponent&lt;ZNetView&gt;() into a static call to
        /// NetworkView, and the instance already on the stack becomes its argument. Any count other
        /// than one throws, so the patch fails outright instead of binding partly.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int replaced = 0;
            var list = instructions.ToList();
            foreach (var instruction in list)
            {
                if (instruction.operand is MethodInfo method &&
                    method.Name == "GetComponent" &&
                    method.IsGenericMethod &&
                    method.GetGenericArguments().SequenceEqual(new[] { typeof(ZNetView) }))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = typeof(NomadCartography).GetMethod("NetworkView", BindingFlags.Static | BindingFlags.NonPublic);
                    replaced++;
                }
            }
            if (replaced != 1) throw new InvalidOperationException("MapTable.Start network binding changed: " + replaced + " matches");
            return list;
        }
    }
}
