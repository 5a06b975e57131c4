namespace GalveLor;

// The quicker chain lightning: its bolts last 600 ms and open a
// new jump 80 ms after appearing.
internal static class ChainEffects {
	private const uint LightningChain = 1;
	private const int BoltLifeField = 5, BoltStaggerField = 6;

	// milliseconds each
	private const uint BoltLifeMs = 600, BoltStaggerMs = 80;

	/// <summary>
	/// Null data means the table was not found; it is reported as a missing file.
	/// </summary>
	public static byte[] Quicken(byte[] data)
	{
		if (data == null)
			throw new System.IO.FileNotFoundException("SpellChainEffects.dbc is not in the client's archives.");

		var effects = new Dbc(data);
		uint[] lightning = effects.Find(LightningChain)
			?? throw new System.IO.InvalidDataException("SpellChainEffects.dbc has no lightning chain row.");
		// Only the lightning row (id 1) is changed; other chain effects keep their timings.
		lightning[BoltLifeField] = BoltLifeMs;
		lightning[BoltStaggerField] = BoltStaggerMs;
		return effects.ToBytes();
	}
}
