using System.Globalization;

namespace GalveLor;

// Ground rings and telegraphs: one procedural texture per look, carried on flat models at every
// stand-in size, each shown by a sized copy of the look's template spell.
internal static class AuraRings
{
    private const uint FirstEffectId = 3100;
    private const uint FirstKitId = 7300;
    private const uint FirstVisualId = 8300;
    // The state kit and visual every ring copies: the visual keeps only its state kit, with no
    // precast, cast, impact or channel kit.
    private const uint StateKitTemplate = 301;
    private const uint StateVisualTemplate = 565;
    private const string Folder = @"World\Generic\BonkTelegraph\";

    // How far out the haze starts, how far it fades past the ring, and the three bands: a steady
    // glow, noisy streaks inside it, and the hot rim.
    private const float QuadHalf = 1.04f;
    private const float Lift = 0.08f;
    private const float HazeStart = 0.35f, HazeCurve = 2.2f;
    private const float EdgeMiddle = 0.975f, EdgeWobble = 0.05f;
    private const float RimWidth = 0.025f;
    private const float FadeWidth = 0.06f;
    private const float StreakThreshold = 0.45f, StreakContrast = 4f, StreakLight = 0.3f;
    private const float SpiralTwist = 3f;
    private const uint SwirlMs = 36000;

    private const int SpellVisualField = 115;
    private const int VisualPrecastKitField = 1, VisualCastKitField = 2, VisualImpactKitField = 3,
        VisualStateKitField = 4, VisualChannelKitField = 5;
    private const int KitBaseEffectField = 5;
    private const int EffectNameField = 1, EffectPathField = 2, EffectScaleField = 4;

    private const int TextureSize = 512;

    public static readonly AuraRingLook[] Looks =
    {
        new() // A blood-red ring.
        {
            Name = "BloodAuraRing", TemplateSpell = 33401, FirstSpellId = 33402,
            Dark = new[] { 0.25f, 0, 0.02f }, Bright = new[] { 0.58f, 0.05f, 0.06f },
            HazeAlpha = 0.3f, StreakAlpha = 0.42f, RimAlpha = 0.4f, MaxAlpha = 0.8f,
        },
        new() // An icy ring.
        {
            Name = "IcePathRing", TemplateSpell = 33424, FirstSpellId = 33425,
            Dark = new[] { 0.5f, 0.75f, 0.95f }, Bright = new[] { 0.88f, 0.97f, 1 },
            HazeAlpha = 0.3f, StreakAlpha = 0.42f, RimAlpha = 0.45f, MaxAlpha = 0.8f,
        },
        new() // A violet time bubble.
        {
            Name = "TimeBubbleRing", TemplateSpell = 33424, FirstSpellId = 33471,
            Dark = new[] { 0.22f, 0.08f, 0.42f }, Bright = new[] { 0.78f, 0.6f, 1 },
            HazeAlpha = 0.28f, StreakAlpha = 0.4f, RimAlpha = 0.5f, MaxAlpha = 0.8f,
            OwnEffectId = 3500, OwnKitId = 7800, OwnVisualId = 8900,
        },
        new() // A fiery hazard ring.
        {
            Name = "HazardRing", TemplateSpell = 33424, FirstSpellId = 33510,
            Dark = new[] { 0.3f, 0.06f, 0 }, Bright = new[] { 1, 0.42f, 0.08f },
            HazeAlpha = 0.34f, StreakAlpha = 0.46f, RimAlpha = 0.35f, MaxAlpha = 0.8f,
            OwnEffectId = 3550, OwnKitId = 7850, OwnVisualId = 8950,
        },
        new() // A flat outline of a marked circle.
        {
            Name = "MarkOutline", TemplateSpell = 33424, FirstSpellId = 33540,
            Telegraph = true, Dark = new[] { 0.85f, 0.62f, 0.02f }, Bright = new[] { 1, 0.92f, 0.25f },
            OwnEffectId = 3600, OwnKitId = 7900, OwnVisualId = 9000,
        },
        new() // The marked circle's fill: it grows out to the circle's size, then holds.
        {
            Name = "MarkFill", TemplateSpell = 33424, FirstSpellId = 33562,
            Telegraph = true, TelegraphFill = true, GrowMs = 4000,
            Dark = new[] { 0.85f, 0.62f, 0.02f }, Bright = new[] { 1, 0.92f, 0.25f },
            OwnEffectId = 3622, OwnKitId = 7922, OwnVisualId = 9022,
        },
        new() // A green nature ring.
        {
            Name = "NatureRing", TemplateSpell = 33424, FirstSpellId = 33600,
            Dark = new[] { 0.06f, 0.3f, 0.04f }, Bright = new[] { 0.45f, 0.95f, 0.3f },
            HazeAlpha = 0.3f, StreakAlpha = 0.42f, RimAlpha = 0.45f, MaxAlpha = 0.8f,
            OwnEffectId = 3650, OwnKitId = 7950, OwnVisualId = 9050,
        },
    };

    // For every look and stand-in size: a base effect naming the model, a state kit playing that
    // effect, a visual whose only kit is the state kit, and a copy of the template spell showing
    // that visual.
    public static List<string> AddSpells(Dbc spells, Dbc visuals, Dbc kits, Dbc effects)
    {
        var templateKit = kits.Find(StateKitTemplate);
        var templateVisual = visuals.Find(StateVisualTemplate);
        if (templateKit == null || templateVisual == null)
            throw new InvalidDataException("The aura rings' template kit and visual are not in the client's tables.");

        var report = new List<string>();
        uint n = 0;
        foreach (var look in Looks)
        {
            var template = spells.Find(look.TemplateSpell)
                ?? throw new InvalidDataException($"Spell {look.TemplateSpell} is not in Spell.dbc.");
            uint firstSlot = n;
            uint last;
            for (int s = 0; s < StandIns.Sizes.Length; s++, n++)
            {
                string model = ModelName(look, StandIns.Sizes[s]);
                // A look without its own ids takes the next slot in the shared run, so n counts
                // across all looks that use the shared ranges; a look with its own ids still
                // advances n, leaving its shared slots unused.
                uint effectId = look.OwnEffectId != 0 ? look.OwnEffectId + (uint) s : FirstEffectId + n;
                uint kitId = look.OwnKitId != 0 ? look.OwnKitId + (uint) s : FirstKitId + n;
                uint visualId = look.OwnVisualId != 0 ? look.OwnVisualId + (uint) s : FirstVisualId + n;
                uint spellId = look.FirstSpellId + (uint) s;
                // Any clash aborts before this size's records are added, though records for
                // earlier sizes and looks stay in the tables.
                if (effects.Find(effectId) != null || kits.Find(kitId) != null || visuals.Find(visualId) != null || spells.Find(spellId) != null)
                    throw new InvalidOperationException($"The ids for aura ring {model} are taken.");

                var effect = new uint[effects.FieldCount];
                effect[0] = effectId;
                effect[EffectNameField] = effects.AddString(model);
                effect[EffectPathField] = effects.AddString(Folder + model + ".mdx");
                // The scale field holds the raw bits of the float 1.0, not the integer 1.
                effect[EffectScaleField] = BitConverter.ToUInt32(BitConverter.GetBytes(1f), 0);
                effects.Records.Add(effect);

                var kit = (uint[]) templateKit.Clone();
                kit[0] = kitId;
                kit[KitBaseEffectField] = effectId;
                kits.Records.Add(kit);

                var visual = (uint[]) templateVisual.Clone();
                visual[0] = visualId;
                // Zeroing the other kits leaves the state kit as the visual's only kit, whatever
                // the template visual carried.
                visual[VisualPrecastKitField] = visual[VisualCastKitField] = visual[VisualImpactKitField] = visual[VisualChannelKitField] = 0;
                visual[VisualStateKitField] = kitId;
                visuals.Records.Add(visual);

                var copy = (uint[]) template.Clone();
                copy[0] = spellId;
                copy[SpellVisualField] = visualId;
                spells.Records.Add(copy);
            }
            // last - firstSlot is the number of sizes minus one, so each range in the report
            // spans exactly one id per size.
            last = n - 1;
            report.Add($"spells {look.FirstSpellId}-{look.FirstSpellId + (last - firstSlot)} ({look.Name}, {StandIns.Sizes[0]}-{StandIns.Sizes[^1]} yd): " +
                $"visuals {FirstOf(look.OwnVisualId, FirstVisualId + firstSlot)}-{FirstOf(look.OwnVisualId, FirstVisualId + firstSlot) + (last - firstSlot)}, " +
                $"state kits {FirstOf(look.OwnKitId, FirstKitId + firstSlot)}-{FirstOf(look.OwnKitId, FirstKitId + firstSlot) + (last - firstSlot)}, " +
                $"base effects {FirstOf(look.OwnEffectId, FirstEffectId + firstSlot)}-{FirstOf(look.OwnEffectId, FirstEffectId + firstSlot) + (last - firstSlot)}");
        }
        return report;
    }

    public static void AddModels(Dictionary<string, byte[]> files, byte[] playableLookup)
    {
        foreach (var look in Looks)
        {
            bool ring = !look.Telegraph;
            string texture = Folder + look.Name + ".blp";
            // Rings are painted here; telegraphs take the shared circle painter, fill or outline
            // by TelegraphFill. Edges are cleared on every mip.
            files[texture] = Blp.WriteDxt3(ring ? Paint(look) : Kit.PaintCircle(look.TelegraphFill, look.Bright, look.Dark), clearEdge: true);

            foreach (float size in StandIns.Sizes)
            {
                string name = ModelName(look, size);
                // A ring's quad reaches a little past the ring and spins; a telegraph's is the
                // circle's own size and may grow and then hold.
                float half = ring ? QuadHalf * size : size;
                var quad = new Quad
                {
                    MinX = -half, MaxX = half, MinY = -half, MaxY = half, Z = Lift,
                    Texture = texture, FaceCamera = true,
                };
                if (ring)
                    quad.SpinMs = SwirlMs;
                else if (look.GrowMs > 0) { quad.GrowMs = look.GrowMs; quad.GrowThenHold = true; }
                // Each size writes its own model file, so the texture path is shared while the
                // quad size differs.
                files[Folder + name + ".m2"] = M2.Write("BonkTelegraph" + name, quad, playableLookup);
            }
        }
    }

    private static uint FirstOf(uint own, uint shared) => own != 0 ? own : shared;

    private static string ModelName(AuraRingLook look, float size)
        => StandIns.SizedName(look.Name, size);

    // The ring: a quiet haze inside it, noisy streaks that spiral with the radius, and a hot rim
    // at its edge, fading out just past it.
    private static Image Paint(AuraRingLook look)
    {
        // The texture covers the quad's full width of 2 * QuadHalf, so one texel spans 2.08 / 512,
        // about 0.004 world units of a unit ring.
        float texel = QuadHalf * 2 / TextureSize;
        var image = new Image(TextureSize, TextureSize);
        for (int y = 0; y < TextureSize; y++)
        {
            for (int x = 0; x < TextureSize; x++)
            {
                float wx = -QuadHalf + (x + 0.5f) * texel;
                float wy = -QuadHalf + (y + 0.5f) * texel;
                float u = (x + 0.5f) / TextureSize, v = (y + 0.5f) / TextureSize;
                float radius = (float) Math.Sqrt(wx * wx + wy * wy);
                // The band's own edge, wobbling with its own noise rather than the streaks'.
                float edge = EdgeMiddle + (Fbm(u, v, 5, 5, 1) - 0.5f) * EdgeWobble;
                // Zero inside HazeStart, rising to 1 at the edge; the 2.2 power keeps the inner
                // haze faint.
                float haze = (float) Math.Pow(Clamp01((radius - HazeStart) / (edge - HazeStart)), HazeCurve);
                // The streak pattern is turned about the centre by an angle that grows with the
                // radius, so the streaks shear into a spiral as they go further out.
                float twist = SpiralTwist * radius;
                float cu = 0.5f + (float) ((u - .5f) * Math.Cos(twist) - (v - .5f) * Math.Sin(twist));
                float cv = 0.5f + (float) ((u - .5f) * Math.Sin(twist) + (v - .5f) * Math.Cos(twist));
                float streaks = Clamp01((Fbm(cu, cv, 10, 4, 2) - StreakThreshold) * StreakContrast) * haze;
                // rim is 0 exactly on the edge and 1 one RimWidth away, so the Gaussian rimGlow drops
                // to about 0.37 there.
                float rim = (radius - edge) / RimWidth;
                float rimGlow = (float) Math.Exp(-rim * rim);
                // fade is 1 until FadeWidth / 2 inside the edge and 0 at FadeWidth / 2 past it,
                // cutting off everything beyond the ring.
                float fade = Clamp01((edge + FadeWidth / 2 - radius) / FadeWidth);
                // The sum of the three bands is capped at MaxAlpha before the fade, so overlaps
                // never exceed it.
                float alpha = Math.Min(look.MaxAlpha, look.HazeAlpha * haze + look.StreakAlpha * streaks + look.RimAlpha * rimGlow) * fade;
                float light = Clamp01(rimGlow + StreakLight * streaks);
                image.Set(x, y,
                    Mix(look.Dark[0], look.Bright[0], light),
                    Mix(look.Dark[1], look.Bright[1], light),
                    Mix(look.Dark[2], look.Bright[2], light),
                    alpha);
            }
        }
        return image;
    }

    // Two-dimensional fractal value noise: octaves of lattice noise, each twice as fine and half as strong.
    private static float Fbm(float u, float v, int cells, int octaves, uint seed)
    {
        float sum = 0, norm = 0, amplitude = 1;
        for (int o = 0; o < octaves; o++)
        {
            // Each octave doubles the lattice count: 5 cells give 5, 10, 20, 40, 80 across the
            // texture.
            int c = cells << o;
            // seed * 16 + o gives each octave its own lattice, distinct across seeds while octaves
            // stay below 16.
            sum += amplitude * ValueNoise(u * c, v * c, seed * 16 + (uint) o);
            norm += amplitude;
            amplitude *= 0.5f;
        }
        // Dividing by the total amplitude keeps the result in the 0 to 1 range of a single octave.
        return sum / norm;
    }

    private static float ValueNoise(float x, float y, uint seed)
    {
        int x0 = (int) Math.Floor(x), y0 = (int) Math.Floor(y);
        float fx = Smooth(x - x0), fy = Smooth(y - y0);
        float a = Mix(Lattice(x0, y0, seed), Lattice(x0 + 1, y0, seed), fx);
        float b = Mix(Lattice(x0, y0 + 1, seed), Lattice(x0 + 1, y0 + 1, seed), fx);
        return Mix(a, b, fy);
    }

    // An integer hash for a lattice point, so the same point is always the same number.
    private static float Lattice(int x, int y, uint seed)
    {
        unchecked
        {
            // unchecked lets the products wrap instead of throwing; the mixing relies on that
            // wraparound.
            uint h = (uint) (x * 374761393 + y * 668265263 + (int) seed * -2048144777);
            h = (h ^ (h >> 13)) * 1274126177;
            h ^= h >> 16;
            // Dividing by 2^32 maps the hash into [0, 1), never reaching 1.
            return h / 4294967296f;
        }
    }

    private static float Smooth(float t) => t * t * (3 - 2 * t);
    private static float Mix(float a, float b, float t) => a + (b - a) * t;
    private static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
}

// An uncompressed RGBA image with float channels.
internal sealed class Image
{
    public readonly int Width, Height;
    public readonly float[] R, G, B, A;

    public Image(int width, int height)
    {
        Width = width;
        Height = height;
        R = new float[width * height]; G = new float[width * height];
        B = new float[width * height]; A = new float[width * height];
    }

    public void Set(int x, int y, float r, float g, float b, float a)
    {
        int i = y * Width + x;
        R[i] = r; G[i] = g; B[i] = b; A[i] = a;
    }

    // Clears the alpha of the outermost texels, so sampling clamped to the edge finds nothing there.
    public void ClearEdge()
    {
        for (int x = 0; x < Width; x++)
        {
            A[x] = 0;
            A[(Height - 1) * Width + x] = 0;
        }
        for (int y = 0; y < Height; y++)
        {
            A[y * Width] = 0;
            A[y * Width + Width - 1] = 0;
        }
    }

    public Image Half()
    {
        var half = new Image(Math.Max(1, Width / 2), Math.Max(1, Height / 2));
        for (int y = 0; y < half.Height; y++)
            for (int x = 0; x < half.Width; x++)
            {
                float r = 0, g = 0, b = 0, a = 0;
                for (int dy = 0; dy < 2; dy++)
                    for (int dx = 0; dx < 2; dx++)
                    {
                        int sx = Math.Min(Width - 1, x * 2 + dx), sy = Math.Min(Height - 1, y * 2 + dy);
                        int i = sy * Width + sx;
                        // The alpha-weighted average, so the emptiness outside a figure does not
                        // drag its own colour into the figure as it smooths down.
                        float weight = A[i] + 0.001f;
                        r += R[i] * weight; g += G[i] * weight; b += B[i] * weight; a += weight;
                    }
                // The 0.004 taken away is the four added weights, so four clear texels still
                // average to zero alpha.
                half.Set(x, y, r / a, g / a, b / a, Math.Max(0, (a - 0.004f) / 4));
            }
        return half;
    }
}

// Changes a colour: the palette entries of a paletted texture, or the endpoints of every
// DXT block in every mip.
internal delegate void ColourRule(ref float r, ref float g, ref float b);

// A BLP2: a 148-byte header with a row of mip offsets and a row of mip sizes, a 1024-byte palette,
// then the data. Recolour handles paletted (type 1) and DXT (type 2) textures.
internal static class Blp
{
    private const int PaletteOffset = 148;

    // Whether a texture is one Recolour can change.
    public static bool CanRecolour(byte[] blp)
        => blp.Length > 1172 && BitConverter.ToUInt32(blp, 0) == Dbc.Magic("BLP2") && (blp[8] == 1 || blp[8] == 2);

    public static byte[] Recolour(byte[] blp, ColourRule rule)
    {
        var data = (byte[]) blp.Clone();
        if (!CanRecolour(blp))
            throw new NotSupportedException("Only paletted and DXT BLP2 textures can be recoloured.");
        if (blp[8] == 1)
        {
            RecolourPalette(data, rule);
            return data;
        }
        // Byte 10 is the alpha type; 0 is read as DXT1, whose blocks are 8 bytes with no alpha
        // half, while others carry 8 alpha bytes before the colours.
        bool dxt1 = blp[10] == 0;
        int block = dxt1 ? 8 : 16, colourOffset = dxt1 ? 0 : 8;
        for (int i = 0; i < 16; i++)
        {
            uint offset = BitConverter.ToUInt32(blp, 20 + i * 4), size = BitConverter.ToUInt32(blp, 84 + i * 4);
            // The mip offset table ends at the first empty entry.
            if (offset == 0 || size == 0)
                break;
            for (uint at = offset; at + block <= offset + size; at += (uint) block)
                RecolourBlock(data, (int) at + colourOffset, dxt1, rule);
        }
        return data;
    }

    // Every palette entry goes through the rule.
    private static void RecolourPalette(byte[] data, ColourRule rule)
    {
        for (int i = 0; i < 256; i++)
        {
            int at = PaletteOffset + i * 4;    // BGRA: the first byte is blue, the third red
            float r = data[at] / 255f, g = data[at + 1] / 255f, b = data[at + 2] / 255f;
            // Passing b, g, r in this order hands the rule red, green and blue even though the
            // palette stores blue first, and the values come back swapped to match.
            rule(ref b, ref g, ref r);
            data[at] = (byte) Math.Round(Math.Min(1, r) * 255);
            data[at + 1] = (byte) Math.Round(Math.Min(1, g) * 255);
            data[at + 2] = (byte) Math.Round(Math.Min(1, b) * 255);
        }
    }

    private static void RecolourBlock(byte[] data, int at, bool dxt1, ColourRule rule)
    {
        ushort c0 = BitConverter.ToUInt16(data, at), c1 = BitConverter.ToUInt16(data, at + 2);
        uint rows = BitConverter.ToUInt32(data, at + 4);
        ushort n0 = Recolour565(c0, rule), n1 = Recolour565(c1, rule);
        // The stored order of the endpoints picks a DXT1 block's mode: where the new colours
        // reverse that order, the endpoints swap and the indices with them, so the block keeps
        // its mode and its picture.
        if (!dxt1 || c0 > c1)
        {
            // In four-colour mode, XOR with 0x55... swaps indices 0 and 1 and indices 2 and 3,
            // mirroring the swapped endpoints; equal endpoints make every texel index 0.
            if (n0 < n1) { (n0, n1) = (n1, n0); rows ^= 0x55555555; }
            else if (n0 == n1) rows = 0;
        }
        else if (n0 > n1)
        {
            (n0, n1) = (n1, n0);
            // In three-colour mode only indices 0 and 1 swap; index 2 (the midpoint) and 3
            // (transparent black) keep their meaning.
            for (int i = 0; i < 16; i++)
                if (((rows >> (i * 2)) & 3) < 2) rows ^= (uint) 1 << (i * 2);
        }
        Buffer.BlockCopy(BitConverter.GetBytes(n0), 0, data, at, 2);
        Buffer.BlockCopy(BitConverter.GetBytes(n1), 0, data, at + 2, 2);
        Buffer.BlockCopy(BitConverter.GetBytes(rows), 0, data, at + 4, 4);
    }

    private static ushort Recolour565(ushort c, ColourRule rule)
    {
        var colour = From565(c);
        rule(ref colour[0], ref colour[1], ref colour[2]);
        return To565(colour[0], colour[1], colour[2]);
    }

    // The full mip chain is always written; mipmap only names that for callers.
    public static byte[] WriteDxt3(Image image, bool clearEdge = false, bool mipmap = true)
    {
        var levels = new List<byte[]>();
        // Halving repeats until the 1x1 level, so a 512 texture gets ten mips, within the sixteen
        // header slots.
        for (var level = image; ; level = level.Half())
        {
            if (clearEdge)
                // Every mip level gets its border cleared, not just the first.
                level.ClearEdge();
            levels.Add(EncodeDxt3(level));
            if (level.Width == 1 && level.Height == 1)
                break;
        }
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Dbc.Magic("BLP2"));
        // Content type 1, for compressed data rather than JPEG.
        w.Write(1);
        w.Write((byte) 2);     // DXT
        w.Write((byte) 8);     // alpha depth 8
        w.Write((byte) 1);     // alpha type 1: DXT3
        w.Write((byte) 1);     // mipmaps
        w.Write((uint) image.Width);
        w.Write((uint) image.Height);
        // Mip offsets start after the header and the empty palette; each next level starts where
        // the last ended.
        uint position = 1172;   // 20 + 16 * 4 + 16 * 4 + 1024
        for (int i = 0; i < 16; i++)
        {
            w.Write(i < levels.Count ? position : 0);
            if (i < levels.Count) position += (uint) levels[i].Length;
        }
        for (int i = 0; i < 16; i++)
            w.Write(i < levels.Count ? (uint) levels[i].Length : 0);
        w.Write(new byte[1024]);   // no palette
        foreach (var level in levels) w.Write(level);
        return ms.ToArray();
    }

    private static byte[] EncodeDxt3(Image image)
    {
        int blocksWide = (image.Width + 3) / 4, blocksHigh = (image.Height + 3) / 4;
        var data = new byte[blocksWide * blocksHigh * 16];
        int at = 0;
        for (int by = 0; by < blocksHigh; by++)
            for (int bx = 0; bx < blocksWide; bx++)
            {
                // Texels past the image's edge repeat its last row and column.
                var r = new float[16]; var g = new float[16]; var b = new float[16]; var a = new float[16];
                for (int i = 0; i < 16; i++)
                {
                    int sx = Math.Min(image.Width - 1, bx * 4 + i % 4), sy = Math.Min(image.Height - 1, by * 4 + i / 4);
                    int p = sy * image.Width + sx;
                    r[i] = image.R[p]; g[i] = image.G[p]; b[i] = image.B[p]; a[i] = image.A[p];
                }
                // DXT3's explicit alpha: four bits a texel, two texels a byte.
                for (int i = 0; i < 16; i += 2)
                {
                    int low = Clamp((int) Math.Round(a[i] * 15), 0, 15), high = Clamp((int) Math.Round(a[i + 1] * 15), 0, 15);
                    data[at++] = (byte) (low | (high << 4));
                }
                // The brightest and dimmest opaque texels set the block's own line, so one
                // stray outside the painting does not flatten a block that mostly has colour
                // in it into the dark end of the scale.
                int best = -1, worst = -1;
                float bestLuma = -1, worstLuma = 2;
                for (int i = 0; i < 16; i++)
                {
                    if (a[i] <= 0.02f)
                        continue;
                    float luma = r[i] * 0.3f + g[i] * 0.59f + b[i] * 0.11f;
                    if (luma > bestLuma) { bestLuma = luma; best = i; }
                    if (luma < worstLuma) { worstLuma = luma; worst = i; }
                }
                if (best < 0)
                    best = worst = 0;
                ushort c0 = To565(r[best], g[best], b[best]), c1 = To565(r[worst], g[worst], b[worst]);
                // The larger endpoint goes first so the block decodes in four-colour mode.
                if (c0 < c1)
                    (c0, c1) = (c1, c0);
                var line = new[] { From565(c0), From565(c1), new float[3], new float[3] };
                // Entries 2 and 3 sit a third and two thirds of the way from the first endpoint to
                // the second, as four-colour decoding expects.
                line[2] = Mix(line[0], line[1], 2f / 3); line[3] = Mix(line[0], line[1], 1f / 3);
                uint rows = 0;
                for (int i = 0; i < 16; i++)
                {
                    int pick = 0;
                    float distance = float.MaxValue;
                    for (int c = 0; c < 4; c++)
                    {
                        float dr = line[c][0] - r[i], dg = line[c][1] - g[i], db = line[c][2] - b[i];
                        float d = dr * dr + dg * dg + db * db;
                        if (d < distance) { distance = d; pick = c; }
                    }
                    rows |= (uint) (pick << (i * 2));
                }
                data[at++] = (byte) c0; data[at++] = (byte) (c0 >> 8);
                data[at++] = (byte) c1; data[at++] = (byte) (c1 >> 8);
                data[at++] = (byte) rows; data[at++] = (byte) (rows >> 8); data[at++] = (byte) (rows >> 16); data[at++] = (byte) (rows >> 24);
            }
        return data;
    }

    private static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
    private static ushort To565(float r, float g, float b)
        => (ushort) ((Clamp((int) Math.Round(r * 31), 0, 31) << 11) | (Clamp((int) Math.Round(g * 63), 0, 63) << 5) | Clamp((int) Math.Round(b * 31), 0, 31));
    private static float[] From565(ushort c) => new[] { ((c >> 11) & 31) / 31f, ((c >> 5) & 63) / 63f, (c & 31) / 31f };
    private static float[] Mix(float[] x, float[] y, float t) => new[] { x[0] * t + y[0] * (1 - t), x[1] * t + y[1] * (1 - t), x[2] * t + y[2] * (1 - t) };
}
