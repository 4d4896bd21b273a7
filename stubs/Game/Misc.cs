// Stand-in for the game's small services: ZoneSystem, soft asset references, Localization, MessageHud, Utils, interfaces.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using SoftReferenceableAssets;

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).TrimEnd();
    }
}

public class Localization
{
    /// <summary>
    /// Only the five built-in words translate and any other token becomes readable text, unlike the
    /// game's Localization, which loads a full table for each language.
    /// </summary>
    public static Localization instance { get; } = new();
    readonly Dictionary<string, string> m_words = new() { ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Shift", ["msg_inuse"] = "In use", ["piece_container_open"] = "Open", ["piece_container_empty"] = "Empty" };
    static readonly Regex Token = new(@"\$([A-Za-z0-9_]+)");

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

public static class MessageHud
{
    public enum MessageType { Center = 2 }
}

public class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneLocation
    {
        public string m_name = "";
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
    }

    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}

namespace GUIFramework
{
    // The plug-in's files import this namespace.
    public class GuiInputField : MonoBehaviour { }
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
        sealed class Entry { public Func<UnityEngine.Object> Factory; public UnityEngine.Object Asset; public int Refs; }
        static readonly List<Entry> s_entries = new();

        public static AssetID Register(Func<UnityEngine.Object> factory)
        {
            s_entries.Add(new Entry { Factory = factory });
            return new AssetID(s_entries.Count);
        }
        public static void Clear() => s_entries.Clear();
        static Entry At(AssetID id) => id.Value > 0 && id.Value <= s_entries.Count ? s_entries[id.Value - 1] : null;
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
        public SoftReference(AssetID id) { m_assetID = id; }
        public bool IsValid => m_assetID.IsValid;
        public bool IsLoaded => Runtime.GetRefCount(m_assetID) > 0;
        public T Asset => Runtime.GetAsset(m_assetID) as T;
        public void Load() => Runtime.Load(m_assetID);
        public void Release() => Runtime.Release(m_assetID);
    }
}
