/*
 * These tests check MotionProtocol's wire format alone, without the engine or the network. Each
 * packet is written into a 128-byte buffer and read back. The readers must refuse buffers that are
 * too short or carry a wrong header.
 */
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
            // Every field gets a distinct non-zero value, so struct equality at the end catches a
            // field that was lost or swapped.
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

        [Fact]
        public void ScreenStateReadsBackWithItsFieldsClamped()
        {
            var buf = new byte[128];
            // Out-of-range values are clamped on write: Countdown 300 becomes 255 and Score 70000
            // becomes 65535, the byte and unsigned 16-bit maxima. Best -3 becomes 0.
            var st = new PhoneScreenState { Screen = PhoneScreen.GameOver, GameName = "Tennis", Countdown = 300, Score = 70000, Best = -3 };
            int n = MotionProtocol.WriteScreenState(buf, st);

            Assert.True(MotionProtocol.TryReadScreenState(buf, n, out var r));
            Assert.Equal(PhoneScreen.GameOver, r.Screen);
            Assert.Equal("Tennis", r.GameName);
            Assert.Equal(255, r.Countdown);
            Assert.Equal(65535, r.Score);
            Assert.Equal(0, r.Best);
        }

        [Fact]
        public void NamesAreCappedAtFortyBytesNeverEmptyAndReadAsFarAsTheyArrived()
        {
            var buf = new byte[128];
            // Written at offset 3, a name takes one length byte plus at most 40 bytes, so 50 x's
            // give 3 + 1 + 40 = 44.
            int n = MotionProtocol.WriteName(buf, 3, new string('x', 50));
            Assert.Equal(3 + 1 + 40, n);
            Assert.Equal(new string('x', 40), MotionProtocol.ReadName(buf, n, 3));

            // A null name is written so that it reads back as "?".
            n = MotionProtocol.WriteName(buf, 3, null);
            Assert.Equal("?", MotionProtocol.ReadName(buf, n, 3));

            MotionProtocol.WriteName(buf, 3, "Laptop");
            // Reading only 6 bytes leaves 2 of "Laptop"'s bytes after the offset and the length
            // byte (3 + 1 + 2), so "La" comes back.
            Assert.Equal("La", MotionProtocol.ReadName(buf, 6, 3));
        }

        [Fact]
        public void ShortOrForeignPacketsAreRefused()
        {
            var buf = new byte[128];
            var s = new MotionSample();
            int n = MotionProtocol.WriteMotion(buf, ref s);
            // One byte short of each minimum size fails.
            Assert.False(MotionProtocol.TryReadMotion(buf, n - 1, out _));
            Assert.False(MotionProtocol.TryReadScreenState(buf, MotionProtocol.ScreenStateFixedSize - 1, out _));
            Assert.False(MotionProtocol.TryReadHeader(buf, MotionProtocol.HeaderSize - 1, out _));
            // The header is refused if its version byte is one higher, and also if its first byte
            // is zero. The version is restored first, so the zero byte is the only fault in the
            // second check.
            buf[1] = MotionProtocol.Version + 1;
            Assert.False(MotionProtocol.TryReadHeader(buf, n, out _));
            buf[1] = MotionProtocol.Version;
            buf[0] = 0;
            Assert.False(MotionProtocol.TryReadHeader(buf, n, out _));
        }
    }
}
