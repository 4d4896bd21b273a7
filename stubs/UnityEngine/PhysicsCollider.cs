// Stand-in for UnityEngine: colliders (box, sphere, capsule, mesh) with world bounds, closest points and ray hits through the transform.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Collider : Component
{
    internal static readonly List<Collider> All = new();
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }

    internal override void StubOnCreated() { base.StubOnCreated(); if (!All.Contains(this)) All.Add(this); }
    internal override void StubOnDestroyed() { base.StubOnDestroyed(); All.Remove(this); Physics.Forget(this); }

    internal bool Live => enabled && gameObject.activeInHierarchy;
    public Rigidbody attachedRigidbody
    {
        get { for (var t = transform; t != null; t = t.parent) { var b = t.GetComponent<Rigidbody>(); if (b != null) return b; } return null; }
    }
    public Bounds bounds => Live ? World() : new Bounds(transform.position, Vector3.zero);
    /// <summary>
    /// For a non-convex MeshCollider this stub returns the nearest point on its triangles, while
    /// Unity supports ClosestPoint only on box, sphere, capsule and convex mesh colliders.
    /// </summary>
    public Vector3 ClosestPoint(Vector3 p) => Closest(p);
    internal virtual Bounds World() => new Bounds(transform.position, Vector3.zero);
    internal virtual Vector3 Closest(Vector3 p) => transform.position;
    // Entry distance along a unit direction; no hit when the origin is inside (as the engine does).
    internal virtual bool Hit(Vector3 o, Vector3 d, out float t, out Vector3 n) { t = 0; n = default; return false; }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override Bounds World() => Geo.Box(transform.localToWorldMatrix, center, Geo.Abs(size) * .5f);
    internal override Vector3 Closest(Vector3 p) => Geo.OnBox(transform, p, center, Geo.Abs(size) * .5f);
    internal override bool Hit(Vector3 o, Vector3 d, out float t, out Vector3 n) => Geo.RayBox(transform, o, d, center, Geo.Abs(size) * .5f, out t, out n);
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = .5f;
    internal Vector3 C => transform.TransformPoint(center);
    internal float R { get { var s = Geo.Abs(transform.lossyScale); return Mathf.Abs(radius) * Mathf.Max(s.x, Mathf.Max(s.y, s.z)); } }
    internal override Bounds World() => new Bounds(C, Vector3.one * 2f * R);
    internal override Vector3 Closest(Vector3 p) => Geo.OnSphere(p, C, R);
    internal override bool Hit(Vector3 o, Vector3 d, out float t, out Vector3 n) => Geo.RaySphere(o, d, C, R, out t, out n);
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = .5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
    // World segment ends and radius: the axis takes its own scale, the radius the larger of the other two.
    internal void Segment(out Vector3 a, out Vector3 b, out float r)
    {
        var s = Geo.Abs(transform.lossyScale); int d = Mathf.Clamp(direction, 0, 2);
        r = Mathf.Abs(radius) * Mathf.Max(s[(d + 1) % 3], s[(d + 2) % 3]);
        float half = Mathf.Max(Mathf.Abs(height) * s[d] * .5f - r, 0f);
        var axis = transform.rotation * new Vector3(d == 0 ? 1 : 0, d == 1 ? 1 : 0, d == 2 ? 1 : 0);
        var c = transform.TransformPoint(center); a = c - axis * half; b = c + axis * half;
    }
    internal override Bounds World()
    {
        Segment(out var a, out var b, out float r);
        var e = Vector3.one * r; return Geo.MinMax(Vector3.Min(a, b) - e, Vector3.Max(a, b) + e);
    }
    internal override Vector3 Closest(Vector3 p) { Segment(out var a, out var b, out float r); return Geo.OnSphere(p, Geo.OnSegment(p, a, b), r); }
    internal override bool Hit(Vector3 o, Vector3 d, out float t, out Vector3 n) { Segment(out var a, out var b, out float r); return Geo.RayCapsule(o, d, a, b, r, out t, out n); }
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    /// <summary>
    /// With convex set, Unity collides with a convex hull it builds from the mesh, but this stub
    /// keeps the mesh's own triangles, so only a mesh that is already convex behaves as in Unity.
    /// </summary>
    public bool convex { get; set; }
    // World-space vertices and triangle indices of the shared mesh.
    private bool Tris(out Vector3[] v, out int[] tri)
    {
        v = null; tri = null; var mesh = sharedMesh;
        if (mesh == null) return false;
        var m = transform.localToWorldMatrix; v = mesh.vertices; tri = mesh.triangles;
        for (int i = 0; i < v.Length; i++) v[i] = m.MultiplyPoint3x4(v[i]);
        return tri.Length >= 3;
    }
    internal override Bounds World()
    {
        var mesh = sharedMesh; if (mesh == null) return base.World();
        var b = mesh.bounds; return Geo.Box(transform.localToWorldMatrix, b.center, b.extents);
    }
    // A convex collider is solid: a point on the inner side of every face (winding-independent) is inside.
    private static bool Inside(Vector3 p, Vector3[] v, int[] tri)
    {
        var mid = Vector3.zero; foreach (var x in v) mid += x; mid /= Mathf.Max(v.Length, 1);
        for (int i = 0; i + 2 < tri.Length; i += 3)
        {
            Vector3 a = v[tri[i]], nrm = Vector3.Cross(v[tri[i + 1]] - a, v[tri[i + 2]] - a);
            float inner = Vector3.Dot(mid - a, nrm), side = Vector3.Dot(p - a, nrm);
            if (Mathf.Abs(inner) > 1e-12f && side * Mathf.Sign(inner) < -1e-5f * nrm.magnitude) return false;
        }
        return true;
    }
    // A mesh without CPU-readable data acts as its bounds box.
    private bool Boxed => sharedMesh != null && !sharedMesh.isReadable;
    internal override Vector3 Closest(Vector3 p)
    {
        if (Boxed) return Geo.OnBox(transform, p, sharedMesh.bounds.center, sharedMesh.bounds.extents);
        if (!Tris(out var v, out var tri)) return transform.position;
        if (convex && Inside(p, v, tri)) return p;
        Vector3 best = p; float bd = float.PositiveInfinity;
        for (int i = 0; i + 2 < tri.Length; i += 3)
        {
            var q = Geo.OnTriangle(p, v[tri[i]], v[tri[i + 1]], v[tri[i + 2]]); float dd = (q - p).sqrMagnitude;
            if (dd < bd) { bd = dd; best = q; }
        }
        return best;
    }
    internal override bool Hit(Vector3 o, Vector3 d, out float t, out Vector3 n)
    {
        if (Boxed) return Geo.RayBox(transform, o, d, sharedMesh.bounds.center, sharedMesh.bounds.extents, out t, out n);
        t = float.PositiveInfinity; n = default;
        if (!Tris(out var v, out var tri) || convex && Inside(o, v, tri)) return false;
        for (int i = 0; i + 2 < tri.Length; i += 3)
        {
            Vector3 a = v[tri[i]], b = v[tri[i + 1]], c = v[tri[i + 2]], nrm = Vector3.Cross(b - a, c - a);
            // Concave meshes are one-sided: only faces whose clockwise side faces the ray.
            if (!convex && Vector3.Dot(nrm, d) >= 0f) continue;
            if (Geo.RayTriangle(o, d, a, b, c, out float h) && h < t) { t = h; n = Vector3.Dot(nrm, d) > 0 ? -nrm : nrm; }
        }
        if (float.IsPositiveInfinity(t)) return false;
        n = n.normalized; return true;
    }
}

// Geometry helpers shared by colliders and queries.
internal static class Geo
{
    internal static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
    internal static Bounds MinMax(Vector3 lo, Vector3 hi) => new((lo + hi) * .5f, hi - lo);
    internal static Vector3 Clamp(Vector3 p, Vector3 lo, Vector3 hi) => Vector3.Max(lo, Vector3.Min(hi, p));
    // World AABB of a local box (center, half extents) under a matrix.
    internal static Bounds Box(Matrix4x4 m, Vector3 c, Vector3 e) =>
        new(m.MultiplyPoint3x4(c), 2f * (Abs(m.MultiplyVector(new Vector3(e.x, 0, 0))) + Abs(m.MultiplyVector(new Vector3(0, e.y, 0))) + Abs(m.MultiplyVector(new Vector3(0, 0, e.z)))));
    // Box given in a transform's local space (center, half extents); clamping there is exact for scale along the box axes.
    internal static Vector3 OnBox(Transform tr, Vector3 p, Vector3 center, Vector3 h)
    {
        var l = tr.worldToLocalMatrix.MultiplyPoint3x4(p) - center; var c = Clamp(l, -h, h);
        return c == l ? p : tr.localToWorldMatrix.MultiplyPoint3x4(c + center);
    }
    // Slab test in local space; the parameter stays the world distance since the map is linear.
    internal static bool RayBox(Transform tr, Vector3 o, Vector3 d, Vector3 center, Vector3 h, out float t, out Vector3 n)
    {
        var m = tr.worldToLocalMatrix; var lo = m.MultiplyPoint3x4(o) - center; var ld = m.MultiplyVector(d);
        float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = -1; t = 0; n = default;
        for (int i = 0; i < 3; i++)
        {
            if (Mathf.Abs(ld[i]) < 1e-12f) { if (Mathf.Abs(lo[i]) > h[i]) return false; continue; }
            float a = (-h[i] - lo[i]) / ld[i], b = (h[i] - lo[i]) / ld[i];
            if (a > b) (a, b) = (b, a);
            if (a > near) { near = a; axis = i; }
            far = Mathf.Min(far, b);
        }
        if (axis < 0 || near < 0f || near > far) return false;
        float s = ld[axis] > 0 ? -1f : 1f;
        t = near; n = m.transpose.MultiplyVector(new Vector3(axis == 0 ? s : 0, axis == 1 ? s : 0, axis == 2 ? s : 0)).normalized;
        return true;
    }
    internal static bool Overlap(Bounds a, Bounds b) =>
        a.min.x <= b.max.x && b.min.x <= a.max.x && a.min.y <= b.max.y && b.min.y <= a.max.y && a.min.z <= b.max.z && b.min.z <= a.max.z;
    internal static Vector3 OnSphere(Vector3 p, Vector3 c, float r) { var d = p - c; return d.sqrMagnitude <= r * r ? p : c + d.normalized * r; }
    internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a; float l = ab.sqrMagnitude;
        return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
    }
    internal static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ab = b - a, ac = c - a, ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        if (d1 <= 0 && d2 <= 0) return a;
        var bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return b;
        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
        var cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return c;
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
        float va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
        float k = 1f / (va + vb + vc); return a + ab * (vb * k) + ac * (vc * k);
    }
    internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
    {
        t = 0; Vector3 e1 = b - a, e2 = c - a, pv = Vector3.Cross(d, e2); float det = Vector3.Dot(e1, pv);
        if (Mathf.Abs(det) < 1e-12f) return false;
        float inv = 1f / det; var tv = o - a; float u = Vector3.Dot(tv, pv) * inv;
        if (u < 0 || u > 1) return false;
        var qv = Vector3.Cross(tv, e1); float w = Vector3.Dot(d, qv) * inv;
        if (w < 0 || u + w > 1) return false;
        t = Vector3.Dot(e2, qv) * inv; return t >= 0;
    }
    internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 n)
    {
        t = 0; n = default; var m = o - c; float b = Vector3.Dot(m, d), q = m.sqrMagnitude - r * r;
        if (q <= 0f || b > 0f) return false;
        float disc = b * b - q; if (disc < 0f) return false;
        t = -b - Mathf.Sqrt(disc); n = (o + d * t - c).normalized; return true;
    }
    internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 n)
    {
        t = float.PositiveInfinity; n = default;
        if ((OnSegment(o, a, b) - o).sqrMagnitude <= r * r) return false;
        if (RaySphere(o, d, a, r, out float ta, out var na)) { t = ta; n = na; }
        if (RaySphere(o, d, b, r, out float tb, out var nb) && tb < t) { t = tb; n = nb; }
        var ab = b - a; float len = ab.magnitude;
        if (len > 1e-6f)
        {
            var u = ab / len; var w = o - a; var dd = d - u * Vector3.Dot(d, u); var ww = w - u * Vector3.Dot(w, u);
            float A = dd.sqrMagnitude, B = 2f * Vector3.Dot(dd, ww), C = ww.sqrMagnitude - r * r, disc = B * B - 4f * A * C;
            if (A > 1e-12f && disc >= 0f)
            {
                float tc = (-B - Mathf.Sqrt(disc)) / (2f * A), s = Vector3.Dot(w + d * tc, u);
                if (tc >= 0f && s >= 0f && s <= len && tc < t) { t = tc; n = (w + d * tc - u * s).normalized; }
            }
        }
        return !float.IsPositiveInfinity(t);
    }
    // Alternating projection between two convex sets: they touch when it reaches a common point.
    internal static bool Touch(Func<Vector3, Vector3> a, Func<Vector3, Vector3> b, Vector3 start)
    {
        Vector3 p = a(start), q = p;
        for (int i = 0; i < 48; i++)
        {
            q = b(p); if ((q - p).sqrMagnitude < 1e-10f) return true;
            var next = a(q); if ((next - q).sqrMagnitude < 1e-10f) return true;
            if ((next - p).sqrMagnitude < 1e-14f) return false;
            p = next;
        }
        return (q - p).sqrMagnitude < 1e-6f;
    }
}
