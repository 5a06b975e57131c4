using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalveLor;

// The spell orbs' look: the blue wisp's own model with its textures turned light blue, as a creature display of its
// own; and the colour rules that turn the blue wisp's art green or purple, which the XP orb jewels share.
static class Wisps
{
    public const uint DisplayId = 17998;
    private const uint ModelId = 2498;

    private const uint TemplateModelId = 207;        // the blue wisp's model
    private const int ModelPathField = 2;
    // Where Kit writes the models it adds creature displays for.
    private const string Folder = @"World\Generic\BonkTelegraph\";
    private const string Name = "WispLightBlue";

    public static void AddWisps(ClientData client, IDictionary<string, byte[]> files, Dbc displays, Dbc models)
    {
        var model = models.Find(TemplateModelId) ?? throw new InvalidDataException("The blue wisp's rows are not where 1.12 has them.");

        // The model row names the file as .mdx; the archive holds it as .m2.
        string source = MpqPath.WithoutExtension(models.GetString(model[ModelPathField])) + ".m2";
        byte[] m2 = Pickups.Require(client, source);

        // Every texture the model names by path gets a light blue copy of its own, and the model is pointed at them.
        var swaps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string texture in TextureNames(m2))
        {
            string to = Folder + Name + MpqPath.FileName(texture);
            files[to] = Blp.Recolour(Pickups.Require(client, texture), LightBlue);
            swaps[texture] = to;
        }
        files[Folder + Name + ".m2"] = Pickups.SwapTextures(m2, swaps);
        // The rows are added the way the telegraphs' sized models get theirs, from the same blue wisp rows.
        StandIns.AddSizedDisplay(displays, models, DisplayId, ModelId, Name);
    }

    // Blue made green, keeping the brightness of the brightest channel.
    public static void Green(ref float r, ref float g, ref float b)
    {
        float peak = Math.Max(r, Math.Max(g, b));
        r = 0.3f * peak;
        g = peak;
        b = 0.25f * peak;
    }

    // Blue made purple, keeping the brightness of the brightest channel.
    public static void Purple(ref float r, ref float g, ref float b)
    {
        float peak = Math.Max(r, Math.Max(g, b));
        r = 0.7f * peak;
        g = 0.25f * peak;
        b = peak;
    }

    // Blue made lighter, keeping the brightness of the brightest channel.
    private static void LightBlue(ref float r, ref float g, ref float b)
    {
        float peak = Math.Max(r, Math.Max(g, b));
        r = 0.55f * peak;
        g = 0.85f * peak;
        b = peak;
    }

    // The paths of the textures the model names (type 0); each name is listed once.
    private static List<string> TextureNames(byte[] m2)
    {
        var names = new List<string>();
        uint count = BitConverter.ToUInt32(m2, 92), offsets = BitConverter.ToUInt32(m2, 96);
        for (uint i = 0; i < count; i++)
        {
            // Texture records are 16 bytes: type at 0, name length at 8 (counting the trailing zero), name offset at 12.
            int at = (int)offsets + (int)i * 16;
            uint length = BitConverter.ToUInt32(m2, at + 8);
            if (BitConverter.ToUInt32(m2, at) != 0 || length <= 1)
                continue;
            string name = Encoding.ASCII.GetString(m2, (int)BitConverter.ToUInt32(m2, at + 12), (int)length - 1);
            if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
                names.Add(name);
        }
        return names;
    }
}
