namespace GalveLor;

/// The Hearthstone's ring, as a shape that fills as the cast does.
///
/// One display holds the static outline. Every other display is a disc that
/// fills over a given duration, starting part of the way round, so a cast that
/// is cut off and resumed can pick up where it was.

internal static class HearthRings
{
	/// The displays: one for the static outline, then one for each fill —
	/// every duration from 8 to 15 seconds, each started every half second
	/// along the way.
	public const uint FirstDisplayId = 18400;

	/// <summary>
	/// Model ids run parallel to display ids: each fill's display and model are both first plus one
	/// plus its index, so the two ranges must not overlap others.
	/// </summary>
	private const uint FirstModelId = 3400;

	/// The ring's radius.
	private const float Radius = 5f;

	/// The shortest, and the longest, duration a fill is made for.
	private const uint ShortestMs = 8000;

	private const uint LongestMs = 15000;

	/// One second apart, from one duration to the next.
	private const uint DurationStepMs = 1000;

	/// How far apart, within one duration, the fills' starting points are.
	private const uint ResumeStepMs = 500;

	private const string Folder = "World\\Generic\\BonkTelegraph\\";

	/// The outline's display.
	private const string OutlineName = "HearthOutline";

	/// The fills — HearthFill8000_0 and so on, one for every duration and
	/// resume point (DurationMs and DoneMs).
	private static List<Fill> Fills()
	{
		var fills = new List<Fill>();

		for (uint duration = ShortestMs; duration <= LongestMs; duration += DurationStepMs)
		{
			// Resume points stop short of the duration, so an 8 s fill has 16 starts (0 to 7500)
			// and a 15 s fill 30; eight durations give 184 fills in all.
			for (uint done = 0; done < duration; done += ResumeStepMs)
			{
				// The name doubles as the model's file name, so every duration and resume pair
				// yields one distinct .m2.
				fills.Add(new Fill { Name = "HearthFill" + duration + "_" + done, DurationMs = duration, DoneMs = done });
			}
		}

		return fills;
	}

	/// Adds the displays — the outline's, then the fills' — and returns the
	/// range of displays the launcher's ring commands use.
	public static string AddDisplays(Dbc displays, Dbc models)
	{
		StandIns.AddSizedDisplay(displays, models, FirstDisplayId, FirstModelId, OutlineName);

		var fills = Fills();

		for (int i = 0; i < fills.Count; i++)
		{
			// The outline takes the first id, so fill i sits one past its index; with 184 fills
			// the displays run 18400 to 18584.
			StandIns.AddSizedDisplay(displays, models, FirstDisplayId + 1 + (uint)i, FirstModelId + 1 + (uint)i, fills[i].Name);
		}

		return string.Format(
			"creature displays {0}-{1}: Hearthstone ring, outline then {2} fills ({3}-{4} s, resumable every {5} ms)",
			FirstDisplayId, FirstDisplayId + fills.Count, fills.Count, ShortestMs / 1000, LongestMs / 1000, ResumeStepMs);
	}

	/// Adds the outline's and the fill's textures, the outline's model, and
	/// one model for every fill.
	public static void AddModels(Dictionary<string, byte[]> files, byte[] playableLookup)
	{
		const string OutlineTexture = Folder + OutlineName + ".blp";
		string filledTexture = Folder + "HearthFill.blp";

		files[OutlineTexture] = Blp.WriteDxt3(Kit.PaintCircle(false, Bright, Deep), true);
		files[filledTexture] = Blp.WriteDxt3(Kit.PaintCircle(true, Bright, Deep), true);

		files[Folder + OutlineName + ".m2"] = M2.Write("BonkTelegraph" + OutlineName, Disc(OutlineTexture), playableLookup);

		// A fill for every duration and resume point: it grows over what is
		// left of its duration, starting from the part already done.
		var fills = Fills();

		for (int i = 0; i < fills.Count; i++)
		{
			var fill = fills[i];

			var disc = Disc(filledTexture);
			// The disc grows only over what is left: a 10000 ms fill resumed at 4000 grows for
			// 6000 ms.
			disc.GrowMs = fill.DurationMs - fill.DoneMs;
			// Starting fraction of the fill; 4000 of 10000 starts the disc at 0.4.
			disc.GrowFrom = (float)fill.DoneMs / fill.DurationMs;
			files[Folder + fill.Name + ".m2"] = M2.Write("BonkTelegraph" + fill.Name, disc, playableLookup);
		}
	}

	/// The flat disc at the model's origin — the ring's radius on each side.
	private static Quad Disc(string texture) =>
		new() { MinX = -Radius, MaxX = Radius, MinY = -Radius, MaxY = Radius, Texture = texture, CastsNoShadow = true };

	/// The ring's bright colour.
	private static readonly float[] Bright = { 0.62f, 0.88f, 1f };

	/// The ring's deep colour.
	private static readonly float[] Deep = { 0.1f, 0.36f, 0.95f };

	/// One of the fills: its own model file (sharing its texture), its
	/// duration, and how much of it is already done when it starts.
	private sealed class Fill
	{
		public string Name;
		public uint DurationMs;
		public uint DoneMs;
	}
}
