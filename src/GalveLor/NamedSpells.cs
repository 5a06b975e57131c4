/*
 * Appends copies of existing spells under new ids, each with its own name and an icon found by
 * path in SpellIcon.dbc. Each Spells entry is checked (original present, new id free) before its
 * record is built. A failing entry throws, but copies already added for earlier entries remain.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GalveLor;

/// <summary>
/// Named copies of existing spells under new ids: a copy keeps the
/// original's record but for its id, name and icon.
/// </summary>
internal static class NamedSpells
{
    private const int SpellIconField = 117;
    private const int NameField = 120;
    private const int IconPathField = 1;

    private static readonly NamedSpell[] Spells =
    [
        new() { SpellId = 33700, CopyOf = 24239, Name = "Avenger's Shield", Icon = "Spell_Holy_SealOfProtection" },
        new() { SpellId = 33701, CopyOf = 8246, Name = "Maelstrom Weapon", Icon = "Spell_Nature_Lightning" },
        new() { SpellId = 33702, CopyOf = 25809, Name = "Viper Trap", Icon = "INV_Misc_MonsterFang_01" },
    ];

    private sealed class NamedSpell
    {
        public uint SpellId;
        public uint CopyOf;
        public string Name = "";
        public string Icon = "";
    }

    public static List<string> AddNamedSpells(Dbc spells, Dbc icons)
    {
        var lines = new List<string>();
        foreach (NamedSpell named in Spells)
        {
            uint[]? original = spells.Find(named.CopyOf);
            if (original == null)
                throw new InvalidDataException("Spell " + named.CopyOf + " is not in Spell.dbc.");
            if (spells.Find(named.SpellId) != null)
                throw new InvalidOperationException("Spell " + named.SpellId + " is taken.");
            // Apart from the id, name field 120 and icon, the copy keeps every field of the
            // original, text fields included.
            var record = (uint[])original.Clone();
            record[0] = named.SpellId;
            record[NameField] = spells.AddString(named.Name);
            record[SpellIconField] = FindIcon(icons, named.Icon);
            spells.Records.Add(record);
            lines.Add($"spell {named.SpellId} ({named.Name}): copy of {named.CopyOf} under its own name");
        }
        return lines;
    }

    private static uint FindIcon(Dbc icons, string name)
    {
        // The leading backslash makes the name match only a whole last path segment, so
        // Spell_Nature_Lightning matches a path ending in \Spell_Nature_Lightning but not one
        // ending in \MySpell_Nature_Lightning; case is ignored and the first match wins.
        string wanted = "\\" + name;
        foreach (uint[] icon in icons.Records)
        {
            if (icons.GetString(icon[IconPathField]).EndsWith(wanted, StringComparison.OrdinalIgnoreCase))
                return icon[0];
        }
        throw new InvalidDataException("Icon " + name + " is not in SpellIcon.dbc.");
    }
}
