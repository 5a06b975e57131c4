/*
 * Adds drop-glow spells and files to the client's data by cloning existing rows under new ids.
 * AddDropGlows first hands each of the three beam sets to LootBeams.AddBeams with its own starting
 * ids. It then builds the purple swirl model and effect, and finally makes one spell, visual and
 * kit for each swirl. The Dbc tables and the files dictionary are changed in place, and each
 * step's report lines are gathered into the returned list.
 */
namespace GalveLor;

/// What a drop is standing in, and what each of them looks like: loot beams of the item's colour, a hotter core, and a swirl at the feet.
/// The swirl spells copy the Spotlight spell and visual and the Party Fever state kit, with the kit's base effect set to the swirl's effect.
/// The Epic swirl uses a copy of the shadow swirl model with its green particles turned purple.
static class DropGlows
{
    /// <summary>
    /// The three source rows every swirl is cloned from; AddSwirls looks each one up once and
    /// throws if any is missing.
    /// </summary>
    const uint SpotlightSpell = 25824, SpotlightVisual = 7402, PartyFeverStateKit = 560;

    /// <summary>
    /// Starting ids handed to LootBeams.AddBeams, one row of four for each beam set: pools, cores
    /// and downed.
    /// </summary>
    const uint FirstPoolSpellId = 33640, FirstPoolVisualId = 8470, FirstPoolKitId = 7470, FirstPoolEffectId = 3210;
    const uint FirstCoreSpellId = 33642, FirstCoreVisualId = 8472, FirstCoreKitId = 7472, FirstCoreEffectId = 3212;
    /// <summary>
    /// Swirl i takes FirstSwirlSpellId + i, and the same for visual and kit, so the three swirls
    /// use spells 33646 to 33648, visuals 8476 to 8478 and kits 7476 to 7478.
    /// </summary>
    const uint FirstSwirlSpellId = 33646, FirstSwirlVisualId = 8476, FirstSwirlKitId = 7476;
    const uint DownedSpellId = 33650, DownedVisualId = 8480, DownedKitId = 7480, DownedEffectId = 3220;

    /// <summary>
    /// AddPurpleSwirl copies the shadow effect and model and creates PurpleSwirlEffect, which the
    /// Epic entry in Swirls then uses.
    /// </summary>
    const uint ShadowSwirlEffect = 814, PurpleSwirlEffect = 3216;
    const string ShadowSwirlModel = @"Spells\Shadow_Precast_Uber_Base.m2", PurpleSwirlModel = @"Spells\BonkPurpleSwirl";

    // The model header holds the particle count at 316 and their offset at 320; each particle is 504 bytes with three colours from byte 336.
    const int ParticlesCountOffset = 316, ParticlesOffset = 320, ParticleSize = 504, ParticleColoursOffset = 336;

    /// <summary>
    /// Column indexes into the records' uint arrays: the effect's model-name string, the spell's
    /// visual and name, the visual's state kit, and the kit's chest and base effects.
    /// </summary>
    const int EffectModelField = 2, SpellVisualField = 115, NameField = 120;
    const int VisualStateKitField = 4, KitChestEffectField = 4, KitBaseEffectField = 5;
    /// <summary>
    /// Written into a kit column to clear it; AddSwirls clears the copied kit's chest effect so
    /// only the swirl's base effect remains.
    /// </summary>
    const uint None = uint.MaxValue;

    const float CoreWidth = 0.11f, CoreWhite = 0.5f, CoreGain = 1.3f;

    static readonly LootBeams.Beam[] Pools = [
        new() { Name = "TicketPool", R = 1.00f, G = 0.10f, B = 0.25f, WhiteCore = 0, Gain = 1.5f, Width = 0.5f, Height = 0.1f },
        new() { Name = "GlyphPool",  R = 0.60f, G = 0.15f, B = 1.00f, WhiteCore = 0, Gain = 1.5f, Width = 0.5f, Height = 0.1f },
    ];
    static readonly LootBeams.Beam[] Cores = [
        new() { Name = "UncommonCore",  R = 0.12f, G = 1.00f, B = 0.00f, WhiteCore = CoreWhite, Gain = CoreGain, Width = CoreWidth },
        new() { Name = "RareCore",      R = 0.00f, G = 0.35f, B = 1.00f, WhiteCore = CoreWhite, Gain = CoreGain, Width = CoreWidth },
        new() { Name = "EpicCore",      R = 0.55f, G = 0.10f, B = 1.00f, WhiteCore = CoreWhite, Gain = CoreGain, Width = CoreWidth },
        new() { Name = "LegendaryCore", R = 1.00f, G = 0.50f, B = 0.00f, WhiteCore = CoreWhite, Gain = CoreGain, Width = CoreWidth },
    ];

    static readonly LootBeams.Beam[] Downed = [
        new() { Name = "Downed", R = 1.00f, G = 0.12f, B = 0.08f, WhiteCore = 0, Gain = 1.6f, Width = 0.4f, Height = 4 },
    ];

    /// <summary>
    /// The position in this array sets the id offset: Rare is +0, Epic +1, Legendary +2.
    /// </summary>
    static readonly Swirl[] Swirls =
    [
        new() { Name = "Rare Swirl",      Effect = 122 },
        new() { Name = "Epic Swirl",      Effect = PurpleSwirlEffect },
        new() { Name = "Legendary Swirl", Effect = 211 },
    ];

    class Swirl { public string Name; public uint Effect; }

    public static List<string> AddDropGlows(ClientData client, IDictionary<string, byte[]> files, Dbc spells, Dbc visuals, Dbc kits, Dbc effects)
    {
        var report = LootBeams.AddBeams(client, files, spells, visuals, kits, effects, Pools, FirstPoolSpellId, FirstPoolVisualId, FirstPoolKitId, FirstPoolEffectId);
        report.AddRange(LootBeams.AddBeams(client, files, spells, visuals, kits, effects, Cores, FirstCoreSpellId, FirstCoreVisualId, FirstCoreKitId, FirstCoreEffectId));
        report.AddRange(LootBeams.AddBeams(client, files, spells, visuals, kits, effects, Downed, DownedSpellId, DownedVisualId, DownedKitId, DownedEffectId));
        // Must run before AddSwirls, because the Epic swirl's effect exists only once
        // AddPurpleSwirl has added it, and AddSwirls throws on a missing effect.
        report.Add(AddPurpleSwirl(client, files, effects));
        report.AddRange(AddSwirls(spells, visuals, kits, effects));
        return report;
    }

    static string AddPurpleSwirl(ClientData client, IDictionary<string, byte[]> files, Dbc effects)
    {
        var model = client.Read(ShadowSwirlModel);
        var baseEffect = effects.Find(ShadowSwirlEffect);
        // Both checks run before anything is written, so a throw here leaves files and effects as
        // they were.
        if (model == null || baseEffect == null) throw new FileNotFoundException(ShadowSwirlModel + " or its effect " + ShadowSwirlEffect + " is not in the client's data.");
        if (effects.Find(PurpleSwirlEffect) != null) throw new InvalidOperationException("Spell visual effect " + PurpleSwirlEffect + " is taken.");
        // The model is recoloured on a copy, so the bytes returned by client.Read are left
        // unchanged.
        var data = (byte[])model.Clone();
        uint count = BitConverter.ToUInt32(data, ParticlesCountOffset), offset = BitConverter.ToUInt32(data, ParticlesOffset);
        // Each particle holds three colours of four bytes each; only the first three bytes of each
        // colour are read and changed.
        for (uint i = 0; i < count; i++)
            for (int c = 0; c < 3; c++)
            {
                var at = (int)offset + (int)i * ParticleSize + ParticleColoursOffset + c * 4;
                byte b = data[at], gr = data[at + 1], r = data[at + 2];
                // A colour is changed only where green is strictly the largest channel. For
                // example, b=20, g=200, r=40 becomes b=200, g=0, r=120, while a grey 100,100,100
                // is left alone.
                if (gr <= r || gr <= b) continue;
                (data[at], data[at + 1], data[at + 2]) = (gr, 0, (byte)(gr * 0.6f));
            }
        files[PurpleSwirlModel + ".m2"] = data;
        // The new effect row keeps every column of the shadow effect except its id and model name.
        var purple = (uint[])baseEffect.Clone();
        purple[0] = PurpleSwirlEffect;
        purple[EffectModelField] = effects.AddString(PurpleSwirlModel + ".mdx");
        effects.Records.Add(purple);
        return $"effect {PurpleSwirlEffect}: {ShadowSwirlModel} with its green particles turned purple, {PurpleSwirlModel}.m2";
    }

    static List<string> AddSwirls(Dbc spells, Dbc visuals, Dbc kits, Dbc effects)
    {
        var swirlSpell = spells.Find(SpotlightSpell);
        var swirlVisual = visuals.Find(SpotlightVisual);
        var swirlKit = kits.Find(PartyFeverStateKit);
        if (swirlSpell == null || swirlVisual == null || swirlKit == null) throw new InvalidDataException("The Spotlight spell or the Party Fever kit is not where 1.12 has them.");

        var notes = new List<string>();
        for (uint i = 0; i < Swirls.Length; i++)
        {
            var swirl = Swirls[i];
            var spellId = FirstSwirlSpellId + i;
            var visualId = FirstSwirlVisualId + i;
            var kitId = FirstSwirlKitId + i;
            // The checks run per swirl, so a clash on Epic or Legendary throws after the earlier
            // swirls have already been added to the tables.
            if (spells.Find(spellId) != null || visuals.Find(visualId) != null || kits.Find(kitId) != null) throw new InvalidOperationException("Swirl ids for " + swirl.Name + " are taken.");
            if (effects.Find(swirl.Effect) == null) throw new InvalidDataException("Spell visual effect " + swirl.Effect + " is not in the client's tables.");

            // The kit, visual and spell are built in that order, each pointing at the id made just
            // before it. Only the id, the linking column and the name or effect are changed in
            // each clone.
            var kit = (uint[])swirlKit.Clone();
            kit[0] = kitId;
            kit[KitChestEffectField] = None;
            kit[KitBaseEffectField] = swirl.Effect;
            kits.Records.Add(kit);

            var visual = (uint[])swirlVisual.Clone();
            visual[0] = visualId;
            visual[VisualStateKitField] = kitId;
            visuals.Records.Add(visual);

            var spell = (uint[])swirlSpell.Clone();
            spell[0] = spellId;
            spell[SpellVisualField] = visualId;
            spell[NameField] = spells.AddString(swirl.Name);
            spells.Records.Add(spell);

            notes.Add($"spell {spellId} ({swirl.Name}): visual {visualId}, state kit {kitId}, effect {swirl.Effect} at the feet");
        }
        return notes;
    }
}
