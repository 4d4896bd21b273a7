// Stand-in for UnityEngine: Physics queries (rays, overlap boxes, layer masks), ignore bookkeeping, the step that moves bodies and sends trigger messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore }

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; internal set; }
}

public static class Physics
{
    public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
    static Physics() => StubEngine.Resetting += () => { ignored.Clear(); touching.Clear(); };
    public static Vector3 gravity => new(0f, -9.81f, 0f);
    public static void SyncTransforms() { }

    // Ignored collider pairs (both orders) and trigger pairs touching at the last step.
    private static readonly HashSet<(Collider, Collider)> ignored = new();
    private static HashSet<(Collider, Collider)> touching = new();

    public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
    {
        if (a == null || b == null) return;
        if (ignore) { ignored.Add((a, b)); ignored.Add((b, a)); } else { ignored.Remove((a, b)); ignored.Remove((b, a)); }
    }
    public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains((a, b));
    internal static void Forget(Collider c)
    {
        ignored.RemoveWhere(p => ReferenceEquals(p.Item1, c) || ReferenceEquals(p.Item2, c));
        touching.RemoveWhere(p => ReferenceEquals(p.Item1, c) || ReferenceEquals(p.Item2, c));
    }

    private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
    {
        bool triggers = q != QueryTriggerInteraction.Ignore;
        return Collider.All.Where(c => c != null && c.Live && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)).ToList();
    }

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
    {
        var list = new List<RaycastHit>(); var d = direction.normalized;
        if (direction.sqrMagnitude < 1e-12f) return list.ToArray();
        foreach (var c in Candidates(layerMask, q))
            if (c.Hit(origin, d, out float t, out var n) && t <= maxDistance) list.Add(new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c });
        return list.ToArray();
    }

    // Colliders whose real shape touches a query shape given by its closest-point function and world bounds.
    private static Collider[] Overlap(Func<Vector3, Vector3> shape, Bounds box, int mask, QueryTriggerInteraction q) =>
        Candidates(mask, q).Where(c => Geo.Overlap(box, c.bounds) && Geo.Touch(shape, c.Closest, c.bounds.center)).ToArray();
    private static Vector3 OnBox(Vector3 p, Vector3 center, Vector3 half, Quaternion rot)
    {
        var l = Quaternion.Inverse(rot) * (p - center); var c = Geo.Clamp(l, -half, half);
        return c == l ? p : center + rot * c;
    }
    public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
    {
        if (orientation.x == 0 && orientation.y == 0 && orientation.z == 0 && orientation.w == 0) orientation = Quaternion.identity;
        var half = Geo.Abs(halfExtents); var r = orientation;
        return Overlap(p => OnBox(p, center, half, r), Geo.Box(Matrix4x4.TRS(center, r, Vector3.one), Vector3.zero, half), layerMask, q);
    }

    // One physics step: bodies move by their velocities, then trigger pairs get enter/stay/exit messages.
    public static void StubSimulate(float dt)
    {
        foreach (var b in Rigidbody.All.ToArray()) if (b != null) b.Step(dt);
        var live = Collider.All.Where(c => c != null && c.Live).ToArray();
        var box = live.Select(c => c.World()).ToArray(); var body = live.Select(c => c.attachedRigidbody).ToArray();
        var now = new HashSet<(Collider, Collider)>();
        for (int i = 0; i < live.Length; i++)
        {
            var t = live[i]; if (!t.isTrigger) continue;
            for (int j = 0; j < live.Length; j++)
            {
                var o = live[j];
                if (i == j || body[i] == body[j] || !Geo.Overlap(box[i], box[j]) || now.Contains((o, t)) || ignored.Contains((t, o))) continue;
                if (Geo.Touch(t.Closest, o.Closest, box[j].center)) now.Add((t, o));
            }
        }
        var before = touching; touching = now;
        foreach (var p in now) Notify(before.Contains(p) || before.Contains((p.Item2, p.Item1)) ? "OnTriggerStay" : "OnTriggerEnter", p.Item1, p.Item2);
        // Like the engine, a pair that ends because one side was disabled or destroyed sends no exit.
        foreach (var p in before)
            if (!now.Contains(p) && !now.Contains((p.Item2, p.Item1)) && p.Item1 != null && p.Item2 != null && p.Item1.Live && p.Item2.Live) Notify("OnTriggerExit", p.Item1, p.Item2);
    }
    // Both sides hear of it: each collider's object, and its body's object when that is another one.
    private static void Notify(string message, Collider a, Collider b)
    {
        foreach (var (self, other) in new[] { (a, b), (b, a) })
        {
            if (self == null || other == null) continue;
            var go = self.gameObject; StubMessages.Send(go, message, other);
            var body = self.attachedRigidbody;
            if (body != null && body.gameObject != go) StubMessages.Send(body.gameObject, message, other);
        }
    }

    // An engine act: the joint breaks, its object hears OnJointBreak(force), then the joint is gone.
    public static void StubBreakJoint(Joint joint, float force)
    {
        if (joint == null) return;
        StubMessages.Send(joint.gameObject, "OnJointBreak", force);
        if (joint != null) Object.DestroyImmediate(joint);
    }
}
