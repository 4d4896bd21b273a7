/*
 * Relays a joint break on this object, with its name and break force, to the parent
 * ArticulatedChassis.
 */
using UnityEngine;

namespace HaldorWagonMod;

public sealed class ChassisJointEvents : MonoBehaviour
{
    private void OnJointBreak(float force)
    {
        ArticulatedChassis chassis = GetComponentInParent<ArticulatedChassis>();
        if (chassis != null) chassis.JointBroken(gameObject.name, force);
    }
}
