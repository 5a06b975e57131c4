/*
 * Each method clones kit rows from SpellVisualKit.dbc and adds them back under new ids with one or
 * two fields cleared. The source row is left as it is. A missing source kit throws
 * InvalidDataException and a target id that is already present throws InvalidOperationException.
 * Each method returns one line per copy describing what was removed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GalveLor;

// Copies of spell visual kits with one part taken out -- the camera shake, the area model, or the body animation and
// sound -- so the originals still play as before for whatever uses them.
static class QuietKits
{
    // SpellVisualKit.dbc ids of the kits that shake the camera
    private static readonly uint[] ShakingKits = { 6466, 4811 };
    /// <summary>
    /// The shake-free copies take consecutive ids from here: 6466 becomes 7400 and 4811 becomes
    /// 7401.
    /// </summary>
    private const uint FirstKitId = 7400;

    // Pairs of kit copied, then the id of its copy.
    private static readonly uint[][] AreaFreeKits =
    {
        new uint[] { 3374, 7415 },
    };

    private const int KitAnimationField = 2;
    private const int KitSpecialEffectField = 12;
    private const int KitSoundField = 13;
    /// <summary>
    /// uint.MaxValue marks the animation and the special effect as empty, while sound and shake are
    /// cleared with 0 instead.
    /// </summary>
    private const uint NoAnimation = uint.MaxValue;
    private const uint NoEffect = uint.MaxValue;

    private const int KitShakeField = 14;

    public static List<string> AddAreaFreeCopies(Dbc kits)
    {
        var lines = new List<string>();
        foreach (var kit in AreaFreeKits)
        {
            uint from = kit[0], to = kit[1];
            var source = kits.Find(from) ?? throw new InvalidDataException($"Spell visual kit {from} is not in SpellVisualKit.dbc.");
            // The copy is added before the next pair is checked, so a pair that repeats a target
            // id is caught by this test.
            if (kits.Find(to) != null) throw new InvalidOperationException($"Spell visual kit {to} is taken.");
            var copy = (uint[])source.Clone();
            copy[0] = to;
            // Only field 12 changes; the copy keeps the source's animation, sound and shake.
            copy[KitSpecialEffectField] = NoEffect;
            kits.Records.Add(copy);
            // The removed effect id comes from source, since copy already has it cleared.
            lines.Add($"kit {to}: copy of kit {from} without its area model {source[KitSpecialEffectField]}");
        }
        return lines;
    }

    public static List<string> AddStillClawCopies(Dbc kits)
    {
        var lines = new List<string>();
        foreach (var kit in StillClawKits)
        {
            uint from = kit[0], to = kit[1];
            var source = kits.Find(from) ?? throw new InvalidDataException($"Spell visual kit {from} is not in SpellVisualKit.dbc.");
            if (kits.Find(to) != null) throw new InvalidOperationException($"Spell visual kit {to} is taken.");
            var copy = (uint[])source.Clone();
            copy[0] = to;
            // The animation and the sound are cleared, but the effect in field 12 is kept.
            copy[KitAnimationField] = NoAnimation;
            copy[KitSoundField] = 0;
            kits.Records.Add(copy);
            lines.Add($"kit {to}: copy of claw kit {from} with its ghost model but no body animation or sound");
        }
        return lines;
    }

    // Pairs of kit copied, then the id of its copy.
    private static readonly uint[][] StillClawKits =
    {
        new uint[] { 269, 7410 },
        new uint[] { 3370, 7411 },
        new uint[] { 182, 7413 },
        new uint[] { 268, 7414 },
    };

    public static List<string> AddQuietCopies(Dbc kits)
    {
        var lines = new List<string>();
        // The ids come from a counter rather than a pair table, so the order of ShakingKits
        // decides which copy gets which id.
        uint next = FirstKitId;
        foreach (uint from in ShakingKits)
        {
            var source = kits.Find(from) ?? throw new InvalidDataException($"Spell visual kit {from} is not in SpellVisualKit.dbc.");
            // The test is on next, the copy's id; the source id only has to exist.
            if (kits.Find(next) != null) throw new InvalidOperationException($"Spell visual kit {next} is taken.");
            var copy = (uint[])source.Clone();
            copy[0] = next;
            copy[KitShakeField] = 0;
            kits.Records.Add(copy);
            lines.Add($"kit {next}: copy of kit {from} without its camera shake {source[KitShakeField]}");
            next++;
        }
        return lines;
    }
}
