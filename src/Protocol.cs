/*
 * Builds and reads the scanner's wire format. Frame wraps a payload as the marker EF DF, a 16-bit
 * type, length and payload checksum, the payload, then FC FA, with every 16-bit field
 * little-endian. Command builders go through Subpacket, which prefixes the data with a sub-command
 * byte, its length and two fields fixed at 1. U16 reads the same little-endian form, and Hex and
 * ParseHex convert bytes to and from spaced hex text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ImageToolStudio
{
    public sealed class Packet
    {
        public ushort Type;
        public byte[] Payload;
        public byte[] Wire;
    }

    public static class Protocol
    {
        public static int U16(byte[] b, int offset)
        {
            // Low byte first: {0x34, 0x12} gives 0x1234.
            return b[offset] | b[offset + 1] << 8;
        }

        public static byte[] Frame(int type, byte[] payload)
        {
            int sum = 0;
            // The checksum is the payload byte sum kept to 16 bits; payload {0xFF, 0x02} gives
            // 0x0101.
            foreach (byte value in payload) sum = (sum + value) & 0xFFFF;
            // Ten extra bytes: two marker bytes, six header bytes and two trailer bytes.
            byte[] wire = new byte[payload.Length + 10];
            wire[0] = 0xEF;
            wire[1] = 0xDF;
            Put(wire, 2, type);
            Put(wire, 4, payload.Length);
            Put(wire, 6, sum);
            Buffer.BlockCopy(payload, 0, wire, 8, payload.Length);
            wire[wire.Length - 2] = 0xFC;
            wire[wire.Length - 1] = 0xFA;
            return wire;
        }

        public static string Hex(byte[] bytes)
        {
            // Gives uppercase pairs separated by spaces, such as "0A FF".
            return BitConverter.ToString(bytes).Replace("-", " ");
        }

        public static byte[] ParseHex(string text)
        {
            string digits = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
            // Whitespace anywhere is ignored, so "0a f f" parses to {0x0A, 0xFF}; an odd digit
            // count throws.
            if (digits.Length % 2 != 0 || !digits.All(Uri.IsHexDigit)) throw new ArgumentException(Ui.T("HEX 格式无效：只能包含 0-9、A-F 和空白，且位数须为偶数。"));
            byte[] bytes = new byte[digits.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(Uri.FromHex(digits[2 * i]) << 4 | Uri.FromHex(digits[2 * i + 1]));
            return bytes;
        }

        public static byte[] ReadParameters()
        {
            return Subpacket(7, 20, new byte[0]);
        }

        public static byte[] SetParameters(CameraParameters p)
        {
            p.Validate();
            List<byte> data = new List<byte>();
            // Each value is four bytes in the host's byte order, written in this fixed order, 32
            // bytes in all.
            foreach (int value in new[] { p.Width, p.Height, p.AcquisitionValue, p.MinExposure, p.MaxExposure, p.Gain, p.LedCurrent, p.TargetBrightness })
                data.AddRange(BitConverter.GetBytes(value));
            return Subpacket(7, 21, data.ToArray());
        }

        public static byte[] StartImages(bool continuous)
        {
            return Subpacket(6, 16, new byte[] { (byte)(continuous ? 1 : 0) });
        }

        public static byte[] StopImages()
        {
            return Subpacket(6, 17, new byte[0]);
        }

        private static byte[] Subpacket(int type, int sub, byte[] data)
        {
            // Seven header bytes precede the data; for StopImages the payload is 11 00 00 01 00 01
            // 00, framed to 17 bytes.
            byte[] payload = new byte[data.Length + 7];
            payload[0] = (byte)sub;
            Put(payload, 1, data.Length);
            Put(payload, 3, 1);
            Put(payload, 5, 1);
            Buffer.BlockCopy(data, 0, payload, 7, data.Length);
            return Frame(type, payload);
        }

        private static void Put(byte[] b, int offset, int value)
        {
            b[offset] = (byte)value;
            b[offset + 1] = (byte)(value >> 8);
        }
    }
}
