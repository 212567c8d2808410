/*
 * Writes a minimal PNG: the signature, an IHDR chunk, an optional extra chunk of eight zero bytes,
 * one zlib-compressed IDAT of all-black pixels and an IEND, so tests can make pictures of any size
 * or inject a chunk.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

// Builds small RGB PNG files for the tests, with an optional extra chunk after IHDR.
static class Png
{
  public static byte[] Make(int width, int height, string extraChunk = null)
  {
    var ms = new MemoryStream();
    ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
    var header = new byte[13];
    // Per the PNG header layout, byte 8 is the bit depth and byte 9 the colour type; the
    // compression, filter and interlace bytes stay zero.
    BigEndian(header, 0, (uint)width); BigEndian(header, 4, (uint)height); header[8] = 8; header[9] = 2;
    Chunk(ms, "IHDR", header);
    if (extraChunk != null) Chunk(ms, extraChunk, new byte[8]);
    var pixels = new MemoryStream();
    using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, true))
      for (int y = 0; y < height; y++) z.Write(new byte[1 + width * 3]);
    Chunk(ms, "IDAT", pixels.ToArray());
    Chunk(ms, "IEND", Array.Empty<byte>());
    return ms.ToArray();
  }

  static void BigEndian(byte[] b, int p, uint v) { b[p] = (byte)(v >> 24); b[p + 1] = (byte)(v >> 16); b[p + 2] = (byte)(v >> 8); b[p + 3] = (byte)v; }

  static void Chunk(Stream s, string type, byte[] data)
  {
    var body = new byte[4 + data.Length];
    Encoding.ASCII.GetBytes(type).CopyTo(body, 0); data.CopyTo(body, 4);
    uint crc = 0xffffffff;
    // The CRC-32 that PNG requires, computed bit by bit over the type and data but not the length
    // field.
    foreach (var b in body) { crc ^= b; for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ ((crc & 1) == 1 ? 0xedb88320u : 0); }
    var field = new byte[4];
    BigEndian(field, 0, (uint)data.Length); s.Write(field);
    s.Write(body);
    BigEndian(field, 0, crc ^ 0xffffffff); s.Write(field);
  }
}
