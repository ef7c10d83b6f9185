// Stand-in for Unity's ImageConversion: a texture of 8-bit channels (RGBA, or one channel) encoded as a PNG file
// (its rows top first, each unfiltered, deflated in a zlib stream, every chunk with its CRC).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static uint[] s_crc;

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int channels = tex.BytesPerPixel;
            // Unity also encodes other uncompressed formats, such as RGB24; this stub accepts only
            // 8-bit data with one or four channels and throws on anything else.
            if (tex.graphicsFormat == GraphicsFormat.R32_SFloat || channels != 1 && channels != 4)
                throw new ArgumentException("EncodeToPNG: " + tex.graphicsFormat + " is not a format of 8-bit channels");
            byte[] data = tex.GetPixelData<byte>(0).ToArray();
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = tex.height - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    z.Write(data, y * tex.width * channels, tex.width * channels);
                }
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var header = new byte[13];
            BigEndian(header, 0, (uint)tex.width);
            BigEndian(header, 4, (uint)tex.height);
            header[8] = 8;
            header[9] = (byte)(channels == 4 ? 6 : 0);
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            png.Write(head, 0, 8);
            png.Write(data, 0, data.Length);
            var crc = new byte[4];
            BigEndian(crc, 0, Crc(Crc(0xFFFFFFFFu, head, 4, 4), data, 0, data.Length) ^ 0xFFFFFFFFu);
            png.Write(crc, 0, 4);
        }

        private static uint Crc(uint crc, byte[] bytes, int offset, int count)
        {
            if (s_crc == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                s_crc = table;
            }
            for (int i = offset; i < offset + count; i++) crc = s_crc[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        private static void BigEndian(byte[] into, int at, uint value)
        {
            into[at] = (byte)(value >> 24);
            into[at + 1] = (byte)(value >> 16);
            into[at + 2] = (byte)(value >> 8);
            into[at + 3] = (byte)value;
        }
    }
}
