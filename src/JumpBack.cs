/*
 * Schedules a backward jump. Arm sets a fire time and enables the component; Update waits for that
 * time, disables itself, and launches a living, grounded character backward so it reaches the
 * configured height and covers the configured distance.
 */
using UnityEngine;

namespace SpearCombo
{
    /// <summary>
    /// A short jump backward, fired after a delay, sized by the configured height and distance.
    /// </summary>
    internal class JumpBack : MonoBehaviour
    {
        private float fireAt = -1f;

        internal void Arm(float delay)
        {
            fireAt = Time.time + delay;
            enabled = true;
        }

        private void Update()
        {
            if (fireAt < 0f || Time.time < fireAt) return;
            // Resetting to -1 makes each Arm fire at most once.
            fireAt = -1f;
            enabled = false;
            var c = GetComponent<Character>();
            if (c == null || c.IsDead() || !c.IsOnGround()) return;
            float g = Mathf.Max(0.1f, -Physics.gravity.y);
            float up = Mathf.Sqrt(2f * g * Mathf.Max(0f, Plugin.JumpBackHeight.Value));
            // Example: with g 9.81 and height 0.5, up is about 3.13 and airtime about 0.64 s, so a
            // distance of 2 gives outward about 3.13.
            float airtime = 2f * up / g;
            float outward = airtime > 0.01f ? Plugin.JumpBackDistance.Value / airtime : 0f;
            var flat = -c.transform.forward;
            flat.y = 0f;
            flat.Normalize();
            c.ForceJump(flat * outward + Vector3.up * up, false);
        }
    }
}
