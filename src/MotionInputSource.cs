using System;
using UnityEngine;

namespace MotionLink
{
    /// <summary>
    /// Base class for any continuous motion provider. Callers read whichever instance is on <see cref="Main"/>,
    /// so swapping hardware means swapping a component rather than poking at concrete types.
    ///
    /// Also owns the Recenter rule. Yaw is relative — a sensor cannot know which way is "forward"
    /// — and which way the phone *happens to be pointing* is not forward either.
    /// Attitude, rotation rate and acceleration are therefore published with a yaw offset applied.
    ///
    /// Zeroing yaw is the obvious rule but has two boundary cases. An exactly vertical phone has no
    /// horizontal heading to measure against, so it falls back to referencing the face direction.
    /// And a perfectly flat phone has no usable answer either way, so nothing is changed rather than
    /// snapping through an undefined axis.
    /// </summary>
    public abstract class MotionInputSource : MonoBehaviour, IMotionInput
    {
        /// <summary>
        /// The first enabled instance wins; a later one registers only if it is enabled after Main
        /// has been cleared.
        /// </summary>
        public static MotionInputSource Main { get; private set; }

        public abstract bool IsConnected { get; }

        public event Action<MotionSample> SampleReceived;
        public event Action Recentered;

        /// <summary>
        /// The offset multiplies on the left, so it turns the whole attitude about world Y and
        /// leaves tilt from vertical unchanged.
        /// </summary>
        public Quaternion Attitude       => yawOffset * rawAttitude;
        public Vector3 RotationRate      => yawOffset * rawRate;
        public Vector3 UserAcceleration  => yawOffset * rawAccel;
        public bool Touching             { get; protected set; }
        public MotionSample Latest       { get; private set; }

        private Quaternion yawOffset = Quaternion.identity;
        private Quaternion rawAttitude = Quaternion.identity;
        private Vector3 rawRate, rawAccel;

        protected virtual void OnEnable()
        {
            if (Main == null) Main = this;
        }

        protected virtual void OnDisable()
        {
            if (Main == this) Main = null;
        }

        public void Recenter()
        {
            // Horizontal component of the current up-vector — the direction the handle occupies
            // once attitude has been rotated out of it.
            Vector3 up = rawAttitude * Vector3.up;
            // Dropping Y keeps only heading. A phone leaning 30° from vertical gives sqrMagnitude
            // sin²30° = 0.25, above the 0.1 cutoff.
            Vector3 horiz = new Vector3(up.x, 0f, up.z);

            // Near-vertical: the phone is standing on its edge and up has no horizontal lean.
            // Fall back to where the screen face points instead.
            if (horiz.sqrMagnitude < 0.1f)
            {
                // Below 0.1 the lean is under about 18° from vertical, too little for a stable
                // heading.
                Vector3 fwd = rawAttitude * Vector3.forward;
                horiz = new Vector3(fwd.x, 0f, fwd.z);
            }

            // Degenerate: flat on a table, nothing to latch onto.
            if (horiz.sqrMagnitude < 1e-6f) return;

            // Atan2(x, z) measures from +Z toward +X. For example, horiz (1,0,0) gives 90°, and
            // the -90° offset turns that direction onto +Z.
            float yaw = Mathf.Atan2(horiz.x, horiz.z) * Mathf.Rad2Deg;
            yawOffset = Quaternion.Euler(0f, -yaw, 0f);
            Recentered?.Invoke();
        }

        protected void Publish(MotionSample raw)
        {
            // Raw values must be stored first, because the corrected properties are computed from
            // these fields.
            rawAttitude = raw.Attitude;
            rawRate     = raw.RotationRate;
            rawAccel    = raw.UserAcceleration;
            Touching    = raw.Touching;

            MotionSample corrected = raw;
            corrected.Attitude         = Attitude;
            corrected.RotationRate     = RotationRate;
            corrected.UserAcceleration = UserAcceleration;

            // Latest is set before the event so handlers that read it see this same sample.
            Latest = corrected;
            SampleReceived?.Invoke(corrected);
        }
    }
}
