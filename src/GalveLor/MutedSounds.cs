using System.Collections.Generic;
using System.IO;

namespace GalveLor;

/// <summary>
/// Sound edits in the data patch: spell visual kit field 13 is the kit's
/// sound entry, and a spell's cast visual can be cleared with its sound.
/// </summary>
internal static class MutedSounds
{
    private const int KitSoundField = 13;
    private const int SpellVisualField = 115;

    // The Hearthstone spell and its cast visual.
    private const uint HearthstoneSpell = 8690;
    private const uint HearthstoneVisual = 220;

    /// <summary>Clears the Hearthstone spell's cast visual.</summary>
    public static string ClearHearthstoneCast(Dbc spells)
    {
        uint[]? row = spells.Find(HearthstoneSpell);
        // The current value is checked first, so a table with different data fails instead of
        // being edited blindly. A second run also fails, because the visual is already 0.
        if (row == null || row[SpellVisualField] != HearthstoneVisual)
            throw new InvalidDataException(
                "Spell " + HearthstoneSpell + " does not show the Hearthstone's cast visual "
                + HearthstoneVisual + ".");
        // Visual 0 leaves the spell with no cast visual.
        row[SpellVisualField] = 0;
        return $"spell {HearthstoneSpell}: Hearthstone cast visual {HearthstoneVisual} and "
               + "its hum cleared; the run's ring shows the cast instead";
    }

    // (kit, sound it plays, sound it plays from now on).
    private static readonly uint[][] SoundSwaps =
    [
        [487, 3320, 1273],
        [3381, 5895, 3333],
    ];

    public static List<string> SwapKitSounds(Dbc kits)
    {
        var lines = new List<string>();
        foreach (uint[] swap in SoundSwaps)
        {
            uint[]? row = kits.Find(swap[0]);
            // Each swap requires the old sound to be in place. A kit already swapped, or holding
            // anything else, throws.
            if (row == null || row[KitSoundField] != swap[1])
                throw new InvalidDataException($"Spell visual kit {swap[0]} does not play sound {swap[1]}.");
            row[KitSoundField] = swap[2];
            lines.Add($"kit {swap[0]}: sound {swap[1]} -> {swap[2]}");
        }
        return lines;
    }
}
