/*
 * Turns a packed RGB byte array into a PNG file. WriteRgb writes the signature, then builds the
 * IHDR, IDAT and IEND chunks, and WriteChunk frames each one with its length and CRC. The IDAT
 * body comes from Scanlines and then Zlib. Every multi-byte number goes out big-endian through
 * PutBigEndian.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace GalveLor;

// A minimal PNG writer: 8 bit truecolour, unfiltered scanlines, one deflated IDAT chunk.
static class Png
{
    public static void WriteRgb(string path, int width, int height, byte[] rgb)
    {
        using var stream = File.Create(path);
        // The eight-byte PNG signature, which must come before the first chunk.
        stream.Write([137, 80, 78, 71, 13, 10, 26, 10], 0, 8);
        var header = new byte[13];
        // IHDR is 13 bytes. The last three (compression, filter, interlace) stay zero, which means
        // deflate, the standard filter set and no interlacing.
        PutBigEndian(header, 0, (uint)width);
        PutBigEndian(header, 4, (uint)height);
        header[8] = 8;   // bit depth
        header[9] = 2;   // colour type: truecolour
        WriteChunk(stream, "IHDR", header);
        // rgb must hold at least width*height*3 bytes, packed row after row with no padding.
        WriteChunk(stream, "IDAT", Zlib(Scanlines(width, height, rgb)));
        WriteChunk(stream, "IEND", []);
    }

    // Each row is preceded by its filter byte; none are filtered here.
    private static byte[] Scanlines(int width, int height, byte[] rgb)
    {
        int row = width * 3;
        var data = new byte[(row + 1) * height];
        // Each row is shifted one byte along so its filter byte can stay zero (None). For width 2
        // and height 2, row is 6, data is 14 bytes, and row 1 starts at offset 8.
        for (int y = 0; y < height; y++) Buffer.BlockCopy(rgb, y * row, data, y * (row + 1) + 1, row);
        return data;
    }

    private static byte[] Zlib(byte[] data)
    {
        using var stream = new MemoryStream();
        // Together the two header bytes make 0x7801 = 30721 = 31*991, and a zlib header must be a
        // multiple of 31.
        stream.WriteByte(0x78);   // deflate, 32k window
        stream.WriteByte(0x01);   // no preset dictionary
        // The deflate stream has to be disposed, which writes its final block, before the checksum
        // is appended. leaveOpen keeps the memory stream usable after that.
        using (var deflate = new DeflateStream(stream, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(data, 0, data.Length);
        var sum = new byte[4];
        // The Adler-32 is taken over the uncompressed scanlines, not the deflated bytes.
        PutBigEndian(sum, 0, Adler32(data));
        stream.Write(sum, 0, 4);
        return stream.ToArray();
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        var length = new byte[4];
        PutBigEndian(length, 0, (uint)data.Length);
        stream.Write(length, 0, 4);

        // The CRC covers the type and the data but not the length.
        var body = new byte[4 + data.Length];
        Encoding.ASCII.GetBytes(type, 0, 4, body, 0);
        Buffer.BlockCopy(data, 0, body, 4, data.Length);
        stream.Write(body, 0, body.Length);

        var crc = new byte[4];
        PutBigEndian(crc, 0, Crc32(body));
        stream.Write(crc, 0, 4);
    }

    private static uint Adler32(byte[] data)
    {
        uint a = 1, b = 0;
        foreach (byte x in data)
        {
            a = (a + x) % 65521;
            b = (b + a) % 65521;
        }
        // For the single byte 0x01, a=2 and b=2, so the sum is 0x00020002.
        return (b << 16) | a;
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint Crc32(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte x in data) crc = CrcTable[(crc ^ x) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFF;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            // This is the reflected CRC-32 polynomial, and it gives the table PNG's chunk
            // checksums expect.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[i] = c;
        }
        return table;
    }

    private static void PutBigEndian(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }
}
