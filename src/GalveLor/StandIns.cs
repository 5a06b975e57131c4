using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GalveLor;

// The telegraphs' stand-ins: the circle and cone pieces at every size, each a creature display of its own, so the
// server can show a telegraph of any listed size as a creature standing on the spot.
static class StandIns
{
    // The radii, in yards, of the sized circle and cone models. The aura rings' spell, visual, kit and effect ranges
    // hold one id per size, 22 in all.
    public static readonly float[] Sizes =
    {
        1f, 1.5f, 2f, 2.5f, 3f, 3.5f, 4f, 4.5f, 5f, 6f, 7f, 8f, 9f, 10f, 12f, 14f, 16f, 18f, 20f, 25f, 30f, 40f,
    };

    public const uint FirstDisplayId = 18012;   // up to the Hearthstone ring's 18400
    private const uint FirstModelId = 3012;     // parallel to the displays, as the Hearthstone ring's are

    // The shapes Kit writes at every size; Line is not sized.
    private static readonly string[] Shapes = { "Circle", "Cone" };

    private const uint TemplateDisplayId = 10045;    // the blue wisp, as the pickups use
    private const uint TemplateModelId = 207;
    private const int DisplayScaleField = 4;
    private const string Folder = @"World\Generic\BonkTelegraph\";

    // The name a sized copy is written under: the size with one decimal at most, its point made an underscore, so
    // CircleOutline at 2.5 yards is CircleOutline2_5.
    public static string SizedName(string name, float size)
        => name + size.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', '_');

    // A display for each sized piece Kit writes, in the order it writes them: shape, then outline and fills, then
    // size. Returns how many were added.
    public static int AddStandIns(Dbc displays, Dbc models)
    {
        int n = 0;
        foreach (string shape in Shapes)
        {
            var pieces = new List<string> { shape + "Outline" };
            foreach (uint growMs in Kit.FillMs)
                pieces.Add(shape + "Fill" + growMs.ToString());
            foreach (string piece in pieces)
                foreach (float size in Sizes)
                {
                    AddSizedDisplay(displays, models, FirstDisplayId + (uint)n, FirstModelId + (uint)n, SizedName(piece, size));
                    n++;
                }
        }
        return n;
    }

    // One model row naming the telegraph model Kit writes under name, and one creature display showing it, both
    // copied from the blue wisp's rows.
    public static void AddSizedDisplay(Dbc displays, Dbc models, uint displayId, uint modelId, string name)
    {
        var display = displays.Find(TemplateDisplayId) ?? throw new InvalidDataException("The blue wisp's rows are not where 1.12 has them.");
        var model = models.Find(TemplateModelId) ?? throw new InvalidDataException("The blue wisp's rows are not where 1.12 has them.");
        // As with the pickups, the display id is freed and the model id claimed, so the display row points at the id
        // the model really got.
        displays.Release(displayId);
        modelId = models.ClaimId(modelId);

        uint[] newModel = (uint[])model.Clone();
        newModel[0] = modelId;
        // The file is written as .m2; the row names it as .mdx.
        newModel[2] = models.AddString(Folder + name + ".mdx");
        newModel[13] = 0;
        models.Records.Add(newModel);

        uint[] newDisplay = (uint[])display.Clone();
        newDisplay[0] = displayId;
        newDisplay[1] = modelId;
        newDisplay[DisplayScaleField] = BitConverter.ToUInt32(BitConverter.GetBytes(1f), 0);
        newDisplay[6] = newDisplay[7] = newDisplay[8] = 0;   // no texture variations
        displays.Records.Add(newDisplay);
    }
}
