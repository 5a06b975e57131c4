using System;
using System.Collections.Generic;
using System.IO;

namespace GalveLor;

// Copies of the claw kits that keep nothing but their sound. The still claw copies (QuietKits) drop the body animation
// and the sound together, so a spell that shows a still claw plays its sound from one of these.
static class SoundKits
{
    // Pairs of kit copied, then the id of its copy: the same claw kits the still copies take, in the same order.
    private static readonly uint[][] ClawSounds =
    {
        new uint[] { 269, 7402 },
        new uint[] { 3370, 7403 },
        new uint[] { 182, 7404 },
        new uint[] { 268, 7405 },
    };

    private const int KitStartAnimationField = 1;
    private const int KitAnimationField = 2;
    private const int FirstKitEffectField = 3, LastKitEffectField = 12;
    private const int KitSoundField = 13;
    private const int KitShakeField = 14;
    private const uint None = uint.MaxValue;

    public static List<string> AddSoundKits(Dbc kits)
    {
        var lines = new List<string>();
        foreach (var kit in ClawSounds)
        {
            uint from = kit[0], to = kit[1];
            var source = kits.Find(from) ?? throw new InvalidDataException($"Spell visual kit {from} is not in SpellVisualKit.dbc.");
            // Copies never overwrite an existing kit; a taken id stops the build.
            if (kits.Find(to) != null) throw new InvalidOperationException($"Spell visual kit {to} is taken.");
            var copy = (uint[])source.Clone();
            copy[0] = to;
            // Animations and effects use all bits set for none; the shake is cleared with 0.
            copy[KitStartAnimationField] = copy[KitAnimationField] = None;
            for (int field = FirstKitEffectField; field <= LastKitEffectField; field++)
                copy[field] = None;
            copy[KitShakeField] = 0;
            kits.Records.Add(copy);
            lines.Add($"kit {to}: claw kit {from}'s sound {source[KitSoundField]} alone, no animation or effects");
        }
        return lines;
    }
}
