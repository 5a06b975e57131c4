namespace GalveLor;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>Animated ground telegraphs.
///
///    Each listed spell gets a copy of its visual and of the visual's area kit,
///    with the kit's rain rate set to a fixed value and the visual's missile removed.</summary>
static class AreaVisuals
{
    /// <summary>Where the generated visuals and visual kits start counting.</summary>
    const uint FirstVisualId = 8100;
    const uint FirstKitId = 7100;
    const int SpellVisualField = 115;
    const int VisualAreaKitField = 13;
    const int VisualHasMissileField = 6;
    const int VisualMissileModelField = 7;
    const int KitProcTypeField = 15;
    const int KitProcParamOneField = 23;
    /// <summary>The proc type in SpellVisualKit.dbc that rains over the area.</summary>
    const uint ProcRain = 9;
    const float Rate = 11;

    static readonly uint[] Spells = [22908];

    /// <summary>Gives every spell in the list an area visual of its own with the rain rate set.
    /// Returns the lines the report prints.</summary>
    public static List<string> AddAreaVisuals(Dbc spells, Dbc visuals, Dbc kits)
    {
        // IDs are handed out in list order, one visual and one kit per spell, from the fixed
        // starts.
        uint nextKit = FirstKitId, nextVisual = FirstVisualId;
        var lines = new List<string>();
        foreach (var id in Spells)
        {
            var spell = spells.Find(id)
                ?? throw new InvalidDataException("Spell " + id + " is not in Spell.dbc.");
            uint before = spell[SpellVisualField];
            var visual = visuals.Find(before);
            // A missing visual or a zero area kit leaves kit null, which ends in the exception
            // below.
            uint areaKit = visual != null ? visual[VisualAreaKitField] : 0;
            var kit = areaKit != 0 ? kits.Find(areaKit) : null;
            int procSlot = -1;
            // Only the first of the kit's four proc slots with the rain type is changed.
            for (int i = 0; kit != null && i < 4; i++)
            {
                if (kit[KitProcTypeField + i] != ProcRain) continue;
                procSlot = i;
                break;
            }
            if (procSlot < 0)
                throw new InvalidDataException("Spell " + id + "'s visual " + before + " rains nothing over its area.");

            //The new area kit, a copy of the old one with its own rain rate.
            uint newKit = nextKit++;
            // Fails before anything is added for this spell, but rows added for earlier spells
            // stay.
            if (kits.Find(newKit) != null)
                throw new InvalidOperationException("Spell visual kit " + newKit + " is taken.");
            var newKitRow = (uint[])kit!.Clone();
            newKitRow[0] = newKit;
            // The field holds a float's raw bits; reinterpreted only for the report line.
            float rate = BitConverter.ToSingle(BitConverter.GetBytes(kit[KitProcParamOneField + procSlot]), 0);
            // Stored back as raw float bits, not as the integer 11.
            newKitRow[KitProcParamOneField + procSlot] = BitConverter.ToUInt32(BitConverter.GetBytes(Rate), 0);
            kits.Records.Add(newKitRow);

            //The new visual, same row with its own area kit and without the missile.
            uint newVisual = nextVisual++;
            if (visuals.Find(newVisual) != null)
                throw new InvalidOperationException("Spell visual " + newVisual + " is taken.");
            // visual is not null here: a null visual gives a zero area kit and so an exception
            // above.
            var newVisualRow = (uint[])visual!.Clone();
            newVisualRow[0] = newVisual;
            newVisualRow[VisualAreaKitField] = newKit;
            newVisualRow[VisualHasMissileField] = 0;
            newVisualRow[VisualMissileModelField] = 0;
            visuals.Records.Add(newVisualRow);

            // The spell row is changed in place; the old visual and kit stay for other spells.
            spell[SpellVisualField] = newVisual;
            lines.Add($"spell {id}: visual {before} -> {newVisual} (area kit {areaKit} -> {newKit}, rains {rate} -> {Rate} a second)");
        }
        return lines;
    }
}
