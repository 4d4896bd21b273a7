/*
 * Builds the nomad wagon's cabin, props, moving parts, colliders and use points from a binary
 * resource embedded in the assembly. The resource is read in two passes over one reader. First
 * comes a layout record, whose donors are copied from game objects into cargo stages or moving
 * assemblies. Then come raw mesh records, rendered only where no donor copy took their place.
 * Order matters: stages and assemblies must exist before donors and meshes are parented to them.
 * The placed flags from the donor pass decide which meshes and fallback colliders appear. All
 * surfaces must be collected before the materials are applied.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace HaldorWagonMod
{
    internal static class ExpeditionStructure
    {
        internal const float Floor = 2.38f;
        internal const float Front = -1.94f;
        internal const float Rear = 3.42f;
        /// <summary>
        /// Reassigned each time Build reads the resource. Build takes donors, roll, banner, bed,
        /// boarding, workbench, light and collider data from it.
        /// </summary>
        internal static NomadLayout Layout;

        /// <summary>
        /// Gives a piecewise linear roof height for a lateral offset, the same on both sides
        /// because of the absolute value. For example, x = 0.3 falls in the first segment, at t =
        /// 0.3 / 0.54 ≈ 0.556, so the height is 5.1 - 0.07 × 0.556 ≈ 5.06.
        /// </summary>
        internal static float Roof(float x)
        {
            x = Mathf.Abs(x);
            float[] offsets = { 0f, 0.54f, 1.17f, 1.48f, 1.61f };
            float[] heights = { 5.1f, 5.03f, 4.66f, 4.12f, 3.1f };
            for (int i = 1; i < offsets.Length; i++)
            {
                if (x <= offsets[i])
                    return Mathf.Lerp(heights[i - 1], heights[i], (x - offsets[i - 1]) / (offsets[i] - offsets[i - 1]));
            }
            // Past the last offset (|x| > 1.61) the height is a flat 3, not the 3.1 reached at the
            // edge.
            return 3f;
        }

        /// <summary>
        /// Reads only the first three entries, so the array needs at least three. Also used as the
        /// converter for hull vertices below.
        /// </summary>
        internal static Vector3 V(float[] values)
        {
            return new Vector3(values[0], values[1], values[2]);
        }

        internal static void Build(GameObject wagon, GameObject cart, Container inventory)
        {
            ExpeditionGeometry geometry = new ExpeditionGeometry(wagon, cart);
            wagon.AddComponent<ExpeditionCamp>();
            // DestroyImmediate removes these children at once, not at the end of the frame, so
            // they are gone before the new cabin is built.
            foreach (string accessName in new[] { "CargoAccess-1", "CargoAccess1" })
            {
                Transform access = wagon.transform.Find(accessName);
                if (access != null)
                    Object.DestroyImmediate(access.gameObject);
            }
            // One stage per progression slot. The same index is used in stages, in visuals.Stages
            // and in each donor's or mesh's stage field.
            Transform[] stages = new Transform[NomadCargoProgression.Slots.Length];
            NomadCargoVisuals visuals = wagon.AddComponent<NomadCargoVisuals>();
            visuals.Stages = new GameObject[stages.Length];
            NomadMaterials materials = wagon.AddComponent<NomadMaterials>();
            materials.Initialize(geometry, cart);
            List<NomadSurface> surfaces = new List<NomadSurface>();
            NomadCustomization customization = wagon.AddComponent<NomadCustomization>();
            GameObject chest = null;

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LoxWagon.NomadGeometry"))
            {
                if (stream == null)
                    throw new System.InvalidOperationException("Embedded Nomad geometry is missing");
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // Reads the layout header. The reader stays positioned after it, where the
                    // mesh records begin.
                    Layout = NomadResource.ReadLayout(reader, NomadCargoProgression.Slots);

                    // Stages 0–2 hang from the root. Stages 10 and 11 nest inside stages 5 and 4,
                    // which the ascending loop has already created. Every other stage from 3 up
                    // gets its own motion assembly pivoted near its first matching donor's center.
                    // If no donor matches, the pivot starts at zero.
                    for (int stage = 0; stage < stages.Length; stage++)
                    {
                        Transform parent = geometry.Root;
                        if (stage == 10)
                        {
                            parent = stages[5];
                        }
                        else if (stage == 11)
                        {
                            parent = stages[4];
                        }
                        else if (stage >= 3)
                        {
                            Vector3 center = Vector3.zero;
                            foreach (NomadDonor donor in Layout.donors)
                            {
                                if (donor.stage == stage)
                                {
                                    center = V(donor.center);
                                    break;
                                }
                            }
                            // Stage 3 ignores its donor center and uses its own fixed pivot and
                            // motion constants. The pivot is then raised 0.28 and clamped to at
                            // least 2.98. For example, a y of 2.5 becomes 2.98, while 3.0 becomes
                            // 3.28.
                            if (stage == 3)
                                center = new Vector3(1.6f, 3f, -0.59f);
                            center.y = Mathf.Max(center.y + 0.28f, 2.98f);
                            parent = NomadMotion.Assembly(geometry.Root, "CargoMotion" + stage, center,
                                stage == 3 ? 10.4f : 4.55f, stage == 3 ? 16.5f : 32f, stage == 3 ? 3.4f : 7.2f,
                                stage == 3 ? 0.0208f : 0.013f, -1f, 1.3f);
                        }
                        GameObject stageObject = ExpeditionGeometry.New(parent, "NomadCargo_" + stage);
                        // Stages start inactive and are stored twice: stages serves for parenting
                        // here, visuals.Stages for NomadCargoVisuals.
                        stageObject.SetActive(false);
                        stages[stage] = stageObject.transform;
                        visuals.Stages[stage] = stageObject;
                    }

                    // Named assemblies that donors and mesh records can parent to. Unknown names
                    // in mesh records throw below.
                    GameObject cover = customization.Cover = ExpeditionGeometry.New(geometry.Root, "SwitchableRoofAndFrontHide");
                    Transform roll = NomadMotion.Assembly(geometry.Root, "DanglingRearHideRoll", V(Layout.rollPivot), 18f, 13f, 2.6f, 0.012f, 5f, 1f);
                    GameObject banner = ExpeditionGeometry.New(geometry.Root, "StarboardBannerExtension");
                    Dictionary<string, Transform> assemblies = new Dictionary<string, Transform>
                    {
                        { "cover", cover.transform },
                        { "roll", roll },
                        { "banner", banner.transform }
                    };
                    // Registers the spare-wheel assembly only if a sparewheel donor exists. With
                    // several, the last one wins. Mesh records named wheelReturn depend on this
                    // key.
                    foreach (NomadDonor donor in Layout.donors)
                    {
                        if (donor.kind == "sparewheel")
                        {
                            Vector3 pivot = V(donor.center) + Vector3.up * 0.28f;
                            assemblies["sparewheel"] = NomadMotion.Assembly(geometry.Root, "SpareWheelMotion", pivot, 4.55f, 32f, 7.2f, 0.013f, -1f, 1.3f);
                        }
                    }
                    NomadSpiceRack.Build(geometry.Root, Layout.herbs, visuals);

                    // Records which donors got a real copy. Mesh records and fallback colliders
                    // for those donors are skipped later.
                    bool[] placed = new bool[Layout.donors.Length];
                    for (int index = 0; index < Layout.donors.Length; index++)
                    {
                        NomadDonor donor = Layout.donors[index];
                        // Cartography is built by its own helper. A null result leaves the donor
                        // unplaced, so its fallback mesh is rendered.
                        if (donor.kind == "cartography")
                        {
                            string reason;
                            GameObject map = NomadCartography.Build(geometry.Root, donor, out reason);
                            placed[index] = map != null;
                            if (map == null)
                                HaldorWagonPlugin.Log.LogWarning("Nomad cartography unavailable: " + reason);
                        }
                        else
                        {
                            GameObject source;
                            if (donor.kind == "crate")
                            {
                                source = geometry.Crate;
                            }
                            else if (donor.kind == "barrel")
                            {
                                source = geometry.Barrel;
                            }
                            else if (donor.kind == "chest")
                            {
                                source = ExpeditionGeometry.Find(new[] { "piece_chest_wood" });
                            }
                            else if (donor.kind == "sparewheel")
                            {
                                VisualWheelRotation wheels = wagon.GetComponent<VisualWheelRotation>();
                                source = wheels != null && wheels.Wheels != null && wheels.Wheels.Length != 0 ? wheels.Wheels[0].gameObject : null;
                            }
                            else
                            {
                                // Any other kind is looked up by the text after its five-character
                                // prefix, so "item:Tankard" looks up "Tankard". Shields always use
                                // ShieldWood.
                                source = ExpeditionGeometry.ItemVisual(ExpeditionGeometry.Find(new[] { donor.kind == "shield" ? "ShieldWood" : donor.kind.Substring(5) }));
                            }

                            // Stage -1 means the root. A non-empty assembly name overrides the
                            // stage parent.
                            Transform parent = donor.stage < 0 ? geometry.Root : stages[donor.stage];
                            if (donor.assembly.Length > 0)
                                parent = assemblies[donor.assembly];
                            // Since && binds tighter than ||, this means: chests are always solid,
                            // crates and barrels only on the root or stages 0–2, and nothing else
                            // is.
                            bool solid = donor.kind == "chest" || (donor.kind == "crate" || donor.kind == "barrel") && donor.stage < 3;
                            Quaternion? rotation = null;
                            // Expresses the live wheel's world rotation in the wagon's frame, so
                            // the copy matches the wheel it came from.
                            if (donor.kind == "sparewheel" && source != null)
                                rotation = Quaternion.Inverse(wagon.transform.rotation) * source.transform.rotation;
                            if (donor.kind == "item:Tankard")
                            {
                                // If tankard orientation fails, the warning is logged and rotation
                                // stays null, so the copy still proceeds.
                                try
                                {
                                    rotation = NomadPropOrientation.Tankard(source);
                                }
                                catch (System.Exception e)
                                {
                                    HaldorWagonPlugin.Log.LogWarning("Nomad tankard orientation: " + e.Message);
                                }
                            }

                            string failure;
                            GameObject copy = ExpeditionDonors.TryCopy(parent, donor.id, source, V(donor.center), V(donor.size), V(donor.angles), solid, out failure,
                                donor.kind == "sparewheel" || donor.kind == "shield" || donor.kind.StartsWith("item:"),
                                donor.kind == "item:Tankard" ? -1 : donor.kind.StartsWith("item:") ? 2 : -1,
                                donor.kind == "sparewheel" ? 0 : donor.kind == "shield" ? 2 : -1,
                                donor.kind == "chest", false, rotation, donor.kind == "shield");
                            placed[index] = copy != null;
                            if (copy != null)
                            {
                                if (donor.kind == "shield")
                                {
                                    // Replaces the copy's rotation. Reading right to left, this is
                                    // a 180° turn about Y, then the X/Y Euler angles, then a roll
                                    // of angles[2] about Z.
                                    copy.transform.localRotation = Quaternion.AngleAxis(donor.angles[2], Vector3.forward) * Quaternion.Euler(donor.angles[0], donor.angles[1], 0f) * Quaternion.Euler(0f, 180f, 0f);
                                    ExpeditionGeometry.Unpainted(copy);
                                }
                                if (donor.kind == "item:Tankard")
                                {
                                    // Places the tankard so its visual bottom meets the donor
                                    // box's bottom face. For example, center y 3.0, size y 0.4 and
                                    // bounds.min.y -0.05 give 2.8 + 0.05 = 2.85.
                                    Bounds bounds = ExpeditionLantern.VisualBounds(copy);
                                    Vector3 position = copy.transform.localPosition;
                                    position.y = donor.center[1] - donor.size[1] * 0.5f - bounds.min.y;
                                    copy.transform.localPosition = position;
                                }
                                NomadMaterials.RigidProp(copy);
                                if (donor.kind == "chest")
                                    chest = copy;
                            }
                            else
                            {
                                // The donor stays unplaced, so its fitted mesh is rendered and,
                                // for eligible kinds, a fallback contact is added below.
                                HaldorWagonPlugin.Log.LogWarning("Nomad retained fitted fallback for " + donor.id + ": " + failure);
                            }
                        }
                    }

                    // Each record holds name, kind, assembly, stage, donor index and the vertex
                    // and index counts, then interleaved vertex data, then the indices.
                    int meshCount = reader.ReadInt32();
                    for (int meshIndex = 0; meshIndex < meshCount; meshIndex++)
                    {
                        string meshName = reader.ReadString();
                        string kind = reader.ReadString();
                        string assemblyName = reader.ReadString();
                        int stage = reader.ReadInt32();
                        int donorIndex = reader.ReadInt32();
                        int vertexCount = reader.ReadInt32();
                        int indexCount = reader.ReadInt32();
                        // The header is checked before lists are sized from it. The limits are at
                        // most 1,000,000 vertices and 3,000,000 indices, stage in [-1, stage
                        // count) and donor index in [-1, donor count).
                        if (vertexCount < 0 || vertexCount > 1000000 || indexCount < 0 || indexCount > 3000000 || stage < -1 || stage >= stages.Length || donorIndex < -1 || donorIndex >= placed.Length)
                            throw new InvalidDataException("Invalid Nomad mesh header");

                        List<Vector3> vertices = new List<Vector3>(vertexCount);
                        List<Vector3> normals = new List<Vector3>(vertexCount);
                        List<Vector2> uvs = new List<Vector2>(vertexCount);
                        List<int> triangles = new List<int>(indexCount);
                        // Each vertex is 8 floats: position, normal, then UV.
                        for (int v = 0; v < vertexCount; v++)
                        {
                            vertices.Add(ReadVector(reader));
                            normals.Add(ReadVector(reader));
                            uvs.Add(new Vector2(reader.ReadSingle(), reader.ReadSingle()));
                        }
                        for (int t = 0; t < indexCount; t++)
                        {
                            int vertex = reader.ReadInt32();
                            // Every index must refer to a vertex in this record, or the whole
                            // build throws.
                            if (vertex < 0 || vertex >= vertexCount)
                                throw new InvalidDataException("Invalid Nomad mesh index");
                            triangles.Add(vertex);
                        }

                        // Records of placed donors are still fully read, which keeps the stream
                        // aligned, but are discarded.
                        if (donorIndex < 0 || !placed[donorIndex])
                        {
                            // wheelReturn follows the spare-wheel assembly, while wheelHitch and
                            // sling meshes stay on the root. cargoReturn and cargoHitch keep the
                            // stage parent. Any other non-empty name must be in the dictionary;
                            // TryGetValue sets parent when it is found.
                            Transform parent = stage < 0 ? geometry.Root : stages[stage];
                            if (assemblyName == "wheelReturn")
                                parent = assemblies["sparewheel"];
                            else if (assemblyName == "wheelHitch")
                                parent = geometry.Root;
                            else if (assemblyName.StartsWith("sling"))
                                parent = geometry.Root;
                            else if (assemblyName.Length > 0 && assemblyName != "cargoReturn" && assemblyName != "cargoHitch" && !assemblies.TryGetValue(assemblyName, out parent))
                                throw new InvalidDataException("Unknown Nomad assembly: " + assemblyName);

                            Mesh mesh = ExpeditionGeometry.Mesh(meshName, vertices, uvs, triangles, normals);
                            materials.MapMesh(kind, mesh);
                            GameObject rendered = ExpeditionGeometry.Render(parent, meshName, mesh, materials.Get(kind));
                            if (assemblyName == "cargoReturn" || assemblyName == "cargoHitch" || assemblyName == "wheelReturn")
                            {
                                // Tie meshes get the root as their fixed frame. Only cargoHitch
                                // sets FixedHitch.
                                NomadCargoTie tie = rendered.AddComponent<NomadCargoTie>();
                                tie.FixedFrame = geometry.Root;
                                tie.FixedHitch = assemblyName == "cargoHitch";
                            }
                            surfaces.Add(new NomadSurface { Renderer = rendered.GetComponent<MeshRenderer>(), Kind = kind });
                            if (assemblyName.StartsWith("sling"))
                            {
                                // The text after "sling" is the index. Slings 0 and 1 anchor to
                                // the roll supports, and higher ones to the beam attachment. The
                                // wrap radius is 0.885 of half the roll height: a height of 0.4
                                // gives 0.177.
                                int sling = int.Parse(assemblyName.Substring(5));
                                NomadSuspension suspension = rendered.AddComponent<NomadSuspension>();
                                suspension.Moving = roll;
                                suspension.Anchor = V(sling < 2 ? Layout.rollSupports[sling] : Layout.rollBeamAttachment);
                                suspension.RollCenter = V(Layout.rollCenter);
                                suspension.WrapRadius = Layout.rollSize[1] * 0.5f * 0.885f;
                            }
                        }
                    }
                    // The resource must end exactly after the last mesh record. Trailing bytes are
                    // rejected.
                    if (stream.Position != stream.Length)
                        throw new InvalidDataException("Unexpected Nomad geometry tail");

                    for (int index = 0; index < Layout.donors.Length; index++)
                    {
                        if (placed[index])
                            continue;
                        NomadDonor donor = Layout.donors[index];
                        // Only unplaced donors on the root or stages 0–2 get a box collider in
                        // their place. Items, the spare wheel and cartography are left without
                        // one.
                        if (donor.stage < 3 && !donor.kind.StartsWith("item:") && donor.kind != "sparewheel" && donor.kind != "cartography")
                        {
                            GameObject contact = ExpeditionGeometry.New(donor.stage < 0 ? geometry.Root : stages[donor.stage], donor.id + "FallbackContact");
                            contact.transform.localPosition = V(donor.center);
                            contact.transform.localRotation = Quaternion.Euler(V(donor.angles));
                            contact.AddComponent<BoxCollider>().size = V(donor.size);
                        }
                    }

                    customization.BuildBanners(wagon, geometry, banner.transform, V(Layout.bannerAnchor), V(Layout.bannerTop), V(Layout.bannerSize));
                    // Make sets the trigger's local position to rollCenter. SetParent with false
                    // keeps those local values, so they are now measured from the roll. The box is
                    // the roll size plus a small margin.
                    ExpeditionUse coverToggle = ExpeditionUse.Make(wagon, "RearRollCoverToggle", V(Layout.rollCenter), V(Layout.rollSize) + new Vector3(0.04f, 0.08f, 0.08f), ExpeditionUse.Action.Cover);
                    coverToggle.transform.SetParent(roll, false);
                    customization.CoverControl = coverToggle.transform;
                    // The true argument lets the motion be found even on inactive objects.
                    coverToggle.gameObject.AddComponent<NomadBump>().Motion = roll.GetComponentInParent<NomadMotion>(true);
                }
            }

            // Surfaces are applied only after every mesh record has been rendered.
            materials.Surfaces = surfaces.ToArray();
            materials.TryApply();
            foreach (NomadCollider collider in Layout.colliders)
            {
                GameObject box = ExpeditionGeometry.New(geometry.Root, collider.name);
                box.transform.localPosition = V(collider.center);
                box.transform.localRotation = Quaternion.Euler(V(collider.angles));
                box.AddComponent<BoxCollider>().size = V(collider.size);
            }
            foreach (NomadHull hull in Layout.hulls)
            {
                // Hulls whose names start with CoverContact sit under the cover object, so they
                // follow its transform and active state.
                GameObject hullObject = ExpeditionGeometry.New(hull.name.StartsWith("CoverContact", System.StringComparison.Ordinal) ? customization.Cover.transform : geometry.Root, hull.name);
                Mesh hullMesh = new Mesh();
                hullMesh.name = hull.name;
                hullMesh.vertices = System.Array.ConvertAll<float[], Vector3>(hull.vertices, V);
                hullMesh.triangles = hull.triangles;
                hullMesh.RecalculateBounds();
                MeshCollider meshCollider = hullObject.AddComponent<MeshCollider>();
                meshCollider.sharedMesh = hullMesh;
                meshCollider.convex = true;
            }
            // chest is null if no chest donor was placed.
            NomadChest.Connect(wagon, inventory, chest, Layout.chest);

            ExpeditionUse bed = ExpeditionUse.Make(wagon, "TravelBedAccess", V(Layout.bed.center), V(Layout.bed.size), ExpeditionUse.Action.Bed);
            bed.Anchor = ExpeditionGeometry.New(geometry.Root, "SleepAnchor").transform;
            bed.Anchor.localPosition = V(Layout.bed.anchor);
            bed.Anchor.localRotation = Quaternion.Euler(V(Layout.bed.angles));

            // The boarding trigger's box is fixed here. Only its anchor comes from the layout, and
            // the anchor is turned 180° about Y.
            ExpeditionUse boarding = ExpeditionUse.Make(wagon, "RearBoarding", new Vector3(0f, 1.79f, 4.31f), new Vector3(1.84f, 1.1f, 0.63f), ExpeditionUse.Action.Board);
            boarding.Anchor = ExpeditionGeometry.New(geometry.Root, "BoardingAnchor").transform;
            boarding.Anchor.localPosition = V(Layout.boarding);
            boarding.Anchor.localRotation = Quaternion.Euler(0f, 180f, 0f);

            NomadWorkbench.Build(wagon, geometry, Layout.workbench);
            foreach (NomadLight light in Layout.lights)
                ExpeditionLantern.Build(wagon, geometry, light);
            wagon.AddComponent<NomadWeather>();
            HaldorWagonPlugin.Log.LogDebug("Nomad cabin and interactions initialized.");
        }

        /// <summary>
        /// Reads three floats in x, y, z order, matching the mesh record layout.
        /// </summary>
        private static Vector3 ReadVector(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
    }
}
