/*
 * Builds a resized copy of another prefab's visible meshes under a given parent. SelectRenderers
 * picks mesh renderers that carry a non-snow material. It leaves out wear, wet and snow variants
 * and, unless asked, open-lid chest parts, and it keeps only one LOD level per group. TryCopy
 * gathers each picked mesh with its transform relative to the donor root, baking skinned meshes
 * into temporary copies. It fits the combined bounds to a requested box and recreates each part as
 * a new child that shares the donor's meshes and materials. On failure it returns null with a
 * reason and destroys the partial copy and any baked meshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod;

internal static class ExpeditionDonors
{
    /// <summary>
    /// A null entry counts as non-surface. A match on "snow" in the material or shader name is
    /// case-insensitive.
    /// </summary>
    internal static bool IsSurface(Material material) => material != null && material.shader != null
        && material.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) < 0
        && material.shader.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) < 0;

    /// <summary>
    /// One mesh to copy: its source renderer, its shared or baked mesh, and the matrix from
    /// renderer space into donor-root space.
    /// </summary>
    private sealed class Part
    {
        internal Renderer Renderer;
        internal Mesh Mesh;
        internal Matrix4x4 Matrix;
    }

    /// <summary>
    /// True when child is the parent itself or below it; a null parent gives false.
    /// </summary>
    private static bool Under(Transform child, GameObject parent) => parent != null && (child == parent.transform || child.IsChildOf(parent.transform));
    internal static Renderer[] SelectRenderers(GameObject source, bool includeOpen = false, bool bannerOnly = false)
    {
        if (source == null) return Array.Empty<Renderer>();
        WearNTear[] wear = source.GetComponentsInChildren<WearNTear>(true);
        Container[] containers = source.GetComponentsInChildren<Container>(true);
        // Rejects snow renderers and anything under a worn, broken or wet state that is not also
        // under the new state. Open-lid parts are rejected unless includeOpen is set. With
        // bannerOnly, a surface material named "banner" or with a "cloth" shader is required.
        Renderer[] candidates = source.GetComponentsInChildren<Renderer>(true)
            .Where(r => (r is MeshRenderer || r is SkinnedMeshRenderer) && r.sharedMaterials.Any(IsSurface)
            && !wear.Any(n => r == n.m_snow || r == n.m_snowWorn || r == n.m_snowBroken
                || (!Under(r.transform, n.m_new) && (Under(r.transform, n.m_worn) || Under(r.transform, n.m_broken) || Under(r.transform, n.m_wet))))
            && (includeOpen || !containers.Any(c => Under(r.transform, c.m_open) && !Under(r.transform, c.m_closed)))
            && (!bannerOnly || r.sharedMaterials.Any(m => IsSurface(m)
                && (m.name.IndexOf("banner", StringComparison.OrdinalIgnoreCase) >= 0 || m.shader.name.IndexOf("cloth", StringComparison.OrdinalIgnoreCase) >= 0)))
        ).ToArray();
        HashSet<Renderer> eligible = new(candidates), rejectedLods = new();
        // In each LODGroup, the first level holding any candidate wins, and renderers found only
        // in other levels are dropped. If LOD0 holds no candidates and LOD1 holds A and B, then A
        // and B stay and the rest of the group goes.
        foreach (LODGroup group in source.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] lods = group.GetLODs();
            Renderer[] completeLod = lods.Select(l => l.renderers.Where(r => r != null && eligible.Contains(r)).ToArray()).FirstOrDefault(l => l.Length > 0) ?? Array.Empty<Renderer>();
            foreach (Renderer r in lods.SelectMany(l => l.renderers))
                if (r != null && !completeLod.Contains(r)) rejectedLods.Add(r);
        }
        return candidates.Where(r => !rejectedLods.Contains(r)).Distinct().ToArray();
    }
    private static bool Finite(Vector3 value) => !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
    /// <summary>
    /// longAxis and thinAxis (0=x, 1=y, 2=z) rotate the donor's longest or shortest side onto that
    /// axis. uniform keeps proportions by using the smallest fit factor. nativeScale uses the
    /// donor's own scale instead. solid adds a box collider.
    /// </summary>
    internal static GameObject TryCopy(Transform parent, string name, GameObject source, Vector3 center, Vector3 size, Vector3 angles, bool solid, out string reason, bool uniform = false, int longAxis = -1, int thinAxis = -1, bool chest = false, bool bannerOnly = false, Quaternion? orientation = null, bool nativeScale = false)
    {
        reason = null;
        if (source == null) { reason = "donor not found"; return null; }
        // Baked meshes are referenced by a kept copy, so they are destroyed only when the copy is.
        List<Mesh> transient = new();
        GameObject copied = null;
        bool keepCopy = false;
        try
        {
            // The chest flag also admits open-lid parts, which are placed in a hidden host later.
            Renderer[] renderers = SelectRenderers(source, chest, bannerOnly);
            Container container = chest ? source.GetComponent<Container>() : null;
            List<Part> parts = new();
            Bounds bounds = default;
            bool first = true;
            foreach (Renderer renderer in renderers)
            {
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                Mesh mesh;
                if (skinned != null)
                {
                    if (skinned.sharedMesh == null) continue;
                    // BakeMesh captures the current pose into a new mesh owned by this copy.
                    mesh = new Mesh { name = name + "_StaticPose" };
                    transient.Add(mesh);
                    skinned.BakeMesh(mesh);
                    mesh.RecalculateBounds();
                }
                else
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null) continue;
                    mesh = filter.sharedMesh;
                }
                if (mesh.vertexCount == 0 || !Finite(mesh.bounds.center) || !Finite(mesh.bounds.size)) continue;
                // Mapping into donor-root space makes the copy independent of where the donor sits
                // in the world. The orientation is applied before anything else.
                Matrix4x4 localMatrix = source.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                if (orientation.HasValue) localMatrix = Matrix4x4.Rotate(orientation.Value) * localMatrix;
                List<Vector3> corners = new();
                Bounds local = mesh.bounds;
                // Bounds come from the eight corners of each mesh's local box, which encloses the
                // mesh even after rotation.
                foreach (int x in new[] { -1, 1 }) foreach (int y in new[] { -1, 1 }) foreach (int z in new[] { -1, 1 })
                    corners.Add(localMatrix.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3(x, y, z))));
                if (!corners.All(Finite)) continue;
                foreach (Vector3 corner in corners)
                {
                    // Open-lid parts are kept but left out of the bounds, so the fit matches the
                    // closed chest.
                    if (container != null && Under(renderer.transform, container.m_open) && !Under(renderer.transform, container.m_closed))
                        continue;
                    if (first) { bounds = new Bounds(corner, Vector3.zero); first = false; }
                    else bounds.Encapsulate(corner);
                }
                parts.Add(new Part { Renderer = renderer, Mesh = mesh, Matrix = localMatrix });
            }
            // Fails when no corner was collected, or when any side is under .001, unless the copy
            // is a banner. Flat banners are padded to .005 later.
            if (first || (!bannerOnly && (bounds.size.x < .001f || bounds.size.y < .001f || bounds.size.z < .001f)))
            {
                reason = source.name + ": " + renderers.Length + " selected renderers, " + parts.Count + " mesh parts; bounds=" + bounds.size;
                return null;
            }

            if (longAxis >= 0 || thinAxis >= 0)
            {
                float[] sizes = { bounds.size.x, bounds.size.y, bounds.size.z };
                // For example, bounds of 0.2×1.5×0.4 with longAxis=2 give source axis 1, so up
                // rotates onto forward. On ties IndexOf takes the first axis.
                int sourceAxis = Array.IndexOf(sizes, longAxis >= 0 ? sizes.Max() : sizes.Min());
                int targetAxis = longAxis >= 0 ? longAxis : thinAxis;
                Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
                Matrix4x4 swap = Matrix4x4.Rotate(Quaternion.FromToRotation(axes[sourceAxis], axes[targetAxis]));
                // Bounds are rebuilt from the rotated parts rather than by rotating the old box.
                first = true;
                foreach (Part part in parts)
                {
                    part.Matrix = swap * part.Matrix;
                    // Open-lid parts stay out of the rebuilt bounds too.
                    if (container != null && Under(part.Renderer.transform, container.m_open) && !Under(part.Renderer.transform, container.m_closed))
                        continue;
                    Bounds mb = part.Mesh.bounds;
                    foreach (int x in new[] { -1, 1 }) foreach (int y in new[] { -1, 1 }) foreach (int z in new[] { -1, 1 })
                    {
                        Vector3 p = part.Matrix.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents, new Vector3(x, y, z)));
                        if (first) { bounds = new Bounds(p, Vector3.zero); first = false; } else bounds.Encapsulate(p);
                    }
                }
            }
            // The padding keeps the per-axis scale below from dividing by zero.
            if (bannerOnly) bounds = new(bounds.center, new Vector3(Mathf.Max(bounds.size.x, .005f), Mathf.Max(bounds.size.y, .005f), Mathf.Max(bounds.size.z, .005f)));
            copied = ExpeditionGeometry.New(parent, name);
            copied.transform.localPosition = center;
            copied.transform.localRotation = Quaternion.Euler(angles);
            // The scale lives on this inner object, so the copy's root keeps unit scale for its
            // collider.
            GameObject normalized = ExpeditionGeometry.New(copied.transform, "NativeMeshOnly");
            // For example, a size of (1,2,1) over bounds of (0.5,1,2) gives (2,2,0.5); with
            // uniform it gives 0.5 on every axis.
            normalized.transform.localScale = new Vector3(size.x / bounds.size.x, size.y / bounds.size.y, size.z / bounds.size.z);
            if (uniform) { float scale = Mathf.Min(normalized.transform.localScale.x, normalized.transform.localScale.y, normalized.transform.localScale.z); normalized.transform.localScale = Vector3.one * scale; }
            if (nativeScale) normalized.transform.localScale = source.transform.localScale;
            // The collider uses the scale actually applied, so with uniform or native scale it
            // matches the mesh rather than the requested size.
            Vector3 finalSize = Vector3.Scale(bounds.size, normalized.transform.localScale);
            // Open and closed lid parts get separate hosts so either state can be shown. The open
            // host starts hidden.
            GameObject openHost = chest ? ExpeditionGeometry.New(normalized.transform, "NomadChestOpen") : null;
            GameObject closedHost = chest ? ExpeditionGeometry.New(normalized.transform, "NomadChestClosed") : null;
            foreach (Part part in parts)
            {
                Transform host = normalized.transform;
                if (container != null)
                {
                    // A part under both is sent to the open host because that check runs first.
                    if (Under(part.Renderer.transform, container.m_open)) host = openHost.transform;
                    else if (Under(part.Renderer.transform, container.m_closed)) host = closedHost.transform;
                }
                GameObject child = ExpeditionGeometry.New(host, part.Renderer.name);
                Matrix4x4 m = part.Matrix;
                // Subtracting the bounds center centers the copy on its origin. Rotation comes
                // from the matrix's forward and up columns and scale from the column lengths, so
                // any shear is lost.
                child.transform.localPosition = (Vector3)m.GetColumn(3) - bounds.center;
                child.transform.localRotation = Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
                child.transform.localScale = new Vector3(m.GetColumn(0).magnitude, m.GetColumn(1).magnitude, m.GetColumn(2).magnitude);
                child.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                Material[] authored = part.Renderer.sharedMaterials;
                // SelectRenderers guarantees one surface material. It fills every non-surface slot
                // so each submesh keeps a material.
                Material surface = authored.First(IsSurface);
                // Keep all mesh/submesh pairs.
                child.AddComponent<MeshRenderer>().sharedMaterials = authored.Select(mat => IsSurface(mat) ? mat : surface).ToArray();
            }
            if (openHost != null) openHost.SetActive(false);
            // The box sits at the origin, which matches the centered content.
            if (solid) copied.AddComponent<BoxCollider>().size = finalSize;

            // Set only here, so an exception on any earlier step leaves it false and the cleanup
            // runs.
            keepCopy = true;
            HaldorWagonPlugin.Log.LogDebug("Nomad mesh donor: " + name + " <- " + source.name + " parts=" + parts.Count + " baked=" + transient.Count);
            return copied;
        }
        catch (Exception e)
        {
            reason = source.name + ": " + e.GetType().Name + ": " + e.Message;
            return null;
        }
        finally
        {
            if (!keepCopy)
            {
                if (copied != null) UnityEngine.Object.DestroyImmediate(copied);
                foreach (Mesh mesh in transient) UnityEngine.Object.DestroyImmediate(mesh);
            }
        }
    }
}
