/*
 * Keeps a wagon's Container, meaning any container under an ExpeditionCamp, from opening or
 * showing its prompt through ordinary interaction. Only calls routed through Open or Hover pass
 * the Harmony prefixes, because these two set the thread-static permitted container for the length
 * of the call. Connect wires the wagon inventory: it copies the open and close effects from the
 * native wood chest, links the named open and closed visuals, and adds a storage use zone at the
 * rear chest.
 */
using HarmonyLib;
using UnityEngine;
using System;
using System.Linq;

namespace HaldorWagonMod;

internal static class NomadChest
{
    [ThreadStatic] private static Container permitted;

    internal static bool Open(Container container, Humanoid user, bool alt)
    {
        // The previous value is restored in finally, so nested calls keep the outer permission
        // even if Interact throws.
        var previous = permitted;
        permitted = container;
        try { return container.Interact(user, false, alt); }
        finally { permitted = previous; }
    }

    internal static string Hover(Container container)
    {
        var previous = permitted;
        permitted = container;
        try { return container.GetHoverText(); }
        finally { permitted = previous; }
    }

    internal static void Connect(GameObject wagon, Container container, GameObject visual, NomadChestData data)
    {
        if (container == null) throw new InvalidOperationException("Nomad chest has no wagon inventory");
        var nativeChest = ExpeditionGeometry.Find("piece_chest_wood");
        var native = nativeChest != null ? nativeChest.GetComponent<Container>() : null;
        if (native != null)
        {
            container.m_openEffects = native.m_openEffects;
            container.m_closeEffects = native.m_closeEffects;
        }
        if (visual != null)
        {
            var transforms = visual.GetComponentsInChildren<Transform>(true);
            var open = transforms.FirstOrDefault(x => x.name == "NomadChestOpen");
            var closed = transforms.FirstOrDefault(x => x.name == "NomadChestClosed");
            container.m_open = open != null ? open.gameObject : null;
            container.m_closed = closed != null ? closed.gameObject : null;
        }
        // Each size axis grows by 0.06 beyond the chest data.
        var use = ExpeditionUse.Make(wagon, "RearChestInventory", ExpeditionStructure.V(data.center),
            ExpeditionStructure.V(data.size) + Vector3.one * 0.06f, ExpeditionUse.Action.Storage);
        use.transform.localRotation = Quaternion.Euler(ExpeditionStructure.V(data.angles));
        HaldorWagonPlugin.Log.LogDebug("Nomad chest connected to original Cart inventory: " + container.name);
    }

    private static bool IsNomad(Container container)
    {
        return container != null && container.GetComponentInParent<ExpeditionCamp>() != null;
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    private static class ChestOnlyOpen
    {
        private static bool Prefix(Container __instance, ref bool __result)
        {
            // Returning false with a false result means the unpermitted Interact reports that
            // nothing happened.
            if (!IsNomad(__instance) || permitted == __instance) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    private static class NoBodyOpenPrompt
    {
        private static bool Prefix(Container __instance, ref string __result)
        {
            if (!IsNomad(__instance) || permitted == __instance) return true;
            // Unpermitted hovers show a fixed label instead of an open prompt.
            __result = "Nomad Wagon";
            return false;
        }
    }
}

/// <summary>
/// Chest placement arrays, converted with ExpeditionStructure.V.
/// </summary>
internal sealed class NomadChestData { public float[] center, size, angles; }
