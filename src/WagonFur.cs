/*
 * Builds fur cargo covers for a wagon from the game's lox rug prefab, and routes hover and use on
 * a wagon hotspot. Build finds the rug and gathers its meshes into one rug-space frame, turning it
 * flat if needed. With readable meshes it bends copies into rolled bedrolls and three draped
 * hides, then adds rope lashings and knots. Rolls and hides follow a height field from the load
 * boxes. With GPU-only meshes, or when draping throws, BuildNativeCover lays the unchanged rug
 * meshes on top as scaled flat layers. WagonHotspot sends hover and use to the overturn recovery,
 * the cargo container or the cart, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HaldorWagonMod
{
    /// <summary>
    /// Static builder with no state of its own. Each call works only on the transforms, load list
    /// and cart passed in.
    /// </summary>
    internal static class WagonFur
    {
        /// <summary>
        /// Positions are in the local space of the full and nearly-full parents. On success, one
        /// load box per roll center is left appended to loads. Throws if no lox rug is found, if it
        /// has no usable mesh, or if it is flat on X or Z.
        /// </summary>
        internal static void Build(Transform full, Transform nearlyFull,
            List<Bounds> loads, GameObject cart, List<Vector3> rollCenters)
        {
            var zn = ZNetScene.instance;
            // A prefab matches only if its name plus its Piece display name contains both "rug"
            // and "lox", in any letter case.
            Func<GameObject, bool> isRug = p => p != null &&
                (((p.name + " " + (p.GetComponent<Piece>()?.m_name ?? ""))
                    .IndexOf("rug", StringComparison.OrdinalIgnoreCase) >= 0) &&
                (p.name + " " + (p.GetComponent<Piece>()?.m_name ?? ""))
                    .IndexOf("lox", StringComparison.OrdinalIgnoreCase) >= 0);
            // Registered network prefabs are searched first; all loaded GameObjects, inactive
            // assets included, are the second source.
            var rug = zn == null ? null : zn.m_prefabs.FirstOrDefault(isRug);
            if (rug == null)
                rug = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(isRug);
            if (rug == null)
            {
                // The error text lists every registered prefab with "rug" in its name, to show
                // what the search saw.
                var candidates = zn == null ? "no ZNetScene" : string.Join(", ",
                    zn.m_prefabs.Where(p => p != null &&
                        p.name.IndexOf("rug", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(p => p.name).ToArray());
                throw new Exception("No lox rug asset found. Registered rug candidates: " + candidates);
            }
            Renderer[] all = rug.GetComponentsInChildren<Renderer>(true)
                .Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToArray();
            var lod = rug.GetComponentInChildren<LODGroup>(true);
            // With an LODGroup, only LOD 0 renderers are kept, so lower-detail copies of the same
            // rug are not stacked into the cover.
            if (lod != null && lod.GetLODs().Length > 0)
                all = lod.GetLODs()[0].renderers.Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToArray();
            var parts = new List<Part>();
            Bounds source = new Bounds();
            bool hasSource = false;
            foreach (var renderer in all)
            {
                var filter = renderer.GetComponent<MeshFilter>();
                var skinned = renderer as SkinnedMeshRenderer;
                Mesh mesh = filter != null ? filter.sharedMesh : skinned != null ? skinned.sharedMesh : null;
                if (mesh == null) continue;
                // Maps each renderer's local mesh into the rug root's space, so parts on different
                // child objects share one frame for the bounds and the deform.
                Matrix4x4 matrix = rug.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                Bounds b = mesh.bounds;
                // The eight corners of the mesh bounds are carried through the matrix, giving
                // rug-space bounds that hold even when the child is rotated.
                for (int sx = -1; sx <= 1; sx += 2) for (int sy = -1; sy <= 1; sy += 2)
                for (int sz = -1; sz <= 1; sz += 2) {
                    Vector3 p = matrix.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3(sx, sy, sz)));
                    if (!hasSource) { source = new Bounds(p, Vector3.zero); hasSource = true; }
                    else source.Encapsulate(p);
                }
                parts.Add(new Part { Mesh = mesh, Matrix = matrix, Materials = renderer.sharedMaterials });
                HaldorWagonPlugin.Log.LogDebug("Lox rug mesh: prefab=" + rug.name + " renderer=" +
                    renderer.GetType().Name + " mesh=" + mesh.name + " readable=" + mesh.isReadable +
                    " materials=" + renderer.sharedMaterials.Length);
            }
            if (!hasSource) throw new Exception("Lox rug has no usable mesh renderers: " + rug.name);
            Quaternion correction = Quaternion.identity;
            // The thinnest axis is taken as the rug's thickness. If it is Z, a 90° turn about X
            // moves it onto Y; if it is X, a 90° turn about Z does. The bounds are then rebuilt
            // from the turned matrices.
            if (source.size.z < source.size.y && source.size.z < source.size.x)
                correction = Quaternion.Euler(90f, 0f, 0f);
            else if (source.size.x < source.size.y && source.size.x < source.size.z)
                correction = Quaternion.Euler(0f, 0f, 90f);
            if (correction != Quaternion.identity) {
                hasSource = false;
                foreach (var part in parts) {
                    part.Matrix = Matrix4x4.Rotate(correction) * part.Matrix;
                    Bounds mb = part.Mesh.bounds;
                    for (int sx = -1; sx <= 1; sx += 2) for (int sy = -1; sy <= 1; sy += 2)
                    for (int sz = -1; sz <= 1; sz += 2) {
                        Vector3 point = part.Matrix.MultiplyPoint3x4(mb.center +
                            Vector3.Scale(mb.extents, new Vector3(sx, sy, sz)));
                        if (!hasSource) { source = new Bounds(point, Vector3.zero); hasSource = true; }
                        else source.Encapsulate(point);
                    }
                }
            }
            // Checked after the turn, so Y is the thickness. The width and depth must be usable
            // divisors for the u and v values in Deform.
            if (source.size.x < .01f || source.size.z < .01f) throw new Exception("Lox rug plane is degenerate: " + source);
            // Deform reads vertex data, which a GPU-only mesh does not allow. A single unreadable
            // part sends every part down the flat-cover path.
            if (parts.Any(p => !p.Mesh.isReadable)) {
                BuildNativeCover(full, parts, source, loads);
                HaldorWagonPlugin.Log.LogWarning("Lox rug is GPU-only: original fur meshes retained as flat overlapping covers; draping and rolls unavailable. Source=" + rug.name);
                return;
            }
            var draped = new GameObject("FullLoadLoxHides"); draped.transform.SetParent(full, false);
            var rolled = new GameObject("RolledLoxHides"); rolled.transform.SetParent(nearlyFull, false);
            // Noted so the catch block can drop the roll boxes this call appended.
            int originalLoadCount = loads.Count;
            var createdMeshes = new List<Mesh>();
            try {
                for (int i = 0; i < rollCenters.Count; i++) {
                    Vector3 center = rollCenters[i];
                    foreach (var part in parts) {
                        // u sweeps the angle through two full turns (4π) while the radius grows
                        // from 0.12 to 0.155, plus up to 0.03 for thickness. v spreads the rug
                        // 0.74 wide along X, so the hide winds into a spiral roll around the
                        // center.
                        var rollMesh = Deform(part, source, (u, v, y) => {
                            float angle = u * Mathf.PI * 4f;
                            float radius = .12f + u * .035f + y * .03f;
                            return center + new Vector3((v - .5f) * .74f, Mathf.Cos(angle) * radius,
                                Mathf.Sin(angle) * radius);
                        });
                        createdMeshes.Add(rollMesh);
                        AddMesh(rolled.transform, "FurBedroll" + i, rollMesh, part.Materials);
                    }
                    // Each roll is added as a load box before draping, so the hides and lashings
                    // computed after this rise over the rolls.
                    loads.Add(new Bounds(center, new Vector3(.76f, .32f, .32f)));
                }
                // Three hides centered at these Z values. Each is 2.4 deep, so neighbors overlap;
                // each later layer is lifted 0.085 so overlapping hides do not clash.
                float[] layers = { -.75f, .6f, 2f };
                for (int i = 0; i < layers.Length; i++) {
                    float middle = layers[i], layerLift = i * .085f;
                    // The middle hide is flipped in both u and v, so its texture does not line up
                    // with the hides on either side.
                    bool reverse = i == 1;
                    foreach (var part in parts) {
                        var drapedMesh = Deform(part, source, (u, v, y) => {
                            if (reverse) { u = 1f - u; v = 1f - v; }
                            // u spans 3.52 across X centered on 0, and v spans 2.4 in Z around the
                            // layer's middle. The height comes from Surface, plus the layer lift,
                            // a small sine crease and up to 0.05 of the rug's thickness.
                            float x = (u - .5f) * 3.52f, z = middle + (v - .5f) * 2.4f;
                            float crease = .014f * Mathf.Sin(x * 6f + z * 3f);
                            return new Vector3(x, Surface(loads, x, z) + layerLift + crease + y * .05f, z);
                        });
                        createdMeshes.Add(drapedMesh);
                        AddMesh(draped.transform, "DrapedLoxHide" + i, drapedMesh, part.Materials);
                    }
                }
                // Reuses the first material on any of the cart's LineRenderers. Failing that, it
                // makes a brown matte material. If neither shader is found, rope stays null and no
                // lashings are built.
                Material rope = cart.GetComponentsInChildren<LineRenderer>(true)
                    .Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);
                if (rope == null) {
                    var shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
                    if (shader != null) {
                        rope = new Material(shader) { name = "LoxWagon_HempLashing",
                            color = new Color(.3f, .22f, .12f, 1f) };
                        if (rope.HasProperty("_Glossiness")) rope.SetFloat("_Glossiness", 0f);
                    }
                }
                if (rope != null) {
                    foreach (float middle in new[] { -1.05f, .6f, 2.2f }) {
                        // Gives each rope the lift of the hide under it: 2.2 → layer 2, 0.6 →
                        // layer 1, -1.05 → layer 0, times the 0.085 layer step.
                        float lift = (middle > .8f ? 2 : middle > -.6f ? 1 : 0) * .085f;
                        // The rope is anchored at the cart sides, at height 2.47 and x ±1.75. In
                        // between, 49 samples follow the load surface 0.09 above the lifted hide.
                        var path = new List<Vector3> { new Vector3(-1.75f, 2.47f, middle) };
                        for (int i = 0; i <= 48; i++) {
                            float x = Mathf.Lerp(-1.75f, 1.75f, i / 48f);
                            path.Add(new Vector3(x, Surface(loads, x, middle) + lift + .09f, middle));
                        }
                        path.Add(new Vector3(1.75f, 2.47f, middle));
                        var lashing = Rope(path, .024f);
                        createdMeshes.Add(lashing);
                        AddMesh(draped.transform, "CargoLashing", lashing, new[] { rope });
                        foreach (float end in new[] { -1f, 1f }) {
                            var knot = new List<Vector3>();
                            for (int i = 0; i <= 40; i++) {
                                // Two loops (4π) with radius 0.055 in X and 0.065 in Y, advancing
                                // 0.09 in Z around the rope. This coils a knot at each anchor
                                // side.
                                float a = i / 40f * Mathf.PI * 4f;
                                knot.Add(new Vector3(end * (1.75f + .055f * Mathf.Cos(a)),
                                    2.5f + .065f * Mathf.Sin(a), middle - .045f + i / 40f * .09f));
                            }
                            var knotMesh = Rope(knot, .02f);
                            createdMeshes.Add(knotMesh);
                            AddMesh(draped.transform, "LashingKnot", knotMesh, new[] { rope });
                        }
                    }
                }
            } catch (Exception e) {
                // Undoes everything this call made: both hide roots, every generated mesh, and the
                // roll boxes added to loads. The fallback then sees the original loads only.
                Object.DestroyImmediate(draped);
                Object.DestroyImmediate(rolled);
                foreach (var mesh in createdMeshes) Object.DestroyImmediate(mesh);
                if (loads.Count > originalLoadCount)
                    loads.RemoveRange(originalLoadCount, loads.Count - originalLoadCount);
                BuildNativeCover(full, parts, source, loads);
                HaldorWagonPlugin.Log.LogWarning("Lox fur draping failed; original flat hides retained instead: " + e);
                return;
            }
            HaldorWagonPlugin.Log.LogDebug("Lox fur ready: source=" + rug.name +
                "; three overlapping draped hides, " + rollCenters.Count +
                " rolled hides, full-load lashings. Original rug materials and UVs retained.");
        }
        /// <summary>
        /// Each of the three layers is an empty holder scaled so the rug's bounds become 3.52 by
        /// 2.4. Under it, every part's original mesh is placed again from its matrix and shared,
        /// not copied.
        /// </summary>
        private static void BuildNativeCover(Transform parent, List<Part> parts, Bounds source, List<Bounds> loads)
        {
            var cover = new GameObject("NativeLoxFurFallback");
            cover.transform.SetParent(parent, false);
            try {
                Vector3 scale = Vector3.zero;
                for (int i = 0; i < 3; i++) {
                    float middle = new[] { -.75f, .6f, 2f }[i];
                    // The layer sits on the highest load top within ±1.2 of its middle in Z. With
                    // no overlapping load, Max throws on the empty set; the catch below destroys
                    // the partial cover and rethrows.
                    float loadTop = loads.Where(b => b.max.z >= middle - 1.2f && b.min.z <= middle + 1.2f)
                        .Max(b => b.max.y);
                    float y = loadTop + .18f + i * .085f;
                    var layer = new GameObject("OriginalLoxHide" + i);
                    layer.transform.SetParent(cover.transform, false);
                    // Y stays at 1, so the rug keeps its own thickness. Only width and depth are
                    // stretched to the cover size.
                    scale = new Vector3(3.52f / source.size.x, 1f, 2.4f / source.size.z);
                    layer.transform.localScale = scale;
                    // Moves the scaled rug's center to x 0 and the layer's middle in Z, with the
                    // rug's lowest point at height y.
                    layer.transform.localPosition = new Vector3(-source.center.x * scale.x,
                        y - source.min.y, middle - source.center.z * scale.z);
                    foreach (var part in parts) {
                        var mesh = new GameObject("OriginalRugMesh");
                        mesh.transform.SetParent(layer.transform, false);
                        // The part matrix is split into a transform. Column 3 is the position, the
                        // Z and Y columns give the rotation, and the column lengths give the
                        // scale.
                        mesh.transform.localPosition = part.Matrix.GetColumn(3);
                        mesh.transform.localRotation = Quaternion.LookRotation(
                            part.Matrix.GetColumn(2), part.Matrix.GetColumn(1));
                        mesh.transform.localScale = new Vector3(part.Matrix.GetColumn(0).magnitude,
                            part.Matrix.GetColumn(1).magnitude, part.Matrix.GetColumn(2).magnitude);
                        mesh.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                        mesh.AddComponent<MeshRenderer>().sharedMaterials = part.Materials;
                    }
                }
            } catch {
                Object.DestroyImmediate(cover);
                throw;
            }
        }
        /// <summary>
        /// Height field over the cargo. The base height is 3.5 near the middle and falls off by 1.2
        /// per unit past |x| 1.48. Each load raises it to its top plus 0.16, sloping down at 0.68
        /// per unit of XZ distance from the box. Inside a box's footprint, the result is never
        /// below that top plus 0.1, and never below 2.8 anywhere. With no loads, x = 0 gives 3.5
        /// and x = 1.75 gives 3.5 − 0.27 × 1.2 = 3.176.
        /// </summary>
        private static float Surface(List<Bounds> loads, float x, float z)
        {
            float floor = 3.5f;
            foreach (var b in loads) {
                float rx = Mathf.Max(b.min.x - x, 0, x - b.max.x), rz = Mathf.Max(b.min.z - z, 0, z - b.max.z);
                floor = Mathf.Max(floor, b.max.y + .16f - .68f * Mathf.Sqrt(rx * rx + rz * rz));
            }
            float x0 = Mathf.Max(Mathf.Abs(x) - 1.48f, 0f) * 1.2f;
            float center = 2.8f;
            foreach (var b in loads) if (x >= b.min.x && x <= b.max.x && z >= b.min.z && z <= b.max.z) center = Mathf.Max(center, b.max.y + .1f);
            return Mathf.Max(center, floor - x0);
        }
        private static void AddMesh(Transform parent, string name, Mesh mesh, Material[] materials)
        {
            var o = new GameObject(name); o.transform.SetParent(parent, false);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            o.AddComponent<MeshRenderer>().sharedMaterials = materials;
        }
        /// <summary>
        /// Copies a part into rug space and subdivides it. It then sends each vertex's normalized
        /// (u, v, thickness) through shape, keeping the colors, all eight UV channels and the
        /// submeshes.
        /// </summary>
        private static Mesh Deform(Part part, Bounds bounds, Func<float,float,float,Vector3> shape)
        {
            Mesh src = part.Mesh;
            var positions = src.vertices.Select(p => part.Matrix.MultiplyPoint3x4(p)).ToList();
            var colors = src.colors.ToList(); bool hasColors = colors.Count == positions.Count;
            var uv = new List<Vector4>[8];
            for (int i = 0; i < 8; i++) { uv[i] = new List<Vector4>(); src.GetUVs(i, uv[i]); }
            var triangles = Enumerable.Range(0, src.subMeshCount).Select(i => src.GetTriangles(i).ToList()).ToArray();
            // Each pass splits every triangle into four. Up to three passes run, and a new one
            // starts only while there are fewer than 12000 vertices.
            for (int pass = 0; pass < 3 && positions.Count < 12000; pass++) {
                var midpoint = new Dictionary<long,int>();
                Func<int,int,int> split = (a,b) => {
                    // The key uses the smaller index first, so both triangles sharing an edge
                    // reuse one midpoint vertex.
                    long k = ((long)Math.Min(a,b) << 32) | (uint)Math.Max(a,b);
                    if (midpoint.TryGetValue(k, out int existing)) return existing;
                    int id = positions.Count;
                    positions.Add((positions[a]+positions[b])*.5f);
                    if (hasColors) colors.Add(Color.Lerp(colors[a], colors[b], .5f));
                    for (int u=0; u<8; u++) if (uv[u].Count>0) uv[u].Add((uv[u][a]+uv[u][b])*.5f);
                    midpoint[k]=id; return id;
                };
                for (int s=0; s<triangles.Length; s++) {
                    var old=triangles[s]; var next=new List<int>(old.Count*4);
                    for (int i=0;i<old.Count;i+=3) {
                        int a=old[i],b=old[i+1],c=old[i+2],ab=split(a,b),bc=split(b,c),ca=split(c,a);
                        // The four new triangles keep the winding order of the original: three at
                        // the corners and one in the middle.
                        next.AddRange(new[]{a,ab,ca,ab,b,bc,ca,bc,c,ab,bc,ca});
                    }
                    triangles[s]=next;
                }
            }
            for (int i=0;i<positions.Count;i++) {
                var p=positions[i];
                // Each position is normalized against the rug bounds into 0–1. Thickness is 0 when
                // the rug has no depth in Y.
                positions[i] = shape((p.x-bounds.min.x)/bounds.size.x, (p.z-bounds.min.z)/bounds.size.z,
                    bounds.size.y>.001f ? (p.y-bounds.min.y)/bounds.size.y : 0f);
            }
            var mesh = new Mesh { name = "LoxWagon_DeformedLoxRug" };
            // Past 65535 vertices a 16-bit index can no longer address them all.
            if (positions.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(positions);
            mesh.subMeshCount = triangles.Length;
            if (hasColors) mesh.SetColors(colors);
            // Only channels that kept one entry per vertex are written; a channel that was empty
            // stays unset.
            for (int u=0; u<8; u++) if (uv[u].Count==positions.Count) mesh.SetUVs(u, uv[u]);
            for (int i=0;i<triangles.Length;i++) mesh.SetTriangles(triangles[i], i, false);
            mesh.RecalculateNormals();
            if (uv[0].Count==positions.Count) mesh.RecalculateTangents();
            mesh.RecalculateBounds(); return mesh;
        }
        /// <summary>
        /// Mesh and materials of one rug renderer, and the matrix from its local space into the
        /// turned rug space.
        /// </summary>
        private sealed class Part { internal Mesh Mesh; internal Matrix4x4 Matrix; internal Material[] Materials; }
        /// <summary>
        /// Six-sided tube along the path with open ends. V in the UVs runs 4 units per unit of
        /// length.
        /// </summary>
        private static Mesh Rope(List<Vector3> path, float radius)
        {
            var vertices=new List<Vector3>(); var uv=new List<Vector2>(); var triangles=new List<int>();
            const int sides=6; float distance=0f;
            for (int i=0;i<path.Count;i++) {
                if (i>0) distance += Vector3.Distance(path[i], path[i-1]);
                // The tangent uses the points on both sides, or the single neighbor at the ends.
                Vector3 tangent=(path[Mathf.Min(i+1,path.Count-1)]-path[Mathf.Max(i-1,0)]).normalized;
                Vector3 u=Vector3.Cross(tangent, Vector3.forward).normalized;
                // When the tangent is nearly along Z, the cross with forward nearly vanishes, so
                // up is used for the side axis instead.
                if (u.sqrMagnitude<.01f) u=Vector3.Cross(tangent,Vector3.up).normalized;
                Vector3 v=Vector3.Cross(tangent,u).normalized;
                for (int s=0;s<sides;s++){
                    float a=s*Mathf.PI*2/sides;
                    vertices.Add(path[i]+radius*(u*Mathf.Cos(a)+v*Mathf.Sin(a)));
                    uv.Add(new Vector2(s/(float)sides, distance*4f));
                    if (i>0) {
                        int p=(i-1)*sides+s,pNext=(i-1)*sides+(s+1)%sides,q=i*sides+s,qNext=i*sides+(s+1)%sides;
                        triangles.AddRange(new[]{p,pNext,q,pNext,qNext,q});
                    }
                }
            }
            var mesh=new Mesh { name="LoxWagon_RopeLashing" };
            mesh.SetVertices(vertices); mesh.SetUVs(0,uv); mesh.SetTriangles(triangles,0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }
    }

    /// <summary>
    /// Hover and use point for a wagon. The overturn recovery takes first turn, then the cargo
    /// container with a reach check, then the cart.
    /// </summary>
    public sealed class WagonHotspot : MonoBehaviour, Hoverable, Interactable
    {
        public Container Storage;
        public Vagon Cart;

        public string GetHoverName()
        {
            // The container's name comes first, then the cart's name, then a fixed "Wagon".
            if (Storage != null) return Storage.GetHoverName();
            if (Cart != null) return Cart.m_name;
            return "Wagon";
        }

        public string GetHoverText()
        {
            var r = GetComponentInParent<WagonRecovery>();
            if (r != null && r.IsOverturned) return r.GetHoverText();
            if (Storage != null)
            {
                if (!WagonInventoryRange.CanAccess(Storage, Player.m_localPlayer))
                    return GetHoverName() + "\nMove closer to open cargo";
                return Storage.GetHoverText();
            }
            return Cart.GetHoverText();
        }

        public float GetHoverOffset() { return 0f; }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            var r = GetComponentInParent<WagonRecovery>();
            // While the wagon is overturned, only the alternate use goes to recovery. A plain use
            // still falls through to the cargo or cart below.
            if (r != null && r.IsOverturned && alt) return r.Interact(user, hold, alt);
            if (Storage != null && !WagonInventoryRange.CanAccess(Storage, user))
            {
                user.Message(MessageHud.MessageType.Center, "Move closer to open cargo.");
                // Returning true counts the use as handled, so out of reach the cargo is not
                // opened.
                return true;
            }
            if (Storage != null) return Storage.Interact(user, hold, alt);
            return Cart.Interact(user, hold, alt);
        }
        /// <summary>
        /// Items can't be used on the hotspot.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
