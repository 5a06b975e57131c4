/*
 * Builds the Lit Fuse rows by cloning four existing rows and rewiring them. The kit, visual and
 * spell each get a fixed new id and point at the row made before them, and one report line
 * describing them is returned.
 */
namespace GalveLor;

/// Adds the Lit Fuse aura: a dummy aura spell copied from a template, whose visual carries a copy of the dynamite kit with no animation, with the dynamite spell's icon.
static class ExploderVisuals
{
    const uint LitFuseSpell = 33400, KitId = 7200, VisualId = 8200;
    const uint DynamiteKit = 238, StateVisual = 349, TemplateSpell = 4051, IconSpell = 7978, None = uint.MaxValue;
    const uint AuraDummy = 4;
    const int Attributes = 6, AttributesEx = 7, ProcFlags = 24, ProcChance = 25, ProcCharges = 26, BaseLevel = 28, SpellLevel = 29;
    const int EffectAuraField = 91, EffectTriggerSpellField = 109, SpellVisualField = 115, SpellIconField = 117, NameField = 120, ToolTipField = 147;
    const int VisualStateKitField = 4, KitAnimField = 2;

    public static List<string> AddExploderVisuals(Dbc spells, Dbc visuals, Dbc kits)
    {
        var dynamiteKit = kits.Find(DynamiteKit);
        var litState = visuals.Find(StateVisual);
        var template = spells.Find(TemplateSpell);
        var icon = spells.Find(IconSpell);
        // All sources and ids are checked before anything is added, so either throw leaves the
        // three tables unchanged.
        if (dynamiteKit == null || litState == null || template == null || icon == null) throw new InvalidDataException("The lit fuse's sources are not in the client's tables.");
        if (kits.Find(KitId) != null || visuals.Find(VisualId) != null || spells.Find(LitFuseSpell) != null) throw new InvalidOperationException("The lit fuse's ids are taken.");

        var kit = (uint[])dynamiteKit.Clone();
        kit[0] = KitId;
        // Only the animation column is cleared; the rest of the dynamite kit is kept as it is.
        kit[KitAnimField] = None;
        kits.Records.Add(kit);

        var visual = (uint[])litState.Clone();
        visual[0] = VisualId;
        visual[VisualStateKitField] = KitId;
        visuals.Records.Add(visual);

        var spell = (uint[])template.Clone();
        spell[0] = LitFuseSpell;
        // Clears the template's attributes, proc settings and levels so the copy carries none of
        // them.
        spell[Attributes] = 0;
        spell[AttributesEx] = 0;
        spell[ProcFlags] = 0;
        spell[ProcChance] = 0;
        spell[ProcCharges] = 0;
        spell[BaseLevel] = spell[SpellLevel] = 0;
        // Only these effect columns are rewritten; every template column not set here keeps its
        // value.
        spell[EffectAuraField] = AuraDummy;
        spell[EffectTriggerSpellField] = 0;
        spell[SpellVisualField] = VisualId;
        // Only the icon column is taken from the icon spell.
        spell[SpellIconField] = icon[SpellIconField];
        spell[NameField] = spells.AddString("Lit Fuse");
        spell[ToolTipField] = spells.AddString("Blows up when it reaches you.");
        spells.Records.Add(spell);

        return [$"spell {LitFuseSpell} (Lit Fuse): visual {VisualId}, state kit {KitId} (kit {DynamiteKit}'s lit dynamite, no animation)"];
    }
}
