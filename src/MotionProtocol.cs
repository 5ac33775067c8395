/*
 * Encodes and decodes the UDP packets exchanged between phone and host, and defines the enums and
 * structs they carry. Every packet opens with a three-byte header of magic, version and type,
 * written by WriteHeader and checked by TryReadHeader. The TryRead methods start reading after the
 * header without checking it, so TryReadHeader must be called first to validate the packet and
 * pick the reader. Writers fill a caller-supplied buffer from index zero and return the byte count
 * to send. They chain Put helpers that each return the next offset. Multi-byte fields go through
 * BitConverter, so both ends must share byte order.
 */
using System;
using System.Text;
using UnityEngine;

namespace MotionLink
{
    /// <summary>
    /// UDP wire format shared by the phone and the host.
    /// Fields use the platform byte order of <see cref="BitConverter"/>.
    /// </summary>
    public static class MotionProtocol
    {
        /// <summary>
        /// Both sides compile against this constant, so changing it moves the listening port on
        /// both ends at once.
        /// </summary>
        public const int HostPort       = 47800;   // Mac listens, phone sends
        public const byte Magic         = 0x4D;    // 'M'
        public const byte Version       = 0x01;
        /// <summary>
        /// Stored as the single byte at index 2 of every packet.
        /// </summary>
        public enum PacketType : byte
        {
            Motion    = 1,
            Hello     = 2,   // phone -> mac: { name }
            Welcome   = 3,   // mac   -> phone: { accepted, reason? }
            Haptic    = 4,   // mac   -> phone: { style }
            Ping      = 5,   // phone -> mac (link test)
            Pong      = 6,   // mac   -> phone: { seq of the Ping }
            Bye       = 7,   // either direction
            MenuInput = 8,   // phone -> menu host: { button }  — stands in for keyboard/arrows
            ScreenState = 9, // menu host -> phone: { screen }  — drives the companion UI
        }

        // Offsets
        public const int HeaderSize         = 3;   // magic + ver + type
        /// <summary>
        /// Layout after the header: sequence uint (4), phone time float (4), attitude quaternion
        /// x,y,z,w (16), rotation rate (12), user acceleration (12), buttons byte (1), recenter
        /// count byte (1).
        /// </summary>
        public const int MotionPacketSize   = HeaderSize + 4 + 4 + 16 + 12 + 12 + 1 + 1;   // = 53

        /// <summary>Seconds with no packet before the source declares itself disconnected.</summary>
        public const float TimeoutSeconds = 3.0f;

        /// <summary>Fixed prefix ahead of the trailing name: header + screen + countdown + 2 score + 2 best.</summary>
        public const int ScreenStateFixedSize = HeaderSize + 1 + 1 + 2 + 2;

        /// <summary>
        /// Produces a five-byte packet: the header, the button's wire byte, then pressId. The
        /// return value is the length to send.
        /// </summary>
        public static int WriteMenuInput(byte[] buf, MenuButton button, byte pressId)
        {
            int o = WriteHeader(buf, PacketType.MenuInput);
            buf[o++] = (byte)button;
            buf[o++] = pressId;
            return o;
        }

        /// <summary>
        /// Header + screen + countdown + score + best + name.
        /// </summary>
        public static int WriteScreenState(byte[] buf, PhoneScreenState st)
        {
            int o = WriteHeader(buf, PacketType.ScreenState);
            buf[o++] = (byte)st.Screen;
            // Clamped into one byte rather than wrapped, so -3 is sent as 0 and 300 as 255.
            buf[o++] = (byte)Math.Max(0, Math.Min(255, st.Countdown));
            // Score and Best are clamped to the ushort range the same way, so 70000 is sent as
            // 65535 and negatives as 0.
            o = PutUShort(buf, o, (ushort)Math.Max(0, Math.Min(65535, st.Score)));
            o = PutUShort(buf, o, (ushort)Math.Max(0, Math.Min(65535, st.Best)));
            // A null or empty GameName reaches WriteName as an empty string, which writes "?", so
            // the name slot is never empty on the wire.
            return WriteName(buf, o, st.GameName ?? "");
        }

        /// <summary>
        /// Needs at least the nine-byte fixed prefix. A packet of exactly nine bytes decodes with
        /// an empty GameName. The screen byte is cast straight to PhoneScreen.
        /// </summary>
        public static bool TryReadScreenState(byte[] buf, int len, out PhoneScreenState st)
        {
            st = default;
            if (len < ScreenStateFixedSize) return false;
            int o = HeaderSize;
            st.Screen    = (PhoneScreen)buf[o++];
            st.Countdown = buf[o++];
            st.Score     = ReadUShort(buf, o); o += 2;
            st.Best      = ReadUShort(buf, o); o += 2;
            st.GameName  = ReadName(buf, len, o);
            return true;
        }

        public static bool TryReadHeader(byte[] buf, int len, out PacketType type)
        {
            type = default;
            // Rejects a null buffer, anything shorter than three bytes, or a wrong magic or
            // version byte. Any type byte is accepted, including values not listed in PacketType.
            if (buf == null || len < HeaderSize || buf[0] != Magic || buf[1] != Version) return false;
            type = (PacketType)buf[2];
            return true;
        }

        /// <summary>
        /// Only the length is checked here. Fields are read in the same order WriteMotion writes
        /// them, each advancing the shared offset.
        /// </summary>
        public static bool TryReadMotion(byte[] buf, int len, out MotionSample s)
        {
            s = default;
            if (len < MotionPacketSize) return false;
            int o = HeaderSize;
            s.Seq              = BitConverter.ToUInt32(buf, o); o += 4;
            s.PhoneTime        = BitConverter.ToSingle(buf, o); o += 4;
            s.Attitude         = ReadQuat(buf, ref o);
            s.RotationRate     = ReadVec(buf, ref o);
            s.UserAcceleration = ReadVec(buf, ref o);
            s.Buttons          = buf[o++];
            s.RecenterCount    = buf[o++];
            return true;
        }

        public static string ReadName(byte[] buf, int len, int offset)
        {
            if (len <= offset) return "";
            // The prefix byte is clamped to the bytes actually received. With len 20, offset 9 and
            // a prefix of 40, only 10 bytes are decoded.
            int n = Math.Min(buf[offset], len - offset - 1);
            return n > 0 ? Encoding.UTF8.GetString(buf, offset + 1, n) : "";
        }

        public static float  ReadFloat(byte[] buf, int offset)  => BitConverter.ToSingle(buf, offset);
        public static ushort ReadUShort(byte[] buf, int offset) => BitConverter.ToUInt16(buf, offset);

        public static int WriteHeader(byte[] buf, PacketType type)
        {
            buf[0] = Magic;
            buf[1] = Version;
            buf[2] = (byte)type;
            return HeaderSize;
        }

        public static int WriteMotion(byte[] buf, ref MotionSample s)
        {
            int o = WriteHeader(buf, PacketType.Motion);
            o = PutUInt(buf, o, s.Seq);
            o = PutFloat(buf, o, s.PhoneTime);
            o = PutQuat(buf, o, s.Attitude);
            o = PutVec(buf, o, s.RotationRate);
            o = PutVec(buf, o, s.UserAcceleration);
            buf[o++] = s.Buttons;
            buf[o++] = s.RecenterCount;
            return o;
        }

        /// <summary>
        /// Writes a one-byte length prefix followed by up to 40 UTF-8 bytes. A 50-byte name
        /// therefore writes prefix 40 and returns o + 41. The buffer must have room for that.
        /// </summary>
        public static int WriteName(byte[] buf, int o, string name)
        {
            byte[] n = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(name) ? "?" : name);
            int len = Math.Min(n.Length, 40);
            buf[o++] = (byte)len;
            Buffer.BlockCopy(n, 0, buf, o, len);
            return o + len;
        }

        /// <summary>
        /// Each Put helper copies its BitConverter bytes at o and returns the offset just past
        /// them, which lets writers chain calls.
        /// </summary>
        public static int PutFloat(byte[] buf, int o, float v) { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, buf, o, 4); return o + 4; }
        public static int PutUInt(byte[] buf, int o, uint v)   { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, buf, o, 4); return o + 4; }
        public static int PutUShort(byte[] buf, int o, ushort v){ Buffer.BlockCopy(BitConverter.GetBytes(v), 0, buf, o, 2); return o + 2; }
        static int PutVec(byte[] buf, int o, Vector3 v)        { o = PutFloat(buf, o, v.x); o = PutFloat(buf, o, v.y); return PutFloat(buf, o, v.z); }
        static int PutQuat(byte[] buf, int o, Quaternion q)    { o = PutFloat(buf, o, q.x); o = PutFloat(buf, o, q.y); o = PutFloat(buf, o, q.z); return PutFloat(buf, o, q.w); }
        /// <summary>
        /// Readers advance o by reference; ReadQuat expects x, y, z, w in the order PutQuat writes
        /// them.
        /// </summary>
        static Vector3 ReadVec(byte[] buf, ref int o)          { var v = new Vector3(BitConverter.ToSingle(buf, o), BitConverter.ToSingle(buf, o + 4), BitConverter.ToSingle(buf, o + 8)); o += 12; return v; }
        static Quaternion ReadQuat(byte[] buf, ref int o)      { var q = new Quaternion(BitConverter.ToSingle(buf, o), BitConverter.ToSingle(buf, o + 4), BitConverter.ToSingle(buf, o + 8), BitConverter.ToSingle(buf, o + 12)); o += 16; return q; }
    }

    /// <summary>
    /// A button the phone fires once and forgets. Named rather than bit-flagged because a tap is
    /// an event, not a held state. Values are wire bytes.
    /// </summary>
    public enum MenuButton : byte
    {
        /// <summary>
        /// These numbers are the bytes sent in MenuInput packets, so renumbering breaks
        /// compatibility with the other side.
        /// </summary>
        Up   = 1,
        Down = 2,
        Left = 3,
        Right = 4,
        Ok = 5,
        Back = 6,
        StartGame = 7,
    }

    /// <summary>Which phone screen the companion UI should be showing.</summary>
    public enum PhoneScreen : byte
    {
        /// <summary>
        /// Only Hub is numbered explicitly; the rest follow as 1 to 5, so inserting a member shifts
        /// every later wire value.
        /// </summary>
        Hub = 0,
        Loading,
        GameReady,
        Countdown,
        Playing,
        GameOver,
    }

    public struct PhoneScreenState
    {
        public PhoneScreen Screen;
        public string GameName;
        public int Countdown, Score, Best;

        /// <summary>
        /// Compares all five fields; GameName uses string value equality, so two separately built
        /// but equal names match.
        /// </summary>
        public bool SameAs(PhoneScreenState o) =>
            Screen == o.Screen && Countdown == o.Countdown && Score == o.Score && Best == o.Best && GameName == o.GameName;
    }

    public struct SwingEvent
    {
        public SwingKind Kind;
        public float Intensity;
        public float Strength01;
        public bool  Forehand;
        public Vector3 RotationRate;
        public Vector3 UserAcceleration;
        public Quaternion Attitude;
    }
    public enum SwingKind { Swing, Punch }

    public enum TennisState { Ready, Countdown, Playing, GameOver }

    public struct MotionSample
    {
        public uint Seq;
        public float PhoneTime;
        public Quaternion Attitude;
        public Vector3 RotationRate;
        public Vector3 UserAcceleration;
        public byte Buttons;
        public byte RecenterCount;
        /// <summary>
        /// Only bit 0 of Buttons is read as the touch flag; other bits are ignored here.
        /// </summary>
        public bool Touching => (Buttons & 0x01) != 0;
    }
}
