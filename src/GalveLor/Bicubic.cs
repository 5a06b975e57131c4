/*
 * Samples an image's colour at a fractional position with Catmull-Rom weights over the surrounding
 * four by four pixels, clamping coordinates at the edges.
 */
namespace GalveLor;

using System;

/// <summary>Catmull-Rom sampling of an image's colour, edges clamped.</summary>
static class Bicubic
{
    public static float[] Sample(Image image, float x, float y)
    {
        // With x 2.5, left is 2 and the fraction 0.5, so columns 1 to 4 get weights -0.0625,
        // 0.5625, 0.5625, -0.0625.
        int left = (int)Math.Floor(x);
        int top = (int)Math.Floor(y);
        float fractionX = x - left;
        float fractionY = y - top;
        var colour = new float[3];
        for (int dy = -1; dy <= 2; dy++)
        {
            float weightY = Weight(dy - fractionY);
            int row = Math.Max(0, Math.Min(image.Height - 1, top + dy));
            for (int dx = -1; dx <= 2; dx++)
            {
                float weight = weightY * Weight(dx - fractionX);
                int column = Math.Max(0, Math.Min(image.Width - 1, left + dx));
                int i = row * image.Width + column;
                colour[0] += image.R[i] * weight;
                colour[1] += image.G[i] * weight;
                colour[2] += image.B[i] * weight;
            }
        }
        // The negative outer weights can overshoot, so each channel is clamped to 0 to 1; alpha is
        // not sampled.
        for (int i = 0; i < 3; i++)
            colour[i] = Math.Max(0f, Math.Min(1f, colour[i]));
        return colour;
    }

    static float Weight(float t)
    {
        t = Math.Abs(t);
        if (t <= 1f)
            return 1.5f * t * t * t - 2.5f * t * t + 1f;
        if (t < 2f)
            return -0.5f * t * t * t + 2.5f * t * t - 4f * t + 2f;
        return 0f;
    }
}
