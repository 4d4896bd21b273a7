/*
 * Builds and hands out the materials for the camp's pieces. Initialize derives wood, leather,
 * paper, cloth, rope and book materials from supplied geometry sources and procedural textures,
 * with a leather-only path when no graphics device is present. Get turns a kind string into a
 * material and MapMesh reorients a mesh's UVs to match. Lox and bed fur need native rug materials
 * that may load late, so TryApply polls for them and, once they are found, assigns a material to
 * every surface in Surfaces and stops polling.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorWagonMod
{
    /// <summary>Rigid copies of the native wood, rope, fur, cloth and paper materials.  The native wood
    /// shaders bend meshes in the vertex shader; these copies switch that off.</summary>
    public sealed class NomadMaterials : MonoBehaviour
    {
        [SerializeField] private Material woodLog, woodPlank, fineWood, workbenchWood, rope, iron, backing,
            loxFur, loxTips, bedFur, bedBacking;
        [SerializeField] private Material paper, leather, cloth, rolledEnds;
        [SerializeField] private Material[] floorWood;
        [SerializeField] private Material canopySnow;
        [SerializeField] private Material[] books;
        [SerializeField] private bool applied;
        private int attempts;
        private bool logLengthIsU;
        private bool plankLengthIsU, fineLengthIsU;
        private bool[] floorLengthIsU;
        public NomadSurface[] Surfaces;

        /// <summary>
        /// The wood log material is replaced by its textured copy before being made rigid, so the
        /// rigid copy carries that texture; planks fall back to the log material when no floor or
        /// beam prefab is found.
        /// </summary>
        internal void Initialize(ExpeditionGeometry g, GameObject cart)
        {
            woodLog = g.Wood; iron = g.Iron; backing = g.Leather; bedBacking = g.Leather;
            woodLog = NomadWoodTexture.Create(woodLog, out logLengthIsU, out logLength);
            GameObject plank = ExpeditionGeometry.Find("wood_floor_1x1", "wood_floor", "wood_beam");
            woodPlank = plank ? ExpeditionGeometry.Materials(plank).FirstOrDefault() : null;
            if (!woodPlank) woodPlank = woodLog;
            woodLog = RigidMaterial(woodLog); woodPlank = RigidMaterial(woodPlank);
            workbenchWood = NomadWorkbenchTexture.Create(woodPlank, out plankLengthIsU);
            floorWood = NomadTimberTexture.Create(woodPlank, out floorLengthIsU);
            // A Null graphics device has no GPU, so procedural weather and textures are skipped
            // and leather is used instead.
            canopySnow = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ? g.Leather : NomadWeather.CanopyMaterial();
            fineWood = NomadWorkbenchTexture.Create(woodPlank, out fineLengthIsU, "piece_table");
            fineWood = new Material(fineWood) { name = "Nomad_NativeFineWoodBeams" };
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                // All four book slots are filled, so Get("book0") through Get("book3") stay in
                // range on this path too.
                leather = new Material(g.Leather); paper = leather; cloth = leather; rolledEnds = leather;
                books = new[]{leather, leather, leather, leather};
            }
            else
            {
                leather = OpaquePatch(g.Leather, "Nomad_SolidLeather", Vector2.one); leather.color = new Color(.63f,.48f,.34f);
                paper = PlainSurface("Nomad_BookPages", new Color(.70f,.65f,.52f));
                paper.mainTexture = WearTexture("Nomad_AgedPages", 2);
                cloth = PlainSurface("Nomad_LinenUpholstery", new Color(.72f,.70f,.65f));
                cloth.mainTexture = WearTexture("Nomad_UsedLinen", 0);
                rolledEnds = PlainSurface("Nomad_RolledHideEnds", Color.white);
                rolledEnds.mainTexture = NomadRollEndsTexture.Create();
                Color[] coverColors = {new Color(.34f,.23f,.21f),new Color(.29f,.33f,.25f),new Color(.25f,.29f,.34f),new Color(.39f,.31f,.22f)};
                books = new Material[coverColors.Length];
                for (int i=0; i<books.Length; i++) { books[i] = PlainSurface("Nomad_BookCover" + i, coverColors[i]); books[i].mainTexture = Texture2D.whiteTexture; }
            }
            // Rope comes from the first cart LineRenderer that has a material, including inactive
            // ones, then from any loaded material named like rope, and finally from leather.
            LineRenderer line = cart.GetComponentsInChildren<LineRenderer>(true).FirstOrDefault(r => r.sharedMaterial);
            Material rope = line ? line.sharedMaterial : Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m && m.shader &&
                m.name.IndexOf("rope", StringComparison.OrdinalIgnoreCase) >= 0);
            this.rope = rope ? new Material(rope) { name = "Nomad_NativeRope" } : g.Leather;
        }
        /// <summary>
        /// Copies a material, zeroes the ripple and value-noise properties it has and sets
        /// _TriplanarLocalPos to 1; a null source returns null.
        /// </summary>
        internal static Material RigidMaterial(Material source)
        {
            if (!source) return null;
            Material m = new Material(source) { name = source.name + "_NomadRigid" };
            foreach (string p in new[] { "_RippleDistance", "_ValueNoise" })
                if (m.HasProperty(p)) m.SetFloat(p, 0f);
            if (m.HasProperty("_TriplanarLocalPos")) m.SetFloat("_TriplanarLocalPos", 1f);
            return m;
        }

        /// <summary>
        /// Swaps rigid copies into every renderer under prop, but only for materials that have a
        /// ripple or noise property.
        /// </summary>
        internal static void RigidProp(GameObject prop)
        {
            if (!prop) return;
            var map = new Dictionary<Material, Material>();
            foreach (Renderer r in prop.GetComponentsInChildren<Renderer>(true))
            {
                // Unity returns a fresh array from sharedMaterials, so the edited array must be
                // assigned back at the end of the loop.
                Material[] mats = r.sharedMaterials;
                for (int i=0;i<mats.Length;i++) if (mats[i] && (mats[i].HasProperty("_RippleDistance") || mats[i].HasProperty("_ValueNoise")))
                {
                    // The map gives each source material one rigid copy, so renderers that shared
                    // a material still share its replacement.
                    if (!map.TryGetValue(mats[i], out Material rigid)) { rigid = RigidMaterial(mats[i]); map.Add(mats[i], rigid); }
                    mats[i] = rigid;
                }
                r.sharedMaterials = mats;
            }
        }

        private float logLength = 2f;
        internal Material Get(string kind)
        {
            // Numbered floorWood kinds are handled before the switch because they carry an index
            // suffix.
            if (kind.StartsWith("floorWood", StringComparison.Ordinal)) return floorWood[TimberIndex(kind)];
            switch (kind)
            {
                case "cloth": return cloth;
                case "workbenchWood": return workbenchWood;
                case "leather": return leather;
                case "paper": return paper; case "woodLog": return woodLog; case "woodPlank": return woodPlank; case "rope": return rope;
                case "iron": return iron; case "book0": return books[0]; case "book1": return books[1]; case "book2": return books[2]; case "book3": return books[3];
                case "rolledEnds": return rolledEnds; case "canopySnow": return canopySnow; case "fineWood": return fineWood;
                // Until TryApply finds the rug materials, lox kinds fall back to the hide backing.
                case "rollLoxFur": case "loxFur": case "frontLoxFur": return loxFur ?? backing;
                case "loxTips": case "rollLoxTips": case "frontLoxTips": return loxTips ?? loxFur ?? backing;
                case "bedFur": return bedFur ?? bedBacking;
                case "bedBacking": return bedBacking;
                // Any unknown kind gets the backing material.
                default: return backing;
            }
        }
        /// <summary>
        /// Reorients UVs per kind: log and fine wood go through NomadWoodTexture.Map, workbench
        /// wood swaps U and V when its length runs along U, and floor wood swaps when its length
        /// does not.
        /// </summary>
        internal void MapMesh(string kind, Mesh mesh)
        {
            if (kind == "woodLog") NomadWoodTexture.Map(mesh, logLengthIsU, logLength);
            if (kind == "fineWood") NomadWoodTexture.Map(mesh, fineLengthIsU, 2f);
            if (kind == "workbenchWood" && plankLengthIsU)
            {
                Vector2[] uv = mesh.uv;
                // Swapping axes turns a UV of (0.2, 0.7) into (0.7, 0.2); tangents are rebuilt
                // because they follow the UV direction.
                for (int i=0;i<uv.Length;i++) uv[i] = new Vector2(uv[i].y, uv[i].x);
                mesh.uv = uv; mesh.RecalculateTangents();
            }
            if (kind.StartsWith("floorWood", StringComparison.Ordinal))
            {
                int index = TimberIndex(kind);
                if (!floorLengthIsU[index])
                {
                    Vector2[] uv = mesh.uv;
                    for (int i=0;i<uv.Length;i++) uv[i] = new Vector2(uv[i].y, uv[i].x);
                    mesh.uv = uv; mesh.RecalculateTangents();
                }
            }
        }

        /// <summary>
        /// "floorWood" is 9 characters: "floorWood3" gives 3, "floorWood9" is clamped to 5, and
        /// "floorWood" or a non-numeric suffix gives 0.
        /// </summary>
        private static int TimberIndex(string kind)
        {
            return kind.Length > 9 && int.TryParse(kind.Substring(9), out int index) ? Mathf.Clamp(index,0,5) : 0;
        }

        /// <summary>
        /// Polling starts after 0.5 s and repeats every 4 s; a component already marked applied
        /// never starts it.
        /// </summary>
        private void Start() { if (!applied) InvokeRepeating(nameof(TryApply), .5f, 4f); }
        private void OnDestroy() { CancelInvoke(); }
        internal void TryApply()
        {
            if (applied || Surfaces == null) return;
            // Without a graphics device the opaque fallbacks stay and polling ends.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) { CancelInvoke(); return; }
            Material[] materials; Material vanilla, rugTips;
            try
            {
                materials = Resources.FindObjectsOfTypeAll<Material>();
                vanilla = materials.FirstOrDefault(m => m && m.shader && m.shader.name == "Custom/Rug" &&
                    (m.name == "rug_fur" || m.name.StartsWith("rug_fur (")));
                // The rug texture may not be loaded yet; the warning is logged only on the first
                // miss, and 15 misses (about 56.5 s) stop polling.
                if (!vanilla || !vanilla.HasProperty("_MainTex") || !vanilla.GetTexture("_MainTex"))
                {
                    if (++attempts == 1) HaldorWagonPlugin.Log.LogWarning("Nomad: waiting for native lox-rug materials; opaque hide backing retained.");
                    if (attempts >= 15) CancelInvoke(); return;
                }
                loxFur = new Material(vanilla) { name = "Nomad_CargoStyleLoxFur" };
                rugTips = materials.FirstOrDefault(m => m && m.shader &&
                    (m.name == "rug_fur_l2" || m.name.StartsWith("rug_fur_l2 (")));
                loxTips = rugTips ? new Material(rugTips) { name = "Nomad_CargoStyleLoxTips" } : null;

                // The hide backing tiles the rug texture 1.5 by 1.05.
                backing = OpaquePatch(vanilla, "Nomad_LoxHideBacking", new Vector2(1.5f,1.05f));

                // Prefer the wolf rug's fur; rug_fur is only the fallback.
                GameObject sleepingFur = ExpeditionGeometry.Find("rug_wolf");
                // The first material on the rug_wolf prefab that uses the Custom/Rug shader is
                // chosen.
                Material furSource = sleepingFur ? ExpeditionGeometry.Materials(sleepingFur).FirstOrDefault(m => m.shader.name == "Custom/Rug") : null;
                if (!furSource) furSource = materials.FirstOrDefault(m => m && m.shader && m.shader.name == "Custom/Rug" &&
                    m.name.IndexOf("wolf", StringComparison.OrdinalIgnoreCase) >= 0);
                if (!furSource) furSource = vanilla;
                bedFur = new Material(furSource) { name = "Nomad_NativeBedFur" };
                bedBacking = OpaquePatch(furSource, "Nomad_BedFurBacking", Vector2.one);

                NomadTexturePixels rugPixels = new NomadTexturePixels(vanilla.GetTexture("_MainTex"));
                // The cutoff never goes below 0.2, so a native _Cutoff of 0.1 becomes 0.2; without
                // that property 0.5 is used.
                float cutoff = vanilla.HasProperty("_Cutoff") ? Mathf.Max(.2f, vanilla.GetFloat("_Cutoff")) : .5f;
                foreach (NomadSurface surface in Surfaces)
                {
                    if (surface == null || !surface.Renderer) continue;
                    // Tip layers have nothing to show without a tips material, so their renderers
                    // are hidden.
                    if (surface.Kind.EndsWith("Tips", StringComparison.Ordinal) && !loxTips) { surface.Renderer.enabled = false; continue; }
                    if (surface.Kind.StartsWith("frontLox", StringComparison.Ordinal) || surface.Kind.StartsWith("rollLox", StringComparison.Ordinal))
                    {
                        MeshFilter filter = surface.Renderer.GetComponent<MeshFilter>();
                        // The hide mapping works on an instantiated copy, leaving the shared
                        // source mesh unchanged for other users.
                        Mesh map = UnityEngine.Object.Instantiate(filter.sharedMesh);
                        rugPixels.MapHide(map, surface.Kind.StartsWith("rollLox", StringComparison.Ordinal), cutoff);
                        filter.sharedMesh = map;
                    }
                    surface.Renderer.sharedMaterial = Get(surface.Kind);
                    // Snow surfaces receive their material but are left disabled here; the weather
                    // component is refreshed right after.
                    surface.Renderer.enabled = surface.Kind != "canopySnow";
                }
                applied = true; CancelInvoke();
                NomadWeather weather = GetComponent<NomadWeather>(); if (weather) weather.Refresh();
                HaldorWagonPlugin.Log.LogDebug("Nomad native materials ready: Core Wood, floor wood, rope, overlapping lox rug layers, bed fur=" +
                    furSource.name);
            }
            catch (Exception exception)
            {
                // Load failures share the attempt counter with the waiting path, log on the first
                // and fifteenth try, and stop polling after fifteen.
                if (++attempts == 1 || attempts == 15) HaldorWagonPlugin.Log.LogWarning("Nomad fur kept its opaque fallback: " + exception.Message);
                if (attempts >= 15) CancelInvoke();
            }
        }
        /// <summary>
        /// Makes an untextured, non-glossy material and throws if neither shader can be found,
        /// which TryApply's catch absorbs.
        /// </summary>
        private static Material PlainSurface(string name, Color color)
        {
            // Fall back to Standard if the native diffuse shader vanished.
            Shader shader = Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Standard");
            if (!shader) throw new InvalidOperationException("Opaque surface shader not available");
            Material m = new Material(shader) { name = name, color = color };
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0f);
            return m;
        }

        /// <summary>
        /// Draws a 128 by 128 grey wear texture with a warm tint. Kind 0 adds fine sharp stripes
        /// along U and darkens toward the top and bottom edges, while any other kind adds
        /// horizontal row banding and darkens an 8 percent border.
        /// </summary>
        private static Texture2D WearTexture(string name, int kind)
        {
            const int size=128; Texture2D t = new Texture2D(size,size,TextureFormat.RGB24,true,false)
            { name=name, wrapMode=TextureWrapMode.Mirror, filterMode=FilterMode.Bilinear, anisoLevel=2 };
            Color[] pixels = new Color[size*size];
            for (int y=0;y<size;y++) for (int x=0;x<size;x++)
            {
                float u=(x+.5f)/size, v=(y+.5f)/size;
                float grain=Mathf.PerlinNoise(x*.27f+7f,y*.27f+17f), soft=Mathf.PerlinNoise(x*.047f+2f,y*.055f+5f);
                // Edge is the distance to the nearest border in UV; at u = 0.02 the border term is
                // 0.11 times 0.75, about 0.08 darker.
                float edge=Mathf.Min(new[]{u,1f-u,v,1f-v});
                float value=kind==0
                    ? .74f+.17f*soft+.055f*grain-.11f*Mathf.Pow(Mathf.Abs(Mathf.Sin(u*19f+Mathf.Sin(v*8f)*.5f)),14f)-.12f*Mathf.Pow(Mathf.Abs(v-.5f)*2f,5f)
                    : .72f+.15f*soft+.08f*Mathf.Sin(y*2.1f)-.07f*Mathf.Clamp01(1f-edge/.08f);
                // Green and blue are scaled slightly below red, giving a warm paper or linen tone.
                pixels[y*size+x]=new Color(value,value*(.975f+.02f*soft),value*(.94f+.035f*soft));
            }
            t.SetPixels(pixels); t.Apply(true,true); return t;
        }

        /// <summary>
        /// Turns a possibly unreadable or shader-specific texture into a plain opaque diffuse
        /// material. The source's central half is blitted at 512 by 512 and read back into a
        /// mipmapped texture; a source without a main texture gets a plain brown surface instead.
        /// </summary>
        private static Material OpaquePatch(Material source, string name, Vector2 tiling)
        {
            Shader shader = Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Standard");
            if (!shader) throw new InvalidOperationException("Opaque hide shader not available");
            Texture texture = source.HasProperty("_MainTex") ? source.GetTexture("_MainTex") : null; if (!texture)
                return PlainSurface(name, new Color(.55f,.49f,.39f));
            RenderTexture previous = RenderTexture.active;
            RenderTexture flat = RenderTexture.GetTemporary(512,512,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.sRGB);
            Texture2D readable=null;
            try
            {
                // A scale of 0.5 with an offset of 0.25 samples UV 0.25 to 0.75, enlarging the
                // middle of the source texture.
                Graphics.Blit(texture, flat, new Vector2(.5f,.5f), new Vector2(.25f,.25f));
                RenderTexture.active=flat; readable=new Texture2D(512,512,TextureFormat.RGB24,true,false)
                { name=name+"_NativeTexture", wrapMode=TextureWrapMode.Mirror, filterMode=FilterMode.Trilinear,anisoLevel=4 };
                readable.ReadPixels(new Rect(0,0,512,512),0,0); readable.Apply(true,true);
                Material m=new Material(shader) { name=name, mainTexture=readable, color=Color.white, mainTextureScale=tiling };
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness",0f);
                return m;
            }
            catch { if (readable) UnityEngine.Object.Destroy(readable); throw; }
            finally { RenderTexture.active=previous; RenderTexture.ReleaseTemporary(flat); }
        }

    }
}
