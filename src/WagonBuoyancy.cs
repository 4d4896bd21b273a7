/*
 * Keeps the wagon afloat by sampling the water level at fixed points and pushing up in proportion
 * to how deep each point sits. The root body gets lift at four hull points, while the turntable,
 * carrier and each of the four wheels get lift at one point each. Every body also gets drag scaled
 * by its wetness. The parts come from the chassis on Start. Forces are added only while floating
 * is switched on and the chassis physics are ready.
 */
using UnityEngine;

namespace HaldorWagonMod
{
    /// <summary>Supports the articulated vehicle on actual ocean surface.</summary>
    public sealed class WagonBuoyancy : MonoBehaviour
    {
        private static readonly Vector3[] HullPoints = { new Vector3(-0.9f, 1.65f, -1.65f), new Vector3(0.9f, 1.65f, -1.65f), new Vector3(-0.9f, 1.65f, 2.35f), new Vector3(0.9f, 1.65f, 2.35f) };
        private const float HullWaterline = 2.15f;
        private const float FullSupportDepth = 0.5f;
        private const float SampleHeight = 1.65f;
        private ArticulatedChassis chassis; private Rigidbody root; private Rigidbody[] parts;

        private void Start()
        {
            chassis = GetComponent<ArticulatedChassis>(); root = GetComponent<Rigidbody>();
            // Disables itself unless there is a chassis, a root body and exactly four wheels,
            // because the parts array below indexes all four wheels.
            if (chassis == null || root == null || chassis.Wheels == null || chassis.Wheels.Length != 4) { enabled = false; return; }
            parts = new[] { chassis.Turntable, chassis.Carrier, chassis.Wheels[0], chassis.Wheels[1], chassis.Wheels[2], chassis.Wheels[3] };
        }

        internal static float Immersion(float level, float height)
        {
            if (float.IsNaN(level) || float.IsInfinity(level) || level <= -9999f) return 0f;
            // Depth is measured in units of FullSupportDepth and capped at 2. For example, water
            // at 2.0 over a point at 1.65 gives 0.35 / 0.5 = 0.7. A NaN, infinite or ≤ -9999 level
            // counts as no water.
            return Mathf.Clamp((level - height) / FullSupportDepth, 0f, 2f);
        }
        private static float Sample(Vector3 p) { return Immersion(Floating.GetLiquidLevel(p, 1f, LiquidType.Water), p.y); }

        private static void WaterDrag(Rigidbody rb, float wet)
        {
            wet = Mathf.Clamp01(wet);
            if (wet <= 0f || rb.isKinematic) return;
            // Vertical speed is damped about three times as hard as horizontal speed, which calms
            // bobbing without slowing drift as much.
            var v = rb.linearVelocity; rb.AddForce(new Vector3(-v.x * 0.65f, -v.y * 2f, -v.z * 0.65f) * wet, ForceMode.Acceleration);
            rb.AddTorque(-rb.angularVelocity * 0.8f * wet, ForceMode.Acceleration);
        }

        private void FixedUpdate()
        {
            if (!HaldorWagonPlugin.FloatOnWater.Value || chassis == null || !chassis.PhysicsReady || root.isKinematic) return;
            float g = Mathf.Max(0f, -Physics.gravity.y), avg = 0f;
            foreach (var local in HullPoints)
            {
                var p = transform.TransformPoint(local); float imm = Sample(p); avg += imm * 0.25f;
                // Each hull point carries a quarter of the root's weight at immersion 1. With all
                // four points at 1, lift equals gravity; with all four at the cap of 2, it is
                // twice gravity. Because the force is applied at the point, uneven depth also
                // tilts the hull.
                if (imm > 0f) root.AddForceAtPosition(Vector3.up * (g * root.mass * imm * 0.25f), p, ForceMode.Force);
            }
            WaterDrag(root, avg);
            for (int i = 0; i < parts.Length; i++)
            {
                var rb = parts[i]; if (rb == null || rb.isKinematic) continue;
                // The sample sits along the wagon's up axis: 0.4 above the turntable and carrier
                // (indices 0–1) and 0.65 above each wheel.
                float imm = Sample(rb.position + transform.up * (SampleHeight - (i < 2 ? 1.25f : 1f)));
                // Acceleration mode ignores mass, so each part gets g × immersion whatever it
                // weighs.
                if (imm > 0f) rb.AddForce(Vector3.up * (g * imm), ForceMode.Acceleration);
                WaterDrag(rb, imm);
            }
        }
    }
}
