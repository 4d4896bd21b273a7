/*
 * Turns a wagon's cabin into a shelter with a bed. Enabled instances join a shared static set,
 * which two Harmony patches scan. One patch raises comfort for points inside any cabin, and the
 * other reports full roof cover for players inside a covered cabin. Using the bed is a round trip:
 * the local client checks BedError and sends a request RPC, and only the wagon's owner acts on it.
 * The owner rechecks the request, tests occupancy and a short reservation, and replies to the
 * sender alone, whose client checks once more before attaching the player. Update releases a rider
 * who is not sleeping once the wagon tilts too far.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HaldorWagonMod;

public sealed class ExpeditionCamp : MonoBehaviour
{
    private const string BedRequest = "lw_expedition_bed", BedReply = "lw_expedition_bed_reply";
    /// <summary>
    /// Read by both patches. The enable, disable and destroy hooks keep it current, and readers
    /// still skip destroyed entries.
    /// </summary>
    internal static readonly HashSet<ExpeditionCamp> Active = new();
    private ZNetView net;
    /// <summary>
    /// nextRequest limits a client to one request per second. pendingReplyUntil opens a five-second
    /// window for the reply and is closed after one reply. reservedUntil and reservedFor are used
    /// only on the owner.
    /// </summary>
    private float reservedUntil, nextRequest, pendingReplyUntil;
    private ZDOID reservedFor;
    private bool requestedSleep;
    private ExpeditionUse bed;
    /// <summary>
    /// True when the wagon has no NomadCustomization; otherwise it follows that component's CoverOn
    /// flag.
    /// </summary>
    internal bool HasCover { get { NomadCustomization n = GetComponent<NomadCustomization>(); return n == null || n.CoverOn; } }

    [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel), typeof(bool), typeof(Vector3))]
    private static class CabinComfort
    {
        /// <summary>
        /// __1 is the position argument, and the result is raised to at least 5, so 3 becomes 5 and
        /// 7 stays 7.
        /// </summary>
        private static void Postfix(Vector3 __1, ref int __result)
        {
            if (Active.Any(c => c != null && c.Contains(__1))) __result = Mathf.Max(5, __result);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateCover))]
    private static class ShelterInsideCoveredCabin
    {
        private static readonly HashSet<Player> Supplied = new();
        /// <summary>
        /// Returning false skips the game's own cover test. Supplied remembers players whose cover
        /// was faked, so the first update after they leave writes 2 to the timer instead of the 0
        /// kept while sheltered.
        /// </summary>
        private static bool Prefix(Player __instance, ref float ___m_coverPercentage, ref bool ___m_underRoof, ref float ___m_updateCoverTimer)
        {
            // Drops destroyed players so the set holds no dead references.
            Supplied.RemoveWhere(p => p == null);
            if (Shelters(__instance))
            {
                ___m_coverPercentage = 1f; ___m_underRoof = true; ___m_updateCoverTimer = 0f;
                Supplied.Add(__instance);
                return false;
            }
            if (Supplied.Remove(__instance)) ___m_updateCoverTimer = 2f;
            return true;
        }
    }

    private void OnEnable() => Active.Add(this);
    private void OnDisable() => Active.Remove(this);
    private void OnDestroy() => Active.Remove(this);

    private void Awake()
    {
        net = GetComponent<ZNetView>();
        // Without a valid view, no RPCs are registered and bed stays null, so RequestBed does
        // nothing.
        if (net == null || !net.IsValid()) return;
        // Takes the first Bed-kind use point, inactive children included.
        bed = GetComponentsInChildren<ExpeditionUse>(true).FirstOrDefault(x => x.Kind == ExpeditionUse.Action.Bed);
        net.Register<ZDOID, bool>(BedRequest, OnBedRequest);
        net.Register<bool>(BedReply, OnBedReply);
    }
    internal bool Contains(Vector3 point)
    {
        // Fails once the wagon's up axis tilts past 60 degrees (up.y below .5).
        if (!isActiveAndEnabled || net == null || !net.IsValid() || transform.up.y < .5f) return false;
        Vector3 local = transform.InverseTransformPoint(point);
        // Local-space box: |x| at most 1.48, z from -1.94 to 3.24, and y from 2.18 up to .08 below
        // the roof height at that x.
        return Mathf.Abs(local.x) <= 1.48f && local.z is >= -1.94f and <= 3.24f && local.y >= 2.18f && local.y < ExpeditionStructure.Roof(local.x) - .08f;
    }
    /// <summary>
    /// Unlike Contains alone, which is used for comfort, sheltering also requires the cover to be
    /// on.
    /// </summary>
    internal static bool Shelters(Player player) => player != null && Active.Any(c => c != null && c.HasCover && c.Contains(player.transform.position));
    internal bool Parked()
    {
        Vagon v = GetComponent<Vagon>(); LoxWagonController c = GetComponent<LoxWagonController>(); Rigidbody body = GetComponent<Rigidbody>();
        // Parked means unhitched with no hitch target, tilted under about 37 degrees, and both
        // speeds below .3 (squared .09).
        return v != null && !v.IsAttached() && c != null && c.HitchTarget == ZDOID.None && transform.up.y > .8f
            && body != null && body.linearVelocity.sqrMagnitude < .09f && body.angularVelocity.sqrMagnitude < .09f;
    }
    /// <summary>
    /// This threshold of about 49 degrees sits between Contains (.5) and Parked (.8).
    /// </summary>
    internal bool CanRideInside() => transform.up.y > .65f && GetComponent<Rigidbody>() != null;
    internal void RequestBed(Player player, bool sleep)
    {
        if (net == null || !net.IsValid() || bed == null || Time.time < nextRequest) return;
        string error = BedError(player, sleep);
        if (error is not null) { player.Message(MessageHud.MessageType.Center, error); return; }
        // The sleep choice is stored because the reply carries only the allowed flag.
        nextRequest = Time.time + 1f; pendingReplyUntil = Time.time + 5f; requestedSleep = sleep;
        net.InvokeRPC(BedRequest, player.GetZDOID(), sleep);
    }
    private string BedError(Player p, bool sleep)
    {
        // Returns the first failing reason, or null. Order matters, since earlier checks hide
        // later messages.
        if (p == null || p.IsDead() || p.IsAttached() || p.IsEncumbered()) return "$msg_blocked";
        if (!CanRideInside()) return "The wagon must be upright to use the bed.";
        if (sleep && !Parked()) return "Stop and unhitch the wagon before sleeping. Use alternate place + Use to lie down while hitched.";
        if (bed == null || Vector3.Distance(p.GetCenterPoint(), bed.transform.position) > 3.5f) return "Move closer to the bed.";
        if (!Contains(bed.Anchor.position)) return "$msg_bedneedroof";
        if (sleep) {
            // An uncovered cabin falls back to the game's cover test at the anchor, which needs a
            // roofed area and at least .8 cover.
            if (!HasCover)
            {
                Cover.GetCoverForPoint(bed.Anchor.position, out float cover, out bool area, .5f);
                if (!area) return "$msg_bedneedroof";
                if (cover < .8f) return "$msg_bedtooexposed";
            }
            if (!EnvMan.CanSleep()) return "$msg_cantsleep";
            if (p.IsSensed()) return "$msg_bedenemiesnearby";
            if (!EffectArea.IsPointInsideArea(bed.Anchor.position, EffectArea.Type.Heat)) return "$msg_bednofire";
            if (p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet)) return "$msg_bedwet";
        }
        return null;
    }
    private void OnBedRequest(long sender, ZDOID playerId, bool sleep)
    {
        // Only the owner decides. The sender must own the player's ZDO, so a client cannot book
        // the bed for someone else.
        if (!net.IsValid() || !net.IsOwner() || bed == null) return;
        GameObject playerObject = ZNetScene.instance.FindInstance(playerId);
        Player player = playerObject != null ? playerObject.GetComponent<Player>() : null;
        ZNetView playerNet = playerObject != null ? playerObject.GetComponent<ZNetView>() : null;
        if (player == null || player.IsDead() || playerNet == null || !playerNet.IsValid() || playerNet.GetZDO().GetOwner() != sender || Vector3.Distance(player.GetCenterPoint(), bed.transform.position) > 3.5f) return;
        // The bed counts as occupied when any attached player is within .5 of the anchor.
        bool occupied = Player.GetAllPlayers().Any(x => x != null && x.IsAttached() && Vector3.Distance(x.transform.position, bed.Anchor.position) < .5f);
        // A grant reserves the bed for 3 seconds, and the same player may renew it. If A is
        // granted at t=10, B is refused at t=12 but may succeed after t=13.
        bool allowed = BedError(player, sleep) is null && !occupied && (Time.time >= reservedUntil || reservedFor == playerId);
        if (allowed) { reservedFor = playerId; reservedUntil = Time.time + 3f; }
        net.InvokeRPC(sender, BedReply, allowed);
    }
    private void OnBedReply(long sender, bool allowed)
    {
        // Accepts replies only from the current owner and within the window. Stale or duplicate
        // replies are dropped.
        if (!net.IsValid() || sender != net.GetZDO().GetOwner() || pendingReplyUntil < Time.time) return;
        pendingReplyUntil = -1f;
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // Rechecked because the player or wagon may have changed during the round trip.
        string error = BedError(player, requestedSleep);
        if (!allowed || error is not null) { player.Message(MessageHud.MessageType.Center, error ?? "Bed is occupied."); return; }
        player.AttachStart(bed.Anchor, gameObject, true, requestedSleep, false, "attach_bed", new Vector3(-.9f, -.65f, -.12f), null);
        HaldorWagonPlugin.Log.LogDebug("Expedition bed used; sleep=" + requestedSleep + " wagon=" + net.GetZDO().m_uid);
    }
    private void Update()
    {
        Player player = Player.m_localPlayer;
        // Detaches the local player from this bed when the wagon tips past the riding limit,
        // unless they are asleep.
        if (player != null && bed != null && player.IsAttached() && player.GetAttachPoint() == bed.Anchor && !CanRideInside() && !player.IsSleeping()) player.AttachStop();
    }
}
