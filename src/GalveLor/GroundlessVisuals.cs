using System;
using System.Collections.Generic;
using System.IO;

namespace GalveLor;

/// <summary>
/// Spells whose visual leaves a ground model or area kit get a copy of that visual with
/// both cleared, so nothing is drawn on the ground under them.
/// </summary>
internal static class GroundlessVisuals
    {
    /// <summary>
    /// Give every listed spell a copy of its visual without ground model and area kit;
    /// returns one line per spell for the manifest.
    /// </summary>
    public static List<string> AddGroundlessVisuals(Dbc spells, Dbc visuals)
        {
        // These ids start at 8150, apart from FelFire's visual ids that start at 8700; the Find
        // check throws if an id is already taken.
        uint next = FirstVisualId;
        var manifest = new List<string>();

        foreach (uint id in Spells)
            {
            uint[]? spell = spells.Find(id)
                ?? throw new InvalidDataException($"Spell {id} is not in Spell.dbc.");
            uint original = spell[SpellVisualField];
            uint[]? source = visuals.Find(original);
            // A spell whose visual has neither a ground model nor an area kit is treated as a
            // mistake in the list and stops the run.
            if (source == null
                || (source[VisualAreaModelField] == 0 && source[VisualAreaKitField] == 0))
                throw new InvalidDataException(
                    $"Spell {id}'s visual {original} leaves nothing on the ground.");
            uint copyId = next++;
            if (visuals.Find(copyId) != null)
                throw new InvalidOperationException($"Spell visual {copyId} is taken.");
            var clone = (uint[])source.Clone();
            clone[0] = copyId;
            // The flag at field 11 is cleared together with the ground model and the area kit, so
            // all three ground fields end up empty.
            clone[VisualHasAreaEffectField] = 0;
            clone[VisualAreaModelField] = 0;
            clone[VisualAreaKitField] = 0;
            visuals.Records.Add(clone);
            spell[SpellVisualField] = copyId;
            // The source record still holds the old ids, since only the clone was changed, so the
            // manifest line can name what was removed.
            manifest.Add($"spell {id}: visual {original} -> {copyId} "
                + $"(no ground model {source[VisualAreaModelField]}, "
                + $"no area kit {source[VisualAreaKitField]})");
            }

        return manifest;
        }

    private const uint FirstVisualId = 8150;
    private const int SpellVisualField = 115;
    private const int VisualHasAreaEffectField = 11;
    private const int VisualAreaModelField = 12;
    private const int VisualAreaKitField = 13;

    /// <summary>
    /// The spells whose visuals lose their ground model and area kit.
    /// </summary>
    private static readonly uint[] Spells =
        {
        1543,
        };
    }
