/*
 * Checks the BLP2 signature and DXT compression, then decodes the first mip level, found at the
 * header's offset, block by block into an Image, choosing DXT1, DXT3 or DXT5 from the alpha depth
 * and alpha type bytes.
 */
namespace GalveLor;

using System;
using System.IO;

/// <summary>Decodes the first mip level of a DXT compressed BLP2 texture.</summary>
static class BlpReader
{
    const int DxtCompression = 2;

    public static Image Decode(byte[] blp)
    {
        if (blp.Length < 148 || blp[0] != (byte)'B' || blp[1] != (byte)'L' || blp[2] != (byte)'P' || blp[3] != (byte)'2')
            throw new InvalidDataException("Not a BLP2 texture.");
        byte compression = blp[8];
        byte alphaDepth = blp[9];
        byte alphaType = blp[10];
        int width = BitConverter.ToInt32(blp, 12);
        int height = BitConverter.ToInt32(blp, 16);
        int offset = BitConverter.ToInt32(blp, 20);
        if (compression != DxtCompression)
            throw new InvalidDataException("Only DXT compressed BLP2 textures are supported.");
        // Alpha depth 0 or 1 means DXT1 with 8-byte blocks; otherwise alpha type 7 means DXT5 and
        // anything else DXT3, both with 16-byte blocks.
        bool dxt1 = alphaDepth <= 1;
        bool dxt5 = !dxt1 && alphaType == 7;
        var image = new Image(width, height);
        int blockSize = dxt1 ? 8 : 16;
        // Blocks cover 4 by 4 pixels, rounded up: a 10 pixel wide image has 3 blocks a row, and
        // pixels past the edge are skipped.
        int blocksWide = (width + 3) / 4;
        for (int blockY = 0; blockY < (height + 3) / 4; blockY++)
        {
            for (int blockX = 0; blockX < blocksWide; blockX++)
            {
                int block = offset + (blockY * blocksWide + blockX) * blockSize;
                float[]? alpha = dxt1 ? null : dxt5 ? Dxt5Alpha(blp, block) : Dxt3Alpha(blp, block);
                int colourBlock = dxt1 ? block : block + 8;
                var palette = ColourPalette(blp, colourBlock, dxt1);
                uint indices = BitConverter.ToUInt32(blp, colourBlock + 4);
                for (int i = 0; i < 16; i++)
                {
                    int x = blockX * 4 + i % 4;
                    int y = blockY * 4 + i / 4;
                    if (x < width && y < height)
                    {
                        // Two bits a pixel, lowest first, pick one of four palette entries.
                        var colour = palette[(indices >> (i * 2)) & 3];
                        image.Set(x, y, colour[0], colour[1], colour[2], alpha == null ? colour[3] : alpha[i]);
                    }
                }
            }
        }
        return image;
    }

    static float[][] ColourPalette(byte[] data, int at, bool dxt1)
    {
        ushort first = BitConverter.ToUInt16(data, at);
        ushort second = BitConverter.ToUInt16(data, at + 2);
        var a = Expand565(first);
        var b = Expand565(second);
        // Four colours when first is above second or the block is not DXT1; otherwise a midpoint
        // and a fourth entry of all zeros, transparent black.
        if (!dxt1 || first > second)
            return [Colour(a, b, 1, 0, 1), Colour(a, b, 0, 1, 1), Colour(a, b, 2, 1, 3), Colour(a, b, 1, 2, 3)];
        return [Colour(a, b, 1, 0, 1), Colour(a, b, 0, 1, 1), Colour(a, b, 1, 1, 2), new float[4]];
    }

    static int[] Expand565(ushort colour)
    {
        int red = colour >> 11 & 31;
        int green = colour >> 5 & 63;
        int blue = colour & 31;
        // Shifts without filling the low bits, so full red 31 becomes 248, not 255.
        return [red << 3, green << 2, blue << 3];
    }

    static float[] Colour(int[] a, int[] b, int weightA, int weightB, int total)
    {
        var colour = new float[4];
        // Integer division truncates before scaling: 248 and 0 weighted 2 to 1 over 3 gives 165.
        for (int i = 0; i < 3; i++)
            colour[i] = (a[i] * weightA + b[i] * weightB) / total / 255f;
        colour[3] = 1f;
        return colour;
    }

    static float[] Dxt3Alpha(byte[] data, int at)
    {
        var alpha = new float[16];
        // Each pixel's four bits come from byte i/2, low nibble for even i; 15 maps to 1.
        for (int i = 0; i < 16; i++)
            alpha[i] = (data[at + i / 2] >> i % 2 * 4 & 15) / 15f;
        return alpha;
    }

    static float[] Dxt5Alpha(byte[] data, int at)
    {
        int first = data[at];
        int second = data[at + 1];
        var levels = new int[8];
        levels[0] = first;
        levels[1] = second;
        // With first above second, six values lie between them; 255 and 0 give 218 at index 2.
        if (first > second)
        {
            for (int i = 2; i < 8; i++)
                levels[i] = (first * (8 - i) + second * (i - 1)) / 7;
        }
        else
        {
            // Otherwise four values between them, plus 0 and 255 at indices 6 and 7.
            for (int i = 2; i < 6; i++)
                levels[i] = (first * (6 - i) + second * (i - 1)) / 5;
            levels[6] = 0;
            levels[7] = 255;
        }
        ulong bits = 0;
        // Six bytes hold sixteen 3-bit indices, packed little-endian into one 48-bit value.
        for (int i = 0; i < 6; i++)
            bits |= (ulong)data[at + 2 + i] << 8 * i;
        var alpha = new float[16];
        for (int i = 0; i < 16; i++)
            alpha[i] = levels[(int)(bits >> 3 * i & 7)] / 255f;
        return alpha;
    }
}
