/*
 * Gives spells a kit-less copy of another spell's missile visual, and rewrites missile speeds in
 * Spell.dbc. For each LookFromSource row, AddMissileOnlyVisuals checks that both spells exist and
 * that the source visual has its missile flag set. It then clones the source visual under an id
 * counted up from FirstVisualId, with the precast and cast kits zeroed, and points the spell at
 * the clone with the source's speed. Both methods return one log line per edit and throw at the
 * first failing row, which leaves the changes from earlier rows in place.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GalveLor;

/// <summary>
/// Missile-only copies of other spells' visuals, so a spell shows the
/// missile without the precast and cast kits (DBC: SPELL.SpellVisualID = 115,
/// SPELLSPEED = 37, SPELLVISUAL.PrecastKitID = 1, CasterKitID = 2,
/// HasMissile = 6).
/// </summary>
internal static class MissileOnlyVisuals
{
    /// <summary>
    /// Ids are handed out from here upward, one per LookFromSource row; with the single row shown,
    /// only 8550 is used.
    /// </summary>
    private const uint FirstVisualId = 8550;
    private const int SpellSpeedField = 37;
    private const int SpellVisualField = 115;
    private const int VisualPrecastKitField = 1;
    private const int VisualCastKitField = 2;
    private const int VisualHasMissileField = 6;

    // (spell, the spell its missile comes from).
    private static readonly uint[][] LookFromSource =
    [
        [17286, 24239],
    ];

    // (spell, new SPELLSPEED in yd/s).
    private static readonly uint[][] MissileSpeeds =
    [
        [20685, 40],
    ];

    public static List<string> AddMissileOnlyVisuals(Dbc spells, Dbc visuals)
    {
        var id = FirstVisualId;
        var lines = new List<string>();
        foreach (uint[] look in LookFromSource)
        {
            uint[]? spell = spells.Find(look[0]);
            uint[]? source = spells.Find(look[1]);
            if (spell == null || source == null)
                throw new InvalidDataException("Spell " + look[0] + " or " + look[1] + " is not in Spell.dbc.");
            uint sourceVisual = source[SpellVisualField];
            uint[]? sourceRecord = visuals.Find(sourceVisual);
            if (sourceRecord == null || sourceRecord[VisualHasMissileField] == 0)
                throw new InvalidDataException("Spell " + look[1] + "'s visual " + sourceVisual + " has no missile.");
            uint newId = id++;
            if (visuals.Find(newId) != null)
                throw new InvalidOperationException("Spell visual " + newId + " is taken.");
            // The clone keeps every other field of the source visual, including its missile, and
            // sourceRecord itself is left untouched, so the log line below still reads its
            // original kit ids.
            var newRecord = (uint[])sourceRecord.Clone();
            newRecord[0] = newId;
            newRecord[VisualPrecastKitField] = 0;
            newRecord[VisualCastKitField] = 0;
            visuals.Records.Add(newRecord);
            // The source spell's missile speed goes with its missile.
            spell[SpellVisualField] = newId;
            spell[SpellSpeedField] = source[SpellSpeedField];
            lines.Add($"spell {look[0]}: visual {newId} (missile of spell {look[1]}'s visual {sourceVisual}, no precast kit {sourceRecord[VisualPrecastKitField]}, no cast kit {sourceRecord[VisualCastKitField]}, its missile speed)");
        }
        return lines;
    }

    public static List<string> SetMissileSpeeds(Dbc spells)
    {
        var lines = new List<string>();
        foreach (uint[] edit in MissileSpeeds)
        {
            uint[]? spell = spells.Find(edit[0]);
            if (spell == null)
                throw new InvalidDataException("Spell " + edit[0] + " is not in Spell.dbc.");
            // The field holds the float's bit pattern: 40 becomes 40f, and its IEEE-754 bits go in
            // rather than the integer 40.
            spell[SpellSpeedField] = BitConverter.ToUInt32(BitConverter.GetBytes((float)edit[1]), 0);
            lines.Add($"spell {edit[0]}: missile speed {edit[1]} yd/s");
        }
        return lines;
    }
}
