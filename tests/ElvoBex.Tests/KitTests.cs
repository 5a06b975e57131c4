using System.Globalization;
using GalveLor;
using Xunit;

namespace ElvoBex.Tests;

// With the install's own Kit.Build, not beside it: Kit keeps its skipped looks in one static list and
// the test reads the build's report from the console.
[Collection("MariaDB")]
public sealed class KitTests : IDisposable
{
    private readonly string m_root = Directory.CreateTempSubdirectory("kit-").FullName;

    public void Dispose() => Directory.Delete(m_root, true);

    private const string Displays = @"DBFilesClient\CreatureDisplayInfo.dbc", Models = @"DBFilesClient\CreatureModelData.dbc";

    private ClientData StandInClient()
    {
        Program.WriteClientData(m_root);
        return new ClientData(Path.Combine(m_root, "Data"), Kit.OwnPatches);
    }

    [Fact]
    public void BuildWritesThePatchFromAStandInClient()
    {
        Program.WriteClientData(m_root);
        string serverDbc = Directory.CreateDirectory(Path.Combine(m_root, "server", "data", "5875", "dbc")).FullName;
        var report = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(report);
        try
        {
            Kit.Build(m_root);
        }
        finally
        {
            Console.SetOut(console);
        }

        using var patch = new MpqReader(Path.Combine(m_root, "Data", Kit.PatchName));
        byte[] displayBytes = patch.Read(Displays)!;
        var displays = new Dbc(displayBytes);
        var models = new Dbc(patch.Read(Models)!);
        // The stand-ins: one display per sized circle and cone piece, the last naming the largest cone fill.
        int standIns = 2 * (1 + Kit.FillMs.Length) * StandIns.Sizes.Length;
        Assert.Null(displays.Find(StandIns.FirstDisplayId + (uint)standIns));
        uint[] last = displays.Find(StandIns.FirstDisplayId + (uint)standIns - 1)!;
        string model = models.GetString(models.Find(last[1])![2]);
        Assert.Equal(@"World\Generic\BonkTelegraph\ConeFill" + Kit.FillMs[^1] + "40.mdx", model);
        Assert.NotNull(patch.Read(Path.ChangeExtension(model, ".m2")));
        // The wisp and the traps, whose art the stand-in has, and the Hearthstone ring.
        Assert.NotNull(displays.Find(Wisps.DisplayId));
        Assert.NotNull(displays.Find(Traps.FirstDisplayId + 3));
        Assert.NotNull(displays.Find(HearthRings.FirstDisplayId));
        // The spell tables carry the kit's new rows.
        Assert.NotNull(new Dbc(patch.Read(@"DBFilesClient\Spell.dbc")!).Find(33562 + 21));
        Assert.NotNull(new Dbc(patch.Read(@"DBFilesClient\SpellVisualKit.dbc")!).Find(7405));

        Assert.Equal(displayBytes, File.ReadAllBytes(Path.Combine(serverDbc, "CreatureDisplayInfo.dbc")));
        string textures = Path.Combine(m_root, "Interface", "AddOns", "DalteNor", "Textures");
        Assert.True(File.Exists(Path.Combine(textures, "ClassCrests.tga")));
        Assert.True(File.Exists(Path.Combine(textures, "PlayerFrameNoPower.tga")));
        // Looks whose art the stand-in lacks are reported, not thrown.
        Assert.Contains(@"Skipped the XP orb jewels: World\Goober\G_JewelBlue.m2 is not in the client's archives.", report.ToString());
        Assert.Null(displays.Find(17990));
    }

    [Fact]
    public void StandInsFitTheIdsTheCallersReserve()
    {
        // The marked circle's outline and fill spells are one run of sizes apart.
        uint outline = Array.Find(AuraRings.Looks, look => look.Name == "MarkOutline")!.FirstSpellId;
        uint fill = Array.Find(AuraRings.Looks, look => look.Name == "MarkFill")!.FirstSpellId;
        Assert.Equal((int)(fill - outline), StandIns.Sizes.Length);
        for (int i = 0; i < StandIns.Sizes.Length; i++)
        {
            float size = StandIns.Sizes[i];
            Assert.True(i == 0 || size > StandIns.Sizes[i - 1]);
            // The model name carries the whole size, so no two sizes share a model.
            Assert.Equal(size, float.Parse(StandIns.SizedName("", size).Replace('_', '.'), CultureInfo.InvariantCulture));
        }
        Assert.Equal("CircleOutline2_5", StandIns.SizedName("CircleOutline", 2.5f));

        using ClientData client = StandInClient();
        var displays = new Dbc(client.Read(Displays)!);
        var models = new Dbc(client.Read(Models)!);
        // A row left at the first stand-in's display id is replaced; a taken model id moves, and the display follows.
        displays.Records.Add(new uint[displays.FieldCount]);
        displays.Records[^1][0] = StandIns.FirstDisplayId;
        models.Records.Add(new uint[models.FieldCount]);
        models.Records[^1][0] = 3012;
        int added = StandIns.AddStandIns(displays, models);
        Assert.True(StandIns.FirstDisplayId + added <= HearthRings.FirstDisplayId);
        uint[] first = Assert.Single(displays.Records, row => row[0] == StandIns.FirstDisplayId);
        Assert.NotEqual(3012u, first[1]);
        Assert.Equal(@"World\Generic\BonkTelegraph\CircleOutline1.mdx", models.GetString(models.Find(first[1])![2]));
    }

    [Fact]
    public void SoundKitsKeepOnlyTheSoundAndRefuseTakenIds()
    {
        using ClientData client = StandInClient();
        var kits = new Dbc(client.Read(@"DBFilesClient\SpellVisualKit.dbc")!);
        uint[] claw = kits.Find(269)!;
        (claw[2], claw[5], claw[13]) = (7, 9, 42);
        Assert.Equal(4, SoundKits.AddSoundKits(kits).Count);
        uint[] copy = kits.Find(7402)!;
        Assert.Equal((uint.MaxValue, uint.MaxValue, 42u), (copy[2], copy[5], copy[13]));
        // A second run finds its ids taken.
        Assert.Throws<InvalidOperationException>(() => SoundKits.AddSoundKits(kits));
    }

    [Fact]
    public void AGrowingSpinningQuadScalesOverEachOfItsSequences()
    {
        var quad = new Quad { MinX = -1, MaxX = 1, MinY = -1, MaxY = 1, Texture = "Quad.blp", GrowMs = 500, SpinMs = 3000 };
        byte[] m2 = M2.Write("Quad", quad, new byte[640]);
        // The header's count of sequences, and the range count of the scale track 72 bytes into the one bone.
        int bone = (int)BitConverter.ToUInt32(m2, 56);
        Assert.Equal(BitConverter.ToUInt32(m2, 28), BitConverter.ToUInt32(m2, bone + 72));
    }

    [Fact]
    public void WispsAndTrapsWithoutTheirArtThrowFileNotFound()
    {
        Program.WriteClientData(m_root);
        File.Delete(Path.Combine(m_root, "Data", "model.MPQ"));
        using var client = new ClientData(Path.Combine(m_root, "Data"), Kit.OwnPatches);
        var displays = new Dbc(client.Read(Displays)!);
        var models = new Dbc(client.Read(Models)!);
        var files = new Dictionary<string, byte[]>();
        // Kit.Build skips a look on exactly this exception.
        Assert.Throws<FileNotFoundException>(() => Wisps.AddWisps(client, files, displays, models));
        Assert.Throws<FileNotFoundException>(() => Traps.AddTraps(client, files, displays, models));
    }
}
