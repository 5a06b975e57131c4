using System.Collections.Generic;

namespace GalveLor;

// The spells whose casts use a different visual: each gets a
// visual of its own whose cast kit is a copy of the old one
// without its animation.
internal static class CastVisuals {
	// the ids of the copies
	private const uint FirstVisualId = 8000, FirstKitId = 7000;

	private const int SpellVisualField = 115;
	private const int VisualPrecastKitField = 1, VisualCastKitField = 2, VisualHasMissileField = 6;
	private const int KitAnimField = 2;
	private const uint None = 0xFFFFFFFF;

	private static readonly uint[] Spells = {
		116, 133, 11366, 7268, 16075, 403, 686, 5176, 24239, 24099
	};

	// spells whose visual keeps neither a precast nor a cast kit
	private static readonly HashSet<uint> NoCastKitSpells
		= new HashSet<uint> { 403 };

	// spells is Spell.dbc and a visual is shared
	// by every spell that uses it, so one gets one of its own
	public static List<string> AddCastVisuals(Dbc spells, Dbc visuals, Dbc kits)
	{
		var kitCopies = new Dictionary<uint, uint>();
		var visualCopies = new Dictionary<uint, uint>();
		uint nextKit = FirstKitId, nextVisual = FirstVisualId;
		var log = new List<string>();
		// Spells sharing a visual share its copy, and visuals sharing a cast kit share one kit
		// copy, so each old visual and kit is copied at most once.
		foreach (uint spellId in Spells) {
			uint[] spell = spells.Find(spellId);
			if (spell == null)
				throw new System.IO.InvalidDataException("Spell " + spellId + " is not in Spell.dbc.");

			uint visualId = spell[SpellVisualField];
			uint[] visual = visuals.Find(visualId);
			if (visual == null || visual[VisualHasMissileField] == 0)
				throw new System.IO.InvalidDataException("Spell " + spellId + "'s visual " + visualId + " has no missile.");

			uint kitId = visual[VisualCastKitField];
			uint[] kit = kitId != 0 ? kits.Find(kitId) : null;
			// A cast kit of 0, a missing kit or a kit with no animation (0 or 0xFFFFFFFF) is
			// refused, since the copy's only change is removing that animation.
			if (kit == null || kit[KitAnimField] == 0 || kit[KitAnimField] == None)
				throw new System.IO.InvalidDataException("Spell " + spellId + "'s visual " + visualId + " plays no cast animation.");

			bool noCastKit = NoCastKitSpells.Contains(spellId);
			if (!visualCopies.TryGetValue(visualId, out uint copy)) {
				if (!kitCopies.TryGetValue(kitId, out uint kitCopy)) {
					// Copies take ids upward from 7000 for kits and 8000 for visuals, in the order
					// their first spell comes in Spells.
					kitCopy = nextKit++;
					if (kits.Find(kitCopy) != null)
						throw new System.InvalidOperationException("Spell visual kit " + kitCopy + " is taken.");

					var copiedKit = (uint[])kit.Clone();
					copiedKit[0] = kitCopy;
					copiedKit[KitAnimField] = None;
					kits.Records.Add(copiedKit);
					kitCopies[kitId] = kitCopy;
				}
				copy = nextVisual++;
				if (visuals.Find(copy) != null)
					throw new System.InvalidOperationException("Spell visual " + copy + " is taken.");

				var copiedVisual = (uint[])visual.Clone();
				copiedVisual[0] = copy;
				// The copied visual always points at the kit copy, even when that copy was made
				// for an earlier visual.
				copiedVisual[VisualCastKitField] = kitCopy;
				// Cleared after the kit copy is made, so such a spell still adds a kit copy; a
				// later visual with the same cast kit reuses it.
				if (noCastKit) {
					// no precast or cast kit
					copiedVisual[VisualPrecastKitField] = 0;
					copiedVisual[VisualCastKitField] = 0;
				}
				visuals.Records.Add(copiedVisual);

				visualCopies[visualId] = copy;
			}

			// Changes the spell's row in place, so the table written out carries the new visual.
			spell[SpellVisualField] = copy;
			log.Add(noCastKit
				? "spell " + spellId + ": visual " + visualId + " -> " + copy + " (no precast or cast kit, the server sends the hero's cast kit)"
				: "spell " + spellId + ": visual " + visualId + " -> " + copy
					+ " (cast kit " + kitId + " -> " + kitCopies[kitId] + ", no animation)");
		}
		return log;
	}
}
