// Stand-in for UnityEngine's player loop: component lifecycle, frame stepping, Invoke timers, messages and Instantiate copying.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
namespace UnityEngine;

// Host API: drives frames in place of the engine.
public static class StubEngine
{
    public static readonly List<Exception> Exceptions = new(); // every exception logged (lifecycle calls catch and log like the engine)
    public static event Action Resetting;

    /// <summary>
    /// One Step is one frame with exactly one FixedUpdate pass and one physics step, whereas Unity
    /// runs FixedUpdate zero or more times per frame depending on the elapsed time.
    /// </summary>
    public static void Step()
    {
        Time.Advance();
        Life.FlushDestroys();
        Life.RunStarts();
        Life.Phase(m => m.FixedUpdate);
        try { Physics.StubSimulate(Time.fixedDeltaTime); } catch (Exception e) { Debug.LogException(e); }
        Life.RunStarts();
        Life.Phase(m => m.Update);
        Life.RunInvokes();
        Life.RunStarts();
        Life.Phase(m => m.LateUpdate);
        Life.FlushDestroys();
    }
    public static void Run(float seconds)
    {
        for (int i = Math.Max(1, (int)MathF.Round(seconds / Time.fixedDeltaTime)); i > 0; i--) Step();
    }
    public static void Reset()
    {
        foreach (var go in Life.All<GameObject>().Where(g => g.transform.m_Parent == null).ToList()) Life.DestroyNow(go);
        foreach (var o in Life.Live.Values.ToList()) Life.DestroyNow(o);
        Life.Live.Clear(); Life.Behaviours.Clear(); Life.Invokes.Clear(); Life.Pending.Clear(); Life.Sorted = null;
        Time.Reset(); Exceptions.Clear();
        Resetting?.Invoke();
    }
}

internal static class StubMessages
{
    // Calls the named instance method (any visibility, matching argument count) on each enabled MonoBehaviour of go.
    internal static void Send(GameObject go, string method, params object[] args)
    {
        if (!go) return;
        // A method that no component has is skipped without a message, whereas Unity's SendMessage
        // with its default RequireReceiver option logs an error.
        foreach (var c in go.m_Components.ToArray())
            if (c is MonoBehaviour b && !b.m_Destroyed && b.m_Enabled) Life.Call(b, Life.Find(b.GetType(), method, args.Length), args);
    }
}

internal sealed class LifeMethods { internal MethodInfo Awake, OnEnable, OnDisable, Start, Update, FixedUpdate, LateUpdate, OnDestroy; internal int Order; }
internal sealed class Invocation { internal MonoBehaviour Target; internal string Method; internal double Due; internal float Rate; }

internal static class Life
{
    internal static readonly SortedDictionary<int, Object> Live = new();
    internal static readonly List<MonoBehaviour> Behaviours = new();
    internal static MonoBehaviour[] Sorted;
    internal static readonly List<Invocation> Invokes = new();
    internal static readonly List<Object> Pending = new();
    static readonly Dictionary<Type, LifeMethods> s_Methods = new();
    static readonly Dictionary<(Type, string, int), MethodInfo> s_Named = new();

    internal static IEnumerable<T> All<T>() => Live.Values.OfType<T>();

    internal static MethodInfo Find(Type t, string name, int argc)
    {
        if (s_Named.TryGetValue((t, name, argc), out var m)) return m;
        for (var k = t; k != null && k != typeof(MonoBehaviour) && m == null; k = k.BaseType)
            m = k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argc && !x.IsGenericMethodDefinition);
        return s_Named[(t, name, argc)] = m;
    }
    internal static LifeMethods M(Type t)
    {
        if (s_Methods.TryGetValue(t, out var lm)) return lm;
        return s_Methods[t] = new LifeMethods
        {
            Awake = Find(t, "Awake", 0), OnEnable = Find(t, "OnEnable", 0), OnDisable = Find(t, "OnDisable", 0), Start = Find(t, "Start", 0),
            Update = Find(t, "Update", 0), FixedUpdate = Find(t, "FixedUpdate", 0), LateUpdate = Find(t, "LateUpdate", 0), OnDestroy = Find(t, "OnDestroy", 0),
            Order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0
        };
    }
    // Like the engine: an exception in a callback is logged and the loop goes on.
    internal static void Call(object target, MethodInfo m, object[] args = null)
    {
        if (m == null) return;
        try { m.Invoke(target, args); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        catch (Exception e) { Debug.LogException(e); }
    }

    internal static void Added(Component c)
    {
        if (c is MonoBehaviour b) { Behaviours.Add(b); Sorted = null; }
        try { c.StubOnCreated(); } catch (Exception e) { Debug.LogException(e); }
        if (c.m_GameObject.activeInHierarchy) AwakeEnable(c);
    }
    internal static void AwakeEnable(Component c)
    {
        if (c.m_Destroyed) return;
        if (c is not MonoBehaviour b) { c.m_Awoken = true; return; }
        if (!b.m_Awoken) { b.m_Awoken = true; Call(b, M(b.GetType()).Awake); }
        if (!b.m_Destroyed && b.m_Enabled && !b.m_EnableCalled && b.m_GameObject.activeInHierarchy) { b.m_EnableCalled = true; Call(b, M(b.GetType()).OnEnable); }
    }
    static void Disable(Component c)
    {
        if (c is MonoBehaviour b && b.m_EnableCalled) { b.m_EnableCalled = false; Call(b, M(b.GetType()).OnDisable); }
    }
    internal static void EnabledChanged(Behaviour b)
    {
        if (b is not MonoBehaviour || !b.m_Awoken || !b.m_GameObject.activeInHierarchy) return;
        if (b.m_Enabled) AwakeEnable(b); else Disable(b);
    }
    internal static void ActiveChanged(GameObject go, bool nowActive)
    {
        if (nowActive) Activate(go); else Deactivate(go, true);
    }
    static void Activate(GameObject go)
    {
        if (!go.activeInHierarchy) return;
        foreach (var c in go.m_Components.ToArray()) AwakeEnable(c);
        foreach (var ch in go.transform.m_Children.ToArray()) Activate(ch.m_GameObject);
    }
    static void Deactivate(GameObject go, bool top)
    {
        if (!top && !go.m_ActiveSelf) return;
        foreach (var c in go.m_Components.ToArray()) Disable(c);
        foreach (var ch in go.transform.m_Children.ToArray()) Deactivate(ch.m_GameObject, false);
    }

    // Object.Destroy is carried out at the end of the frame (or at the start of the next Step if called between frames).
    internal static void QueueDestroy(Object o)
    {
        if (!Pending.Any(p => ReferenceEquals(p, o))) Pending.Add(o);
    }
    internal static void FlushDestroys()
    {
        while (Pending.Count > 0) { var o = Pending[0]; Pending.RemoveAt(0); DestroyNow(o); }
    }
    internal static void DestroyNow(Object o)
    {
        if (o is null || o.m_Destroyed) return;
        if (o is GameObject go)
        {
            if (go.activeInHierarchy) Deactivate(go, true);
            DestroyTree(go);
            go.transform.m_Parent?.m_Children.Remove(go.transform);
        }
        else if (o is Transform) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
        else if (o is Component c) { Disable(c); Finish(c); c.m_GameObject?.m_Components.Remove(c); }
        else Finish(o);
    }
    static void DestroyTree(GameObject go)
    {
        foreach (var c in go.m_Components.ToArray()) if (c is not Transform) Finish(c);
        foreach (var ch in go.transform.m_Children.ToArray()) DestroyTree(ch.m_GameObject);
        Finish(go.transform); Finish(go);
    }
    static void Finish(Object o)
    {
        if (o.m_Destroyed) return;
        if (o is MonoBehaviour b)
        {
            if (b.m_Awoken) Call(b, M(b.GetType()).OnDestroy);
            Behaviours.Remove(b); Sorted = null; Invokes.RemoveAll(i => i.Target == b);
        }
        o.m_Destroyed = true; Live.Remove(o.m_Id);
        try { o.StubOnDestroyed(); } catch (Exception e) { Debug.LogException(e); }
    }

    // Behaviours in DefaultExecutionOrder order, then creation order.
    static MonoBehaviour[] Snapshot() => Sorted ??= Behaviours.OrderBy(b => M(b.GetType()).Order).ThenBy(b => b.m_Id).ToArray();
    internal static void RunStarts()
    {
        foreach (var b in Snapshot())
            if (!b.m_Started && b.m_EnableCalled && !b.m_Destroyed) { b.m_Started = true; Call(b, M(b.GetType()).Start); }
    }
    internal static void Phase(Func<LifeMethods, MethodInfo> pick)
    {
        foreach (var b in Snapshot())
            if (!b.m_Destroyed && b.m_Started && b.m_EnableCalled) Call(b, pick(M(b.GetType())));
    }

    internal static void AddInvoke(MonoBehaviour b, string method, float time, float rate)
    {
        if (!b.m_Destroyed) Invokes.Add(new Invocation { Target = b, Method = method, Due = Time.s_Time + Math.Max(0, time), Rate = rate });
    }
    // Due callbacks run while the object is active (a disabled behaviour still gets them); one call per entry per frame.
    internal static void RunInvokes()
    {
        foreach (var inv in Invokes.Where(i => i.Due <= Time.s_Time + 1e-5).OrderBy(i => i.Due).ToList())
        {
            var b = inv.Target;
            if (!Invokes.Contains(inv) || !b.m_GameObject.activeInHierarchy) continue;
            inv.Due += inv.Rate;
            var m = Find(b.GetType(), inv.Method, 0);
            if (m == null) Debug.LogError($"Trying to Invoke method: {b.GetType().Name}.{inv.Method} couldn't be called.");
            Call(b, m);
        }
    }
}

// Object.Instantiate: deep copy of a GameObject tree with its components' fields, references into the tree re-pointed to the copies.
internal static class Cloner
{
    static readonly Assembly s_Engine = typeof(Object).Assembly;
    static readonly Dictionary<(Type, bool), FieldInfo[]> s_Fields = new();
    static readonly HashSet<Type> s_Bases = new() { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(object), typeof(ValueType) };

    internal static Object Instantiate(Object original, Transform parent, Vector3? pos, Quaternion? rot)
    {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original is not GameObject && original is not Component)
        {
            var copy = original.StubClone(); copy.name = original.name + "(Clone)"; return copy;
        }
        var srcGo = original is Component oc ? oc.m_GameObject : (GameObject)original;
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        var pairs = new List<(Component src, Component dst)>();
        var root = CopyTree(srcGo, map, pairs);
        root.m_Name = srcGo.m_Name + "(Clone)";
        Transform st = srcGo.transform, rt = root.transform;
        if (parent is not null && parent.m_Destroyed) parent = null;
        rt.m_Parent = parent; parent?.m_Children.Add(rt);
        if (pos.HasValue) { rt.rotation = rot.Value; rt.position = pos.Value; }
        else if (parent == null) { rt.rotation = st.rotation; rt.position = st.position; }
        foreach (var (s, d) in pairs)
        {
            // Scripts keep their public and [SerializeField] fields; built-in components copy all their state.
            CopyFields(s, d, map, s.GetType().Assembly == s_Engine, 0);
            if (d is Behaviour db) db.m_Enabled = ((Behaviour)s).m_Enabled;
            if (d is MonoBehaviour mb) { Life.Behaviours.Add(mb); Life.Sorted = null; }
        }
        foreach (var (_, d) in pairs) try { d.StubOnCreated(); } catch (Exception e) { Debug.LogException(e); }
        if (root.activeInHierarchy) Life.ActiveChanged(root, true);
        return original is Component ? map[original] : root;
    }

    static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
    {
        var dst = new GameObject(src.m_Name) { layer = src.layer, m_ActiveSelf = src.m_ActiveSelf };
        map[src] = dst;
        Transform st = src.transform, dt = dst.transform;
        dt.m_LocalPosition = st.m_LocalPosition; dt.m_LocalRotation = st.m_LocalRotation; dt.m_LocalScale = st.m_LocalScale;
        map[st] = dt;
        foreach (var c in src.m_Components)
            if (c is not Transform)
            {
                var d = (Component)Activator.CreateInstance(c.GetType(), true);
                d.m_GameObject = dst; dst.m_Components.Add(d); pairs.Add((c, d)); map[c] = d;
            }
        foreach (var ch in st.m_Children)
        {
            var cg = CopyTree(ch.m_GameObject, map, pairs);
            cg.transform.m_Parent = dt; dt.m_Children.Add(cg.transform);
        }
        return dst;
    }

    static FieldInfo[] Fields(Type type, bool all)
    {
        if (s_Fields.TryGetValue((type, all), out var f)) return f;
        var list = new List<FieldInfo>();
        for (var t = type; t != null && !s_Bases.Contains(t); t = t.BaseType)
            foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (Copyable(fi.FieldType, all) && (all || (fi.IsPublic || fi.IsDefined(typeof(SerializeField), true)) && !fi.IsInitOnly && !fi.IsDefined(typeof(NonSerializedAttribute), false)))
                    list.Add(fi);
        return s_Fields[(type, all)] = list.ToArray();
    }
    // What the serializer carries: primitives, enums, strings, object references, engine structs,
    // [Serializable] user types, and one-dimensional arrays / List<T> of those. Anything else keeps the copy's own initial value.
    static bool Copyable(Type t, bool builtIn)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
        if (t.IsArray) return t.GetArrayRank() == 1 && Copyable(t.GetElementType(), builtIn);
        // A list or array whose elements are themselves lists or arrays passes this check and gets
        // copied, while Unity's serializer skips such nested collections.
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Copyable(t.GetGenericArguments()[0], builtIn);
        if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsPointer) return false;
        if (t.IsValueType && (builtIn || t.Assembly == s_Engine)) return true;
        return t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly;
    }
    static void CopyFields(object src, object dst, Dictionary<Object, Object> map, bool all, int depth)
    {
        foreach (var f in Fields(src.GetType(), all)) f.SetValue(dst, Remap(f.GetValue(src), map, depth));
    }
    static object Remap(object v, Dictionary<Object, Object> map, int depth)
    {
        switch (v)
        {
            // A null reference stays null in the copy, whereas Unity's serializer gives a field of
            // a [Serializable] class a new default instance instead.
            case null or string: return v;
            case Object o: return map.TryGetValue(o, out var n) ? n : o;
            case Array a:
                var r = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(Remap(a.GetValue(i), map, depth), i);
                return r;
            case IList l when v.GetType().IsGenericType:
                var nl = (IList)Activator.CreateInstance(v.GetType(), l.Count);
                foreach (var e in l) nl.Add(Remap(e, map, depth));
                return nl;
        }
        var t = v.GetType();
        if (t.IsPrimitive || t.IsEnum || t.Assembly == s_Engine || t.Assembly == typeof(object).Assembly || !t.IsDefined(typeof(SerializableAttribute), false)) return v;
        // A [Serializable] plain class or struct is copied by value, like the engine's serializer (depth-limited).
        if (depth >= 10) return t.IsValueType ? Activator.CreateInstance(t) : null;
        object copy = t.IsValueType ? Activator.CreateInstance(t)
            : t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null ? Activator.CreateInstance(t, true)
            : RuntimeHelpers.GetUninitializedObject(t);
        CopyFields(v, copy, map, false, depth + 1);
        return copy;
    }
}
