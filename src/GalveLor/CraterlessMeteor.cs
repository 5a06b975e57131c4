/*
 * Gives each listed spell an impact model without its lava ground. The old model is copied with
 * one transparency track zeroed and stored in files, and a new effect row points at it. A new
 * visual, copied from the spell's own, plays that effect in place of the old area model, and the
 * spell row is pointed at the new visual. Each impact takes effect and visual ids FirstEffectId +
 * i and FirstVisualId + i, so Flamestrike gets 3701 and 8651. A throw on the second impact leaves
 * the first one's rows and file in place.
 */
using System.Collections.Generic;

namespace GalveLor;

// The meteor and the flamestrike get their own impact models:
// copies of the old ones whose lava ground's transparency track
// is zeroed, so the ground never shows.
internal static class CraterlessMeteor {
	// the model's transparency tracks, 28 bytes each
	private const int TransparencyCountOffset = 0x64, TransparencyOffset = 0x68, TrackSize = 28;

	// a track's value count and offset, and the 2-byte values
	private const int TrackValuesCountOffset = 20, TrackValuesOffset = 24, ValueSize = 2;

	private const int EffectModelField = 2;
	private const int SpellVisualField = 115, VisualAreaModelField = 12;

	// ids for the new effects and visuals
	private const uint FirstEffectId = 3700, FirstVisualId = 8650;

	// One each for the meteor and the flamestrike
	private static readonly Impact[] Impacts = {
		new Impact {
			Name = "Meteor", Spell = 26558, Visual = 7479, Effect = 3007,
			Model = @"Spells\Meteor_Impact_Base.m2", NewModel = @"Spells\BonkMeteorFall",
			GroundTrack = 4, Tracks = 5,
		},
		new Impact {
			Name = "Flamestrike", Spell = 2120, Visual = 33, Effect = 420,
			Model = @"Spells\Flamestrike_Impact_Base.m2", NewModel = @"Spells\BonkFlamestrikePillar",
			GroundTrack = 3, Tracks = 5,
		},
	};

	public static List<string> Add(ClientData client, IDictionary<string, byte[]> files,
		Dbc spells, Dbc visuals, Dbc effects)
	{
		var log = new List<string>();
		for (uint i = 0; i < Impacts.Length; i++)
			log.AddRange(AddImpact(client, files, spells, visuals, effects, Impacts[i], FirstEffectId + i, FirstVisualId + i));
		return log;
	}

	private static List<string> AddImpact(ClientData client, IDictionary<string, byte[]> files,
		Dbc spells, Dbc visuals, Dbc effects, Impact impact, uint newEffectId, uint newVisualId)
	{
		byte[] model = client.Read(impact.Model);
		uint[] spell = spells.Find(impact.Spell), visual = visuals.Find(impact.Visual),
			effect = effects.Find(impact.Effect);
		if (model == null || spell == null || visual == null || effect == null)
			throw new System.IO.FileNotFoundException($"{impact.Model}, spell {impact.Spell} or its visual is not in the client's data.");
		// Checks that the spell still uses the expected visual and effect, so the copies replace
		// what the spell actually shows.
		if (spell[SpellVisualField] != impact.Visual || visual[VisualAreaModelField] != impact.Effect)
			throw new System.IO.InvalidDataException($"Spell {impact.Spell} no longer uses visual {impact.Visual} with effect {impact.Effect}.");
		// All checks run before any table or file is changed for this impact.
		if (effects.Find(newEffectId) != null || visuals.Find(newVisualId) != null)
			throw new System.InvalidOperationException($"{impact.Name} ids {newEffectId} or {newVisualId} are taken.");

		// The file is stored under the .m2 name while the effect row names the .mdx path.
		files[impact.NewModel + ".m2"] = WithoutGround(model, impact);
		var newEffect = (uint[])effect.Clone();
		newEffect[0] = newEffectId;
		newEffect[EffectModelField] = effects.AddString(impact.NewModel + ".mdx");
		effects.Records.Add(newEffect);

		var newVisual = (uint[])visual.Clone();
		newVisual[0] = newVisualId;
		newVisual[VisualAreaModelField] = newEffectId;
		visuals.Records.Add(newVisual);

		// Find returns the table's own row, so this edit changes the spells table's data.
		spell[SpellVisualField] = newVisualId;
		return new List<string> {
			$"effect {newEffectId}: {impact.Model} without its lava ground, {impact.NewModel}.m2",
			$"spell {impact.Spell} ({impact.Name}): visual {newVisualId} plays effect {newEffectId}",
		};
	}

	// The ground is one of the model's transparency tracks: a copy
	// whose values in that track are all zero never shows it.
	private static byte[] WithoutGround(byte[] source, Impact impact)
	{
		var model = (byte[])source.Clone();
		uint transparencies = System.BitConverter.ToUInt32(model, TransparencyCountOffset);
		if (transparencies != impact.Tracks)
			throw new System.IO.InvalidDataException($"{impact.Model} has {transparencies} transparency tracks, not {impact.Tracks}.");

		// Tracks are 28 bytes apart, so the meteor's track 4 starts 112 bytes after the first.
		int transparency = (int)System.BitConverter.ToUInt32(model, TransparencyOffset) + impact.GroundTrack * TrackSize;
		uint count = System.BitConverter.ToUInt32(model, transparency + TrackValuesCountOffset);
		int values = (int)System.BitConverter.ToUInt32(model, transparency + TrackValuesOffset);
		// The long sum keeps a large offset from wrapping past the length check.
		if (count == 0 || values + (long)count * ValueSize > model.Length)
			throw new System.IO.InvalidDataException($"{impact.Model}'s ground transparency track is not where 1.12 has it.");

		// Each value is two bytes, so a track of 3 values has 6 bytes zeroed.
		for (int v = 0; v < count * ValueSize; v++)
			model[values + v] = 0;
		return model;
	}

	/// <summary>
	/// GroundTrack is a zero-based track index and Tracks the count the model must have.
	/// </summary>
	private class Impact
	{
		public string Name;
		public uint Spell, Visual, Effect;
		public string Model, NewModel;
		public int GroundTrack;
		public int Tracks;
	}
}
