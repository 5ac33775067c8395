/*
 * Contract for a motion provider: connection, attitude, rotation rate, acceleration, touch,
 * recentering, and an event per sample.
 */
using System;
using UnityEngine;

namespace MotionLink
{
    public interface IMotionInput
    {
        bool IsConnected { get; }
        Quaternion Attitude { get; }
        Vector3 RotationRate { get; }
        Vector3 UserAcceleration { get; }
        bool Touching { get; }
        void Recenter();
        event Action<MotionSample> SampleReceived;
    }
}
