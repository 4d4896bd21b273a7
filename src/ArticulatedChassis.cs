/*
 * Builds the wagon's running gear as six bodies on each live instance: a turntable hinged about
 * the body's up axis (±35°), a carrier hinged about its forward axis (±6°), and two wheels fixed
 * to each, with every joint breaking at 60000. Awake does all the building and skips it when the
 * ZNetView is missing or invalid, leaving Wheels null and PhysicsReady false. Only the ZDO owner
 * simulates the parts; elsewhere they stay kinematic, and when ownership changes FixedUpdate
 * restores the state last stored by PublishForHandoff. The rest poses captured in Awake let
 * RecoverUpright reset the parts once RecoveryClear finds the space free.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod;

// The running gear as bodies of their own: a steering turntable under the front axle, a rear axle
// carrier that rolls, and four wheels. Parts are built on each live instance (never on the placement
// ghost) as children of the wagon root, joined to the wagon body; the visual wheels, shafts and front
// axle ride them. Wheels do not spin physically: VisualWheelRotation spins the visuals along each
// wheel part's forward.
public sealed class ArticulatedChassis : MonoBehaviour
{
    /// <summary>
    /// The ZDO string holds 78 comma-separated floats, 13 for each of the six parts.
    /// </summary>
    private const string StateKey = "lw_chassis_state";
    /// <summary>
    /// Used for both breakForce and breakTorque on every hinge and fixed joint.
    /// </summary>
    private const float BreakForce = 60000f;
    // Root-space boxes of the body and of the spread shafts, checked before righting.
    private static readonly Vector3 BodyCenter = new(0f, 1.85f, 0.55f), BodyHalf = new(1.78f, 1.6f, 2.75f);
    /// <summary>
    /// The shaft box sits 4.4 m toward -z, beyond the turntable at z = -2.
    /// </summary>
    private static readonly Vector3 ShaftCenter = new(0f, 1.05f, -4.4f), ShaftHalf = new(1.7f, 0.6f, 1.8f);
    /// <summary>
    /// Static, so every wagon shares one collision mesh built on first use.
    /// </summary>
    private static Mesh wheelMesh;
    private ZNetView net;
    /// <summary>
    /// Order is turntable, carrier, then wheels 0 to 3; restPosition and restRotation use the same
    /// indices. Empty on a preview.
    /// </summary>
    private Rigidbody[] parts = [];
    private Vector3[] restPosition = [];
    private Quaternion[] restRotation = [];
    private readonly List<string> broken = [];
    /// <summary>
    /// The ownership seen last, compared each FixedUpdate to notice a change.
    /// </summary>
    private bool owner;

    public Rigidbody Turntable { get; private set; }
    public Rigidbody Carrier { get; private set; }
    public Rigidbody[] Wheels { get; private set; }
    public bool Preview { get; private set; }
    /// <summary>
    /// A destroyed part compares equal to null, which makes this false and stops both handoff
    /// publishing and ownership switching.
    /// </summary>
    public bool PhysicsReady => !Preview && net != null && net.IsValid() && parts.Length == 6 && parts.All(p => p != null);
    public string Identity => net != null && net.IsValid() ? net.GetZDO().m_uid.ToString() : name;

    private void Awake()
    {
        net = GetComponent<ZNetView>();
        // A placement ghost has no valid view, so it returns before building and keeps Turntable,
        // Carrier and Wheels null.
        Preview = net == null || !net.IsValid();
        if (Preview) return;
        Rigidbody body = GetComponent<Rigidbody>();
        VisualWheelRotation visual = GetComponent<VisualWheelRotation>();
        Turntable = Part("ChassisTurntable", new Vector3(0f, 1.25f, -2f), 40f);
        Carrier = Part("ChassisCarrier", new Vector3(0f, 1.25f, 2f), 40f);
        // Front axle and rear axle beam; both hinge on the body: the turntable steers, the carrier rolls.
        foreach (Rigidbody axle in new[] { Turntable, Carrier })
        {
            // A 2.6 m wide beam hangs 0.25 m below each axle's pivot.
            var beam = axle.gameObject.AddComponent<BoxCollider>(); beam.center = new Vector3(0f, -0.25f, 0f); beam.size = new Vector3(2.6f, 0.3f, 0.4f);
            var hinge = axle.gameObject.AddComponent<HingeJoint>(); hinge.connectedBody = body;
            hinge.axis = axle == Turntable ? Vector3.up : Vector3.forward;
            float limit = axle == Turntable ? 35f : 6f;
            hinge.useLimits = true; hinge.limits = new JointLimits { min = -limit, max = limit };
            hinge.breakForce = hinge.breakTorque = BreakForce;
        }
        Wheels = new Rigidbody[4];
        for (int i = 0; i < 4; i++)
        {
            // Same order as the visual wheels: 0 and 1 on the front axle (z = -2), 2 and 3 at the rear.
            Transform shown = visual != null && visual.Wheels != null && visual.Wheels.Length == 4 ? visual.Wheels[i] : null;
            // Takes the visual wheel's position in root space; without one, wheel 1 goes to
            // (1.44284, 1, -2) and wheel 2 to (-1.44284, 1, 2).
            Vector3 at = shown != null ? transform.InverseTransformPoint(shown.position) : new Vector3((i % 2 == 1 ? 1 : -1) * 1.44284f, 1f, i < 2 ? -2f : 2f);
            Rigidbody axle = i < 2 ? Turntable : Carrier;
            Rigidbody wheel = Wheels[i] = Part("ChassisWheel" + (i + 1), at, 25f);
            // Unity needs a convex mesh collider on a non-kinematic rigidbody.
            var rim = wheel.gameObject.AddComponent<MeshCollider>(); rim.sharedMesh = WheelMesh(); rim.convex = true;
            var fixedJoint = wheel.gameObject.AddComponent<FixedJoint>(); fixedJoint.connectedBody = axle;
            fixedJoint.breakForce = fixedJoint.breakTorque = BreakForce;
            // Keeps the world pose, so the shown wheel now moves with its part.
            if (shown != null) shown.SetParent(wheel.transform, true);
        }
        if (visual != null)
        {
            // Shafts and front axle ride the turntable, so they steer with it.
            if (visual.Shafts != null) visual.Shafts.SetParent(Turntable.transform, true);
            if (visual.FrontAxle != null) visual.FrontAxle.SetParent(Turntable.transform, true);
        }
        parts = new[] { Turntable, Carrier, Wheels[0], Wheels[1], Wheels[2], Wheels[3] };
        // Rest poses are captured in root-local space straight after building, before any
        // simulation.
        restPosition = parts.Select(p => p.transform.localPosition).ToArray();
        restRotation = parts.Select(p => p.transform.localRotation).ToArray();
        // The parts never push on the body or on each other (load stages do the same when shown).
        Collider[] own = GetComponentsInChildren<Collider>();
        foreach (Collider a in parts.SelectMany(p => p.GetComponents<Collider>()))
            foreach (Collider b in own)
                if (b.enabled && !b.isTrigger && a.attachedRigidbody != b.attachedRigidbody) Physics.IgnoreCollision(a, b, true);
        owner = net.IsOwner();
        // Non-owners keep the parts kinematic, so only the owner simulates them.
        foreach (Rigidbody p in parts) p.isKinematic = !owner;
    }

    private Rigidbody Part(string partName, Vector3 local, float mass)
    {
        var go = new GameObject(partName) { layer = gameObject.layer };
        go.transform.SetParent(transform, false); go.transform.localPosition = local;
        var rb = go.AddComponent<Rigidbody>(); rb.mass = mass;
        // Each part gets ChassisJointEvents and WagonRecoveryHandle.
        go.AddComponent<ChassisJointEvents>(); go.AddComponent<WagonRecoveryHandle>();
        return rb;
    }

    // A 16-sided convex disc about the x axis: radius 0.98, 0.25 wide.
    private static Mesh WheelMesh()
    {
        if (wheelMesh != null) return wheelMesh;
        // Vertices 0 to 15 form the face at x = -0.125 and 16 to 31 the face at +0.125.
        var v = new Vector3[32]; var t = new List<int>();
        for (int i = 0; i < 16; i++)
        {
            // Steps of 22.5° around the x axis.
            float a = i * Mathf.PI / 8f, y = Mathf.Cos(a) * 0.98f, z = Mathf.Sin(a) * 0.98f;
            v[i] = new Vector3(-0.125f, y, z); v[i + 16] = new Vector3(0.125f, y, z);
            int n = (i + 1) % 16;
            // Two triangles per rim quad, wrapping from vertex 15 back to 0.
            t.AddRange(new[] { i, n, i + 16, n, n + 16, i + 16 });
            // Fans both caps from vertices 0 and 16: i = 2 adds (0, 2, 1) and (16, 17, 18).
            if (i > 1) t.AddRange(new[] { 0, i, i - 1, 16, 15 + i, 16 + i });
        }
        wheelMesh = new Mesh { name = "LoxWagon_WheelCollision", vertices = v, triangles = t.ToArray() };
        wheelMesh.RecalculateBounds();
        return wheelMesh;
    }

    private void FixedUpdate()
    {
        if (!PhysicsReady || net.IsOwner() == owner) return;
        // Ownership arrived or left: the new owner continues from what the old one published.
        owner = net.IsOwner();
        // State is restored before the parts turn non-kinematic.
        if (owner) Restore();
        foreach (Rigidbody p in parts) p.isKinematic = !owner;
    }

    public void PublishForHandoff()
    {
        if (!PhysicsReady) return;
        var values = new List<float>();
        foreach (Rigidbody p in parts)
        {
            Vector3 pos = p.transform.localPosition, v = p.linearVelocity, w = p.angularVelocity; Quaternion q = p.transform.localRotation;
            // Thirteen floats per part: local position 3, local rotation 4, velocity 3, angular
            // velocity 3.
            values.AddRange(new[] { pos.x, pos.y, pos.z, q.x, q.y, q.z, q.w, v.x, v.y, v.z, w.x, w.y, w.z });
        }
        // The "R" format round-trips, so Restore parses back the same floats.
        net.GetZDO().Set(StateKey, string.Join(",", values.Select(f => f.ToString("R", CultureInfo.InvariantCulture))));
    }

    private void Restore()
    {
        string[] s = net.GetZDO().GetString(StateKey, "").Split(',');
        // A missing key gives "", which splits into one element, so the current pose is kept.
        if (s.Length != parts.Length * 13) return;
        float[] f = s.Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        for (int i = 0; i < parts.Length; i++)
        {
            int o = i * 13;
            parts[i].transform.localPosition = new Vector3(f[o], f[o + 1], f[o + 2]);
            parts[i].transform.localRotation = new Quaternion(f[o + 3], f[o + 4], f[o + 5], f[o + 6]);
            parts[i].linearVelocity = new Vector3(f[o + 7], f[o + 8], f[o + 9]);
            parts[i].angularVelocity = new Vector3(f[o + 10], f[o + 11], f[o + 12]);
        }
        // Lets physics see the restored poses before the next step.
        Physics.SyncTransforms();
        HaldorWagonPlugin.Log.LogDebug($"Chassis restored from handoff wagon={Identity}");
    }

    public void JointBroken(string part, float force)
    {
        // Entries read "part@force", with the force rounded to a whole number.
        broken.Add($"{part}@{force:F0}");
        HaldorWagonPlugin.Log.LogWarning($"Chassis joint broke wagon={Identity} part={part} force={force:F0}");
    }

    public string LossContext()
    {
        // Counts only parts that still carry a Joint; Unity removes a joint once it breaks.
        int joints = parts.Count(p => p != null && p.GetComponent<Joint>() != null);
        // DeltaAngle maps an euler of 350 to -10, so steer is signed.
        float steer = Turntable != null ? Mathf.DeltaAngle(0f, Turntable.transform.localEulerAngles.y) : 0f;
        return $" chassis={Identity} preview={Preview} ready={PhysicsReady} joints={joints}/{parts.Length} broken={(broken.Count > 0 ? string.Join("|", broken) : "none")} steer={steer:F1}";
    }

    public bool RecoveryClear(Vector3 position, Quaternion rotation)
    {
        // Tests both boxes at the candidate pose on every layer, ignoring triggers, the wagon's
        // own children and characters.
        foreach (var (center, half) in new[] { (BodyCenter, BodyHalf), (ShaftCenter, ShaftHalf) })
            foreach (Collider c in Physics.OverlapBox(position + rotation * center, half, rotation, ~0, QueryTriggerInteraction.Ignore))
                if (c != null && !c.isTrigger && !c.transform.IsChildOf(transform) && c.GetComponentInParent<Character>() == null) return false;
        return true;
    }

    public void RecoverUpright(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        Rigidbody body = GetComponent<Rigidbody>();
        // Sets the body as well as the transform, so physics starts from the new pose.
        if (body != null) { body.position = position; body.rotation = rotation; }
        for (int i = 0; i < parts.Length; i++)
            if (parts[i] != null) { parts[i].transform.localPosition = restPosition[i]; parts[i].transform.localRotation = restRotation[i]; }
        // Zeroes the velocity of every rigidbody under the wagon, not only the six parts.
        foreach (Rigidbody rb in GetComponentsInChildren<Rigidbody>())
        {
            rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero;
        }
        Physics.SyncTransforms();
    }
}
