/*
 * Gives a child transform a damped, pendulum-like sway and a small vertical bob driven by how its
 * parent moves. Each LateUpdate measures the velocity of the rest point: it uses the parent
 * Rigidbody when that body is non-kinematic, and otherwise the change in position between frames.
 * It smooths the resulting acceleration and works out the angle a hanging object would take under
 * gravity minus that acceleration. A spring-damper, split into substeps, then chases that angle
 * and a target lift. Long frames or large jumps reset the pose instead of swinging. Assembly
 * builds the pivot/child pair the component expects.
 */
using UnityEngine;

namespace HaldorWagonMod
{
    public sealed class NomadMotion : MonoBehaviour
    {
        Rigidbody body;
        Vector3 rest;
        Vector3 lastPosition, lastVelocity, acceleration;
        Quaternion rotation;
        Vector2 angle, speed;
        float phase, lift, liftSpeed;
        bool initialized;
        public float Limit = 3f, Spring = 35f, Damping = 9f, Bob = 0.009f, SideLimit = -1f, Response = 1f;

        /// <summary>
        /// The impulse goes straight into angular speed, capped at magnitude 60, and the next
        /// LateUpdate integrates it.
        /// </summary>
        internal void Bump(Vector2 impulse) => speed += Vector2.ClampMagnitude(impulse, 60f);

        void Awake()
        {
            body = GetComponentInParent<Rigidbody>();
            // rest and rotation are the neutral pose; every offset below is applied on top of
            // them.
            rest = transform.localPosition;
            rotation = transform.localRotation;
        }

        /// <summary>
        /// Forces a reset on the next frame, so a stale lastPosition cannot produce a velocity
        /// spike after re-enabling.
        /// </summary>
        void OnEnable() => initialized = false;
        void LateUpdate()
        {
            float elapsed = Time.deltaTime;
            if (elapsed <= 0f || transform.parent == null) return;
            Vector3 parentPoint = transform.parent.TransformPoint(rest);
            Vector3 velocity = body != null && !body.isKinematic
                ? body.GetPointVelocity(parentPoint)
                : initialized ? (parentPoint - lastPosition) / elapsed : Vector3.zero;
            // Treats the first frame, a frame longer than 0.2 s, or a move of more than 4 units
            // (sqrMagnitude 16) as a teleport, and snaps back to the neutral pose with all motion
            // state cleared.
            if (!initialized || elapsed > 0.2f || (parentPoint - lastPosition).sqrMagnitude > 16f)
            {
                initialized = true;
                lastPosition = parentPoint;
                lastVelocity = velocity;
                acceleration = Vector3.zero;
                angle = speed = Vector2.zero;
                lift = liftSpeed = 0f;
                transform.localRotation = rotation;
                transform.localPosition = rest;
                return;
            }
            Vector3 shockAcceleration = Vector3.ClampMagnitude((velocity - lastVelocity) / elapsed, 15f);
            // Exponential smoothing at a rate of 8 per second: at 60 fps the blend factor is 1 -
            // exp(-0.133), about 0.125 per frame.
            acceleration = Vector3.Lerp(acceleration, shockAcceleration, 1f - Mathf.Exp(-8f * elapsed));
            Vector3 localForce = transform.parent.InverseTransformDirection(Physics.gravity - acceleration * Response);
            // With the parent at rest, localForce is (0, -9.81, 0), and both atan2 terms give 0,
            // so the object hangs straight.
            Vector2 hanging = new Vector2(
                Mathf.Atan2(-localForce.z, -localForce.y),
                Mathf.Atan2(localForce.x, -localForce.y)) * Mathf.Rad2Deg;
            // A negative SideLimit means the side axis reuses Limit.
            float sideLimit = SideLimit >= 0f ? SideLimit : Limit;
            hanging.x = Mathf.Clamp(hanging.x, -Limit, Limit);
            hanging.y = Mathf.Clamp(hanging.y, -sideLimit, sideLimit);
            // The phase advances 5.5 radians per unit travelled, so the bob follows distance
            // covered rather than time.
            phase += (parentPoint - lastPosition).magnitude * 5.5f;
            float motion = Mathf.Clamp01(velocity.magnitude / 2f);
            // At rest, localForce.y + 9.81 is 0. Vertical acceleration shifts the lift by 0.22 per
            // unit, clamped to ±3, while the sine term fades in with motion, which reaches 1 at 2
            // units/s.
            float targetLift = Bob * (Mathf.Sin(phase) * motion -
                Mathf.Clamp(localForce.y + 9.81f, -3f, 3f) * 0.22f);
            // Substeps are kept at 12 ms or less. For example, elapsed 0.033 gives ceil(2.75) = 3
            // steps of 0.011 s.
            int substeps = Mathf.Max(1, Mathf.CeilToInt(elapsed / 0.012f));
            float dt = elapsed / substeps;
            for (int i = 0; i < substeps; i++)
            {
                // Semi-implicit Euler integration: speed is updated first, then the angle uses the
                // new speed.
                speed += ((hanging - angle) * Spring - speed * Damping) * dt;
                angle += speed * dt;
                liftSpeed += ((targetLift - lift) * Spring - liftSpeed * Damping) * dt;
                lift += liftSpeed * dt;
                // Clamping at 1.3 × the limit lets the swing overshoot its target range slightly
                // while keeping it bounded.
                angle.x = Mathf.Clamp(angle.x, -Limit * 1.3f, Limit * 1.3f);
                angle.y = Mathf.Clamp(angle.y, -sideLimit * 1.3f, sideLimit * 1.3f);
            }
            transform.localRotation = rotation * Quaternion.Euler(angle.x, 0f, angle.y);
            transform.localPosition = rest + Vector3.up * Mathf.Clamp(
                lift, -Bob * 2f, Bob * 2f);
            lastPosition = parentPoint;
            lastVelocity = velocity;
        }

        // Negating the anchor on the child keeps its frame identical to the original parent's.
        internal static Transform Assembly(Transform parent, string name, Vector3 anchor,
            float limit, float spring, float damping, float bob, float sideLimit = -1f, float response = 1f)
        {
            GameObject pivot = ExpeditionGeometry.New(parent, name + "Pivot");
            pivot.transform.localPosition = anchor;
            // The anchor position is set before the component is added because Awake records the
            // current local position as rest.
            NomadMotion motion = pivot.AddComponent<NomadMotion>();
            motion.Limit = limit;
            motion.Spring = spring;
            motion.Damping = damping;
            motion.Bob = bob;
            motion.SideLimit = sideLimit;
            motion.Response = response;
            GameObject child = ExpeditionGeometry.New(pivot.transform, name);
            child.transform.localPosition = -anchor;
            return child.transform;
        }
    }
}
