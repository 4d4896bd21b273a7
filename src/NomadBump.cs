/*
 * Trigger on the wagon that turns a living, unattached player's velocity relative to the wagon
 * into a 2D impulse for NomadMotion and the lantern swing, at most once every 0.22 seconds.
 */
using UnityEngine;

namespace HaldorWagonMod;

public sealed class NomadBump : MonoBehaviour
{
    public NomadMotion Motion;
    public ExpeditionLanternSwing Lantern;
    private Rigidbody wagon;
    private float nextBump;

    private void Awake() => wagon = GetComponentInParent<Rigidbody>();

    private void OnTriggerEnter(Collider other) => React(other, true);
    private void OnTriggerStay(Collider other) => React(other, false);

    private void React(Collider other, bool entering)
    {
        if (Time.time < nextBump)
            return;
        var player = other.GetComponentInParent<Player>();
        if (player == null || player.IsDead() || player.IsAttached())
            return;
        var playerBody = player.GetComponent<Rigidbody>();
        if (playerBody == null)
            return;

        // Subtracting the wagon's velocity at the player's position means a player moving with the
        // wagon causes no bump.
        Vector3 relative = playerBody.linearVelocity -
            (wagon != null ? wagon.GetPointVelocity(playerBody.position) : Vector3.zero);
        // Needs 0.2 m/s on entering and 0.4 m/s while staying, compared as squared speeds.
        if (relative.sqrMagnitude < (entering ? 0.04f : 0.16f))
            return;
        Vector3 local = (wagon != null ? wagon.transform : transform)
            .InverseTransformDirection(relative);
        // Example: local velocity (0.5, 0, -1) gives impulse (16, 6).
        var impulse = new Vector2(-local.z * 16f, local.x * 12f);
        if (Mathf.Abs(local.y) > 0.2f)
            impulse.x += local.y * 8f;
        if (Motion != null)
            Motion.Bump(impulse);
        if (Lantern != null)
            Lantern.Bump(impulse);
        nextBump = Time.time + 0.22f;
    }
}
