// Stand-in for the game's networking: one local peer, ZDO data by stable hash, RPCs dispatched at once.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

public class ZNet : MonoBehaviour
{
    public const long LocalUID = 1L;
    public static ZNet instance;
    void Awake() => instance = this;
    public static long GetUID() => LocalUID;
    public bool IsServer() => true;
    public bool IsDedicated() => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
    public static bool IsSinglePlayer => true;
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
    public bool IsNone() => UserID == 0 && ID == 0;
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
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

public class ZDO
{
    static uint s_next;
    public ZDOID m_uid;
    long m_owner;
    int m_prefab;
    readonly Dictionary<int, object> m_values = new();

    public ZDO(long owner) { m_uid = new ZDOID(ZNet.GetUID(), ++s_next); m_owner = owner; }
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public bool HasOwner() => m_owner != 0;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int hash) => m_prefab = hash;

    public void Set(int hash, int v) => m_values[hash] = v;
    public void Set(int hash, float v) => m_values[hash] = v;
    public void Set(int hash, bool v) => m_values[hash] = v;
    public void Set(int hash, long v) => m_values[hash] = v;
    public void Set(int hash, string v) => m_values[hash] = v;
    public void Set(int hash, Vector3 v) => m_values[hash] = v;
    public void Set(int hash, Quaternion v) => m_values[hash] = v;
    public void Set(int hash, ZDOID v) => m_values[hash] = v;
    public void Set(int hash, byte[] v) => m_values[hash] = v;
    public void Set(string key, int v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, float v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, bool v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, long v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, string v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, Vector3 v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, Quaternion v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, ZDOID v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, byte[] v) => Set(key.GetStableHashCode(), v);

    T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out var v) && v is T t ? t : def;
    public int GetInt(int hash, int def = 0) => Get(hash, def);
    public float GetFloat(int hash, float def = 0f) => Get(hash, def);
    public bool GetBool(int hash, bool def = false) => Get(hash, def);
    public long GetLong(int hash, long def = 0L) => Get(hash, def);
    public string GetString(int hash, string def = "") => Get(hash, def);
    public Vector3 GetVec3(int hash, Vector3 def) => Get(hash, def);
    public Quaternion GetQuaternion(int hash, Quaternion def) => Get(hash, def);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);
    public byte[] GetByteArray(int hash, byte[] def = null) => Get(hash, def);
    public int GetInt(string key, int def = 0) => GetInt(key.GetStableHashCode(), def);
    public float GetFloat(string key, float def = 0f) => GetFloat(key.GetStableHashCode(), def);
    public bool GetBool(string key, bool def = false) => GetBool(key.GetStableHashCode(), def);
    public long GetLong(string key, long def = 0L) => GetLong(key.GetStableHashCode(), def);
    public string GetString(string key, string def = "") => GetString(key.GetStableHashCode(), def);
    public Vector3 GetVec3(string key, Vector3 def) => GetVec3(key.GetStableHashCode(), def);
    public Quaternion GetQuaternion(string key, Quaternion def) => GetQuaternion(key.GetStableHashCode(), def);
    public ZDOID GetZDOID(string key) => GetZDOID(key.GetStableHashCode());
    public byte[] GetByteArray(string key, byte[] def = null) => GetByteArray(key.GetStableHashCode(), def);
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public bool m_persistent = true;
    ZDO m_zdo;
    Dictionary<int, Action<long, object[]>> m_functions = new();

    void Awake()
    {
        m_functions = new();
        m_zdo = null;
        if (m_forceDisableInit) return;
        m_zdo = new ZDO(ZNet.GetUID());
        m_zdo.SetPrefab(Utils.GetPrefabName(gameObject).GetStableHashCode());
        ZNetScene.s_views[m_zdo.m_uid] = this;
    }

    void OnDestroy() => ResetZDO();

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZNet.GetUID()); }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public void ResetZDO()
    {
        if (m_zdo != null && ZNetScene.s_views.TryGetValue(m_zdo.m_uid, out var v) && v == (object)this) ZNetScene.s_views.Remove(m_zdo.m_uid);
        m_zdo = null;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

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

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out var p) && p != null) return p;
        foreach (var q in m_prefabs) if (q != null && q.name.GetStableHashCode() == hash) return q;
        return null;
    }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject FindInstance(ZDOID id) => id != ZDOID.None && s_views.TryGetValue(id, out var v) && v != null && v.IsValid() ? v.gameObject : null;
    public ZNetView FindInstance(ZDO zdo) => zdo != null && s_views.TryGetValue(zdo.m_uid, out var v) && v != null ? v : null;

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null) view.ResetZDO();
        UnityEngine.Object.Destroy(go);
    }
}
