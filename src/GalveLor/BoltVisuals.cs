/*
 * Walks the listed spell ids in order. For each visual not met before, it clones the SpellVisual
 * record under the next id from 8250, zeroing the impact kit, missile flag and missile model. It
 * then sets the spell's visual field to that copy. The returned report holds one line per copy and
 * a closing count.
 */
namespace GalveLor;

// Enemy bolt spells get a copy of their visual without its missile model or impact kit, and are
// pointed at the copy. Spells that share a visual share its copy.
internal static class BoltVisuals
{
    /// <summary>
    /// Ids are handed out one after another in the order visuals are first met; an id already in
    /// the table throws rather than being skipped.
    /// </summary>
    private const uint FirstVisualId = 8250;

    private static readonly uint[] Spells =
    {
        9053, 9483, 9532, 9613, 9672, 11021, 11131, 11985, 12466, 12471, 12739, 13748, 14034, 15228,
        15230, 15242, 16788, 17393, 17503, 19391, 19452, 19728, 20297,
        20792, 20793, 20816, 20822, 20823, 20825, 20829, 21369, 21832, 24334, 25748, 27806,
        21066,
    };

    // Field indices in Spell.dbc and SpellVisual.dbc.
    private const int SpellVisualField = 115;
    private const int VisualImpactKitField = 3, VisualHasMissileField = 6, VisualMissileModelField = 7;

    public static List<string> AddBoltVisuals(Dbc spells, Dbc visuals)
    {
        uint newId = FirstVisualId;
        // Maps an original visual id to its copy's id; with two spells on one visual, newId
        // advances once and both spells get the same copy.
        var copied = new Dictionary<uint, uint>();
        var report = new List<string>();
        foreach (var id in Spells)
        {
            var spell = spells.Find(id) ?? throw new InvalidDataException($"Spell {id} is not in Spell.dbc.");
            uint visual = spell[SpellVisualField];
            if (!copied.TryGetValue(visual, out uint copyId))
            {
                var original = visuals.Find(visual);
                if (original == null || original[VisualHasMissileField] == 0)
                    throw new InvalidDataException($"Spell {id}'s visual {visual} has no missile.");
                copyId = newId++;
                if (visuals.Find(copyId) != null)
                    throw new InvalidOperationException($"Spell visual {copyId} is taken.");
                var copy = (uint[]) original.Clone();
                copy[0] = copyId;
                copy[VisualImpactKitField] = 0;
                copy[VisualHasMissileField] = copy[VisualMissileModelField] = 0;
                visuals.Records.Add(copy);
                copied[visual] = copyId;
                // The missile model and impact kit are read from the original here, since the
                // copy's are now zero.
                report.Add($"enemy bolt visual {visual} -> {copyId} (no missile {original[VisualMissileModelField]}, impact kit {original[VisualImpactKitField]} played by the server)");
            }
            spell[SpellVisualField] = copyId;
        }
        report.Add($"{Spells.Length} enemy bolt spells fly as creatures");
        return report;
    }
}
