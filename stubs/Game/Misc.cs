// Stand-in for the game's small services: ZoneSystem, soft asset references, Localization, MessageHud, Utils, interfaces.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using SoftReferenceableAssets;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).TrimEnd();
    }
    public static float DistanceXZ(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return Mathf.Sqrt(x * x + z * z); }
    public static Transform FindChild(Transform t, string name)
    {
        foreach (Transform c in t)
        {
            if (c.name == name) return c;
            var r = FindChild(c, name);
            if (r != null) return r;
        }
        return null;
    }
}

public class Localization
{
    public static Localization instance { get; } = new();
    readonly Dictionary<string, string> m_words = new() { ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Shift", ["msg_inuse"] = "In use", ["piece_container_open"] = "Open", ["piece_container_empty"] = "Empty" };
    static readonly Regex Token = new(@"\$([A-Za-z0-9_]+)");

    public void AddWord(string key, string text) => m_words[key] = text;

    // "$token" becomes its known word, else readable text after the token's group prefix.
    public string Localize(string text) => text == null ? null : Token.Replace(text, m =>
    {
        string key = m.Groups[1].Value;
        if (m_words.TryGetValue(key, out var w)) return w;
        int u = key.IndexOf('_');
        string rest = (u >= 0 && u < key.Length - 1 ? key.Substring(u + 1) : key).Replace('_', ' ');
        return rest.Length > 0 ? char.ToUpperInvariant(rest[0]) + rest.Substring(1) : rest;
    });
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<(MessageType type, string text)> m_messages = new();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        m_messages.Add((type, amount > 0 ? text + " x" + amount : text));
    }
    public string GetLastMessage() => m_messages.Count > 0 ? m_messages[^1].text : null;
}

public class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_name = "";
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    }

    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public float GetGroundHeight(Vector3 p) => GameHost.GroundHeight;
    public bool GetGroundHeight(Vector3 p, out float height) { height = GameHost.GroundHeight; return true; }
    public float GetSolidHeight(Vector3 p) => Mathf.Max(GameHost.GroundHeight, GameHost.WaterLevel);
    public bool GetSolidHeight(Vector3 p, out float height) { height = GetSolidHeight(p); return true; }
    public bool IsAreaReady(Vector3 p) => true;
}

namespace GUIFramework
{
    public class GuiInputField : MonoBehaviour { public string text = ""; }
}

namespace SoftReferenceableAssets
{
    public readonly record struct AssetID(int Value)
    {
        public bool IsValid => Value != 0;
    }

    // Assets behind soft references exist only while loaded: the first Load builds the asset,
    // the last Release destroys it.
    public static class Runtime
    {
        sealed class Entry { public string Name; public Func<UnityEngine.Object> Factory; public UnityEngine.Object Asset; public int Refs; }
        static readonly List<Entry> s_entries = new();

        public static AssetID Register(string name, Func<UnityEngine.Object> factory)
        {
            s_entries.Add(new Entry { Name = name, Factory = factory });
            return new AssetID(s_entries.Count);
        }
        public static void Clear() => s_entries.Clear();
        static Entry At(AssetID id) => id.Value > 0 && id.Value <= s_entries.Count ? s_entries[id.Value - 1] : null;
        public static string GetName(AssetID id) => At(id)?.Name;
        public static int GetRefCount(AssetID id) => At(id)?.Refs ?? 0;
        public static UnityEngine.Object GetAsset(AssetID id) { var e = At(id); return e != null && e.Refs > 0 ? e.Asset : null; }
        public static void Load(AssetID id)
        {
            var e = At(id) ?? throw new InvalidOperationException("Unknown asset " + id);
            if (e.Refs++ == 0 || e.Asset == null) e.Asset = e.Factory();
        }
        public static void Release(AssetID id)
        {
            var e = At(id);
            if (e == null || e.Refs == 0) return;
            if (--e.Refs == 0 && e.Asset != null) { UnityEngine.Object.Destroy(e.Asset); e.Asset = null; }
        }
    }

    [Serializable]
    public class SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        public SoftReference() { }
        public SoftReference(AssetID id) { m_assetID = id; }
        public bool IsValid => m_assetID.IsValid;
        public bool IsLoaded => Runtime.GetRefCount(m_assetID) > 0;
        public string Name => Runtime.GetName(m_assetID);
        public T Asset => Runtime.GetAsset(m_assetID) as T;
        public void Load() => Runtime.Load(m_assetID);
        public void Release() => Runtime.Release(m_assetID);
        public override string ToString() => Name ?? "none";
    }
}
