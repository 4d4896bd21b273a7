// Stand-in for the game's networking: one local peer, ZDO data by stable hash, RPCs dispatched at once.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZNet
{
    /// <summary>
    /// Fixed at 1, so every ZDO's owner and every RPC's sender is the same peer, while in the game
    /// each session has its own ID.
    /// </summary>
    public static long GetUID() => 1L;
}

public static class StringExtensionMethods
{
    // FNV-1a over UTF-16 code units: stable across runs and processes.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str ?? "") { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public readonly long UserID;
    public readonly uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_attachJointHash = "attachJoint".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
}

public class ZDO
{
    static uint s_next;
    public ZDOID m_uid;
    long m_owner;
    readonly Dictionary<int, object> m_values = new();

    public ZDO(long owner) { m_uid = new ZDOID(ZNet.GetUID(), ++s_next); m_owner = owner; }
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void Set(int hash, float v) => m_values[hash] = v;
    public void Set(int hash, bool v) => m_values[hash] = v;
    public void Set(int hash, string v) => m_values[hash] = v;
    public void Set(int hash, ZDOID v) => m_values[hash] = v;
    public void Set(string key, string v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, ZDOID v) => Set(key.GetStableHashCode(), v);

    T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out var v) && v is T t ? t : def;
    public float GetFloat(int hash, float def = 0f) => Get(hash, def);
    public bool GetBool(int hash, bool def = false) => Get(hash, def);
    public string GetString(int hash, string def = "") => Get(hash, def);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);
    public string GetString(string key, string def = "") => GetString(key.GetStableHashCode(), def);
    public ZDOID GetZDOID(string key) => GetZDOID(key.GetStableHashCode());
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    ZDO m_zdo;
    Dictionary<int, Action<long, object[]>> m_functions = new();

    void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = new ZDO(ZNet.GetUID());
        ZNetScene.s_views[m_zdo.m_uid] = this;
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.s_views.TryGetValue(m_zdo.m_uid, out var v) && v == (object)this) ZNetScene.s_views.Remove(m_zdo.m_uid);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1]);

    // One peer: the call reaches this view's handler at once, sent by the local peer.
    public void InvokeRPC(string method, params object[] args) => InvokeRPC(Everybody, method, args);
    public void InvokeRPC(long target, string method, params object[] args)
    {
        if (m_zdo == null) { Debug.LogWarning("RPC " + method + " on invalid view " + name); return; }
        if (target != Everybody && target != ZNet.GetUID()) return; // another peer's process, not ours
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var f)) f(ZNet.GetUID(), args);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal static readonly Dictionary<ZDOID, ZNetView> s_views = new();
    public List<GameObject> m_prefabs = new();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var p) && p != null ? p : null;

    public GameObject FindInstance(ZDOID id) => id != ZDOID.None && s_views.TryGetValue(id, out var v) && v != null && v.IsValid() ? v.gameObject : null;
}
