/*
 * Save reads the width, height and first-mip offset starting at byte 12, then visits the image in
 * 4x4 blocks. It decodes each pixel's colour and 4-bit alpha and blends it over a fixed
 * green-brown backdrop. The result goes to Png.WriteRgb.
 */
using System;
using System.IO;

namespace GalveLor;

// Renders the first mip of a BLP to a PNG over a fixed backdrop. Each 16 byte block holds eight bytes of 4-bit alpha,
// two 565 colours and sixteen two bit indices.
static class Preview
{
    public static void Save(byte[] blp, string path)
    {
        using var reader = new BinaryReader(new MemoryStream(blp)) { BaseStream = { Position = 12 } };
        int width = (int)reader.ReadUInt32(), height = (int)reader.ReadUInt32();
        uint firstMipOffset = reader.ReadUInt32();   // where the first mip starts
        var rgb = new byte[width * height * 3];
        // Partial blocks are rounded up. A width of 5 gives two blocks across, and the pixels that
        // would fall at x 5 to 7 are skipped below.
        int blocksAcross = (width + 3) / 4;

        for (int by = 0; by < (height + 3) / 4; by++)
            for (int bx = 0; bx < blocksAcross; bx++)
            {
                int at = (int)firstMipOffset + (by * blocksAcross + bx) * 16;
                ushort c0 = BitConverter.ToUInt16(blp, at + 8), c1 = BitConverter.ToUInt16(blp, at + 10);
                uint indices = BitConverter.ToUInt32(blp, at + 12);
                var palette = new[] { Color565(c0), Color565(c1), null, null };
                // The two in-between colours are 2/3 c0 + 1/3 c1 and 1/3 c0 + 2/3 c1. Index bits
                // select c0, c1, or one of these.
                palette[2] = Mix(palette[0], palette[1], 2 / 3f);
                palette[3] = Mix(palette[0], palette[1], 1 / 3f);
                for (int px = 0; px < 16; px++)
                {
                    int x = bx * 4 + px % 4, y = by * 4 + px / 4;
                    if (x >= width || y >= height) continue;
                    // Pixel 0 takes the low nibble of byte 0 and pixel 1 the high nibble. A nibble
                    // of 15 means fully opaque and 0 shows only the backdrop.
                    float alpha = (blp[at + px / 2] >> (px % 2 * 4) & 15) / 15f;
                    var colour = palette[(int)(indices >> (px * 2)) & 3];
                    var backdrop = new[] { .3f, .38f, .18f };
                    // At alpha 0 the backdrop comes out as about (76, 96, 45), because the cast to
                    // byte truncates.
                    for (int c = 0; c < 3; c++) rgb[(y * width + x) * 3 + c] = (byte)(255 * (colour[c] * alpha + backdrop[c] * (1 - alpha)));
                }
            }
        Png.WriteRgb(path, width, height, rgb);
    }

    private static float[] Color565(ushort c) => [(c >> 11 & 31) / 31f, (c >> 5 & 63) / 63f, (c & 31) / 31f];
    private static float[] Mix(float[] x, float[] y, float t) => [x[0] * t + y[0] * (1 - t), x[1] * t + y[1] * (1 - t), x[2] * t + y[2] * (1 - t)];
}
