/*
 * Builds a 512 by 512 atlas of nine round crests: each is a square window cut from a client icon,
 * resampled bicubically into a 128 pixel cell, optionally mirrored and recoloured, and given a
 * soft round edge as its alpha. Crests are placed in list order, four to a row.
 */
namespace GalveLor;

using System;

/// <summary>One round crest per class, four to a row, cut from the client's icons.</summary>
static class ClassCrests
{
    const int Cell = 128;
    const int Columns = 4;
    const int AtlasSize = 512;
    /// <summary>Where the round edge fades out, as a share of the cell's half width, and over how much.</summary>
    const float EdgeRadius = 0.985f;
    const float EdgeSoftness = 0.03f;

    public static Image Build(ClientData client)
    {
        var atlas = new Image(AtlasSize, AtlasSize);
        // Crest i goes to column i%4 and row i/4: the sixth, i=5, lands at 128,128, and the ninth
        // starts the third row.
        for (int i = 0; i < Crests.Length; i++)
        {
            var icon = AddonTextures.ReadBlp(client, "Interface\\Icons\\" + Crests[i].Icon + ".blp");
            Paint(atlas, icon, Crests[i], i % Columns * Cell, i / Columns * Cell);
        }
        return atlas;
    }

    static void Paint(Image atlas, Image icon, Crest crest, int left, int top)
    {
        // Icon pixels per cell pixel: a 56 pixel window gives 0.4375.
        float scale = crest.Window / Cell;
        float originX = icon.Width / 2f - crest.Window / 2f + crest.OffsetX;
        float originY = icon.Height / 2f - crest.Window / 2f + crest.OffsetY;
        float centre = (Cell - 1) / 2f;
        float radius = Cell / 2f;
        for (int y = 0; y < Cell; y++)
        {
            for (int x = 0; x < Cell; x++)
            {
                // Maps the centre of cell pixel x to icon coordinates, so the window's edges meet
                // the cell's edges.
                float sourceX = originX + (x + 0.5f) * scale - 0.5f;
                float sourceY = originY + (y + 0.5f) * scale - 0.5f;
                if (crest.Mirror)
                    sourceX = icon.Width - 1 - sourceX;
                var colour = Bicubic.Sample(icon, sourceX, sourceY);
                if (crest.Recolour != null)
                    colour = Recoloured(colour, crest.Recolour);
                float distance = (float)Math.Sqrt((x - centre) * (x - centre) + (y - centre) * (y - centre)) / radius;
                // Alpha is 1 out to 0.97 of the half width, 0.5 at 0.985 and 0 from 1.0 outward;
                // the icon's own alpha is ignored.
                float alpha = Math.Max(0f, Math.Min(1f, (EdgeRadius - distance) / EdgeSoftness + 0.5f));
                atlas.Set(left + x, top + y, colour[0], colour[1], colour[2], alpha);
            }
        }
    }

    /// <summary>A colour through a 3x4 matrix, row by row, each row's last entry an offset.</summary>
    static float[] Recoloured(float[] colour, float[] matrix)
    {
        var result = new float[3];
        for (int i = 0; i < 3; i++)
        {
            float value = matrix[i * 4] * colour[0] + matrix[i * 4 + 1] * colour[1] + matrix[i * 4 + 2] * colour[2] + matrix[i * 4 + 3];
            result[i] = Math.Max(0f, Math.Min(1f, value));
        }
        return result;
    }

    /// <summary>
    /// Twelve entries, three rows of four, read by Recoloured.
    /// </summary>
    static readonly float[] PaladinGold = [-0.1f, 0.32f, 0.74f, 0.07f, 0.22f, 0.36f, 0.46f, -0.01f, 1.21f, -0.02f, -0.1f, -0.13f];

    static readonly Crest[] Crests =
    [
        new() { Icon = "INV_Sword_27", Window = 56f, OffsetY = -1f },
        new() { Icon = "INV_Staff_13", Window = 55f },
        new() { Icon = "INV_ThrowingKnife_04", Mirror = true, Window = 54f },
        new() { Icon = "INV_Misc_MonsterClaw_04", Window = 53f },
        new() { Icon = "INV_Weapon_Bow_07", Window = 54f, OffsetY = -2f },
        new() { Icon = "Spell_Nature_BloodLust", Window = 49f },
        new() { Icon = "INV_Staff_30", Mirror = true, Window = 54f },
        new() { Icon = "Spell_Nature_Drowsy", Window = 51f, OffsetX = 1f, OffsetY = -1f },
        new() { Icon = "Ability_ThunderBolt", Mirror = true, Recolour = PaladinGold, Window = 49f, OffsetX = 0.5f, OffsetY = -0.5f },
    ];

    /// <summary>
    /// How one crest is cut; a Window of 128 would sample icon pixels one to one.
    /// </summary>
    sealed class Crest
    {
        public string Icon = null!;
        public bool Mirror;
        public float[]? Recolour;
        /// <summary>The width of the square cut from the icon, in icon pixels.</summary>
        public float Window;
        public float OffsetX;
        public float OffsetY;
    }
}
