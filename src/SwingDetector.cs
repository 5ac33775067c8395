/*
 * Turns each motion sample from a MotionInputSource into a Swing event when its rotation rate or
 * its gravity-free acceleration passes a threshold. Both readings are scaled by their thresholds,
 * and the larger ratio is the sample's intensity. After a swing fires, the detector stays disarmed
 * until a quieter sample drops below rearmFraction, and the cooldown must also have passed. Update
 * decays the live and peak intensity readings shown in the debug UI.
 */
using System;
using UnityEngine;

namespace MotionLink
{
    public class SwingDetector : MonoBehaviour
    {
        public MotionInputSource input;

        [Header("Thresholds (tune with the F1 debug view)")]
        [Tooltip("rad/s. Gentle kid swing ~6, normal ~10, hard 15+.")]
        public float rotationThreshold = 7f;
        [Tooltip("g, gravity removed. A real punch peaks around 2-5 g.")]
        public float accelThreshold = 2f;
        [Tooltip("Seconds before another swing can register.")]
        public float cooldown = 0.35f;
        [Tooltip("Must drop below this fraction of the threshold before the next swing (avoids double fires).")]
        [Range(0.1f, 0.9f)] public float rearmFraction = 0.45f;
        [Tooltip("Flip if forehand/backhand come out reversed on your phone.")]
        public bool invertDirection;

        public event Action<SwingEvent> Swing;

        /// <summary>Live intensity as a multiple of whichever threshold is exceeded most (1 = at threshold). For debug UI.</summary>
        public float CurrentIntensity { get; private set; }
        public float PeakIntensity { get; private set; }
        public int SwingCount { get; private set; }

        bool armed = true;
        /// <summary>
        /// Starting far in the past means the first swing is never held back by the cooldown.
        /// </summary>
        float lastSwingTime = -999f;

        void Start()
        {
            if (input == null) input = GetComponent<MotionInputSource>();
            if (input == null) input = MotionInputSource.Main;
            if (input != null) input.SampleReceived += OnSample;
            else Debug.LogError("[MotionLink] SwingDetector has no input assigned.");
        }

        void OnDestroy()
        {
            if (input != null) input.SampleReceived -= OnSample;
        }

        void Update()
        {
            // Current intensity falls 4 per second and peak falls 0.5 per second, so a peak of 2
            // fades out over 4 seconds.
            CurrentIntensity = Mathf.MoveTowards(CurrentIntensity, 0f, Time.deltaTime * 4f);
            PeakIntensity = Mathf.MoveTowards(PeakIntensity, 0f, Time.deltaTime * 0.5f);
        }

        void OnSample(MotionSample s)
        {
            // Dividing by the threshold makes 1 mean "at threshold"; for example, 14 rad/s against
            // 7 gives 2. The 0.01 floor guards against a zero or negative threshold.
            float rot = s.RotationRate.magnitude / Mathf.Max(0.01f, rotationThreshold);
            float acc = s.UserAcceleration.magnitude / Mathf.Max(0.01f, accelThreshold);
            float intensity = Mathf.Max(rot, acc);

            CurrentIntensity = Mathf.Max(CurrentIntensity, intensity);
            PeakIntensity = Mathf.Max(PeakIntensity, intensity);

            if (!armed)
            {
                // The sample that rearms the detector returns here, so it can never fire a swing
                // itself.
                if (intensity < rearmFraction) armed = true;
                return;
            }

            float now = Time.realtimeSinceStartup;
            // Time.realtimeSinceStartup ignores timeScale, so the cooldown still runs while the
            // game is paused.
            if (intensity < 1f || now - lastSwingTime < cooldown) return;

            armed = false;
            lastSwingTime = now;
            SwingCount++;

            // Forehand/backhand from the vertical axis of the swing plane.
            bool forehand = s.RotationRate.y >= 0f;
            if (invertDirection) forehand = !forehand;

            // Strength01 maps intensity 1 to 3 onto 0 to 1; for example, intensity 2 gives 0.5.
            var evt = new SwingEvent
            {
                Kind = rot >= acc ? SwingKind.Swing : SwingKind.Punch,
                Intensity = intensity,
                Strength01 = Mathf.Clamp01((intensity - 1f) / 2f),
                Forehand = forehand,
                RotationRate = s.RotationRate,
                UserAcceleration = s.UserAcceleration,
                Attitude = s.Attitude
            };

            Swing?.Invoke(evt);
        }
    }
}
