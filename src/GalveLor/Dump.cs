/*
 * Console helpers for looking at game data. List prints the names in an MPQ's (listfile) that
 * match a pattern. M2 prints a model's header fields, Hex prints a byte range, and Blp prints a
 * texture's header and mip table.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace GalveLor;

/// Tools for poking at the game's own files while working.
static class Dump
{
    /// <summary>
    /// Names of the count and offset pairs that follow the global flags, in file order. M2 reads
    /// one pair per name, so this order must match the header.
    /// </summary>
    static readonly string[] M2Arrays =
    [
        "globalSequences", "animations", "animationLookup", "playableAnimationLookup", "bones",
        "keyBoneLookup", "vertices", "views", "colors", "textures", "transparency",
        "textureFlipbooks", "uvAnimations", "texReplace", "renderFlags", "boneLookup",
        "texLookup", "texUnitLookup", "transparencyLookup", "uvAnimationLookup",
    ];
    /// <summary>
    /// Pairs that come after the 14 bounding floats. Particles is the last pair, so its count sits
    /// at 316 and its offset at 320, the offsets DropGlows uses, and the header read ends at 324.
    /// </summary>
    static readonly string[] M2ArraysAfter =
    [
        "collisionIndices", "collisionPositions", "collisionNormals", "attachments",
        "attachmentLookup", "events", "lights", "cameras", "cameraLookup", "ribbons", "particles",
    ];

    public static void List(string mpq, string pattern)
    {
        using var archive = new MpqReader(mpq);
        var listfile = archive.Read("(listfile)");
        if (listfile == null) { Console.WriteLine("No (listfile)."); return; }
        var regex = new Regex(pattern, RegexOptions.IgnoreCase);
        // The listfile is split on CR, LF and semicolons with empty entries dropped, then each
        // name is matched case-insensitively.
        foreach (var name in Encoding.ASCII.GetString(listfile).Split(['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries))
            if (regex.IsMatch(name)) Console.WriteLine(name);
    }

    public static void M2(byte[] data)
    {
        var br = new BinaryReader(new MemoryStream(data));
        Console.WriteLine("magic {0} version {1} size {2}", Encoding.ASCII.GetString(br.ReadBytes(4)), br.ReadUInt32(), data.Length);
        uint nameLength = br.ReadUInt32(), nameOffset = br.ReadUInt32();
        // Taking the length minus one leaves off the name's last byte; Math.Max stops a zero
        // length from becoming -1.
        Console.WriteLine("name '{0}' globalFlags {1}", Encoding.ASCII.GetString(data, (int)nameOffset, Math.Max(0, (int)nameLength - 1)), br.ReadUInt32());
        var counts = new uint[M2Arrays.Length];
        var offsets = new uint[M2Arrays.Length];
        for (int i = 0; i < M2Arrays.Length; i++)
        {
            counts[i] = br.ReadUInt32(); offsets[i] = br.ReadUInt32();
            Console.WriteLine("  {0,-24} {1,6} @ {2}", M2Arrays[i], counts[i], offsets[i]);
        }
        var bounds = new float[14];
        for (int i = 0; i < 14; i++) bounds[i] = br.ReadSingle();
        Console.WriteLine("  bounds {0}", string.Join(" ", Array.ConvertAll(bounds, f => f.ToString("0.###"))));
        // By this point the header bytes (4+4+8+4), the 20 pairs and the 14 floats have moved the
        // reader to 236, before these 11 pairs.
        for (int i = 0; i < M2ArraysAfter.Length; i++)
            Console.WriteLine("  {0,-24} {1,6} @ {2}", M2ArraysAfter[i], br.ReadUInt32(), br.ReadUInt32());
        Console.WriteLine("header ends at {0}", br.BaseStream.Position);
    }

    public static void Hex(byte[] data, int offset, int length)
    {
        for (int i = 0; i < length; i += 16)
        {
            var line = new StringBuilder();
            line.AppendFormat("{0,6}: ", offset + i);
            // Each row stops at 16 bytes, at length, or at the end of data, whichever comes first;
            // the label shows the absolute offset.
            for (int j = 0; j < 16 && i + j < length && offset + i + j < data.Length; j++) line.AppendFormat("{0:X2} ", data[offset + i + j]);
            Console.WriteLine(line);
        }
    }

    public static void Blp(byte[] data)
    {
        var br = new BinaryReader(new MemoryStream(data));
        string magic = Encoding.ASCII.GetString(br.ReadBytes(4));
        uint type = br.ReadUInt32();
        int compression = br.ReadByte(), alphaDepth = br.ReadByte(), alphaType = br.ReadByte(), hasMips = br.ReadByte();
        uint width = br.ReadUInt32(), height = br.ReadUInt32();
        Console.WriteLine("magic {0} type {1} compression {2} alphaDepth {3} alphaType {4} hasMips {5} {6}x{7} size {8}", magic, type, compression, alphaDepth, alphaType, hasMips, width, height, data.Length);
        var offsets = new uint[16]; var sizes = new uint[16];
        for (int i = 0; i < 16; i++) offsets[i] = br.ReadUInt32();
        for (int i = 0; i < 16; i++) sizes[i] = br.ReadUInt32();
        // The listing stops at the first zero offset, so later mips are not shown even if their
        // slots are set.
        for (int i = 0; i < 16 && offsets[i] != 0; i++)
            Console.WriteLine("  mip {0}: {1} bytes @ {2}", i, sizes[i], offsets[i]);
    }
}
