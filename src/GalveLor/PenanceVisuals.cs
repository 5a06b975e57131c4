/*
 * Adds two kit-less copies of Holy Wrath's spell visual and gives them to the Penance and Rapture
 * bolt spells at a fixed speed. The Penance copy keeps Wrath's own missile effect. The Rapture
 * copy points at a new effect record, cloned from that effect with its own name and model path.
 * AddPenanceVisuals validates the template first, then adds the effect and the two visuals, and
 * finally rewrites the two spells; an exception partway leaves the records added so far in place.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GalveLor;

/// <summary>
/// Penance's bolt visuals as clean records: Holy Wrath's visual without
/// its kits, one record per bolt, each with its own missile effect
/// (DBC: SPELLVISUALEFFECTNAME, name / path fields at 1 / 2; SPELLVISUAL
/// keeps its missile-model field at 7).
/// </summary>
internal static class PenanceVisuals
{
    private const uint PenanceBoltSpell = 591;
    private const uint RaptureBoltSpell = 598;
    private const uint PenanceVisualId = 8500;
    private const uint RaptureVisualId = 8501;
    private const uint HolyMissileHighEffectId = 3160;
    private const uint HolyWrathVisualId = 126;

    private const float BoltSpeed = 30f;

    // Spell.dbc speed is the one an in-flight missile reads.
    private const int SpellSpeedField = 37;
    private const int SpellVisualField = 115;
    private const int VisualPrecastKitField = 1;
    private const int VisualCastKitField = 2;
    private const int VisualHasMissileField = 6;
    private const int VisualMissileModelField = 7;
    private const int EffectNameField = 1;
    private const int EffectPathField = 2;

    /// <summary>Returns what the batch added, one line per bolt.</summary>
    public static List<string> AddPenanceVisuals(Dbc spells, Dbc visuals, Dbc effects)
    {
        uint[]? template = visuals.Find(HolyWrathVisualId);
        if (template == null || template[VisualHasMissileField] == 0)
            throw new InvalidDataException(
                "Spell visual " + HolyWrathVisualId + " (Holy Wrath) has no missile.");

        // Holy Wrath's missile-model field holds an effect id, which serves both as the Penance
        // bolt's missile and as the template for effect 3160.
        uint wrathMissileEffect = template[VisualMissileModelField];
        AddEffect(effects, wrathMissileEffect, HolyMissileHighEffectId,
            "Holy Missile High", "Spells\\Holy_Missile_High.mdx");
        AddVisual(visuals, template, PenanceVisualId, wrathMissileEffect);
        AddVisual(visuals, template, RaptureVisualId, HolyMissileHighEffectId);
        SetBolt(spells, PenanceBoltSpell, PenanceVisualId);
        SetBolt(spells, RaptureBoltSpell, RaptureVisualId);

        return
        [
            $"spell {PenanceBoltSpell} (Penance bolt): visual {PenanceVisualId}, Holy Missile Med at {BoltSpeed} yd/s, Holy Wrath impact",
            $"spell {RaptureBoltSpell} (Rapture bolt): visual {RaptureVisualId}, Holy Missile High (effect {HolyMissileHighEffectId}) at {BoltSpeed} yd/s",
        ];
    }

    private static void AddEffect(Dbc effects, uint templateId, uint id, string name, string path)
    {
        uint[]? template = effects.Find(templateId);
        if (template == null)
            throw new InvalidDataException(
                "Spell visual effect " + templateId + " is not in the client's tables.");
        // An id already in the table aborts the batch with an exception; AddVisual applies the
        // same rule to visuals.
        if (effects.Find(id) != null)
            throw new InvalidOperationException("Spell visual effect " + id + " is taken.");
        // The cloned effect keeps every other field of Wrath's missile effect; only the id, name
        // and model path change.
        var record = (uint[])template.Clone();
        record[0] = id;
        record[EffectNameField] = effects.AddString(name);
        record[EffectPathField] = effects.AddString(path);
        effects.Records.Add(record);
    }

    /// <summary>The template visual, clean: no kits, the given missile.</summary>
    private static void AddVisual(Dbc visuals, uint[] template, uint id, uint missileEffect)
    {
        if (visuals.Find(id) != null)
            throw new InvalidOperationException("Spell visual " + id + " is taken.");
        var record = (uint[])template.Clone();
        record[0] = id;
        record[VisualPrecastKitField] = 0;
        record[VisualCastKitField] = 0;
        // For Penance this writes back the template's own value; only Rapture's copy changes here.
        record[VisualMissileModelField] = missileEffect;
        visuals.Records.Add(record);
    }

    private static void SetBolt(Dbc spells, uint spellId, uint visualId)
    {
        uint[]? spell = spells.Find(spellId);
        if (spell == null)
            throw new InvalidDataException("Spell " + spellId + " is not in Spell.dbc.");
        spell[SpellVisualField] = visualId;
        // Stored as the float's bit pattern, so 30f goes in as its IEEE-754 bits rather than the
        // integer 30; the spell's visual is replaced without checking what it was.
        spell[SpellSpeedField] = BitConverter.ToUInt32(BitConverter.GetBytes(BoltSpeed), 0);
    }
}
