using System;
using HarmonyLib;
using UnityEngine;

namespace HaldorWagonMod
{
    // A wagon-mounted CraftingStation configured from the native workbench:
    // skill, ranges, effects, roof check and upgrade connection are copied over.
    public sealed class NomadWorkbench : MonoBehaviour
    {
        /// <summary>
        /// Builds the station under the wagon root, copying the workbench's settings field by
        /// field. Throws when the workbench prefab is missing.
        /// </summary>
        internal static void Build(GameObject wagon, ExpeditionGeometry g, NomadWorkbenchData data)
        {
            var native = ExpeditionGeometry.Find("piece_workbench");
            var prefab = native != null ? native.GetComponent<CraftingStation>() : null;
            if (prefab == null) throw new InvalidOperationException("Native workbench CraftingStation was not found");
            var root = ExpeditionGeometry.New(g.Root, "NomadWorkbench");
            // Lowers the root by 0.86, and the trigger box below is raised by the same 0.86, so
            // the box stays centred on data.center.
            root.transform.localPosition = ExpeditionStructure.V(data.center) - new Vector3(0, .86f, 0);
            var station = root.AddComponent<CraftingStation>(); root.AddComponent<NomadWorkbench>();
            station.m_name = prefab.m_name; station.m_icon = prefab.m_icon; station.m_discoverRange = prefab.m_discoverRange;
            station.m_rangeBuild = prefab.m_rangeBuild; station.m_extraRangePerLevel = prefab.m_extraRangePerLevel; station.m_craftRequireRoof = prefab.m_craftRequireRoof;
            station.m_craftRequireFire = prefab.m_craftRequireFire; station.m_showBasicRecipies = prefab.m_showBasicRecipies; station.m_useDistance = prefab.m_useDistance;
            station.m_useAnimation = prefab.m_useAnimation; station.m_craftingSkill = prefab.m_craftingSkill; station.m_hoverOffset = prefab.m_hoverOffset;
            station.m_hasCraftTab = prefab.m_hasCraftTab; station.m_canRepair = prefab.m_canRepair; station.m_upgrader = prefab.m_upgrader;
            station.m_craftItemEffects = prefab.m_craftItemEffects; station.m_craftItemDoneEffects = prefab.m_craftItemDoneEffects;
            station.m_repairItemDoneEffects = prefab.m_repairItemDoneEffects; station.m_craftItemDoneFailEffects = prefab.m_craftItemDoneFailEffects;
            // The roof and connection points come in wagon space and are stored relative to the
            // lowered root.
            station.m_roofCheckPoint = ExpeditionGeometry.New(root.transform, "RoofCheck").transform; station.m_roofCheckPoint.localPosition = ExpeditionStructure.V(data.roof) - root.transform.localPosition;
            station.m_connectionPoint = ExpeditionGeometry.New(root.transform, "UpgradeConnection").transform; station.m_connectionPoint.localPosition = ExpeditionStructure.V(data.connection) - root.transform.localPosition;
            var block = root.AddComponent<BoxCollider>(); block.size = ExpeditionStructure.V(data.size); block.center = new Vector3(0, .86f, 0); block.isTrigger = true;
            root.AddComponent<ExpeditionUse>().Kind = ExpeditionUse.Action.Workbench;
            // Copy the native workbench's effect areas so the mobile station
            // provides the same area effects as the vanilla one.
            foreach (var nativeArea in native.GetComponentsInChildren<EffectArea>(true))
            {
                var sourceCollider = nativeArea.GetComponent<SphereCollider>(); if (sourceCollider == null) continue;
                var area = ExpeditionGeometry.New(root.transform, "NativeWorkbenchArea"); area.layer = nativeArea.gameObject.layer;
                // Positions are taken relative to the workbench root, so the areas keep their
                // offsets from the station.
                area.transform.localPosition = native.transform.InverseTransformPoint(nativeArea.transform.position);
                // lossyScale becomes a local scale, which is exact only while the wagon root has
                // unit scale.
                area.transform.localScale = nativeArea.transform.lossyScale;
                var collider = area.AddComponent<SphereCollider>(); collider.isTrigger = true; collider.center = sourceCollider.center; collider.radius = sourceCollider.radius;
                var effect = area.AddComponent<EffectArea>(); effect.m_type = nativeArea.m_type; effect.m_statusEffect = nativeArea.m_statusEffect; effect.m_playerOnly = nativeArea.m_playerOnly;
                // Only the first copied sphere becomes the station's effect-area collider.
                if (station.m_effectAreaCollider == null) station.m_effectAreaCollider = collider;
            }
        }
        // Skip CraftingStation.Start for the mobile station unless its parent
        // ZNetView is valid, e.g. on a placement ghost.
        [HarmonyPatch(typeof(CraftingStation), "Start")]
        private static class IgnorePlacementGhostStation
        {
            /// <summary>
            /// Other stations run Start normally. The mobile one runs it only under a valid network
            /// view, so a ghost without a live ZNetView skips it.
            /// </summary>
            private static bool Prefix(CraftingStation __instance)
            { if (__instance.GetComponent<NomadWorkbench>() == null) return true; var view = __instance.GetComponentInParent<ZNetView>(); return view != null && view.IsValid(); }
        }
        [HarmonyPatch(typeof(CraftingStation), "CheckUsable")]
        private static class CoveredMobileWorkbench
        {
            // Keep CraftingStation's distance and roof-prefab policy, but pass
            // this native workbench's roof checkpoint and mobile encampment.
            private static bool Prefix(CraftingStation __instance, ref bool __result)
            {
                // Only the mobile station is affected. Under cover inside the camp it is usable
                // unless fire is required, and in every other case the original check runs.
                if (__instance.GetComponent<NomadWorkbench>() == null) return true;
                var camp = __instance.GetComponentInParent<ExpeditionCamp>();
                if (camp != null && camp.HasCover && __instance.m_roofCheckPoint != null && camp.Contains(__instance.m_roofCheckPoint.position) && !__instance.m_craftRequireFire) { __result = true; return false; }
                return true;
            }
        }
    }

    /// <summary>
    /// Each array holds xyz values that ExpeditionStructure.V converts to a vector.
    /// </summary>
    [Serializable] internal sealed class NomadWorkbenchData { public float[] center, size, roof, connection, usePoint; }
}
