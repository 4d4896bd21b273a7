/*
 * Keeps the local player from sliding on an ExpeditionCamp rigidbody while standing idle. A
 * Harmony postfix on Character.ApplyGroundForce checks a strict set of idle, grounded and upright
 * conditions, and when they hold adds a small horizontal push to the ground force. The push pulls
 * the player back toward a point stored in the platform's local space. NomadFooting keeps that
 * anchor per player; it is added on first use and released whenever any condition fails.
 */
using UnityEngine;
using HarmonyLib;

namespace HaldorWagonMod
{
    public sealed class NomadFooting : MonoBehaviour
    {
        private Rigidbody platform;
        private Vector3 localPoint;
        private float lastContact;

        internal void Release() { platform = null; }

        /// <summary>
        /// Returns the horizontal push toward the anchor, re-anchoring on a new ground body or
        /// after a contact gap, and giving up once the drift is too large.
        /// </summary>
        internal Vector3 Correction(Rigidbody ground, Rigidbody player, float time)
        {
            // A changed body or more than 0.12 s since the last call stores a fresh anchor at the
            // player's current position, so the first frame on a platform yields zero push.
            if (platform != ground || time - lastContact > 0.12f)
            {
                platform = ground;
                localPoint = ground.transform.InverseTransformPoint(player.position);
            }
            lastContact = time;
            Vector3 wanted = ground.transform.TransformPoint(localPoint) - player.position;
            wanted.y = 0f;
            // 0.09 is 0.3 m squared; a drift beyond 0.3 m releases the anchor, so the next call
            // re-anchors where the player stands.
            if (wanted.sqrMagnitude > 0.09f)
            {
                Release();
                return Vector3.zero;
            }
            // Gain of 10 clamped to 0.8: a 0.05 m drift gives 0.5, while a 0.1 m drift gives 1.0,
            // which is clamped to 0.8.
            return Vector3.ClampMagnitude(wanted * 10f, 0.8f);
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyGroundForce")]
    internal static class NomadIdleFooting
    {
        private static void Postfix(Character __instance, ref Vector3 __0, Vector3 __1,
            Rigidbody ___m_lastGroundBody, Collider ___m_lastGroundCollider, Rigidbody ___m_body,
            Vector3 ___m_moveDir, Vector3 ___m_lastGroundNormal, float ___m_groundForceTimer)
        {
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return;
            NomadFooting footing = player.GetComponent<NomadFooting>();
            ExpeditionCamp camp = ___m_lastGroundBody ? ___m_lastGroundBody.GetComponent<ExpeditionCamp>() : null;
            // Only an upright platform counts (its up.y above 0.82) when the ground normal matches
            // its up, there is no move input, no input vector and no pending ground-force timer.
            bool applies = camp != null && ___m_lastGroundCollider != null && ___m_body != null &&
                player.IsOnGround() && !player.IsAttached() && !player.IsDead() && !player.InDodge() &&
                ___m_groundForceTimer <= 0f && ___m_moveDir.sqrMagnitude < 0.0001f && __1.sqrMagnitude < 0.0001f &&
                ___m_lastGroundBody.transform.up.y > 0.82f && Vector3.Dot(___m_lastGroundNormal, ___m_lastGroundBody.transform.up) > 0.9f &&
                camp.Contains(player.transform.position);
            if (applies)
            {
                Vector3 relative = ___m_body.linearVelocity - ___m_lastGroundBody.GetPointVelocity(___m_body.position);
                // Velocity relative to the platform point under the body must stay under 2.5 m/s,
                // and its upward part under 0.65, so jumps and falls are left alone.
                applies = relative.sqrMagnitude < 6.25f && relative.y < 0.65f;
            }
            if (!applies)
            {
                if (footing) footing.Release();
                return;
            }
            if (!footing) footing = player.gameObject.AddComponent<NomadFooting>();
            // __0 is the ground force passed by reference, so the correction is added to what
            // ApplyGroundForce produced.
            __0 += footing.Correction(___m_lastGroundBody, ___m_body, Time.time);
        }
    }
}
