using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalveLor;

// The pickups: four coloured jewels copied from the Goober jewel models, a turkey leg, and a crystal shard stood upright
// to serve as a ticket, each with the model and display rows the client needs to show it.
static class Pickups
{
    // The textures a recoloured jewel gets its own copies of.
    private static readonly string[] BlueTextures =
    {
        @"World\Generic\PassiveDoodads\ParticleEmitters\Blue_Glow2.blp",
        @"Spells\Blue_Star2.blp",
        @"World\Goober\G_JewelBlue01.blp"
    };

    private class Jewel
    {
        public string Name;
        public string Source;             // the model under World\Goober\ that is copied
        public ColourRule Rule;           // null is the blue wisp's three textures, untouched
        public float Scale;
        // Multiplies the colour rule's result on the first two textures.
        public float Glow = 1f;
    }

    private static readonly Jewel[] Jewels =
    {
        new() { Name = "Blue",   Source = "G_JewelBlue", Rule = null,            Scale = BlueScale },
        new() { Name = "Green",  Source = "G_JewelBlue", Rule = new ColourRule(Wisps.Green),  Scale = 0.36f, Glow = 0.45f },
        new() { Name = "Red",    Source = "G_JewelRed",  Rule = null,            Scale = 0.42f },
        new() { Name = "Purple", Source = "G_JewelBlue", Rule = new ColourRule(Wisps.Purple), Scale = 0.50f },
    };

    public const uint FirstJewelDisplayId = 17990;   // 17990..17993
    private const uint FirstJewelModelId = 2490;     // 2490..2493
    public const uint TicketDisplayId = 7900;
    public const uint TicketCreatureDisplayId = 17995;
    private const uint TicketModelId = 2495;
    public const uint TurkeyDisplayId = 17994;
    private const uint TurkeyModelId = 2494;
    private const string TurkeyModel = @"World\Generic\Human\Passive Doodads\Food&Utensils\TurkeyLeg";

    private const uint TemplateDisplayId = 10045;    // the blue wisp
    private const uint TemplateModelId = 207;

    private const int DisplayScaleField = 4;
    private const float BlueScale = 0.30f;
    private const string Goober = @"World\Goober\";
    private const string Folder = @"World\Goober\BonkPickups\";

    // How far off the ground the ticket rests.
    private const float TicketLift = 0.25f;
    // How far a pulsing jewel may get from where it started.
    private const float MaxSwell = 1.25f;

    // ----- the jewels ------------------------------------------------------------------------------------

    public static void AddJewels(ClientData client,
                                 IDictionary<string, byte[]> files, Dbc displays, Dbc models)
    {
        var display = displays.Find(TemplateDisplayId) ?? throw new InvalidDataException("The blue wisp's rows are not where 1.12 has them.");
        var model = models.Find(TemplateModelId) ?? throw new InvalidDataException("The blue wisp's rows are not where 1.12 has them.");

        for (int i = 0; i < Jewels.Length; i++)
        {
            var jewel = Jewels[i];
            var displayId = FirstJewelDisplayId + (uint)i;
            // The display id is freed before reuse, while the model id may be moved by ClaimId, so
            // the returned id is what the display row must point at.
            displays.Release(displayId);
            var modelId = models.ClaimId(FirstJewelModelId + (uint)i);

            // The jewel's own model; a recoloured one gets its own copies of the textures and is pointed at them.
            var source = Require(client, Goober + jewel.Source + ".m2");
            if (jewel.Rule != null)
            {
                var rule = jewel.Rule;
                float strength = jewel.Glow;
                // A glow other than 1 wraps the rule so its result is scaled afterwards; at 1 the
                // rule is used as is. Green's 0.45 turns a computed channel of 0.8 into 0.36.
                var glowRule = strength != 1f ? new ColourRule((ref float r, ref float g, ref float b) => { rule(ref r, ref g, ref b); r *= strength; g *= strength; b *= strength; })
                                           : jewel.Rule;
                var swaps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int t = 0; t < BlueTextures.Length; t++)
                {
                    string from = BlueTextures[t];
                    string to = Folder + "Jewel" + jewel.Name + MpqPath.FileName(from);
                    // Only the first two textures get the glow-scaled rule; the third keeps the
                    // plain rule.
                    files[to] = Blp.Recolour(Require(client, from), t < 2 ? glowRule : rule);
                    swaps[from] = to;
                }
                source = SwapTextures(source, swaps);
            }
            // This throws if no value needed clamping, so a source model that changes shape fails
            // here rather than shipping a flashing jewel.
            StopFlash(source);
            // Collision boxes shrink as the display scale grows, relative to the blue jewel's
            // 0.30. Purple at 0.50 gets 0.30 / 0.50 = 0.6; blue gets 1.
            ScaleBoxes(source, BlueScale / jewel.Scale);
            string path = Folder + "Jewel" + jewel.Name;
            files[path + ".m2"] = source;

            uint[] newModel = (uint[])model.Clone();
            newModel[0] = modelId;
            // The row names the file as .mdx while the bytes are stored as .m2; the client is
            // given the .mdx name.
            newModel[2] = models.AddString(path + ".mdx");
            // Field 13 of the copied model row is cleared on every row added here.
            newModel[13] = 0;
            models.Records.Add(newModel);

            uint[] newDisplay = (uint[])display.Clone();
            newDisplay[0] = displayId;
            newDisplay[1] = modelId;
            // The jewel's display scale as raw float bits, since the row is stored as uints; the
            // boxes were shrunk above by as much as this scale grows them.
            newDisplay[DisplayScaleField] = BitConverter.ToUInt32(BitConverter.GetBytes(jewel.Scale), 0);
            newDisplay[6] = newDisplay[7] = newDisplay[8] = 0;   // no texture variations
            displays.Records.Add(newDisplay);
        }
    }

    public static void AddTurkey(ClientData client, Dbc displays, Dbc models)
    {
        var display = displays.Find(TemplateDisplayId) ?? throw new InvalidDataException("The blue wisp's rows are not where 1.12 has them.");
        var model = models.Find(TemplateModelId) ?? throw new InvalidDataException("The blue wisp's rows are not where 1.12 has them.");
        displays.Release(TurkeyDisplayId);
        uint modelId = models.ClaimId(TurkeyModelId);
        Require(client, TurkeyModel + ".m2");   // the .m2 must be in the client; the row names it as .mdx

        uint[] newModel = (uint[])model.Clone();
        newModel[0] = modelId;
        newModel[2] = models.AddString(TurkeyModel + ".mdx");
        newModel[13] = 0;
        models.Records.Add(newModel);

        uint[] newDisplay = (uint[])display.Clone();
        newDisplay[0] = TurkeyDisplayId;
        newDisplay[1] = modelId;
        newDisplay[DisplayScaleField] = BitConverter.ToUInt32(BitConverter.GetBytes(1f), 0);
        newDisplay[6] = newDisplay[7] = newDisplay[8] = 0;
        displays.Records.Add(newDisplay);
    }

    internal static byte[] Require(ClientData client, string name)
        => client.Read(name) ?? throw new FileNotFoundException(name + " is not in the client's archives.");

    public static byte[] ReadTicket(ClientData client) => Require(client, TicketModel + ".m2");
    private const string TicketModel = @"World\Kalimdor\DireMaul\ActiveDoodads\CrystalCorrupter\CorruptedCrystalShard";

    // The crystal shard, stood upright and lifted off the ground, as a game object display of its own.
    public static void AddTicket(byte[] shard, IDictionary<string, byte[]> files, Dbc displays)
    {
        // Unlike the other rows, the ticket display id must lie above every existing id, not just
        // be unused.
        if (displays.Find(TicketDisplayId) != null || displays.MaxId() >= TicketDisplayId)
            throw new InvalidOperationException($"Game object display {TicketDisplayId} is taken.");

        var upright = (byte[])shard.Clone();
        StandUp(upright, TicketLift);
        string path = Folder + "TicketShard";
        files[path + ".m2"] = upright;

        // A fresh zeroed row: only the id and model path are set, every other field stays 0.
        var display = new uint[displays.FieldCount];
        display[0] = TicketDisplayId;
        display[1] = displays.AddString(path + ".mdx");
        displays.Records.Add(display);
    }

    // The same upright shard as a creature display, on the blue wisp's template rows.
    public static void AddTicketCreature(Dbc displays, Dbc models)
    {
        var display = displays.Find(TemplateDisplayId) ?? throw new InvalidDataException("The blue wisp's rows are not where 1.12 has them.");
        var model = models.Find(TemplateModelId) ?? throw new InvalidDataException("The blue wisp's rows are not where 1.12 has them.");
        displays.Release(TicketCreatureDisplayId);
        uint modelId = models.ClaimId(TicketModelId);

        uint[] newModel = (uint[])model.Clone();
        newModel[0] = modelId;
        // Points at the file AddTicket writes, so AddTicket must run in the same build for this
        // display to have a model.
        newModel[2] = models.AddString(Folder + "TicketShard.mdx");
        newModel[13] = 0;
        models.Records.Add(newModel);

        uint[] newDisplay = (uint[])display.Clone();
        newDisplay[0] = TicketCreatureDisplayId;
        newDisplay[1] = modelId;
        newDisplay[DisplayScaleField] = BitConverter.ToUInt32(BitConverter.GetBytes(1f), 0);
        newDisplay[6] = newDisplay[7] = newDisplay[8] = 0;
        displays.Records.Add(newDisplay);
    }

    // ----- the model bytes -------------------------------------------------------------------------------

    // Each texture record that names a swapped texture is pointed at its new name, appended on a 16 byte boundary at the
    // end of the file. Every swap has to be found.
    internal static byte[] SwapTextures(byte[] source, IDictionary<string, string> swaps)
    {
        var file = new MemoryStream();
        file.Write(source, 0, source.Length);
        // GetBuffer exposes the stream's array without copying; any write that grows the stream
        // can replace it.
        byte[] buffer = file.GetBuffer();
        uint count = BitConverter.ToUInt32(buffer, 92), offsets = BitConverter.ToUInt32(buffer, 96);

        int done = 0;
        for (uint i = 0; i < count; i++)
        {
            // Texture records are 16 bytes: name length at 8 (counting the trailing zero) and name
            // offset at 12.
            int at = (int)offsets + (int)i * 16;
            string name = Encoding.ASCII.GetString(buffer, (int)BitConverter.ToUInt32(buffer, at + 12),
                                                          (int)BitConverter.ToUInt32(buffer, at + 8) - 1);
            if (!swaps.TryGetValue(name, out var to))
                continue;

            file.Position = file.Length;                                    // write at the end...
            // Pads with 0 to 15 zero bytes; a file already 16-aligned gets none, hence the outer %
            // 16.
            int padding = (16 - (int)(file.Length % 16)) % 16;
            file.Write(new byte[padding], 0, padding);   // ...on a boundary
            uint nameOffset = (uint)file.Length;
            byte[] stored = Encoding.ASCII.GetBytes(to + "\0");
            file.Write(stored, 0, stored.Length);

            // Re-fetched after the writes, otherwise the record offsets would be patched into the
            // discarded array.
            buffer = file.GetBuffer();                                      // the array moved while it was growing
            Put(buffer, at + 8, (uint)stored.Length);
            Put(buffer, at + 12, nameOffset);
            done++;
        }
        // A duplicated texture name in the model counts twice and also fails this check.
        if (done != swaps.Count) throw new InvalidDataException("The jewel does not name the textures expected.");
        return file.ToArray();
    }

    // Clamps the third track of each 108 byte record counted at 52 to within MaxSwell of its first value, so the jewel
    // does not flash. A jewel with nothing to clamp is an error.
    private static void StopFlash(byte[] m2)
    {
        uint bones = BitConverter.ToUInt32(m2, 52), boneOffset = BitConverter.ToUInt32(m2, 56);
        int fixedUp = 0;
        for (uint i = 0; i < bones; i++)
        {
            // Skips the 12 byte header and two 28 byte tracks to reach the third track of the
            // record.
            int at = (int)boneOffset + (int)i * 108 + 12 + 2 * 28;
            uint ranges = BitConverter.ToUInt32(m2, at + 4), rangeList = BitConverter.ToUInt32(m2, at + 8);
            uint values = BitConverter.ToUInt32(m2, at + 20), data = BitConverter.ToUInt32(m2, at + 24);
            if (ranges == 0 || values == 0) continue;
            // The first range's end is capped at the last value so a range past the data cannot be
            // read.
            uint lo = BitConverter.ToUInt32(m2, (int)rangeList), hi = Math.Min(BitConverter.ToUInt32(m2, (int)rangeList + 4), values - 1);
            float start = BitConverter.ToSingle(m2, (int)data + (int)lo * 12);
            // With MaxSwell 1.25 and a start of 0.8, values are kept between 0.64 and 1.0. A
            // negative start makes low exceed high.
            float high = start * MaxSwell, low = start / MaxSwell;
            for (uint j = lo; j <= hi; j++)
                for (int c = 0; c < 3; c++)
                {
                    int w = (int)(data + j * 12 + (uint)(c * 4));
                    float f = BitConverter.ToSingle(m2, w);
                    if (f > high || f < low) { PutFloat(m2, w, Math.Max(low, Math.Min(high, f))); fixedUp++; }
                }
        }
        if (fixedUp == 0) throw new InvalidDataException("The jewel has no glow swell to calm.");
    }

    // Scales the seven floats (box corners and radius) of each 68 byte record counted at 28.
    private static void ScaleBoxes(byte[] m2, float factor)
    {
        uint count = BitConverter.ToUInt32(m2, 28), offset = BitConverter.ToUInt32(m2, 32);
        for (uint i = 0; i < count; i++)
            for (int c = 0; c < 7; c++)
            {
                // The seven floats start 36 bytes into each record.
                int at = (int)(offset + i * 68 + 36) + c * 4;
                PutFloat(m2, at, BitConverter.ToSingle(m2, at) * factor);
            }
    }

    // Turns the crystal upright, centres it over the origin and rests its lowest point at lift, carrying the normals and
    // pivots with it, then rewrites the boxes and radii from the new positions. A model with animated bones is refused.
    private static void StandUp(byte[] m2, float lift)
    {
        uint bones = BitConverter.ToUInt32(m2, 52), boneOffset = BitConverter.ToUInt32(m2, 56);
        for (uint i = 0; i < bones; i++)
            for (int track = 0; track < 3; track++)
                if (BitConverter.ToUInt32(m2, (int)boneOffset + (int)i * 108 + 12 + track * 28 + 20) != 0)
                    throw new InvalidDataException("The ticket's crystal has animated bones.");

        // Vertices are 48 bytes: the position first, the normal at 32.
        uint vertices = BitConverter.ToUInt32(m2, 68), vertOffset = BitConverter.ToUInt32(m2, 72);
        // The extents are taken after turning.
        float minX = float.MaxValue, minY = minX, minZ = minX, maxX = float.MinValue, maxY = maxX;
        for (uint i = 0; i < vertices; i++)
        {
            float[] p = Turned(m2, (int)vertOffset + (int)i * 48);
            minX = Math.Min(minX, p[0]); maxX = Math.Max(maxX, p[0]);
            minY = Math.Min(minY, p[1]); maxY = Math.Max(maxY, p[1]);
            minZ = Math.Min(minZ, p[2]);
        }
        // Centres x and y on the origin and moves the lowest turned point to lift: a range of
        // -2..4 in x gives dx = -1.
        float dx = -(minX + maxX) / 2, dy = -(minY + maxY) / 2, dz = lift - minZ;

        float[] lowCorner = {float.MaxValue, float.MaxValue, float.MaxValue}, highCorner = {float.MinValue, float.MinValue, float.MinValue};
        for (uint i = 0; i < vertices; i++)
        {
            int at = (int)vertOffset + (int)i * 48;
            // Normals are turned but not moved, since they are directions.
            float[] p = Turned(m2, at), n = Turned(m2, at + 32);
            p[0] += dx; p[1] += dy; p[2] += dz;
            Write3(m2, at, p); Write3(m2, at + 32, n);
            for (int c = 0; c < 3; c++) { lowCorner[c] = Math.Min(lowCorner[c], p[c]); highCorner[c] = Math.Max(highCorner[c], p[c]); }
        }

        // Each record's pivot at offset 96 is turned and moved like a vertex.
        for (uint i = 0; i < bones; i++) Move(m2, (int)boneOffset + (int)i * 108 + 96, dx, dy, dz);

        uint emitters = BitConverter.ToUInt32(m2, 316), emitterOffset = BitConverter.ToUInt32(m2, 320);
        for (uint i = 0; i < emitters; i++) Move(m2, (int)emitterOffset + (int)i * 504 + 8, dx, dy, dz);

        // Every box gets the new extents and a radius that encloses them.
        float r = 0;
        for (int c = 0; c < 3; c++) r = Math.Max(r, Math.Max(Math.Abs(lowCorner[c]), Math.Abs(highCorner[c])));
        // The largest absolute coordinate times sqrt 3 is the corner distance of a cube enclosing
        // the box, so the radius always covers it.
        r *= (float)Math.Sqrt(3);
        uint animations = BitConverter.ToUInt32(m2, 28), animationOffset = BitConverter.ToUInt32(m2, 32);
        for (uint i = 0; i < animations; i++) WriteBox(m2, (int)animationOffset + (int)i * 68 + 36, lowCorner, highCorner, r);
        // The model-wide box at 180 gets the same extents and radius as the per-record boxes.
        WriteBox(m2, 180, lowCorner, highCorner, r);
    }

    // (x, y, z) -> (-z, y, x)
    private static float[] Turned(byte[] m2, int at) => [-BitConverter.ToSingle(m2, at + 8), BitConverter.ToSingle(m2, at + 4), BitConverter.ToSingle(m2, at)];
    private static void Move(byte[] m2, int at, float dx, float dy, float dz)
    {
        float[] p = Turned(m2, at);
        p[0] += dx; p[1] += dy; p[2] += dz;
        Write3(m2, at, p);
    }
    private static void WriteBox(byte[] m2, int at, float[] lo, float[] hi, float radius)
    { Write3(m2, at, lo); Write3(m2, at + 12, hi); PutFloat(m2, at + 24, radius); }
    private static void Write3(byte[] m2, int at, float[] p) { for (int c = 0; c < 3; c++) PutFloat(m2, at + c * 4, p[c]); }
    private static void PutFloat(byte[] m2, int at, float value) => System.Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m2, at, 4);

    private static void Put(byte[] m2, int at, uint value) => System.Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m2, at, 4);
}
