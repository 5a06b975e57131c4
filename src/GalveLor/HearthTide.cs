namespace GalveLor;

/// The Hearthstone's swirl of light, dropped into the middle of its ring.
///
/// The game's own mana tide infuse swirl, retimed to a turn every
/// 3.2 seconds, scaled down and held translucent.

internal static class HearthTide
{
	/// The display.
	public const uint DisplayId = 18585;
	/// <summary>
	/// The fills' models end at 3584 and their displays at 18584, so these ids follow straight on
	/// from them.
	/// </summary>
	private const uint ModelId = 3585;

	/// The game's own model.
	private const string Source = "Spells\\ManaTideInfuse_Base.m2";
	private const string Folder = "World\\Generic\\BonkTelegraph\\";
	private const string Name = nameof(HearthTide);

	/// Scale, out of 1.0.
	private const float Size = 0.45f;

	/// The transparency every keyframe is held at.
	private const float Opacity = 0.5f;

	/// Three and a fifth seconds a turn.
	private const uint TurnMs = 3200;

	/// The model's own layout: its counts and offsets.
	private const int AnimationsCountOffset = 28;
	private const int AnimationsOffset = 32;
	private const int AnimationStart = 4;
	private const int AnimationEnd = 8;
	private const int BonesCountOffset = 52;
	private const int BonesOffset = 56;

	/// Each bone is 108 bytes; within one, its translation's track is at
	/// 12 bytes in, its rotation's at 40 and its scale's at 68.
	private const int BoneSize = 108;
	private const int BoneTranslation = 12;
	private const int BoneRotation = 40;
	private const int BoneScale = 68;

	/// The bone's tracks whose times are retimed.
	private static readonly int[] BoneTracks = { BoneTranslation, BoneRotation, BoneScale };

	/// The transparency tracks' count and offset, and a track's layout:
	/// 28 bytes, its timestamps' count and offset, then its values' count
	/// and offset.
	private const int TransparencyCountOffset = 100;
	private const int TransparencyOffset = 104;
	private const int TrackSize = 28;
	private const int TrackTimesCount = 12;
	private const int TrackTimesOffset = 16;
	private const int TrackValuesCount = 20;
	private const int TrackValuesOffset = 24;

	/// Adds the swirl's model and display, returning a report to say so.
	public static string Add(ClientData client, IDictionary<string, byte[]> files, Dbc displays, Dbc models)
	{
		byte[] source = client.Read(Source)
			?? throw new FileNotFoundException(Source + " is not in the client's archives.");

		// Edits go into a copy, leaving the bytes read from the client untouched.
		var m2 = (byte[])source.Clone();

		// The layout it must be: one animation, one bone.
		if (U32(m2, AnimationsCountOffset) != 1 || U32(m2, BonesCountOffset) != 1)
		{
			throw new InvalidDataException(Source + " is not the one-bone, one-sequence swirl 1.12 has.");
		}

		int animations = (int)U32(m2, AnimationsOffset);
		// Both bounds are read before the end is rewritten further down, so every track is scaled
		// against the original length.
		uint start = U32(m2, animations + AnimationStart);
		uint end = U32(m2, animations + AnimationEnd);
		int bone = (int)U32(m2, BonesOffset);

		foreach (int track in BoneTracks)
		{
			// Every time at or after the start is mapped onto the new turn; times before the start
			// keep their value.
			Retime(m2, bone + track, start, end);
		}

		// One size for the scale track's every value.
		SetFloats(m2, bone + BoneScale, Size);

		// Its transparency's keyframes, retimed the same way, then each of
		// them held at Opacity.
		uint transparencyCount = U32(m2, TransparencyCountOffset);
		uint transparencyOffset = U32(m2, TransparencyOffset);

		for (uint i = 0; i < transparencyCount; i++)
		{
			int track = (int)transparencyOffset + ((int)i * TrackSize);

			Retime(m2, track, start, end);
			// Transparency values are 16-bit fixed point with short.MaxValue as fully opaque; 0.5
			// gives 16383.
			SetShorts(m2, track, (short)(short.MaxValue * Opacity));
		}

		// One animation, one turn long.
		Write(m2, animations + AnimationEnd, start + TurnMs);
		files[Folder + Name + ".m2"] = m2;

		StandIns.AddSizedDisplay(displays, models, DisplayId, ModelId, Name);

		return string.Format(
			"creature display {0}: the Hearthstone ring's swirl ({1}, size x{2}, {3}% opacity, a turn every {4} ms)",
			DisplayId, Source, Size, (int)(Opacity * 100), TurnMs);
	}

	/// Steps a track's times proportionally from the animation's start and
	/// end onto one turn from the same start.
	private static void Retime(byte[] m2, int track, uint start, uint end)
	{
		uint count = U32(m2, track + TrackTimesCount);
		uint offset = U32(m2, track + TrackTimesOffset);

		for (uint i = 0; i < count; i++)
		{
			int at = (int)offset + ((int)i * 4);
			uint time = U32(m2, at);

			if (time >= start)
			{
				// Scales the offset from the start by TurnMs over the old length: a time 1000 ms
				// in, with a 4000 ms animation, lands 800 ms in. The product is widened to ulong
				// so it cannot overflow before the divide. An animation whose end equals its start
				// would divide by zero.
				Write(m2, at, start + (uint)(((time - start) * (ulong)TurnMs) / (end - start)));
			}
		}
	}

	/// Sets every float of a track's values (three to a value) to one value.
	private static void SetFloats(byte[] m2, int track, float value)
	{
		// Each value is three floats, so the float count is three times the value count.
		uint count = U32(m2, track + TrackValuesCount) * 3;
		uint offset = U32(m2, track + TrackValuesOffset);

		for (uint number = 0; number < count; number++)
		{
			Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m2, (int)offset + ((int)number * 4), 4);
		}
	}

	/// Sets every short of a track's values to one value.
	private static void SetShorts(byte[] m2, int track, short value)
	{
		uint count = U32(m2, track + TrackValuesCount);
		uint offset = U32(m2, track + TrackValuesOffset);

		for (uint number = 0; number < count; number++)
		{
			// Values here are two bytes apart, unlike the four-byte floats and times.
			Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m2, (int)offset + ((int)number * 2), 2);
		}
	}

	/// A field's four bytes, back on to wherever they were.
	private static void Write(byte[] data, int at, uint value) =>
		Buffer.BlockCopy(BitConverter.GetBytes(value), 0, data, at, 4);

	/// A little-endian 32-bit unsigned number, where it starts.
	private static uint U32(byte[] data, int at) => BitConverter.ToUInt32(data, at);
}
