/*
 * Adds one new spell visual kit per Looks entry to the kit table. Each kit is a copy of its donor
 * kit with every listed effect slot emptied and the entry's effect placed in one slot. Ids run
 * upward from FirstKitId in Looks order, so the eighth entry gets kit 7457. A missing donor or
 * effect, or a taken id, throws, and kits added before the throw stay in the table.
 */
namespace GalveLor;

// Visual differences between the boss's overlapping attacks,
// all done with the client's own spell visuals.
internal static class BossLooks {
	// kit fields
	private const int KitAnimField = 2;
	private const int KitHeadField = 3;
	private const int KitChestField = 4;
	private const int KitBaseField = 5;
	private const int KitLeftHandField = 6;
	private const int KitRightHandField = 7;
	private const int KitBreathField = 8;
	private const int KitLeftWeaponField = 9;
	private const int KitSpecialTwoField = 12;

	private const uint NoEffect = 0xFFFFFFFF;

	// the new kits' ids
	public const uint FirstKitId = 7450;

	public static System.Collections.Generic.List<string> AddLooks(Dbc kits, Dbc effectNames)
	{
		var log = new System.Collections.Generic.List<string>();
		uint id = FirstKitId;
		foreach (Look look in Looks) {
			uint[] donor = kits.Find(look.Donor);
			if (donor == null)
				throw new System.IO.InvalidDataException(
					"Spell visual kit " + look.Donor + " is not in SpellVisualKit.dbc.");
			if (effectNames.Find(look.Effect) == null)
				throw new System.IO.InvalidDataException(
					"Spell visual effect " + look.Effect + " is not in SpellVisualEffectName.dbc.");
			if (kits.Find(id) != null)
				throw new System.InvalidOperationException("Spell visual kit " + id + " is taken.");

			var kit = (uint[])donor.Clone();
			kit[0] = id;
			// Fields 10 and 11 are not in this list, so they keep the donor's values.
			foreach (int field in new int[] { KitHeadField, KitChestField, KitBaseField, KitLeftHandField,
				KitRightHandField, KitBreathField, KitLeftWeaponField, KitSpecialTwoField }) {
				kit[field] = NoEffect;
			}
			// Without KeepAnim the copy plays no animation either.
			if (!look.KeepAnim)
				kit[KitAnimField] = NoEffect;
			// This must follow the clearing, since every Slot used is one of the cleared fields.
			kit[look.Slot] = look.Effect;
			kits.Records.Add(kit);
			log.Add($"kit {id}: {look.Name}, from kit {look.Donor} with effect {look.Effect}");
			id++;
		}
		return log;
	}

	private sealed class Look
	{
		public string Name;
		public uint Donor;
		public int Slot;
		public uint Effect;
		public bool KeepAnim;
	}

	/// <summary>
	/// The order here fixes each look's kit id; both breaths share donor 3449 but fill different
	/// slots.
	/// </summary>
	private static readonly Look[] Looks = new Look[] {
		new Look { Name = "frost breath", Donor = 3449, Slot = KitBreathField, Effect = 1344, KeepAnim = true },
		new Look { Name = "acid breath", Donor = 3449, Slot = KitHeadField, Effect = 2980, KeepAnim = true },
		new Look { Name = "shadow burst", Donor = 2350, Slot = KitBaseField, Effect = 150 },
		new Look { Name = "shadow pool", Donor = 2350, Slot = KitBaseField, Effect = 1282 },
		new Look { Name = "poison burst", Donor = 6377, Slot = KitBaseField, Effect = 236 },
		new Look { Name = "holy burst", Donor = 487, Slot = KitBaseField, Effect = 1722 },
		new Look { Name = "dust nova", Donor = 356, Slot = KitBaseField, Effect = 2683, KeepAnim = true },
		new Look { Name = "shadow fissure", Donor = 2350, Slot = KitBaseField, Effect = 3035 },
	};
}
