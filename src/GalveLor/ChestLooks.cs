using System.Collections.Generic;

namespace GalveLor;

// The loot chests' glows: each kind gets a new, purely visual
// spell copied from the Spotlight spell, whose visual's state kit
// is a copy of the Party Fever kit playing the kind's effect at
// the feet. One of them plays a gold copy of the ghost model.
internal static class ChestLooks {
	private const uint SpotlightSpell = 25824, SpotlightVisual = 7402;
	private const uint PartyFeverStateKit = 560;

	private const uint FirstSpellId = 33660, FirstVisualId = 8490, FirstKitId = 7490;

	// The ghost state animation's model and spell visual effect
	private const uint GhostEffect = 717, GoldGhostEffect = 3230;

	private const string GhostModel = @"Spells\Ghost_state.m2";

	// The gold copy and where the model keeps its particles' colours
	private const string GoldGhostModel = @"Spells\BonkGoldGhost";
	private const int ParticlesCountOffset = 0x13C, ParticlesOffset = 0x140,
		ParticleSize = 504, ParticleColoursOffset = 336;

	private const int EffectModelField = 2, SpellVisualField = 115, NameField = 120,
		VisualStateKitField = 4, KitChestEffectField = 4, KitBaseEffectField = 5;
	private const uint None = 0xFFFFFFFF;

	// Each claims a spell, a visual and a kit id upward from the first ones
	private static readonly Look[] Looks = {
		new Look { Name = "Valor Chest Glow", Effect = GhostEffect },
		new Look { Name = "Free Chest Glow", Effect = GoldGhostEffect },
		new Look { Name = "Valor Pouch Glow", Effect = 123 },
	};

	/// <summary>
	/// The gold ghost effect is added first, so effect 3230, used by the second look, exists when
	/// the looks check their effects.
	/// </summary>
	public static List<string> AddChestLooks(ClientData client, IDictionary<string, byte[]> files,
		Dbc spells, Dbc visuals, Dbc kits, Dbc effects)
	{
		var log = new List<string> { AddGoldGhost(client, files, effects) };
		uint[] spotlight = spells.Find(SpotlightSpell), visual = visuals.Find(SpotlightVisual),
			kit = kits.Find(PartyFeverStateKit);
		if (spotlight == null || visual == null || kit == null)
			throw new System.IO.InvalidDataException("The Spotlight spell or the Party Fever kit is not where 1.12 has them.");

		// Look i takes spell 33660+i, visual 8490+i and kit 7490+i, e.g. the third look uses
		// 33662, 8492 and 7492.
		for (uint i = 0; i < Looks.Length; i++) {
			Look look = Looks[i];
			uint spellId = FirstSpellId + i, visualId = FirstVisualId + i, kitId = FirstKitId + i;
			// All three ids are checked before any row is added, so a taken id stops this look
			// without half its rows.
			if (spells.Find(spellId) != null || visuals.Find(visualId) != null || kits.Find(kitId) != null)
				throw new System.InvalidOperationException("Chest look ids for " + look.Name + " are taken.");
			if (effects.Find(look.Effect) == null)
				throw new System.IO.InvalidDataException("Spell visual effect " + look.Effect + " is not in the client's tables.");

			var newKit = (uint[])kit.Clone();
			newKit[0] = kitId;
			// The chest effect is cleared and the look's effect is set in the base slot, so it
			// plays at the feet.
			newKit[KitChestEffectField] = None;
			newKit[KitBaseEffectField] = look.Effect;
			kits.Records.Add(newKit);

			var newVisual = (uint[])visual.Clone();
			newVisual[0] = visualId;
			newVisual[VisualStateKitField] = kitId;
			visuals.Records.Add(newVisual);

			var newSpell = (uint[])spotlight.Clone();
			newSpell[0] = spellId;
			newSpell[SpellVisualField] = visualId;
			// AddString reuses the offset of a name already added.
			newSpell[NameField] = spells.AddString(look.Name);
			spells.Records.Add(newSpell);

			log.Add($"spell {spellId} ({look.Name}): visual {visualId}, state kit {kitId}, effect {look.Effect} at the feet");
		}
		return log;
	}

	// Adds a copy of the ghost model whose particle colours are
	// turned gold, and an effect that plays it.
	private static string AddGoldGhost(ClientData client, IDictionary<string, byte[]> files, Dbc effects)
	{
		byte[] ghost = client.Read(GhostModel);
		uint[] ghostEffect = effects.Find(GhostEffect);
		if (ghost == null || ghostEffect == null)
			throw new System.IO.FileNotFoundException($"{GhostModel} or its effect {GhostEffect} is not in the client's data.");
		if (effects.Find(GoldGhostEffect) != null)
			throw new System.InvalidOperationException($"Spell visual effect {GoldGhostEffect} is taken.");

		var gold = (byte[])ghost.Clone();
		uint particles = System.BitConverter.ToUInt32(gold, ParticlesCountOffset);
		uint firstParticle = System.BitConverter.ToUInt32(gold, ParticlesOffset);
		// Each particle is ParticleSize bytes from the first; its three colours follow at
		// ParticleColoursOffset, 4 bytes apart, read here as three channel bytes with the fourth
		// left alone.
		for (uint particle = 0; particle < particles; particle++) {
			// each of the particle's three colours
			for (int i = 0; i < 3; i++) {
				int rgb = (int)firstParticle + (int)particle * ParticleSize + ParticleColoursOffset + i * 4;
				// Each colour keeps its brightest channel and becomes that level scaled by 0.15,
				// 0.70 and 1.00 in byte order; e.g. 200, 100, 50 becomes 30, 140, 200.
				byte brightness = System.Math.Max(gold[rgb], System.Math.Max(gold[rgb + 1], gold[rgb + 2]));
				gold[rgb] = (byte)(brightness * 0.15f);
				gold[rgb + 1] = (byte)(brightness * 0.70f);
				gold[rgb + 2] = (byte)(brightness * 1.00f);
			}
		}
		// The file is stored as .m2 while the effect names it .mdx.
		files[GoldGhostModel + ".m2"] = gold;

		var goldEffect = (uint[])ghostEffect.Clone();
		goldEffect[0] = GoldGhostEffect;
		goldEffect[EffectModelField] = effects.AddString(GoldGhostModel + ".mdx");
		effects.Records.Add(goldEffect);

		return $"effect {GoldGhostEffect}: {GhostModel} with its particles turned gold, {GoldGhostModel}.m2";
	}

	private class Look
	{
		public string Name;
		public uint Effect;
	}
}
