/*
 * Holds per-stage data and points a cart's storage at a given container. Prepare hides the cart's
 * native load visuals and rebinds its container. Resolve finds the container for any component on
 * or under a cart.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HaldorWagonMod
{
    // ---------- Stage data ----------
    internal sealed class NomadStage
    {
        public string id;
        public string label;
        public string support;
        public int slots;
    }

    // ---------- Storage ----------
    // The cart's original load visuals are hidden and its storage is pointed
    // at the given container.
    internal static class NomadStorage
    {
        internal static void Prepare(Vagon cart, Container inventory)
        {
            if (cart == null || inventory == null) throw new InvalidOperationException("Nomad requires the original Cart inventory");
            foreach (Vagon.LoadData load in cart.m_loadVis)
                if (load.m_gameobject != null) foreach (Renderer renderer in load.m_gameobject.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            // Emptying the list stops the cart from driving those load visuals afterwards.
            cart.m_loadVis = new List<Vagon.LoadData>();
            cart.m_container = inventory;
        }
        internal static Container Resolve(Component origin)
        {
            if (origin == null) return null;
            Vagon cart = origin.GetComponent<Vagon>() ?? origin.GetComponentInParent<Vagon>(true);
            // Without a cart, the nearest parent Container is used; otherwise the cart's assigned
            // container, or failing that any Container in its children.
            return cart == null ? origin.GetComponentInParent<Container>(true) : cart.m_container != null ? cart.m_container : cart.GetComponentInChildren<Container>(true);
        }
    }
}
