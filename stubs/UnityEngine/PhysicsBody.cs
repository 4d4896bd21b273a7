// Stand-in for UnityEngine: Rigidbody (mass, velocities, forces in each ForceMode, point velocity), no solver.
using System.Collections.Generic;

namespace UnityEngine;

public enum ForceMode { Force = 0, Acceleration = 5 }

public class Rigidbody : Component
{
    internal static readonly List<Rigidbody> All = new();
    public float mass { get; set; } = 1f;
    public bool isKinematic { get; set; }
    // dv and dw: velocity changes from forces, applied at the next simulate step as the engine does.
    private Vector3 v, w, dv, dw, force;
    // Forces applied between the last two simulate steps, as force (N), whatever their ForceMode.
    public Vector3 StubLastForce;

    internal override void StubOnCreated() { base.StubOnCreated(); if (!All.Contains(this)) All.Add(this); }
    internal override void StubOnDestroyed() { base.StubOnDestroyed(); All.Remove(this); }

    public Vector3 linearVelocity { get => v; set => v = value; }
    public Vector3 angularVelocity { get => w; set => w = value; }
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { set => transform.rotation = value; }
    // Center of mass and inertia follow the colliders, as the engine's automatic mode does.
    public Vector3 worldCenterOfMass => transform.TransformPoint(AutoCenter());

    private IEnumerable<Collider> Own()
    {
        foreach (var c in GetComponentsInChildren<Collider>())
            if (c.Live && !c.isTrigger && c.attachedRigidbody == this) yield return c;
    }
    // Uniform density over the colliders' world bounds.
    private Vector3 AutoCenter()
    {
        Vector3 sum = Vector3.zero; float weight = 0f;
        foreach (var c in Own()) { var b = c.bounds; float vol = Mathf.Max(b.size.x * b.size.y * b.size.z, 1e-6f); sum += b.center * vol; weight += vol; }
        return weight > 0f ? transform.InverseTransformPoint(sum / weight) : Vector3.zero;
    }
    // Solid box over the colliders' extent in the body's axes.
    private Vector3 AutoInertia()
    {
        Vector3 min = Vector3.one * float.MaxValue, max = -min; bool any = false;
        foreach (var c in Own())
        {
            var b = c.bounds;
            for (int i = 0; i < 8; i++)
            {
                var p = transform.InverseTransformDirection(new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z) - transform.position);
                min = Vector3.Min(min, p); max = Vector3.Max(max, p); any = true;
            }
        }
        if (!any) return Vector3.one * mass;
        var s = max - min; float k = mass / 12f;
        return new Vector3(k * (s.y * s.y + s.z * s.z), k * (s.x * s.x + s.z * s.z), k * (s.x * s.x + s.y * s.y));
    }

    public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
    {
        if (isKinematic) return;
        float dt = Time.fixedDeltaTime, m = Mathf.Max(mass, 1e-7f);
        switch (mode)
        {
            case ForceMode.Force: dv += f / m * dt; force += f; break;
            case ForceMode.Acceleration: dv += f * dt; force += f * m; break;
        }
    }
    public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force)
    {
        if (isKinematic) return;
        float dt = Time.fixedDeltaTime;
        // Inverse inertia in the principal frame for the modes that involve mass.
        Vector3 Solve(Vector3 x)
        {
            var r = transform.rotation; var l = Quaternion.Inverse(r) * x; var I = AutoInertia();
            return r * new Vector3(I.x > 0 ? l.x / I.x : 0, I.y > 0 ? l.y / I.y : 0, I.z > 0 ? l.z / I.z : 0);
        }
        switch (mode)
        {
            case ForceMode.Force: dw += Solve(t) * dt; break;
            case ForceMode.Acceleration: dw += t * dt; break;
        }
    }
    public void AddForceAtPosition(Vector3 f, Vector3 p, ForceMode mode = ForceMode.Force)
    {
        if (isKinematic) return;
        AddForce(f, mode); AddTorque(Vector3.Cross(p - worldCenterOfMass, f), mode);
    }
    public Vector3 GetPointVelocity(Vector3 p) => v + Vector3.Cross(w, p - worldCenterOfMass);

    internal bool Nested { get { for (var t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Rigidbody>() != null) return true; return false; } }

    // One simulate step: position and rotation (about the center of mass) follow the velocities; no gravity, damping or contacts.
    internal void Step(float dt)
    {
        StubLastForce = force; force = Vector3.zero;
        v += dv; w += dw; dv = dw = Vector3.zero;
        if (isKinematic || !gameObject.activeInHierarchy || Nested) return;
        float turn = w.magnitude * dt * Mathf.Rad2Deg;
        if (turn > 0f)
        {
            var pivot = worldCenterOfMass; var q = Quaternion.AngleAxis(turn, w.normalized);
            transform.rotation = q * transform.rotation;
            transform.position = pivot + q * (transform.position - pivot);
        }
        transform.position += v * dt;
    }
}
