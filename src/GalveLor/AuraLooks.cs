/*
 * Adds new spells to the spell table, each a clone of the template spell recast as a dummy aura on
 * the caster, plus the visual effects, kits and visuals they wear. AddAuraLooks first runs
 * AddStateKits to copy two effects and five kits, then walks Looks in order, cloning the template
 * row, picking an icon and a visual and appending the row. Every table is changed in place and
 * each new ID is checked first, so a second run over the same tables throws.
 */
namespace GalveLor;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>Spells that wear an animated look, dressed as a buff in
///    the spellbook, the aura bar and the buff frame.
///
///    Each look is a copy of one template spell turned into a dummy aura
///    (SPELL_AURA_DUMMY, 4) on the caster, wearing either a spell visual of the
///    client's own or a new visual built around a state kit.</summary>
static class AuraLooks
{
    /// <summary>The spell every look is copied from.</summary>
    const uint RetributionRingSpell = 7069;
    /// <summary>
    /// The visual row copied for every look that names a StateKit; the copy keeps this row's other
    /// fields and clears its precast, cast, impact and channel kits.
    /// </summary>
    const uint StateVisualTemplate = 565;
    /// <summary>
    /// Advances only for looks that get a new visual, so the ten StateKit looks take 8350 to 8359
    /// in list order, Spiked Shield first.
    /// </summary>
    const uint FirstVisualId = 8350;
    /// <summary>The effects the thorns and whirlwind state kits copy.</summary>
    const uint ThornsStateEffect = 1942, WhirlwindStateEffect = 361;
    /// <summary>The kits the thorns and whirlwind state kits copy.</summary>
    const uint ThornsKit = 895, WhirlwindSpinKit = 369;
    /// <summary>The IDs of the copied effects.</summary>
    const uint ThornsStateEffectCopy = 3150, WhirlwindStateEffectCopy = 3151;
    /// <summary>
    /// IDs of the five kits AddStateKits creates; looks refer to them through StateKit.
    /// </summary>
    public const uint ThornsStateKit = 7350, WhirlwindStateKit = 7351, WhirlwindSpinOnlyKit = 7352, LootSparkleStateKit = 7353, MailSparkleStateKit = 7354;
    /// <summary>
    /// The client kit both sparkle kits are copied from.
    /// </summary>
    const uint PartyFeverStateKit = 560;
    const uint LootSparkleEffect = 14;
    /// <summary>
    /// A client kit worn by Sand Vortex as it is, with no copy made.
    /// </summary>
    const uint SandVortexKit = 6472;
    const uint ShadowTranceVisual = 5219;
    /// <summary>State kits of the client's own.</summary>
    const uint PresenceOfMindStateKit = 4013, BerserkerRageStateKit = 108;
    const uint RetaliationStateKit = 6443, ArcanePowerStateKit = 3769;
    const uint ManaShieldStateKit = 990;
    /// <summary>
    /// Processed in order; a non-zero Visual wins over StateKit, and an entry with neither gets
    /// visual 0 and only the dummy aura. Every SpellId must be free in the spell table.
    /// </summary>
    public static readonly AuraLook[] Looks =
    [
        new() { SpellId = 33401, Name = "Blood Aura", Icon = "Spell_Shadow_RitualOfSacrifice",
            ToolTip = "Enemies near you bleed." },
        new() { SpellId = 33424, Name = "Ice Path", Icon = "Spell_Frost_FrostArmor02",
            ToolTip = "Ice around you slows nearby enemies." },
        new() { SpellId = 33447, Name = "Spiked Shield", Icon = "Spell_Nature_Thorns",
            ToolTip = "Spikes strike enemies near you while your Shield holds.", StateKit = ThornsStateKit },
        new() { SpellId = 33448, Name = "Steady Aim", Icon = "Ability_Hunter_AimedShot",
            ToolTip = "Standing still. Steady Aim attacks more often.", StateKit = PresenceOfMindStateKit },
        new() { SpellId = 33449, Name = "Bladestorm", Icon = "INV_Axe_17",
            ToolTip = "Spinning, striking all enemies near you.", StateKit = WhirlwindStateKit },
        //Vengeance comes as a pair: an aura that stores damage, then an aura that releases it.
        new() { SpellId = 33450, Name = "Vengeance", Icon = "Spell_Holy_Retribution",
            ToolTip = "Damage you take is stored for your next strike.", StateKit = BerserkerRageStateKit },
        new() { SpellId = 33451, Name = "Vengeance", Icon = "Spell_Holy_Retribution",
            ToolTip = "Your next strike releases a burst of stored damage.", StateKit = RetaliationStateKit },
        new() { SpellId = 33452, Name = "Arcane Power", Icon = "Spell_Nature_Lightning",
            ToolTip = "Your spells deal 30% more damage.", StateKit = ArcanePowerStateKit },
        new() { SpellId = 33453, Name = "Phase Rush", Icon = "Spell_Magic_LesserInvisibilty",
            ToolTip = "Immune to damage.", StateKit = ManaShieldStateKit },
        new() { SpellId = 33454, Name = "Loot Sparkle", Icon = "Spell_Holy_HolyBolt",
            ToolTip = "Something worth picking up.", StateKit = LootSparkleStateKit },
        new() { SpellId = 33455, Name = "Mail Sparkle", Icon = "Spell_Holy_HolyBolt",
            ToolTip = "You have mail.", StateKit = MailSparkleStateKit },
        new() { SpellId = 33460, Name = "Sand Vortex", Icon = "Spell_Nature_Cyclone",
            ToolTip = "A sand vortex.", StateKit = SandVortexKit },
        new() { SpellId = 33461, Name = "Souls", Icon = "Spell_Shadow_Twilight",
            ToolTip = "You deal 5% more damage for each soul.", Visual = ShadowTranceVisual },
        //Looks that wear a client visual as it is, with a spell icon given by ID.
        new() { SpellId = 33462, Name = "Enrage", ToolTip = "Haste increased.",
            Visual = 870, IconId = 95 },
        new() { SpellId = 33463, Name = "Divine Shield", ToolTip = "A golden bubble protects you.",
            Visual = 154, IconId = 81 },
        new() { SpellId = 33464, Name = "Renew", ToolTip = "Renew heals you every second. At full health it smites a nearby enemy instead.",
            Visual = 280, IconId = 321 },
        new() { SpellId = 33465, Name = "Lightning Shield", ToolTip = "Enemies that strike you are zapped for Nature damage and gain 1 stack of Static. Each charge zaps once.",
            Visual = 37, IconId = 19 },
        new() { SpellId = 33466, Name = "Blade Flurry", Visual = 211, IconId = 1477,
            ToolTip = "Your single-target hits also strike more enemies nearby." },
        new() { SpellId = 33467, Name = "Deterrence", Visual = 5739, IconId = 83,
            ToolTip = "Dodge chance increased by 50%." },
        new() { SpellId = 33468, Name = "Revived", Visual = 302, IconId = 303,
            ToolTip = "Immune to physical damage." },
    ];

    /// <summary>
    /// Column indices into a spell row, whose column 0 holds the ID.
    /// </summary>
    const int Attributes = 6, AttributesEx = 7, ProcFlags = 24, ProcChance = 25, ProcCharges = 26,
        EffectField = 61, EffectBasePointsField = 76, EffectTargetAField = 82, EffectTargetBField = 85,
        EffectRadiusField = 88, EffectAuraField = 91, EffectTriggerSpellField = 109,
        SpellVisualField = 115, SpellIconField = 117, NameField = 120, ToolTipField = 147;
    const uint ApplyAura = 6, AuraDummy = 4, TargetCaster = 1;
    const int VisualPrecastKitField = 1, VisualCastKitField = 2, VisualImpactKitField = 3, VisualStateKitField = 4, VisualChannelKitField = 5;
    const int KitAnimField = 2, KitChestEffectField = 4, KitBaseEffectField = 5;
    const int IconPathField = 1;
    /// <summary>
    /// The all-ones value written into kit anim and effect columns that are cleared; visual kit
    /// columns are cleared with 0 instead.
    /// </summary>
    const uint None = 0xFFFFFFFF;
    /// <summary>
    /// Throws if the template spell or visual is absent or any new spell, visual, kit or effect ID
    /// is taken, leaving any rows already added in the tables.
    /// </summary>
    public static List<string> AddAuraLooks(Dbc spells, Dbc visuals, Dbc kits, Dbc effects, Dbc icons)
    {
        var ring = spells.Find(RetributionRingSpell);
        var stateVisual = visuals.Find(StateVisualTemplate);
        if (ring == null || stateVisual == null)
            throw new InvalidDataException($"Spell {RetributionRingSpell} or visual {StateVisualTemplate} is not in the client's tables.");
        // Kits and effects are copied before any spell is built, so a failure there leaves the
        // spell and visual tables untouched.
        var report = AddStateKits(kits, effects);
        uint nextVisual = FirstVisualId;
        foreach (var look in Looks)
        {
            if (spells.Find(look.SpellId) != null)
                throw new InvalidOperationException($"Spell {look.SpellId} is taken.");
            // Clone copies every column of the template, so only the columns set below differ from
            // it.
            var row = (uint[])ring.Clone();
            row[0] = look.SpellId;
            row[Attributes] = 0;
            row[AttributesEx] = 0;
            //The aura sits on the caster - no procs and no charges.
            row[ProcFlags] = 0;
            row[ProcChance] = 0;
            row[ProcCharges] = 0;
            // One effect: a dummy aura applied to the caster, with no base points, second target,
            // radius or trigger spell.
            row[EffectField] = ApplyAura;
            row[EffectBasePointsField] = 0;
            row[EffectTargetAField] = TargetCaster;
            row[EffectTargetBField] = 0;
            row[EffectRadiusField] = 0;
            row[EffectAuraField] = AuraDummy;
            row[EffectTriggerSpellField] = 0;
            // Entries with an IconId leave Icon unset, so the name lookup only runs for entries
            // that give a name.
            row[SpellIconField] = look.IconId != 0 ? look.IconId : FindIcon(icons, look.Icon);
            // Name and tooltip go into the spell table's strings; the field takes the value
            // AddString returns.
            row[NameField] = spells.AddString(look.Name);
            row[ToolTipField] = spells.AddString(look.ToolTip);
            // Cleared first so a look with neither Visual nor StateKit does not keep the
            // template's visual.
            row[SpellVisualField] = 0;
            if (look.Visual != 0)
            {
                row[SpellVisualField] = look.Visual;
                report.Add($"spell {look.SpellId} ({look.Name}): visual {look.Visual}");
            }
            else if (look.StateKit != 0)
            {
                //A new visual copied from the state visual template, with only its state kit set.
                if (visuals.Find(nextVisual) != null)
                    throw new InvalidOperationException($"Spell visual {nextVisual} is taken.");
                var visualRow = (uint[])stateVisual.Clone();
                visualRow[0] = nextVisual;
                // Cleared with 0, not None, leaving the state kit as the only one of these five
                // kit fields set.
                visualRow[VisualPrecastKitField] = visualRow[VisualCastKitField] = visualRow[VisualImpactKitField] = 0;
                visualRow[VisualChannelKitField] = 0;
                visualRow[VisualStateKitField] = look.StateKit;
                visuals.Records.Add(visualRow);
                row[SpellVisualField] = nextVisual;
                report.Add($"spell {look.SpellId} ({look.Name}): visual {nextVisual}, state kit {look.StateKit}");
                // Advanced only after the visual is added, so looks with Visual or with neither
                // never use up an ID.
                nextVisual++;
            }
            else report.Add($"spell {look.SpellId} ({look.Name}): dummy aura on the caster, aura ring template");
            // The row is added only after its visual, so a throw over a taken visual ID leaves
            // this spell out.
            spells.Records.Add(row);
        }
        return report;
    }

    /// <summary>Thorns, whirlwind and the loot sparkle, each as a kit of its own
    /// copied from a client kit, with the thorns and whirlwind effects copied too.</summary>
    static List<string> AddStateKits(Dbc kits, Dbc effects)
    {
        // Effects are copied before the kits so the kit fields below can point at the copies.
        CopyEffect(effects, ThornsStateEffect, ThornsStateEffectCopy);
        CopyEffect(effects, WhirlwindStateEffect, WhirlwindStateEffectCopy);
        // The thorns kit loses its chest effect and wears the copied thorns effect at its base.
        var thorns = CopyKit(kits, ThornsKit, ThornsStateKit);
        thorns[KitChestEffectField] = None;
        thorns[KitBaseEffectField] = ThornsStateEffectCopy;
        var whirlwind = CopyKit(kits, WhirlwindSpinKit, WhirlwindStateKit);
        // The whirlwind kit loses its animation and wears the copied whirlwind effect as its base
        // effect.
        whirlwind[KitAnimField] = None;
        whirlwind[KitBaseEffectField] = WhirlwindStateEffectCopy;
        //The same spin kit with its blades taken off.
        var spinOnly = CopyKit(kits, WhirlwindSpinKit, WhirlwindSpinOnlyKit);
        // Keeps the spin kit's animation and chest slot, clearing only the base effect.
        spinOnly[KitBaseEffectField] = None;
        //The loot sparkle at the chest and the feet, and at the feet only.
        var lootSparkleStateKit = CopyKit(kits, PartyFeverStateKit, LootSparkleStateKit);
        // Both sparkle kits start as the same client kit; the loot kit sets chest and base to the
        // sparkle effect, the mail kit clears the chest.
        lootSparkleStateKit[KitChestEffectField] = LootSparkleEffect;
        lootSparkleStateKit[KitBaseEffectField] = LootSparkleEffect;
        var mailSparkleStateKit = CopyKit(kits, PartyFeverStateKit, MailSparkleStateKit);
        mailSparkleStateKit[KitChestEffectField] = None;
        mailSparkleStateKit[KitBaseEffectField] = LootSparkleEffect;
        return [
            $"state kit {ThornsStateKit}: thorns at the feet (effect {ThornsStateEffectCopy} copies {ThornsStateEffect})",
            $"state kit {WhirlwindStateKit}: whirlwind blades at the feet (effect {WhirlwindStateEffectCopy} copies {WhirlwindStateEffect})",
            $"kit {WhirlwindSpinOnlyKit}: kit {WhirlwindSpinKit}'s spin with no blades",
            $"state kit {LootSparkleStateKit}: the corpse loot sparkle (effect {LootSparkleEffect}) at the chest and the feet, silent",
            $"state kit {MailSparkleStateKit}: the corpse loot sparkle (effect {LootSparkleEffect}) at the feet only, silent",
        ];
    }

    static void CopyEffect(Dbc effects, uint sourceId, uint id)
    {
        var source = effects.Find(sourceId)
            ?? throw new InvalidDataException($"Spell visual effect {sourceId} is not in the client's tables.");
        if (effects.Find(id) != null)
            throw new InvalidOperationException($"Spell visual effect {id} is taken.");
        var row = (uint[])source.Clone();
        row[0] = id;
        effects.Records.Add(row);
    }

    /// <summary>
    /// Appends a clone of a kit row under a new ID, throwing if the source is absent or the ID
    /// taken, and returns the appended array so AddStateKits can set its fields.
    /// </summary>
    static uint[] CopyKit(Dbc kits, uint sourceId, uint id)
    {
        var source = kits.Find(sourceId)
            ?? throw new InvalidDataException($"Spell visual kit {sourceId} is not in the client's tables.");
        if (kits.Find(id) != null)
            throw new InvalidOperationException($"Spell visual kit {id} is taken.");
        var row = (uint[])source.Clone();
        row[0] = id;
        kits.Records.Add(row);
        return row;
    }

    /// <summary>
    /// Returns the ID of the first icon row, in table order, whose path ends in a backslash and the
    /// name, ignoring case.
    /// </summary>
    static uint FindIcon(Dbc icons, string name)
    {
        // The backslash makes the match whole-name: Spell_Nature_Thorns matches a path ending in
        // \Spell_Nature_Thorns but not one ending in XSpell_Nature_Thorns.
        var suffix = "\\" + name;
        foreach (var row in icons.Records)
            if (icons.GetString(row[IconPathField]).EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return row[0];
        // Reached when no row matches; one missing icon stops the whole run.
        throw new InvalidDataException($"Icon {name} is not in SpellIcon.dbc.");
    }
}

sealed class AuraLook
{
    public uint SpellId;
    public string Name = null!;
    public string Icon = null!;
    public string ToolTip = null!;
    /// <summary>
    /// A visual kit ID for a visual built around it; ignored when Visual is set.
    /// </summary>
    public uint StateKit;
    /// <summary>A spell visual of the client's own, taken as-is - set instead of StateKit.</summary>
    public uint Visual;
    /// <summary>The spell icon's ID, used instead of looking Icon up by name.</summary>
    public uint IconId;
}
