// Stand-in for the sign-in service's QR-code image: draws the given bytes as a black/white grid (not the QR
// standard) and encodes it as a PNG by hand (zlib = deflate + adler32, chunks with crc32), so no GDI+ is needed.
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Stubs.WebServices
{
    internal static class Png
    {
        const int Cell = 6, Quiet = 3;

        /// <summary>Cells, row by row: a frame, then 16 bits of length, the data bits (MSB first) and an 8-bit sum.</summary>
        public static byte[] DrawCode(byte[] data)
        {
            var bits = new System.Collections.Generic.List<bool>();
            void Byte(int b) { for (int i = 7; i >= 0; i--) bits.Add(((b >> i) & 1) == 1); }
            Byte(data.Length >> 8); Byte(data.Length & 0xFF);
            int sum = 0;
            foreach (var b in data) { Byte(b); sum = (sum + b) & 0xFF; }
            Byte(sum);
            int inner = 1;
            while (inner * inner < bits.Count) inner++;
            int cells = inner + 2, size = (cells + 2 * Quiet) * Cell;
            var px = new byte[size, size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int cx = x / Cell - Quiet, cy = y / Cell - Quiet;
                    bool black;
                    if (cx < 0 || cy < 0 || cx >= cells || cy >= cells) black = false;
                    else if (cx == 0 || cy == 0 || cx == cells - 1 || cy == cells - 1) black = true;
                    else { int i = (cy - 1) * inner + (cx - 1); black = i < bits.Count && bits[i]; }
                    px[y, x] = black ? (byte)0 : (byte)255;
                }
            return Encode(px);
        }

        /// <summary>8-bit grayscale PNG, filter type 0 on every row.</summary>
        public static byte[] Encode(byte[,] gray)
        {
            int h = gray.GetLength(0), w = gray.GetLength(1);
            var raw = new byte[h * (w + 1)];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) raw[y * (w + 1) + 1 + x] = gray[y, x];
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream();
            BE(ihdr, (uint)w); BE(ihdr, (uint)h);
            ihdr.Write(new byte[] { 8, 0, 0, 0, 0 }, 0, 5); // depth 8, grayscale, deflate, filter 0, no interlace
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", Zlib(raw));
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static byte[] Zlib(byte[] data)
        {
            var ms = new MemoryStream();
            ms.WriteByte(0x78); ms.WriteByte(0x9C);
            using (var d = new DeflateStream(ms, CompressionLevel.Optimal, true)) d.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (var x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            BE(ms, (b << 16) | a);
            return ms.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var t = Encoding.ASCII.GetBytes(type);
            BE(s, (uint)data.Length);
            s.Write(t, 0, 4); s.Write(data, 0, data.Length);
            uint c = 0xFFFFFFFF;
            foreach (var x in t) c = Crc(c, x);
            foreach (var x in data) c = Crc(c, x);
            BE(s, c ^ 0xFFFFFFFF);
        }

        static uint Crc(uint c, byte x)
        {
            c ^= x;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }

        static void BE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
    }
}
