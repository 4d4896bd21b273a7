/*
 * Lets a player right an overturned wagon with the alternate use key. The client sends its player
 * ZDOID by RPC. The owner checks that the sender owns that player and stands within 3.5 of a wagon
 * collider, runs TryRecover and returns the message only to that sender. TryRecover checks
 * posture, physics, hitching, riders, motion and ground under a 3×3 probe grid, then lets the
 * chassis check clearance and place the wagon. Each side throttles itself to one attempt per
 * second.
 */
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod;

/// <summary>
/// WagonRecoveryHandle forwards its hover and interact calls here.
/// </summary>
public sealed class WagonRecovery : MonoBehaviour
{
    private const string RequestRpc = "lw_right_wagon";
    private const string ResultRpc = "lw_right_result";
    private ZNetView net;
    private ArticulatedChassis chassis;
    /// <summary>
    /// nextRequest throttles sending on the client, and nextRecovery throttles handling on the
    /// owner.
    /// </summary>
    private float nextRequest, nextRecovery;

    /// <summary>
    /// A dot below 0.574 means the wagon leans more than about 55 degrees from vertical.
    /// </summary>
    public bool IsOverturned => Vector3.Dot(transform.up, Vector3.up) < 0.574f;

    private void Awake()
    {
        net = GetComponent<ZNetView>(); chassis = GetComponent<ArticulatedChassis>();
        // With an invalid view nothing is registered, so this instance neither handles requests
        // nor shows results.
        if (net == null || !net.IsValid()) return;
        net.Register<ZDOID>(RequestRpc, OnRequest);
        net.Register<string>(ResultRpc, (sender, message) =>
        {
            // Result messages are shown only if they come from the wagon's current owner.
            if (net.IsValid() && sender == net.GetZDO().GetOwner() && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        });
    }

    public string GetHoverName() => "Wagon";
    public float GetHoverOffset() => 0f;
    public string GetHoverText()
    {
        var use = GetComponent<Vagon>().IsAttached() ? "Detach" : "Use wagon";
        return Localization.instance.Localize("Wagon\n[<color=yellow><b>$KEY_Use</b></color>] " + use +
            "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Right wagon");
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!alt) return GetComponent<Vagon>().Interact(user, hold, false);
        if (hold || user as Player == null || net == null || !net.IsValid() || !IsOverturned) return false;
        // While throttled, the use still counts as handled but nothing is sent.
        if (Time.time < nextRequest) return true;
        nextRequest = Time.time + 1f;
        net.InvokeRPC(RequestRpc, user.GetZDOID());
        return true;
    }

    private bool Own(Collider c) => c != null && c.transform.IsChildOf(transform);

    /// <summary>
    /// Distance to the closest point on any enabled collider, so reaching any part of the body
    /// counts.
    /// </summary>
    private bool Near(Player player) =>
        GetComponentsInChildren<Collider>().Any(c => c.enabled &&
            Vector3.Distance(c.ClosestPoint(player.transform.position), player.transform.position) < 3.5f);

    private void OnRequest(long sender, ZDOID playerId)
    {
        // Non-owners ignore requests, and the owner ignores any arriving within one second of an
        // accepted one.
        if (net == null || !net.IsValid() || !net.IsOwner() || Time.time < nextRecovery) return;
        var obj = ZNetScene.instance.FindInstance(playerId);
        var player = obj != null ? obj.GetComponent<Player>() : null;
        var view = obj != null ? obj.GetComponent<ZNetView>() : null;
        // The sender must own the named player's ZDO, so a peer can only request for its own
        // character.
        if (player == null || player.IsDead() || view == null || !view.IsValid() ||
            view.GetZDO().GetOwner() != sender || !Near(player)) return;
        nextRecovery = Time.time + 1.0f;
        net.InvokeRPC(sender, ResultRpc, TryRecover());
    }

    private string TryRecover()
    {
        if (!IsOverturned) return "Wagon is already upright.";
        if (chassis == null || !chassis.PhysicsReady) return "Wagon physics is not ready. Try again shortly.";
        var controller = GetComponent<LoxWagonController>();
        if (GetComponent<Vagon>().IsAttached() || controller.HitchTarget != ZDOID.None ||
            controller.HitchJoint != null) return "Detach the wagon before righting it.";
        if (Player.GetAllPlayers().Any(p => p.IsAttached() &&
            Vector3.Distance(p.transform.position, transform.position) < 8f))
            return "Nearby riders and passengers must dismount first.";
        if (GetComponentsInChildren<Rigidbody>().Any(b =>
            b.linearVelocity.magnitude > 0.7f || b.angularVelocity.magnitude > 0.65f))
            return "Wait for the wagon to stop moving.";

        // Heading is flattened to the horizontal. A wagon standing on its nose takes its heading
        // from the right axis instead.
        var forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
        if (forward.sqrMagnitude < 0.01f)
            forward = Vector3.Cross(Vector3.ProjectOnPlane(transform.right, Vector3.up), Vector3.up);
        if (forward.sqrMagnitude < 0.01f) return "Cannot determine wagon heading.";
        var rotation = Quaternion.LookRotation(forward.normalized, Vector3.up);
        var validGround = true;
        float highest = float.NegativeInfinity, lowest = float.PositiveInfinity;
        // Nine rays start 7 above the sample points (±1.45 across, ±2 along) and run 14 down,
        // ignoring triggers and the wagon's own colliders. The nearest hit must have no rigidbody
        // and a normal y of at least 0.7, a slope under about 46 degrees.
        foreach (var side in new[] { -1.45f, 0f, 1.45f })
            foreach (var end in new[] { -2f, 0f, 2f })
            {
                var origin = transform.position + rotation * new Vector3(side, 0f, end) + Vector3.up * 7f;
                var hits = Physics.RaycastAll(origin, Vector3.down, 14f, ~0, QueryTriggerInteraction.Ignore)
                    .Where(h => !Own(h.collider)).OrderBy(h => h.distance).ToArray();
                if (hits.Length == 0 || hits[0].collider.attachedRigidbody != null || hits[0].normal.y < 0.7f)
                    validGround = false;
                else
                {
                    highest = Mathf.Max(highest, hits[0].point.y);
                    lowest = Mathf.Min(lowest, hits[0].point.y);
                }
            }
        if (!validGround) return "No safe, solid footing here. Move the wagon to clearer ground.";
        // For example, samples between 9.0 and 10.2 differ by 1.2 and pass.
        if (highest - lowest > 1.5f) return "Ground is too uneven to right the wagon here.";
        // Sitting 0.22 above the highest sample keeps every corner of the footprint above ground.
        var position = new Vector3(transform.position.x, highest + 0.22f, transform.position.z);
        if (Mathf.Abs(position.y - transform.position.y) > 5f) return "No safe recovery position nearby.";
        if (!chassis.RecoveryClear(position, rotation)) return "Not enough clear space to right the wagon. Move away from its body and shafts.";
        chassis.RecoverUpright(position, rotation);
        HaldorWagonPlugin.Log.LogDebug($"Wagon righted wagon={chassis.Identity} position={position}");
        return "Wagon righted.";
    }
}
