// Part of the device stand-in: the packet frame the device side mirrors. Every packet is
// cid(4) func(1) cmd(1) length(2) then its body; a func with bit 0x80 carries an 8-byte key after
// byte 6 on the wire, made from the first 6 bytes.
using System;
using System.Linq;
using System.Text;

namespace DeviceStandIn
{
    internal static class Framing
    {
        private static readonly byte[] CipherCode = Encoding.ASCII.GetBytes("CIPHER\0");

        public static byte[] Pack(byte[] cid, byte func, byte cmd, byte[] body)
        {
            byte[] p = new byte[8 + body.Length];
            Array.Copy(cid, p, 4);
            p[4] = func;
            p[5] = cmd;
            BitConverter.GetBytes((ushort)p.Length).CopyTo(p, 6);
            body.CopyTo(p, 8);
            return p;
        }

        public static byte[] Wrap(byte[] p)
        {
            if ((p[4] & 0x80) == 0)
                return p;
            return p.Take(6).Concat(Key(p)).Concat(p.Skip(6)).ToArray();
        }

        /// <summary>
        /// The packet without its key, or null when it is too short or its key does not check.
        /// </summary>
        public static byte[] Unwrap(byte[] raw)
        {
            if (raw.Length < 8)
                return null;
            if ((raw[4] & 0x80) == 0)
                return raw;
            if (raw.Length < 16 || !Key(raw).SequenceEqual(raw.Skip(6).Take(8)))
                return null;
            return raw.Take(6).Concat(raw.Skip(14)).ToArray();
        }

        private static byte[] Key(byte[] p)
        {
            byte[] key = new byte[8];
            for (int i = 0; i < 6; i++)
            {
                key[i] = (byte)(p[i] ^ CipherCode[i]);
                key[6] += p[i];
            }
            for (int i = 0; i < 7; i++)
            {
                key[7] += key[i];
            }
            return key;
        }

        /// <summary>
        /// ASCII text from offset up to its NUL or the end of the field.
        /// </summary>
        public static string Text(byte[] p, int offset, int length)
        {
            if (offset >= p.Length)
                return "";
            return Encoding.ASCII.GetString(p, offset, Math.Min(length, p.Length - offset)).Split('\0')[0];
        }
    }
}
