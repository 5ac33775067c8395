using UnityEngine;

namespace MotionLink
{
    /// <summary>
    /// Drives the MotionInputSource from this device's own sensors, so the same scenes work with and
    /// without a remote phone.
    /// </summary>
    public class LocalGyroInput : MotionInputSource
    {
        /// <summary>
        /// Pre-incremented, so the first sample carries 1.
        /// </summary>
        private uint seq;

        public override bool IsConnected
        {
            get { return DeviceSensors.Supported; }
        }

        private void Start()
        {
            DeviceSensors.Enable();
        }

        private void Update()
        {
            if (!DeviceSensors.Supported) return;

            MotionSample s = default(MotionSample);
            s.Seq = ++seq;
            s.PhoneTime = Time.realtimeSinceStartup;
            DeviceSensors.Read(ref s);

            // Any touch on the screen counts as the button.
            s.Buttons = (byte)(InputCompat.TouchCount > 0 ? 1 : 0);

            // Buttons is 1 while any touch is down. RecenterCount stays 0 because nothing here
            // changes it.
            Publish(s);
        }
    }
}
