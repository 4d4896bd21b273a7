// Stand-in for UnityEngine: joints (bodies, anchors, limits, break force); kept as settings, no solver.
namespace UnityEngine;

/// <summary>
/// Unity's enum also has Locked and numbers the values Locked 0, Limited 1, Free 2, whereas here
/// Limited is 0 and Free is 1.
/// </summary>
public enum ConfigurableJointMotion { Limited, Free }
public struct SoftJointLimit { public float limit; }
public struct SoftJointLimitSpring { public float spring, damper; }
public struct JointLimits { public float min, max; }

public class Joint : Component
{
    private Rigidbody body;
    private Vector3 anchorLocal, connected;
    private bool auto = true;
    public Vector3 axis { get; set; } = Vector3.right;
    public float breakForce { get; set; } = float.PositiveInfinity;
    public float breakTorque { get; set; } = float.PositiveInfinity;

    public Rigidbody connectedBody { get => body; set { body = value; Configure(); } }
    public Vector3 anchor { get => anchorLocal; set { anchorLocal = value; Configure(); } }
    public Vector3 connectedAnchor { get => connected; set => connected = value; }
    public bool autoConfigureConnectedAnchor { get => auto; set { auto = value; Configure(); } }
    // Auto mode places the connected anchor where this joint's anchor is now, in the connected body's space (world without one).
    private void Configure()
    {
        if (!auto) return;
        var p = transform.TransformPoint(anchorLocal);
        connected = body != null ? body.transform.InverseTransformPoint(p) : p;
    }
    internal override void StubOnCreated() { base.StubOnCreated(); if (auto && body == null && connected == Vector3.zero) Configure(); }
}

public class FixedJoint : Joint { }

public class HingeJoint : Joint
{
    public bool useLimits { get; set; }
    public JointLimits limits { get; set; }
}

public class ConfigurableJoint : Joint
{
    public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
    public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
    public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
    public SoftJointLimit linearLimit { get; set; }
    public SoftJointLimitSpring linearLimitSpring { get; set; }
}
