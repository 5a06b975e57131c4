// Stand-in for the game client's Data archives as Kit.Build reads them: Data/dbc.MPQ with the DBC tables, holding
// the rows the kit's edits look up (by the ids its code names, with only the fields those edits read), and
// Data/model.MPQ with the models and textures it copies, written by GalveLor's own writers as blank placeholder art.
// The art of the pickups, missiles, fel fire, loot beams, chest glows and meteor is left out, so Kit.Build reports
// those looks as skipped.
using GalveLor;

static partial class Program
{
    // Field counts: the least each edit reads, and the 1.12 client's 29 for AreaPOI, which Landmarks checks.
    private const int SpellFields = 148, VisualFields = 14, KitFields = 27, EffectFields = 5, IconFields = 2;
    private const int DisplayFields = 12, ModelFields = 14, ObjectDisplayFields = 2, PoiFields = 29, ChainFields = 7;

    private const int SpellVisual = 115, VisualCastKit = 2, VisualHasMissile = 6, VisualMissile = 7,
        VisualAreaModel = 12, VisualAreaKit = 13, KitAnim = 2, KitSpecialEffect = 12, KitSound = 13,
        KitProcType = 15, KitProcParam = 23, ModelPath = 2, DisplayModel = 1, PoiFlags = 8;

    // Rows of the stand-in's own, which the looked-up rows point at.
    private const uint CastKit = 5, RainKit = 6, MissileEffect = 1, ImpModel = 1;

    // Holy Wrath's visual (126) serves every spell whose visual must fly a missile with a cast animation; Flamestrike's
    // (33) every one whose visual must leave something on the ground.
    private const uint MissileVisual = 126, GroundVisual = 33;

    private const string WispModel = @"Creature\Wisp\Wisp";

    // The cast, bolt, missile, Penance, named-copy, lit-fuse and aura-look spells.
    private static readonly uint[] MissileSpells =
    [
        116, 133, 11366, 7268, 16075, 403, 686, 5176, 24239, 24099, 17286, 20685, 591, 598, 8246, 25809, 4051, 7978, 7069,
        9053, 9483, 9532, 9613, 9672, 11021, 11131, 11985, 12466, 12471, 12739, 13748, 14034, 15228, 15230, 15242, 16788,
        17393, 17503, 19391, 19452, 19728, 20297, 20792, 20793, 20816, 20822, 20823, 20825, 20829, 21369, 21832, 24334,
        25748, 27806, 21066,
    ];

    // The kits copied as they are: lit fuse, ring state, shaking, area-free, claw, boss-look and aura kits.
    private static readonly uint[] Kits = [238, 301, 6466, 4811, 3374, 269, 3370, 182, 268, 3449, 2350, 6377, 356, 895, 369, 560];

    // The boss-look and aura effects, and Spotlight's moon beam.
    private static readonly uint[] Effects = [1344, 2980, 150, 1282, 236, 1722, 2683, 3035, 1942, 361, 2989];

    private static readonly string[] Icons =
    [
        "Spell_Shadow_RitualOfSacrifice", "Spell_Frost_FrostArmor02", "Spell_Nature_Thorns", "Ability_Hunter_AimedShot",
        "INV_Axe_17", "Spell_Holy_Retribution", "Spell_Nature_Lightning", "Spell_Magic_LesserInvisibilty",
        "Spell_Holy_HolyBolt", "Spell_Nature_Cyclone", "Spell_Shadow_Twilight", "Spell_Holy_SealOfProtection",
        "INV_Misc_MonsterFang_01",
    ];

    // The class crests' icons, read by the add-on textures.
    private static readonly string[] CrestIcons =
    [
        "INV_Sword_27", "INV_Staff_13", "INV_ThrowingKnife_04", "INV_Misc_MonsterClaw_04", "INV_Weapon_Bow_07",
        "Spell_Nature_BloodLust", "INV_Staff_30", "Spell_Nature_Drowsy", "Ability_ThunderBolt",
    ];

    // The blue wisp, the thrown traps and the Hearthstone swirl's source, and Consecration's impact, whose playable
    // animation lookup every telegraph copies.
    private static readonly string[] Models =
    [
        WispModel, @"Spells\ExplosiveTrap_Recursive", @"Spells\ExplosiveTrap_Impact_Base", @"Spells\FrostTrap_Recursive",
        @"Spells\FrostTrap_Impact_Base", @"Spells\ManaTideInfuse_Base", @"Spells\Consecration_Impact_Base",
    ];

    internal static void WriteClientData(string folder)
    {
        string data = Path.Combine(folder, "Data");
        Directory.CreateDirectory(data);
        MpqWriter.Write(Path.Combine(data, "dbc.MPQ"), Tables());
        MpqWriter.Write(Path.Combine(data, "model.MPQ"), Art());
    }

    private static Dictionary<string, byte[]> Tables()
    {
        Dbc spells = Table(SpellFields), visuals = Table(VisualFields), kits = Table(KitFields), effects = Table(EffectFields);
        foreach (uint id in MissileSpells)
            Row(spells, id, (SpellVisual, MissileVisual));
        Row(spells, 22908, (SpellVisual, GroundVisual));
        Row(spells, 1543, (SpellVisual, GroundVisual));
        Row(spells, 8690, (SpellVisual, 220));      // the Hearthstone
        Row(spells, 25824, (SpellVisual, 7402));    // Spotlight

        Row(visuals, MissileVisual, (VisualCastKit, CastKit), (VisualHasMissile, 1), (VisualMissile, MissileEffect));
        Row(visuals, GroundVisual, (VisualAreaModel, MissileEffect), (VisualAreaKit, RainKit));
        foreach (uint id in new uint[] { 220, 349, 565, 7402 })
            Row(visuals, id);

        foreach (uint id in Kits)
            Row(kits, id);
        Row(kits, CastKit, (KitAnim, 1));
        Row(kits, RainKit, (KitProcType, 9), (KitProcParam, BitConverter.SingleToUInt32Bits(5f)));
        Row(kits, 487, (KitSound, 3320));
        Row(kits, 3381, (KitSound, 5895));
        Row(kits, 6448, (KitSpecialEffect, 2989));

        Row(effects, MissileEffect);
        foreach (uint id in Effects)
            Row(effects, id);

        Dbc icons = Table(IconFields);
        for (int i = 0; i < Icons.Length; i++)
            Row(icons, (uint)i + 1, (1, icons.AddString(@"Interface\Icons\" + Icons[i])));

        Dbc displays = Table(DisplayFields), models = Table(ModelFields);
        Row(displays, 10045, (DisplayModel, 207));      // the blue wisp
        Row(displays, 16587, (DisplayModel, 2268));     // the missiles' template
        Row(displays, 4449, (DisplayModel, ImpModel));  // the Imp
        Row(models, 207, (ModelPath, models.AddString(WispModel + ".mdx")));
        Row(models, 2268);
        Row(models, ImpModel, (ModelPath, models.AddString(@"Creature\Imp\Imp.mdx")));

        Dbc objects = Table(ObjectDisplayFields), pois = Table(PoiFields), chains = Table(ChainFields);
        Row(objects, 1);
        Row(pois, 1, (PoiFlags, 1));
        Row(pois, 2);
        Row(chains, 1);

        var tables = new Dictionary<string, Dbc>
        {
            ["Spell"] = spells, ["SpellVisual"] = visuals, ["SpellVisualKit"] = kits, ["SpellVisualEffectName"] = effects,
            ["SpellIcon"] = icons, ["CreatureDisplayInfo"] = displays, ["CreatureModelData"] = models,
            ["GameObjectDisplayInfo"] = objects, ["AreaPOI"] = pois, ["SpellChainEffects"] = chains,
        };
        return tables.ToDictionary(table => @"DBFilesClient\" + table.Key + ".dbc", table => table.Value.ToBytes());
    }

    // Every model a flat quad on a blank texture of its own; the icons and the target frame blank DXT textures.
    private static Dictionary<string, byte[]> Art()
    {
        var files = new Dictionary<string, byte[]>();
        foreach (string model in Models)
        {
            var quad = new Quad { MinX = -1, MaxX = 1, MinY = -1, MaxY = 1, Texture = model + ".blp" };
            files[model + ".m2"] = M2.Write(MpqPath.FileName(model), quad, new byte[4]);
            files[model + ".blp"] = Blp.WriteDxt3(new Image(8, 8));
        }
        foreach (string icon in CrestIcons)
            files[@"Interface\Icons\" + icon + ".blp"] = Blp.WriteDxt3(new Image(64, 64));
        files[@"Interface\TargetingFrame\UI-TargetingFrame-NoMana.blp"] = Blp.WriteDxt3(new Image(256, 128));
        return files;
    }

    // An empty table: the header alone, then a string block holding the empty string at offset 0.
    private static Dbc Table(int fields)
    {
        var header = new MemoryStream();
        var writer = new BinaryWriter(header);
        writer.Write(Dbc.Magic("WDBC"));
        writer.Write(0);
        writer.Write(fields);
        writer.Write(fields * 4);
        writer.Write(0);
        var table = new Dbc(header.ToArray());
        table.AddString("");
        return table;
    }

    private static void Row(Dbc table, uint id, params (int Field, uint Value)[] cells)
    {
        var row = new uint[table.FieldCount];
        row[0] = id;
        foreach ((int field, uint value) in cells)
            row[field] = value;
        table.Records.Add(row);
    }
}
