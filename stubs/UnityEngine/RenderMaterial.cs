// Stand-in for UnityEngine: Shader (named property lists), Material and MaterialPropertyBlock property storage.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // Known shaders and the properties they declare; textures end in Tex/Map, colours in Color.
        static readonly Dictionary<string, string> Known = new()
        {
            ["Standard"] = "_Color _MainTex _Cutoff _Glossiness _GlossMapScale _Metallic _MetallicGlossMap _BumpScale _BumpMap _OcclusionMap _EmissionColor _EmissionMap",
            ["Legacy Shaders/Diffuse"] = "_Color _MainTex",
            ["Custom/Piece"] = "_Color _MainTex _Cutoff _Glossiness _Metallic _MetallicGlossMap _MetalTex _BumpMap _EmissionColor _EmissionMap _RippleDistance _ValueNoise _TriplanarLocalPos _AddSnow _SnowCover",
            ["Custom/Rug"] = "_Color _MainTex _Cutoff _Glossiness _BumpMap _AddSnow",
            ["Custom/StaticRock"] = "_Color _MainTex _Glossiness _BumpMap _AddSnow _SnowCover",
            ["Custom/Cloth"] = "_Color _MainTex _Cutoff _BumpMap _Glossiness _RippleDistance",
            ["Custom/Creature"] = "_Color _MainTex _Cutoff _Glossiness _Metallic _BumpMap _EmissionColor _EmissionMap _Style",
            ["Custom/Lit"] = "_Color _MainTex _Cutoff _Glossiness _Metallic _BumpMap _EmissionColor _EmissionMap",
            ["Custom/Snow"] = "_Color _MainTex _Glossiness _SnowLevel _SnowCover",
        };
        static readonly Dictionary<string, Shader> Loaded = new();
        internal string[] props = Array.Empty<string>();

        /// <summary>
        /// Only the names in the table above resolve here, and any other name gives null, whereas
        /// Unity finds any shader present in the project or build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null || !Known.TryGetValue(name, out string p)) return null;
            if (!Loaded.TryGetValue(name, out Shader s) || s == null) Loaded[name] = s = new Shader { name = name, props = p.Split(' ') };
            return s;
        }
        internal bool Declares(string p) => Array.IndexOf(props, p) >= 0;
        internal static float DefaultFloat(string p) => p switch { "_Glossiness" or "_Cutoff" => .5f, "_BumpScale" or "_GlossMapScale" or "_RippleDistance" or "_ValueNoise" => 1f, _ => 0f };
        internal static Color DefaultColor(string p) => p.StartsWith("_Emissi") ? Color.black : Color.white;
    }

    // Named property values shared by materials and property blocks.
    internal sealed class StubProps
    {
        internal readonly Dictionary<string, float> F = new();
        internal readonly Dictionary<string, Color> C = new();
        internal readonly Dictionary<string, Texture> T = new();
        internal readonly Dictionary<string, (Vector2 s, Vector2 o)> ST = new();
        internal bool Has(string p) => F.ContainsKey(p) || C.ContainsKey(p) || T.ContainsKey(p) || ST.ContainsKey(p);
        internal void Clear() { F.Clear(); C.Clear(); T.Clear(); ST.Clear(); }
        internal void CopyFrom(StubProps o)
        {
            Clear();
            foreach (var e in o.F) F[e.Key] = e.Value;
            foreach (var e in o.C) C[e.Key] = e.Value;
            foreach (var e in o.T) T[e.Key] = e.Value;
            foreach (var e in o.ST) ST[e.Key] = e.Value;
        }
    }

    public sealed class Material : Object
    {
        internal readonly StubProps props = new();
        readonly HashSet<string> keywords = new();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            props.CopyFrom(source.props); keywords.UnionWith(source.keywords);
        }
        protected internal override Object StubClone() => new Material(this);

        /// <summary>
        /// This stub also answers true for any name set through a setter, even one the shader does
        /// not declare; Unity checks only the shader's properties.
        /// </summary>
        public bool HasProperty(string name) => (shader != null && shader.Declares(name)) || props.Has(name);
        public void SetFloat(string name, float value) => props.F[name] = value;
        public float GetFloat(string name) => props.F.TryGetValue(name, out float v) ? v : shader != null && shader.Declares(name) ? Shader.DefaultFloat(name) : 0f;
        public void SetColor(string name, Color value) => props.C[name] = value;
        public Color GetColor(string name) => props.C.TryGetValue(name, out Color v) ? v : shader != null && shader.Declares(name) ? Shader.DefaultColor(name) : default;
        public void SetTexture(string name, Texture value) => props.T[name] = value;
        public Texture GetTexture(string name) => props.T.TryGetValue(name, out Texture t) ? t : null;
        (Vector2 s, Vector2 o) ST(string name) => props.ST.TryGetValue(name, out var v) ? v : (Vector2.one, Vector2.zero);
        public void SetTextureScale(string name, Vector2 value) => props.ST[name] = (value, ST(name).o);
        public Vector2 GetTextureScale(string name) => ST(name).s;
        public void SetTextureOffset(string name, Vector2 value) => props.ST[name] = (ST(name).s, value);
        public Vector2 GetTextureOffset(string name) => ST(name).o;

        /// <summary>
        /// Write-only in this stub, while Unity's color can also be read; GetColor("_Color") reads
        /// it here.
        /// </summary>
        public Color color { set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        /// <summary>
        /// Read-only in this stub, while Unity's mainTextureOffset can also be set;
        /// SetTextureOffset("_MainTex", value) sets it here.
        /// </summary>
        public Vector2 mainTextureOffset => GetTextureOffset("_MainTex");

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly StubProps props = new();
        public void Clear() => props.Clear();
        public void SetFloat(string name, float value) => props.F[name] = value;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetColor(string name, Color value) => props.C[name] = value;
        public Color GetColor(string name) => props.C.TryGetValue(name, out Color v) ? v : default;
    }
}
