/*
 * Measures a player's distance to a container from the nearest surface of its solid colliders
 * rather than its pivot, and patches the inventory GUI's auto-close check with it. The transpiler
 * reroutes the single Vector3.Distance call in UpdateContainer through ContainerDistance. That
 * helper reads the open container by reflection and uses the collider measure only when the
 * container has a LoxWagonController; other containers keep the plain point distance. CanAccess
 * applies the same measure against the GUI's close distance.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HaldorWagonMod;

// Keep vanilla's distance check for every other container while making the
// cargo inventory follow the wagon body outward to its freight deck.
internal static class WagonInventoryRange
{
    /// <summary>
    /// Handles to private InventoryGui fields, read by GetValue against a live GUI instance.
    /// </summary>
    private static readonly FieldInfo Current = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    private static readonly FieldInfo CloseDistance = AccessTools.Field(typeof(InventoryGui), "m_autoCloseDistance");

    internal static float Distance(Container container, Vector3 point)
    {
        var rb = container.GetComponent<Rigidbody>();
        var nearest = float.PositiveInfinity;
        foreach (var col in container.GetComponentsInChildren<Collider>())
        {
            // Only enabled, non-trigger colliders moving with the container's own rigidbody count.
            if (!col.enabled || col.isTrigger || col.attachedRigidbody != rb) continue;
            nearest = Mathf.Min(nearest, Vector3.Distance(point, col.ClosestPoint(point)));
        }
        // With no qualifying collider the pivot distance is used, so the result is always finite.
        return float.IsPositiveInfinity(nearest) ? Vector3.Distance(container.transform.position, point) : nearest;
    }

    internal static bool CanAccess(Container container, Humanoid user)
    {
        if (user == null || InventoryGui.instance == null) return false;
        // Keeps a 0.1 margin inside the close distance, clamped at zero: a close distance of 4
        // allows 3.9.
        var limit = Mathf.Max(0f, (float)CloseDistance.GetValue(InventoryGui.instance) - 0.1f);
        return Distance(container, user.transform.position) <= limit;
    }

    private static float ContainerDistance(Vector3 original, Vector3 player, InventoryGui gui)
    {
        var current = Current.GetValue(gui) as Container;
        return current != null && current.GetComponent<LoxWagonController>() != null
            ? Distance(current, player)
            : Vector3.Distance(original, player);
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    private static class KeepCargoOpenAtBody
    {
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            int replaced = 0;
            var distance = AccessTools.Method(typeof(Vector3), nameof(Vector3.Distance), new[] { typeof(Vector3), typeof(Vector3) });
            foreach (var instr in instructions)
            {
                // The two Vector3 arguments are already on the stack. Ldarg_0 adds the GUI
                // instance, and the helper call consumes all three and leaves a float, as Distance
                // did.
                if (instr.Calls(distance))
                {
                    // Stack has original, player. Replace with original, player, gui
                    // and select the matching-container distance inside the helper.
                    instr.opcode = System.Reflection.Emit.OpCodes.Ldarg_0;
                    instr.operand = null;
                    yield return instr;
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                        AccessTools.Method(typeof(WagonInventoryRange), nameof(ContainerDistance)));
                    replaced++;
                    continue;
                }
                yield return instr;
            }
            // Runs after every instruction is yielded and rejects the patch unless exactly one
            // call was rewritten.
            if (replaced != 1) throw new System.Exception("Unexpected inventory distance-check layout; wagon range patch not applied");
        }
    }
}
