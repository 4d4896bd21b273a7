/*
 * Fills the wagon with cargo props that appear in steps as the load grows, plus a canvas cover at
 * full load. Build copies the crate and barrel meshes from the vanilla cart's load visuals. It
 * makes seven hidden stage objects, places each layout item in its stage at a fixed size, and adds
 * collision. It then swaps the stages into the wagon's load-visual list. The cover is a
 * height-field mesh with a generated weave texture, handed on for lashings and texture tracking.
 * If the cover fails, a warning is logged and the cargo stays. If anything else fails, the whole
 * cargo root is destroyed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace HaldorWagonMod
{
    internal static class WagonCargo
    {
        private sealed class MeshPart { internal Mesh Mesh; internal Material[] Materials; internal Matrix4x4 Matrix; }
        private sealed class Model { internal string Name; internal List<MeshPart> Parts = new List<MeshPart>(); internal List<Vector3> Corners = new List<Vector3>(); }

        /// <summary>
        /// Gives the bed floor height at a lateral offset from a five-point profile that is the
        /// same on both sides. Between profile points it interpolates: x = 0.75 gives 1.995 +
        /// (0.2456 / 0.5043) × 0.25 ≈ 2.117. Past the last point it keeps climbing with slope 2, so
        /// x = 2 gives 3.065 + 0.3073 × 2 ≈ 3.680.
        /// </summary>
        internal static float InteriorFloor(float x)
        {
            x = Mathf.Abs(x);
            var xValues = new[] { 0f, 0.5044f, 1.0087f, 1.3835f, 1.6927f };
            var floorValues = new[] { 1.91f, 1.995f, 2.245f, 2.605f, 3.065f };
            for (int i = 1; i < xValues.Length; i++)
            {
                if (x <= xValues[i]) return Mathf.Lerp(floorValues[i - 1], floorValues[i], (x - xValues[i - 1]) / (xValues[i] - xValues[i - 1]));
            }
            return floorValues[floorValues.Length - 1] + (x - xValues[xValues.Length - 1]) * 2f;
        }

        internal static void Build(GameObject wagon, GameObject vanillaCart)
        {
            var wagonVagon = wagon.GetComponent<Vagon>(); var source = vanillaCart.GetComponent<Vagon>();
            // First throws if the vanilla cart has no load visual with that exact name.
            Func<string, Model> read = name => Read(source.m_loadVis.First(x => x.m_gameobject != null && x.m_gameobject.name == name).m_gameobject);
            var baseCrates = read("default"); var barrels = read("barrel");
            WagonLashings.Initialize(vanillaCart);
            // The root stays inactive until everything is built, so half-built cargo is never
            // shown.
            var root = new GameObject("WagonVisibleCargo"); root.transform.SetParent(wagon.transform, false); root.SetActive(false);
            // Works on a copy. The wagon's own list is replaced only after every step succeeds, so
            // a failure leaves it unchanged.
            var load = new List<Vagon.LoadData>(wagonVagon.m_loadVis);
            // Stage i becomes visible from thresholds[i] percent load. Layout items name their
            // stage by this index, and the cover goes on the last stage (95%).
            Transform[] stages = new Transform[7]; float[] thresholds = { 1f, 10f, 20f, 40f, 60f, 80f, 95f };
            int placed = 0;
            try
            {
                for (int i = 0; i < thresholds.Length; i++)
                {
                    var stage = new GameObject("CargoAt" + thresholds[i] + "Percent"); stage.transform.SetParent(root.transform, false);
                    stage.SetActive(false); stages[i] = stage.transform;
                    load.Add(new Vagon.LoadData { m_gameobject = stage, m_minPercentage = thresholds[i] });
                }
                foreach (var item in CargoLayout.Items)
                {
                    // A kind starting with 'C' uses the crate model; every other kind uses the
                    // barrel model.
                    var model = item.Kind[0] == 'C' ? baseCrates : barrels;
                    if (model != null) { PlaceFixed(model, stages[item.Stage], item); placed++; }
                }
                WagonCollision.BuildCargo(stages);
                // Optional cosmetic extra: the cargo stays even if the canvas cannot be built.
                try { BuildTarp(stages[6]); }
                catch (Exception ex) { HaldorWagonPlugin.Log.LogWarning("Canvas unavailable; cargo retained: " + ex.Message); }
                wagonVagon.m_loadVis = load; root.SetActive(true);
                HaldorWagonPlugin.Log.LogDebug("Cargo ready: " + placed + " fixed-size props; full-load cover stage is 95% (31-32 occupied slots). See canvas log for construction status.");
            }
            catch { UnityEngine.Object.DestroyImmediate(root); throw; }
        }

        /// <summary>
        /// Scales a model so its combined bounds match the item's target size on each axis. For
        /// example, a model 0.5 wide with a target width of 0.8 gets an x scale of 1.6. The holder
        /// carries position and rotation, and its child carries only the scale, so rotation is
        /// applied after the non-uniform scale.
        /// </summary>
        private static void PlaceFixed(Model model, Transform stage, CargoLayout.Item item)
        {
            Bounds original = new Bounds(model.Corners[0], Vector3.zero);
            foreach (var corner in model.Corners) original.Encapsulate(corner);
            var target = CargoLayout.Size(item.Kind);
            var fixedScale = new Vector3(target.x / original.size.x, target.y / original.size.y, target.z / original.size.z);
            var holder = new GameObject(item.Kind + "_Cargo"); holder.transform.SetParent(stage, false);
            holder.transform.localPosition = item.Position; holder.transform.localRotation = Quaternion.Euler(item.Angles);
            var dimensions = new GameObject("FixedDimensions").transform; dimensions.SetParent(holder.transform, false); dimensions.localScale = fixedScale;
            foreach (var part in model.Parts)
            {
                var go = new GameObject("Mesh"); go.transform.SetParent(dimensions, false);
                // Subtracting the bounds centre puts the model's centre on the holder's origin, so
                // item positions refer to the prop's middle.
                go.transform.localPosition = (Vector3)part.Matrix.GetColumn(3) - original.center;
                // Rotation and scale are read back from the matrix columns: column 2 is forward,
                // column 1 is up, and each column's length is that axis's scale.
                go.transform.localRotation = Quaternion.LookRotation(part.Matrix.GetColumn(2), part.Matrix.GetColumn(1));
                go.transform.localScale = new Vector3(part.Matrix.GetColumn(0).magnitude, part.Matrix.GetColumn(1).magnitude, part.Matrix.GetColumn(2).magnitude);
                go.AddComponent<MeshFilter>().sharedMesh = part.Mesh; go.AddComponent<MeshRenderer>().sharedMaterials = part.Materials;
            }
        }

        private static void Rope(Transform parent, string name, IEnumerable<Vector3> points, Material material, float width)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false);
            // Local space makes the rope follow its parent when the wagon moves.
            var line = go.AddComponent<LineRenderer>(); line.useWorldSpace = false; line.sharedMaterial = material;
            line.startWidth = line.endWidth = width; line.numCornerVertices = 3; line.numCapVertices = 3;
            var arr = points.ToArray(); line.positionCount = arr.Length; line.SetPositions(arr);
        }

        private static Model Read(GameObject source)
        {
            var model = new Model { Name = source.name };
            foreach (var f in source.GetComponentsInChildren<MeshFilter>(true))
            {
                var rend = f.GetComponent<MeshRenderer>();
                if (f.sharedMesh == null || rend == null) continue;
                // Maps the part's mesh into the source's local space, so parts nested at any depth
                // share one frame.
                var matrix = source.transform.worldToLocalMatrix * f.transform.localToWorldMatrix;
                model.Parts.Add(new MeshPart { Mesh = f.sharedMesh, Materials = rend.sharedMaterials, Matrix = matrix });
                var b = f.sharedMesh.bounds;
                // Transforms all eight corners of each mesh's bounds, so the combined box still
                // encloses rotated parts.
                for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
                        model.Corners.Add(matrix.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3(x, y, z))));
            }
            if (model.Corners.Count == 0) throw new Exception("No mesh for cargo " + source.name);
            return model;
        }

        /// <summary>
        /// Builds the canvas as a 49 × 25 grid (1225 vertices) spanning x from -1.62 to 1.62 and z
        /// from -1.73 to 2.86, with heights read from CargoLayout.CoverHeights at the same index.
        /// This requires that table to hold at least 1225 entries.
        /// </summary>
        private static void BuildTarp(Transform parent)
        {
            const int stripCount = 49, pointsPerStrip = 25;
            var vertices = new Vector3[stripCount * pointsPerStrip];
            var uvs = new Vector2[vertices.Length];
            var triangles = new List<int>();
            for (int strip = 0; strip < stripCount; strip++)
            {
                for (int point = 0; point < pointsPerStrip; point++)
                {
                    float across = point / (float)(pointsPerStrip - 1);
                    float along = strip / (float)(stripCount - 1);
                    float x = Mathf.Lerp(-1.62f, 1.62f, across), z = Mathf.Lerp(-1.73f, 2.86f, along);
                    float y = CargoLayout.CoverHeights[strip * pointsPerStrip + point];
                    int index = strip * pointsPerStrip + point;
                    // The UVs repeat twice across and four times along; the material tiling
                    // multiplies this further.
                    vertices[index] = new Vector3(x, y, z); uvs[index] = new Vector2(across * 2f, along * 4f);
                    if (point < pointsPerStrip - 1 && strip < stripCount - 1)
                    {
                        // next is the same point on the following strip, so each cell is index,
                        // index+1, next, next+1.
                        int next = index + pointsPerStrip;
                        // Both windings, so no camera angle can see through the canvas.
                        triangles.AddRange(new[] { index, next, index + 1, index + 1, next, next + 1, index + 1, next, index, next + 1, next, index + 1 });
                    }
                }
            }
            var mesh = new Mesh { name = "LoxWagon_TensionedCanvas" }; mesh.vertices = vertices; mesh.uv = uvs; mesh.triangles = triangles.ToArray();
            var normals = new Vector3[vertices.Length];
            for (int strip = 0; strip < stripCount; strip++)
                for (int point = 0; point < pointsPerStrip; point++)
                {
                    int index = strip * pointsPerStrip + point;
                    // Central differences, clamped at the edges, so border vertices use a
                    // one-sided step.
                    var across = vertices[strip * pointsPerStrip + Mathf.Min(pointsPerStrip - 1, point + 1)] - vertices[strip * pointsPerStrip + Mathf.Max(0, point - 1)];
                    // Crossing the along-strip difference with the across difference gives one
                    // consistent side of the sheet. That side is lit, and both windings draw from
                    // the same normals.
                    var normal = Vector3.Cross(vertices[Mathf.Min(stripCount - 1, strip + 1) * pointsPerStrip + point] - vertices[Mathf.Max(0, strip - 1) * pointsPerStrip + point], across);
                    normals[index] = normal.normalized;
                }
            mesh.normals = normals; mesh.RecalculateBounds();
            // Falls back to a legacy diffuse shader when Standard is not found. With neither, the
            // method throws, which the caller catches.
            var shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            if (shader == null) throw new Exception("No supported canvas shader");
            var material = new Material(shader) { name = "LoxWagon_WhiteCanvas" };
            material.color = new Color(0.97f, 0.97f, 0.95f, 1f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0f);
            var weave = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "LoxWagon_CanvasWeave", wrapMode = TextureWrapMode.Repeat };
            var texels = new Color[32 * 32];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                {
                    // A one-texel checker of ±0.025 plus a small sine ripple gives a faint weave
                    // around grey 0.94.
                    float weft = 0.025f * ((x + y) % 2) + 0.015f * Mathf.Sin(x * 1.7f + y * 2.3f);
                    texels[y * 32 + x] = new Color(0.94f + weft, 0.94f + weft, 0.94f + weft, 1f);
                }
            weave.SetPixels(texels); weave.Apply();
            material.mainTexture = weave; material.mainTextureScale = new Vector2(8f, 8f);
            var tarp = new GameObject("FullLoadCanvas"); tarp.transform.SetParent(parent, false);
            tarp.AddComponent<MeshFilter>().sharedMesh = mesh; var renderer = tarp.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
            // Registers with parent.root, so the renderer is tied to the whole wagon rather than
            // to the stage.
            WagonTarpTexture.Add(parent.root.gameObject, renderer);
            WagonLashings.Build(parent, vertices, normals);
            HaldorWagonPlugin.Log.LogDebug("White canvas mesh ready: " + vertices.Length + " vertices; shader=" + shader.name + "; stage=" + parent.name);
        }
    }
}
