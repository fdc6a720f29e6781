/*
 * Parses a binary blob of decoded symbols into DeviceDecode records. The blob holds a 16-bit
 * little-endian symbol count, then for each symbol a code byte, a point-count byte, that many x/y
 * pairs of 16-bit values, a 16-bit text length and that many bytes of UTF-8 text. Take16 and Need
 * share one moving offset and check bounds before each read. Truncated data, a symbol with zero
 * points, or leftover bytes all throw InvalidDataException.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace ImageToolStudio
{
    public sealed class DeviceDecode
    {
        public byte CodeId;
        public string Text;
        public Point[] Points;
    }

    public static class NativeMetadata
    {
        public static List<DeviceDecode> Decode(byte[] data)
        {
            int offset = 0;
            int count = Take16(data, ref offset);
            List<DeviceDecode> decodes = new List<DeviceDecode>();
            for (int i = 0; i < count; i++)
            {
                Need(data, offset, 2);
                // The point array is sized from the second byte, so a symbol holds at most 255
                // points.
                DeviceDecode decode = new DeviceDecode { CodeId = data[offset], Points = new Point[data[offset + 1]] };
                offset += 2;
                if (decode.Points.Length == 0) throw new InvalidDataException("Decode metadata has a symbol without points.");
                for (int j = 0; j < decode.Points.Length; j++)
                {
                    // X is read into a local first because each Take16 call advances the offset;
                    // both coordinates come out unsigned, 0 to 65535.
                    int x = Take16(data, ref offset);
                    decode.Points[j] = new Point(x, Take16(data, ref offset));
                }
                int length = Take16(data, ref offset);
                Need(data, offset, length);
                decode.Text = Encoding.UTF8.GetString(data, offset, length);
                offset += length;
                decodes.Add(decode);
            }
            // The count must account for every byte, so a blob longer than its declared symbols is
            // rejected rather than partly used.
            if (offset != data.Length) throw new InvalidDataException("Decode metadata has trailing bytes.");
            return decodes;
        }

        /// <summary>
        /// Checks bounds before reading, then advances by two; bytes 0x34 0x12 yield 0x1234.
        /// </summary>
        private static int Take16(byte[] data, ref int offset)
        {
            Need(data, offset, 2);
            offset += 2;
            return Protocol.U16(data, offset - 2);
        }

        private static void Need(byte[] data, int offset, int count)
        {
            if (offset + count > data.Length) throw new InvalidDataException("Decode metadata is truncated.");
        }
    }
}
