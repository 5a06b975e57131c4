/*
 * Builds an 18-byte header followed by BGRA pixels, rows from the bottom up, since the descriptor
 * byte leaves the top-origin flag clear.
 */
namespace GalveLor;

using System;

/// <summary>Writes an image as an uncompressed 32-bit TGA, bottom row first.</summary>
static class Tga
{
    const byte TrueColour = 2;
    const byte AlphaBits = 8;

    public static byte[] Write(Image image)
    {
        var bytes = new byte[18 + image.Width * image.Height * 4];
        bytes[2] = TrueColour;
        // Sizes are stored as 16-bit values, so only up to 65535 fits.
        BitConverter.GetBytes((ushort)image.Width).CopyTo(bytes, 12);
        BitConverter.GetBytes((ushort)image.Height).CopyTo(bytes, 14);
        bytes[16] = 32;
        bytes[17] = AlphaBits;
        int at = 18;
        for (int y = image.Height - 1; y >= 0; y--)
        {
            for (int x = 0; x < image.Width; x++)
            {
                int i = y * image.Width + x;
                bytes[at++] = ToByte(image.B[i]);
                bytes[at++] = ToByte(image.G[i]);
                bytes[at++] = ToByte(image.R[i]);
                bytes[at++] = ToByte(image.A[i]);
            }
        }
        return bytes;
    }

    /// <summary>
    /// Rounds half to even and clamps: 0.5 gives 127.5, which rounds to 128.
    /// </summary>
    static byte ToByte(float value)
    {
        return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(value * 255f)));
    }
}
