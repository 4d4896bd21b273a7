// Stand-in for UnityEngine: Object, GameObject, Component, Behaviour, MonoBehaviour and the Transform hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine;

/// <summary>
/// Imitates Unity's object model. Each object gets a rising id and registers with Life. A destroyed
/// object compares equal to null. A GameObject keeps a component list with its Transform first.
/// Adding components, activation changes, Destroy and InvokeRepeating are all passed on to Life.
/// </summary>
public class Object
{
    static int s_NextId;
    internal int m_Id;
    internal string m_Name = "";
    internal bool m_Destroyed;
    public Object() { m_Id = ++s_NextId; Life.Live[m_Id] = this; }
    public string name
    {
        get => this is Component c ? c.m_GameObject?.m_Name : m_Name;
        set { if (this is not Component c) m_Name = value; else if (c.m_GameObject != null) c.m_GameObject.m_Name = value; }
    }
    // Copy used by Instantiate for non-GameObject objects; render types override it for deep copies.
    protected internal virtual Object StubClone()
    {
        var o = (Object)MemberwiseClone();
        o.m_Id = ++s_NextId; o.m_Destroyed = false; Life.Live[o.m_Id] = o; return o;
    }
    // Hooks for built-in types: after AddComponent or an Instantiate copy (before Awake), and when destroyed.
    internal virtual void StubOnCreated() { }
    internal virtual void StubOnDestroyed() { }

    public static implicit operator bool(Object o) => o is not null && !o.m_Destroyed;
    // A destroyed object compares equal to null.
    public static bool operator ==(Object a, Object b) => a is null ? b is null || b.m_Destroyed : b is null ? a.m_Destroyed : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object x ? this == x : o is null && m_Destroyed;
    public override int GetHashCode() => m_Id;
    public override string ToString() => $"{name} ({GetType().FullName})";

    public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, position, rotation);
    public static void Destroy(Object obj) { if (obj) Life.QueueDestroy(obj); }
    public static void DestroyImmediate(Object obj) => Life.DestroyNow(obj);
    /// <summary>
    /// This stub leaves the body empty and does nothing with the target, whereas Unity keeps the
    /// object and its hierarchy alive when a new scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> m_Components = new();
    internal bool m_ActiveSelf = true;
    public Transform transform { get; }
    /// <summary>
    /// This stub stores any int with no range check. Unity accepts only layers 0 to 31 and logs an
    /// error for any other value. The physics queries here build the layer mask as 1 shifted left
    /// by this value, so an out-of-range layer silently gives a different mask.
    /// </summary>
    public int layer { get; set; }
    public GameObject(string name = "New Game Object")
    {
        m_Name = name ?? "";
        transform = new Transform { m_GameObject = this };
        m_Components.Add(transform);
    }
    public bool activeSelf => m_ActiveSelf;
    public bool activeInHierarchy => !m_Destroyed && m_ActiveSelf && (transform.m_Parent == null || transform.m_Parent.m_GameObject.activeInHierarchy);
    public void SetActive(bool value)
    {
        if (m_ActiveSelf == value || m_Destroyed) return;
        bool was = activeInHierarchy; m_ActiveSelf = value;
        if (was != activeInHierarchy) Life.ActiveChanged(this, !was);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (m_Destroyed || type == typeof(Transform)) return null;
        var c = (Component)Activator.CreateInstance(type, true);
        c.m_GameObject = this; m_Components.Add(c);
        Life.Added(c);
        return c;
    }

    public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t) return t; return default; }
    public T[] GetComponents<T>() => m_Components.OfType<T>().ToArray();

    // Depth-first, self first; inactive objects are skipped unless asked for.
    static void Walk<T>(GameObject go, bool inc, bool parentActive, List<T> into, bool first)
    {
        bool active = parentActive && go.m_ActiveSelf;
        if (!inc && !active) return;
        foreach (var c in go.m_Components) if (c is T t) { into.Add(t); if (first) return; }
        foreach (var ch in go.transform.m_Children) { Walk(ch.m_GameObject, inc, active, into, first); if (first && into.Count > 0) return; }
    }
    List<T> InChildren<T>(bool inc, bool first)
    {
        var l = new List<T>();
        Walk(this, inc, transform.m_Parent == null || transform.m_Parent.m_GameObject.activeInHierarchy, l, first);
        return l;
    }
    public T GetComponentInChildren<T>(bool includeInactive = false) => InChildren<T>(includeInactive, true).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => InChildren<T>(includeInactive, false).ToArray();
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = transform; t != null; t = t.m_Parent)
            if (includeInactive || t.m_GameObject.activeInHierarchy)
                foreach (var c in t.m_GameObject.m_Components) if (c is T r) return r;
        return default;
    }
}

public class Component : Object
{
    internal GameObject m_GameObject;
    internal bool m_Awoken, m_EnableCalled, m_Started;
    public GameObject gameObject => m_GameObject;
    public Transform transform => m_GameObject?.transform;
    public T GetComponent<T>() => m_GameObject.GetComponent<T>();
    public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool m_Enabled = true;
    public bool enabled
    {
        get => m_Enabled;
        set { if (m_Enabled == value || m_Destroyed) return; m_Enabled = value; Life.EnabledChanged(this); }
    }
    public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    public void InvokeRepeating(string methodName, float time, float repeatRate) => Life.AddInvoke(this, methodName, time, repeatRate);
    public void CancelInvoke() => Life.Invokes.RemoveAll(i => i.Target == this);
}

public class Transform : Component, IEnumerable
{
    internal Vector3 m_LocalPosition, m_LocalScale = Vector3.one;
    internal Quaternion m_LocalRotation = Quaternion.identity;
    internal Transform m_Parent;
    internal readonly List<Transform> m_Children = new();
    internal Transform() { }

    public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
    public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value.normalized; }
    public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
    public Vector3 localEulerAngles => m_LocalRotation.eulerAngles;
    public Vector3 position
    {
        get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
        set => m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => m_Parent == null ? m_LocalRotation : (m_Parent.rotation * m_LocalRotation).normalized;
        set => m_LocalRotation = (m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value).normalized;
    }
    // Scale seen in world space along this transform's own axes (diagonal of R^-1 * world matrix).
    public Vector3 lossyScale
    {
        get
        {
            if (m_Parent == null) return m_LocalScale;
            var m = localToWorldMatrix; var inv = Quaternion.Inverse(rotation);
            return new Vector3((inv * (Vector3)m.GetColumn(0)).x, (inv * (Vector3)m.GetColumn(1)).y, (inv * (Vector3)m.GetColumn(2)).z);
        }
    }
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 forward => rotation * Vector3.forward;
    public Matrix4x4 localToWorldMatrix
    {
        get { var m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale); return m_Parent == null ? m : m_Parent.localToWorldMatrix * m; }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

    public Transform parent => m_Parent;
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p is not null && p.m_Destroyed) p = null;
        if (ReferenceEquals(p, m_Parent) || m_Destroyed) return;
        if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot make a transform a child of itself or its children."); return; }
        bool was = m_GameObject.activeInHierarchy;
        Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
        m_Parent?.m_Children.Remove(this);
        m_Parent = p; p?.m_Children.Add(this);
        if (worldPositionStays)
        {
            rotation = wr; position = wp;
            var ps = p == null ? Vector3.one : p.lossyScale;
            m_LocalScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
        }
        if (was != m_GameObject.activeInHierarchy) Life.ActiveChanged(m_GameObject, !was);
    }
    static float Div(float a, float b) => b == 0 ? 0 : a / b;
    public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
    public int childCount => m_Children.Count;
    public Transform GetChild(int index) => m_Children[index];
    public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_Parent) if (ReferenceEquals(t, p)) return true; return false; }
    public Transform Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/'))
            if (part.Length > 0 && (t = t.m_Children.FirstOrDefault(c => c.m_GameObject.m_Name == part)) == null) return null;
        return t;
    }
    public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
}
