using MotionLink;
using UnityEngine;
using Xunit;

namespace MotionLink.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void MotionPacketReadsBackTheSame()
        {
            var s = new MotionSample
            {
                Seq = 42, PhoneTime = 1.5f, Attitude = new Quaternion(0.1f, 0.2f, 0.3f, 0.9f),
                RotationRate = new Vector3(1f, -2f, 3f), UserAcceleration = new Vector3(0.5f, 0f, -0.5f),
                Buttons = 1, RecenterCount = 7
            };
            var buf = new byte[128];
            int n = MotionProtocol.WriteMotion(buf, ref s);

            Assert.Equal(MotionProtocol.MotionPacketSize, n);
            Assert.True(MotionProtocol.TryReadHeader(buf, n, out var type));
            Assert.Equal(MotionProtocol.PacketType.Motion, type);
            Assert.True(MotionProtocol.TryReadMotion(buf, n, out var r));
            Assert.Equal(s, r);
        }
    }
}
