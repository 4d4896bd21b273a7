using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    public sealed class VisualWheelRotation : MonoBehaviour
    {
        public Transform[] Wheels;
        public Transform Shafts;
        public Transform FrontAxle;
        // Spin axis in each wheel's local space.
        public Vector3 LocalAxis = Vector3.right;
        /// <summary>
        /// A null value means the next frame only records positions, so re-enabling or teleporting
        /// causes no spin.
        /// </summary>
        Vector3[] previous;
        float[] angles;
        Quaternion[] baseRotations;
        Vector3 previousForward;
        void OnEnable() { previous = null; }
        // Spins each wheel by the distance it travelled since the last frame;
        // jumps larger than 10 m are ignored.
        void LateUpdate()
        {
            // Exactly four wheels are required; any other count disables the spin.
            if (Wheels == null || Wheels.Length != 4) return;
            if (previous == null)
            {
                previous = new Vector3[4]; if (angles == null) angles = new float[4]; previousForward = transform.forward;
                if (baseRotations == null) baseRotations = Wheels.Select(w => w.localRotation).ToArray();
                for (int i = 0; i < 4; i++) previous[i] = Wheels[i].position; return;
            }
            // Averaging the previous and current forward reduces error while the wagon turns.
            var forward = (previousForward + transform.forward).normalized;
            // The wheel's world radius is taken from the root's Z scale, floored at 0.01 to avoid
            // division by zero.
            float scale = Mathf.Max(.01f, Mathf.Abs(transform.lossyScale.z));
            for (int i = 0; i < 4; i++)
            {
                var currentPosition = Wheels[i].position; var delta = currentPosition - previous[i]; previous[i] = currentPosition;
                // 100 is 10 m squared.
                if (delta.sqrMagnitude > 100f) continue;
                // On an articulated chassis each wheel rolls along its own
                // parent's forward direction.
                float along = Vector3.Dot(delta, GetComponent<ArticulatedChassis>() != null ? Wheels[i].parent.forward : forward);
                // Arc length divided by radius gives radians. For example, 0.5 m at radius 0.5 is
                // 1 rad, about 57.3°.
                angles[i] = Mathf.Repeat(angles[i] + along / scale * Mathf.Rad2Deg, 360f);
                // Spin is applied on top of the captured rest pose, so the original orientation is
                // kept.
                Wheels[i].localRotation = baseRotations[i] * Quaternion.AngleAxis(angles[i], LocalAxis);
            }
            previousForward = transform.forward;
        }
    }
}
