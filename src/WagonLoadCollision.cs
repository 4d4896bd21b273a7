using UnityEngine;

namespace HaldorWagonMod;

public sealed class WagonLoadCollision : MonoBehaviour
{
    // Cargo must not shove the wagon body or crank the articulated hitch while
    // being loaded. The freight simply rests inside the authored mesh volume.
    private void OnEnable()
    {
        var load = GetComponent<Collider>();
        var chassis = GetComponentInParent<ArticulatedChassis>();
        if (load == null || chassis == null) return;
        foreach (var other in chassis.GetComponentsInChildren<Collider>(true))
            if (other != load && !other.isTrigger && other.attachedRigidbody != load.attachedRigidbody)
                Physics.IgnoreCollision(load, other, true);
    }
}
