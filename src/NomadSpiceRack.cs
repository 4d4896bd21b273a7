/*
 * Replaces the native spice rack's rail and cords with separately swinging hangings spread across
 * the wagon's herb mounts. Build reads the native mesh, picks out the rail island, and passes
 * everything else to NomadSpiceStrands.Split. Split groups that geometry into strands by where
 * each cord meets the rail underside. Each strand is then re-centred on its hook, scaled, and
 * parented under its own NomadMotion pivot. Any failure is logged. The pivots finished before the
 * failure are still handed to the cargo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    // Native object-space island segmentation. The visibly separate ropes,
    // cords and hangings of the native spice rack are cloned individually and
    // each hung from its own swinging pivot.
    internal static class NomadSpiceRack
    {
        internal static void Build(Transform parent, NomadHerbs[] mounts, NomadCargoVisuals cargo)
        {
            List<GameObject> outputs = new List<GameObject>(); List<int> stages = new List<int>();
            try
            {
                GameObject source = ExpeditionGeometry.Find("cauldron_ext1_spice");
                if (source == null) throw new InvalidOperationException("cauldron_ext1_spice was not found");
                List<NomadTriangle> triangles = NomadNativeMesh.Read(source, false);
                Bounds full = NomadNativeMesh.Bounds(triangles);
                // Axis 0 (x) or 2 (z) is the rack's longer horizontal extent, and every later
                // "along the rack" measure uses it.
                int axis = full.size.x >= full.size.z ? 0 : 2;
                List<NomadMeshIsland> islands = NomadNativeMesh.Islands(triangles);
                // Structure is not guessed from the orientation of one rectangle
                // boundary. A native island is the horizontal rail only when its
                // own bounds span across the suspended assembly.
                NomadMeshIsland rail = islands.Where(q => q.Bounds.size[axis] > full.size[axis] * 0.55f &&
                    q.Bounds.size.y < full.size.y * 0.36f && q.Bounds.center.y > full.min.y + full.size.y * 0.57f)
                    .OrderByDescending(q => q.Bounds.size[axis] * q.Bounds.size.y * q.Bounds.size[2 - axis]).FirstOrDefault();
                // The rail must span over 55% of the rack length, be under 36% of its height and
                // sit centred above 57% of it; among candidates the largest bounding volume wins.
                if (rail == null) throw new InvalidOperationException("native rack support could not be isolated safely (" + islands.Count + " mesh islands)");
                // The cut plane sits 0.015 below the rail, so cord tops are sliced just under it.
                float cut = rail.Bounds.min.y - 0.015f;
                List<NomadSpiceStrand> strands = NomadSpiceStrands.Split(islands.Where(q => q != rail).SelectMany(q => q.Triangles), cut, axis);
                if (strands.Count == 0) throw new InvalidOperationException("native rack has no isolated hangings");
                Bounds hangingBounds = NomadNativeMesh.Bounds(strands.SelectMany(q => q.Triangles));
                float mountSpan = Vector3.Distance(ExpeditionStructure.V(mounts[0].anchor), ExpeditionStructure.V(mounts[mounts.Length - 1].anchor)) + 0.35f;
                // Scale never enlarges: it shrinks the hangings to fit the mount span plus 0.35
                // and to hang no more than 0.92 below the cut.
                float scale = Mathf.Min(1f, mountSpan / Mathf.Max(0.1f, hangingBounds.size[axis]),
                    0.92f / Mathf.Max(0.1f, cut - hangingBounds.min.y));
                for (int index = 0; index < strands.Count; index++)
                {
                    NomadSpiceStrand strand = strands[index];
                    float hook = strand.Hook;
                    // Each source rope and hanging is its own physical anchor,
                    // although its visibly separate strands may share a native hook.
                    float progress = strands.Count == 1 ? 0.5f : index / (float)(strands.Count - 1);
                    float slot = progress * (mounts.Length - 1);
                    // Clamping keeps lower+1 a valid mount, so the interpolation needs at least
                    // two mounts. For example, 4 strands on 3 mounts: index 3 gives slot 2, lower
                    // 1, t 1, which is exactly the last mount.
                    int lower = Mathf.Min(mounts.Length - 2, Mathf.FloorToInt(slot));
                    Vector3 anchor = Vector3.Lerp(ExpeditionStructure.V(mounts[lower].anchor), ExpeditionStructure.V(mounts[lower + 1].anchor), slot - lower);
                    anchor.y -= 0.055f;
                    GameObject pivot = ExpeditionGeometry.New(parent, "NativeSpiceHanging" + index);
                    pivot.transform.localPosition = anchor;
                    // Centering on the hook position at cut height puts each cord's top at the
                    // pivot origin, so it swings about its own attachment point.
                    Vector3 center = rail.Bounds.center; center[axis] = hook; center.y = cut;
                    GameObject clone = NomadNativeMesh.Render(
                        pivot.transform,
                        "SpiceRackOriginalAssembly" + index,
                        strand.Triangles,
                        v => (v - center) * scale);
                    // Turning 90 degrees when the rack runs along x lines the strands up along the
                    // same local axis as a z-running rack.
                    clone.transform.localRotation = axis == 0 ? Quaternion.Euler(0f, -90f, 0f) : Quaternion.identity;
                    NomadMaterials.RigidProp(clone);
                    NomadMotion motion = pivot.AddComponent<NomadMotion>();
                    // Spring and damping vary with index modulo 3 and 2, so neighbouring strands
                    // settle at different rates.
                    motion.Limit = 27f; motion.SideLimit = 23f; motion.Spring = 11.5f + (index % 3); motion.Damping = 1.65f + (index % 2) * .18f; motion.Bob = .006f; motion.Response = 1.70f;
                    NomadHangingAttachment attachment = clone.AddComponent<NomadHangingAttachment>();
                    attachment.Motion = motion; attachment.FixedFrame = parent; attachment.FixedAnchor = anchor;
                    // Pivots start inactive; each is paired with the stage of a mount chosen by
                    // index modulo the mount count, not the mount it hangs from.
                    outputs.Add(pivot); stages.Add(mounts[index % mounts.Length].stage); pivot.SetActive(false);
                }
                HaldorWagonPlugin.Log.LogDebug("Nomad native spice rack: " + strands.Count + " independent strands; upper rack ropes removed; native scale " + scale.ToString("F3"));
            }
            catch (Exception exception)
            {
                HaldorWagonPlugin.Log.LogWarning("Nomad spice rack hangings unavailable: " + exception.Message + ". No substitute pickup bundles were added.");
            }
            // Runs after success or failure, so the cargo always gets arrays, empty if the failure
            // came before the loop.
            cargo.Herbs = outputs.ToArray(); cargo.HerbStages = stages.ToArray();
        }
    }
    internal sealed class NomadSpiceStrand { internal float Hook; internal List<NomadTriangle> Triangles = new List<NomadTriangle>(); }
    internal static class NomadSpiceStrands
    {
        internal static List<NomadSpiceStrand> Split(IEnumerable<NomadTriangle> source, float cut, int axis)
        {
            // Each upper cord is a separate island below the rail cut.
            List<NomadMeshIsland> upper = NomadNativeMesh.Islands(NomadNativeMesh.ClipBelow(source, cut))
                .Where(q => q.Bounds.size.y > .08f || q.Bounds.max.y < cut - .035f).ToList();
            // Hook positions are the along-axis coordinates of vertices within 0.002 of the cut,
            // taken only from islands taller than 0.15.
            float[] hooks = upper.Where(q => q.Bounds.size.y > .15f).SelectMany(q => q.Triangles).SelectMany(q => q.Vertices)
                .Where(v => v.Position.y >= cut - .002f).Select(v => v.Position[axis]).OrderBy(x => x).ToArray();
            List<float> threads = new List<float>();
            // Sorted hooks chain into one thread while consecutive gaps stay under 0.04; the
            // thread sits midway between the chain's ends. For example, 0.10, 0.12, 0.15, 0.30
            // gives 0.125 and 0.30.
            for (int a = 0; a < hooks.Length;) { int b = a + 1; while (b < hooks.Length && hooks[b] - hooks[b - 1] < .04f) b++; threads.Add((hooks[a] + hooks[b - 1]) * .5f); a = b; }
            if (threads.Count == 0) throw new InvalidOperationException("no individual spice cords reach the rack underside");
            List<NomadSpiceStrand> result = threads.Select(h => new NomadSpiceStrand { Hook = h }).ToList();
            Func<float, int> nearest = x => Enumerable.Range(0, threads.Count).OrderBy(i => Mathf.Abs(threads[i] - x)).First();
            foreach (NomadMeshIsland island in upper)
            {
                // These are the thread indices reached by this island's vertices at the cut plane.
                int[] touchedHooks = island.Triangles.SelectMany(t => t.Vertices).Where(v => v.Position.y >= cut - .002f).Select(v => nearest(v.Position[axis])).Distinct().ToArray();
                if (touchedHooks.Length > 1) { // a shared horizontal bar between hangings
                    // Each triangle of the shared bar goes to the thread nearest its centroid, so
                    // the bar splits between hangings.
                    foreach (NomadTriangle t in island.Triangles) result[nearest((t.A.Position[axis] + t.B.Position[axis] + t.C.Position[axis]) / 3f)].Triangles.Add(t);
                } else { int i = touchedHooks.Length == 1 ? touchedHooks[0] : nearest(island.Bounds.center[axis]); result[i].Triangles.AddRange(island.Triangles); }
            }
            // Strands whose gathered geometry is no taller than 0.15 are discarded.
            return result.Where(q => NomadNativeMesh.Bounds(q.Triangles).size.y > .15f).ToList();
        }
    }
}
